// Stand-in for Revit's Edge (Revit cannot be had here): a straight edge shared by two faces of a solid.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Edge : GeometryObject
    {
        internal readonly Element owner;
        private readonly Line curve;
        private readonly string token;
        internal Face faceA, faceB;

        internal Edge(Element owner, Line curve, string token)
        {
            this.owner = owner;
            this.curve = curve;
            this.token = token;
        }

        public Curve AsCurve() => curve;
        /// <summary>
        /// Only the second face gets the reversed line, whatever that face's loop direction; Revit
        /// orients the curve along the given face.
        /// </summary>
        public Curve AsCurveFollowingFace(Face face) => face == faceB ? curve.CreateReversed() : curve;
        public double ApproximateLength => curve.Length;
        public XYZ Evaluate(double parameter) => curve.Evaluate(parameter, true);
        public IList<XYZ> Tessellate() => curve.Tessellate();
        public Face GetFace(int index) => index == 0 ? faceA : faceB;

        public Reference Reference => owner == null ? null : Reference.ForLine(owner, token, curve);
        public Reference GetEndPointReference(int index) => owner == null ? null : Reference.ForPoint(owner, token + "-p" + index, curve.GetEndPoint(index));
    }
}
