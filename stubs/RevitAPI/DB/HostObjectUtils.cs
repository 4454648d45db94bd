// Stand-in for Revit's HostObjectUtils (Revit cannot be had here): the side faces of a wall's geometry.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ShellLayerType { Interior = 0, Exterior = 1 }

    public static class HostObjectUtils
    {
        /// <summary>References of the host's exterior or interior side faces.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side)
        {
            if (hostObject == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("hostObject");
            string token = side == ShellLayerType.Exterior ? "wall-exterior" : "wall-interior";
            return hostObject.Solids().SelectMany(s => s.faces).Where(f => f.reference != null && f.reference.token == token).Select(f => f.reference).ToList();
        }
    }
}
