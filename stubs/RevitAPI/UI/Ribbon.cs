// Stand-in for Revit's ribbon objects (Revit cannot be had here): panels, push-button data and the buttons made
// from it, stacked items.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public enum RibbonItemType { PushButton = 0, PulldownButton = 1, SplitButton = 2, ToggleButton = 3, RadioButtonGroup = 4, ComboBox = 5, TextBox = 6 }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; Title = name; }

        public string TabName { get; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData data)
        {
            if (items.Any(i => i.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item with the name " + data.Name + " already exists in the panel.");
            RibbonItem item = data.Make();
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => AddStacked(item1, item2);
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) => AddStacked(item1, item2, item3);

        private IList<RibbonItem> AddStacked(params RibbonItemData[] data)
        {
            List<RibbonItem> made = data.Select(AddItem).ToList();
            foreach (RibbonItem i in made) i.IsStacked = true;
            return made;
        }

        /// <summary>
        /// Adds nothing here, unlike Revit, which puts a separator in the panel.
        /// </summary>
        public void AddSeparator() { }
        /// <summary>
        /// Does nothing here; Revit starts the panel's slide-out section.
        /// </summary>
        public void AddSlideOut() { }
        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        internal abstract RibbonItem Make();
    }

    public abstract class ButtonData : RibbonItemData
    {
        private object largeImage, image, toolTipImage;
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)largeImage; set => largeImage = value; }
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)image; set => image = value; }
        public System.Windows.Media.ImageSource ToolTipImage { get => (System.Windows.Media.ImageSource)toolTipImage; set => toolTipImage = value; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        internal override RibbonItem Make() => new PushButton(this);
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; LongDescription = data.LongDescription; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool IsStacked { get; internal set; }
        /// <summary>
        /// Always PushButton here; Revit reports the item's real kind.
        /// </summary>
        public RibbonItemType ItemType => RibbonItemType.PushButton;
        /// <summary>
        /// Ignores the help here; Revit attaches it to the item for F1.
        /// </summary>
        public void SetContextualHelp(ContextualHelp help) { }
    }

    public class RibbonButton : RibbonItem
    {
        private object largeImage, image;
        internal RibbonButton(ButtonData data) : base(data) { }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)largeImage; set => largeImage = value; }
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)image; set => image = value; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public enum ContextualHelpType { None = 0, Url = 1, ChmFile = 2, ContextId = 3, HelpTopicUrl = 4 }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string path) { HelpType = type; HelpPath = path; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }
}
