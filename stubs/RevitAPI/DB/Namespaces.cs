// Stand-in for Revit's API (Revit cannot be had here): namespaces the add-in imports but takes nothing from.
// A namespace only exists in an assembly through a type, hence the empty marker classes.
namespace Autodesk.Revit.DB.Electrical { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Plumbing { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Mechanical { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Analysis { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Events { internal static class NamespaceMarker { } }
