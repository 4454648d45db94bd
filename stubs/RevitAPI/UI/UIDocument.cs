// Stand-in for Revit's UIDocument (Revit cannot be had here): the open document, its active view and selection.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("ActiveView");
                Document.ActiveView = value;
            }
        }

        public View ActiveGraphicalView => Document.ActiveView;
        public void RefreshActiveView() { }
        public void ShowElements(ElementId id) { }
        public void ShowElements(ICollection<ElementId> ids) { }
        public void RequestViewChange(View view) => ActiveView = view;
        public IList<UIView> GetOpenUIViews() => new List<UIView> { new UIView(Document.ActiveView) };
    }

    public class UIView
    {
        private readonly View view;
        internal UIView(View view) { this.view = view; }
        public ElementId ViewId => view?.Id ?? ElementId.InvalidElementId;
        public void ZoomToFit() { }
        public void Close() { }
    }
}
