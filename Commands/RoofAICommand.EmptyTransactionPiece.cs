using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitAIPlugin.Core;
using RevitAIPlugin.Security;

namespace RevitAIPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class RoofAICommand : IExternalCommand
    {
    }
}
