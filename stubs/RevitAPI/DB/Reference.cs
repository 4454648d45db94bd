// Stand-in for Revit's Reference (Revit cannot be had here): a stable handle to an element or to a face, edge,
// point or named reference plane of it. Geometric references carry the plane, point or line they stand for,
// which dimensions measure between.
using System;

namespace Autodesk.Revit.DB
{
    public enum ElementReferenceType { REFERENCE_TYPE_NONE = 0, REFERENCE_TYPE_LINEAR = 1, REFERENCE_TYPE_SURFACE = 2, REFERENCE_TYPE_FOREIGN = 3, REFERENCE_TYPE_INSTANCE = 4, REFERENCE_TYPE_CUT_EDGE = 5, REFERENCE_TYPE_MESH = 6 }

    public class Reference
    {
        internal readonly string token;
        internal XYZ planeOrigin, planeNormal;
        internal XYZ point;
        internal Line line;

        public Reference(Element element) : this(element.Id, "", ElementReferenceType.REFERENCE_TYPE_NONE) { }

        internal Reference(ElementId elementId, string token, ElementReferenceType type)
        {
            ElementId = elementId;
            this.token = token ?? "";
            ElementReferenceType = type;
        }

        internal static Reference ForPlane(Element e, string token, XYZ origin, XYZ normal) =>
            new Reference(e.Id, token, ElementReferenceType.REFERENCE_TYPE_SURFACE) { planeOrigin = origin, planeNormal = normal.Normalize(), GlobalPoint = origin };

        internal static Reference ForPoint(Element e, string token, XYZ p) =>
            new Reference(e.Id, token, ElementReferenceType.REFERENCE_TYPE_NONE) { point = p, GlobalPoint = p };

        internal static Reference ForLine(Element e, string token, Line l) =>
            new Reference(e.Id, token, ElementReferenceType.REFERENCE_TYPE_LINEAR) { line = l, GlobalPoint = l.IsBound ? l.Evaluate(0.5, true) : l.Origin };

        public ElementId ElementId { get; }
        public ElementId LinkedElementId => ElementId.InvalidElementId;
        public ElementReferenceType ElementReferenceType { get; }
        public XYZ GlobalPoint { get; internal set; }
        public UV UVPoint { get; internal set; }

        public string ConvertToStableRepresentation(Document document)
        {
            Element e = document.GetElement(ElementId);
            return (e != null ? e.UniqueId : ElementId.ToString()) + (token.Length > 0 ? ":" + token : "");
        }

        /// <summary>Finds the reference again from its stable form, by asking the element for its geometry.</summary>
        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            if (string.IsNullOrEmpty(representation)) throw new Autodesk.Revit.Exceptions.ArgumentException("The representation is empty.");
            int colon = representation.IndexOf(':');
            string uid = colon < 0 ? representation : representation.Substring(0, colon);
            string tok = colon < 0 ? "" : representation.Substring(colon + 1);
            Element e = document.GetElement(uid);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The representation does not name an element of this document.");
            if (tok.Length == 0) return new Reference(e);
            Reference r = ReferenceResolver.Find(e, tok);
            if (r == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference no longer exists.");
            return r;
        }

        public Reference CreateLinkReference(RevitLinkInstance link) => this;

        /// <summary>True when both name the same element and the same face, edge, point or plane of it.</summary>
        public bool EqualTo(Reference other) => other != null && other.ElementId == ElementId && other.token == token;

        /// <summary>Where this reference lies along a line: a plane crossing it, a point projected on it.</summary>
        internal double? PositionAlong(XYZ origin, XYZ direction)
        {
            if (planeNormal != null)
            {
                double cos = Math.Abs(planeNormal.DotProduct(direction));
                if (cos < 0.999) return null;
                return planeOrigin.Subtract(origin).DotProduct(direction);
            }
            if (point != null) return point.Subtract(origin).DotProduct(direction);
            if (line != null)
            {
                if (Math.Abs(line.Direction.DotProduct(direction)) > 0.001) return null;
                return line.Origin.Subtract(origin).DotProduct(direction);
            }
            return null;
        }

        public override string ToString() => ElementId + (token.Length > 0 ? ":" + token : "");
    }

    /// <summary>Looks a reference token up in an element's current geometry.</summary>
    internal static class ReferenceResolver
    {
        internal static Reference Find(Element e, string token) => e.FindReference(token);
    }

    public class RevitLinkInstance : Element
    {
        internal RevitLinkInstance(Document d) : base(d) { }
        public Document GetLinkDocument() => null;
        public Transform GetTotalTransform() => Transform.Identity;
    }
}
