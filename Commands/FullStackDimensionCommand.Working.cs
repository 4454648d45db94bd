/*
 * Resolves the pair of dimension references that bound an opening along a façade's station axis,
 * and picks the exterior end face that terminates a façade side. For curtain walls it prefers the
 * host wall's own end faces and falls back to two detail-curve markers. For ordinary openings it
 * builds a span from the family's Width parameters, centres it on the instance location, and marks
 * that span with detail-curve markers. Both paths fill an OpeningWidthAuthorityRecord, which
 * LogOpeningWidthAuthority writes to the diagnostic StringBuilder. BuildOpeningBearingRunsAuto
 * separately attaches visible openings to station-sorted visibility runs; stations are plan points
 * projected onto stationAxis, in feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitAIPlugin.Shared;
using RevitAIPlugin.UI;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;
using RevitView = Autodesk.Revit.DB.View;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto
    {
        /// <summary>
        /// Returns true with two references and their plan points, either from the curtain wall's
        /// end faces or from newly placed markers. It returns false only when the marker fallback
        /// cannot create both markers, and in that case it writes nothing to the log.
        /// </summary>
        private static bool TryResolveCurtainOpeningPairAuto(Document doc, ViewPlan plan, OpeningVisibilityItem ov, XYZ stationAxis, XYZ outwardDirection, List<ElementId> markerIds, out Reference r0, out Reference r1, out XYZ p0, out XYZ p1, out string method, out OpeningWidthAuthorityRecord widthAuth)
        {
            r0 = null;
            r1 = null;
            p0 = null;
            p1 = null;
            method = null;
            // The record's type string is fixed to "CurtainWall", and tq takes ov.a, which the log
            // prints as hostWallId.
            widthAuth = new OpeningWidthAuthorityRecord
            {
                A = ov.A,
                tp = GetOpeningMarkAuto(doc, ov.A),
                a = "CurtainWall",
                tq = ov.a
            };
            Wall wall = doc.GetElement(GalroLiaElementIdCompat.Create(ov.A)) as Wall;
            // The span starts from the opening's own we/wf stations, ordered low to high, so
            // reversed input still gives start <= end.
            double stationStart = Math.Min(ov.we, ov.wf);
            double stationEnd = Math.Max(ov.we, ov.wf);
            if (wall != null)
            {
                LocationCurve locationCurve = wall.Location as LocationCurve;
                // When the wall has a location curve, its projected endpoints replace the opening
                // stations. For example, a wall running from station 2 to 12 gives a span of 2..12
                // whatever we/wf held.
                if (locationCurve != null && locationCurve.Curve != null)
                {
                    XYZ end0 = Flatten(locationCurve.Curve.GetEndPoint(0));
                    XYZ end1 = Flatten(locationCurve.Curve.GetEndPoint(1));
                    stationStart = Math.Min(end0.DotProduct(stationAxis), end1.DotProduct(stationAxis));
                    stationEnd = Math.Max(end0.DotProduct(stationAxis), end1.DotProduct(stationAxis));
                }
                // The end faces are accepted only if the gap between their xn values matches the
                // span length within four times OpeningWidthTolFt. For example, faces at 2.0 and
                // 12.0 against a 2..12 span differ by 0 and pass. A mismatch drops through to the
                // marker fallback.
                if (TryGetWallStationEndFacesAuto(doc, plan, wall, stationAxis, outwardDirection, stationStart, stationEnd, out FacadeWallEndFaceAuto startFace, out FacadeWallEndFaceAuto endFace, out string faceReason) && startFace != null && endFace != null && Math.Abs(Math.Abs(endFace.xn - startFace.xn) - Math.Abs(stationEnd - stationStart)) <= OpeningWidthTolFt * 4.0)
                {
                    r0 = startFace.A;
                    r1 = endFace.A;
                    p0 = startFace.xo;
                    p1 = endFace.xo;
                    method = "curtain-wall-end-faces";
                    // The span is passed as both the authoritative and the selected stations, so
                    // tw passes only when the face gap matches the span within the same tolerance.
                    FillWidthAuthFromStations(widthAuth, stationStart, stationEnd, startFace.xn, endFace.xn, method);
                    return true;
                }
            }

            // The fallback places markers at stationStart and stationEnd. Those come from the
            // location curve if there was one, otherwise from we/wf. The markers are hosted using
            // ov.a as the wall id.
            if (!TryPlaceAuthoritativeMarkersAuto(doc, plan, ov.a, stationAxis, outwardDirection, stationStart, stationEnd, markerIds, out r0, out r1, out p0, out p1))
            {
                method = "curtain-wall marker creation failed";
                widthAuth.tx = method;
                return false;
            }
            method = "curtain-wall-marker-fallback";
            // Authoritative and selected stations are identical here, so F equals tt and tw comes
            // out true.
            FillWidthAuthFromStations(widthAuth, stationStart, stationEnd, stationStart, stationEnd, method);
            return true;
        }

        /// <summary>
        /// Unlike the curtain path, this one never uses wall faces: success always means two new
        /// markers spaced exactly the parameter width apart. Every exit logs the record under
        /// sideName.
        /// </summary>
        private static bool TryResolveOrdinaryOpeningPairAuto(Document doc, ViewPlan plan, OpeningVisibilityItem ov, XYZ stationAxis, XYZ outwardDirection, List<ElementId> markerIds, StringBuilder log, string sideName, out Reference r0, out Reference r1, out XYZ p0, out XYZ p1, out string method, out OpeningWidthAuthorityRecord widthAuth)
        {
            r0 = null;
            r1 = null;
            p0 = null;
            p1 = null;
            method = null;
            widthAuth = BuildOpeningWidthAuthorityAuto(doc, ov, stationAxis);
            // A width at or below OpeningPairDedupTolFt is treated as absent. This includes the F
            // = 0 that BuildOpeningWidthAuthorityAuto sets when no Width parameter was found.
            if (widthAuth.F <= OpeningPairDedupTolFt)
            {
                method = "no authoritative opening width available";
                widthAuth.tx = method;
                widthAuth.tw = false;
                LogOpeningWidthAuthority(log, sideName, widthAuth);
                return false;
            }
            // If the family geometry span D exceeds the parameter width by more than
            // OpeningWidthTolFt, the excess is recorded in H and tu is flagged. For example, D =
            // 3.5 and F = 3.0 give H = 0.5, and the markers still use F, not D.
            if (widthAuth.D > widthAuth.F + OpeningWidthTolFt)
            {
                widthAuth.tu = true;
                widthAuth.H = widthAuth.D - widthAuth.F;
            }
            double authStart = widthAuth.E;
            double authEnd = widthAuth.e;
            if (!TryPlaceAuthoritativeMarkersAuto(doc, plan, ov.a, stationAxis, outwardDirection, authStart, authEnd, markerIds, out r0, out r1, out p0, out p1))
            {
                method = "authoritative marker creation failed";
                widthAuth.tx = method;
                widthAuth.tw = false;
                LogOpeningWidthAuthority(log, sideName, widthAuth);
                return false;
            }
            // The selected stations are copied from the authoritative ones and tt from F, so
            // validation is true by construction on this path.
            method = "authoritative-width-marker";
            widthAuth.tv = method;
            widthAuth.f = authStart;
            widthAuth.G = authEnd;
            widthAuth.tt = widthAuth.F;
            widthAuth.tw = true;
            LogOpeningWidthAuthority(log, sideName, widthAuth);
            return true;
        }

        /// <summary>
        /// Fills the record in two stages. First it records the geometry span C..c from we/wf along
        /// with the candidate widths. It then picks F by priority and centres a span of that width
        /// on a station.
        /// </summary>
        private static OpeningWidthAuthorityRecord BuildOpeningWidthAuthorityAuto(Document doc, OpeningVisibilityItem ov, XYZ stationAxis)
        {
            OpeningWidthAuthorityRecord auth = new OpeningWidthAuthorityRecord();
            auth.A = ov.A;
            auth.tp = GetOpeningMarkAuto(doc, ov.A);
            auth.a = ov.wd;
            auth.tq = ov.a;
            auth.C = Math.Min(ov.we, ov.wf);
            auth.c = Math.Max(ov.we, ov.wf);
            auth.D = auth.c - auth.C;
            // A null doc, a missing element or a non-FamilyInstance leaves tr, ts and B at 0,
            // which ends in the "none" branch below.
            FamilyInstance instance = ((doc != null) ? doc.GetElement(GalroLiaElementIdCompat.Create(ov.A)) : null) as FamilyInstance;
            double centre;
            if (instance != null)
            {
                // Instance width is tried through DOOR_WIDTH, then WINDOW_WIDTH, then a parameter
                // named "Width". Each step runs only while the previous one yielded 0, because
                // ReadOpeningWidthParamAuto maps any unusable value to 0.
                auth.tr = ReadOpeningWidthParamAuto(instance.get_Parameter(BuiltInParameter.DOOR_WIDTH));
                if (auth.tr <= 0.0)
                {
                    auth.tr = ReadOpeningWidthParamAuto(instance.get_Parameter(BuiltInParameter.WINDOW_WIDTH));
                }
                if (auth.tr <= 0.0)
                {
                    auth.tr = ReadOpeningWidthParamAuto(instance.LookupParameter("Width"));
                }
                FamilySymbol symbol = instance.Symbol;
                if (symbol != null)
                {
                    // The type (symbol) width uses the same three-step lookup. It is kept
                    // separately in ts and consulted only when the instance gives nothing.
                    auth.ts = ReadOpeningWidthParamAuto(symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH));
                    if (auth.ts <= 0.0)
                    {
                        auth.ts = ReadOpeningWidthParamAuto(symbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH));
                    }
                    if (auth.ts <= 0.0)
                    {
                        auth.ts = ReadOpeningWidthParamAuto(symbol.LookupParameter("Width"));
                    }
                }
                // The rough opening width is read from "Rough Width", then "RoughOpeningWidth", as
                // a third-priority source.
                auth.B = ReadOpeningWidthParamAuto(instance.LookupParameter("Rough Width"));
                if (auth.B <= 0.0)
                {
                    auth.B = ReadOpeningWidthParamAuto(instance.LookupParameter("RoughOpeningWidth"));
                }
            }
            // b is always 0 here, so hostCutWidthMm always logs 0 for this path.
            auth.b = 0.0;
            // The priority is instance width, then type width, then rough width. Each must exceed
            // OpeningPairDedupTolFt, and ty names which one won.
            if (auth.tr > OpeningPairDedupTolFt)
            {
                auth.F = auth.tr;
                auth.ty = "instance-Width";
            }
            else if (auth.ts > OpeningPairDedupTolFt)
            {
                auth.F = auth.ts;
                auth.ty = "type-Width";
            }
            else if (auth.B > OpeningPairDedupTolFt)
            {
                auth.F = auth.B;
                auth.ty = "rough-opening-Width";
            }
            else
            {
                auth.F = 0.0;
                auth.ty = "none";
                auth.tx = "no authoritative Width parameter";
                // Returns early without E/e/d, leaving F at 0 so the caller rejects the opening.
                return auth;
            }
            // The centre defaults to the midpoint of the we/wf span. It is replaced by the
            // instance's LocationPoint projected onto stationAxis when both exist, so a wide frame
            // does not shift the centre.
            centre = 0.5 * (auth.C + auth.c);
            if (instance != null && stationAxis != null)
            {
                LocationPoint locationPoint = instance.Location as LocationPoint;
                if (locationPoint != null && locationPoint.Point != null)
                {
                    centre = Flatten(locationPoint.Point).DotProduct(stationAxis);
                }
            }
            auth.d = centre;
            // The span is symmetric about the centre. For example, centre 10.0 with F = 3.0 gives
            // E = 8.5 and e = 11.5.
            auth.E = centre - 0.5 * auth.F;
            auth.e = centre + 0.5 * auth.F;
            return auth;
        }

        /// <summary>
        /// Returns 0 for null, non-Double storage, non-positive values and any exception. Callers
        /// can therefore test "&lt;= 0" to mean "try the next source".
        /// </summary>
        private static double ReadOpeningWidthParamAuto(Parameter p)
        {
            if (p == null || p.StorageType != StorageType.Double)
            {
                return 0.0;
            }
            try
            {
                double value = p.AsDouble();
                return value > 0.0 ? value : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Stores the authoritative span (E..e, F, centre d) and the selected span (f..G, tt), each
        /// ordered low to high. tw records whether their widths agree within four times
        /// OpeningWidthTolFt. For example, authority 2..6 and selection 2.1..6.0 give F = 4.0 and
        /// tt = 3.9, which pass when the tolerance is at least 0.025. A null record is ignored.
        /// </summary>
        private static void FillWidthAuthFromStations(OpeningWidthAuthorityRecord auth, double authStart, double authEnd, double selStart, double selEnd, string method)
        {
            if (auth != null)
            {
                auth.E = Math.Min(authStart, authEnd);
                auth.e = Math.Max(authStart, authEnd);
                auth.F = auth.e - auth.E;
                auth.d = 0.5 * (auth.E + auth.e);
                auth.f = Math.Min(selStart, selEnd);
                auth.G = Math.Max(selStart, selEnd);
                auth.tt = auth.G - auth.f;
                auth.tv = method;
                auth.tw = Math.Abs(auth.tt - auth.F) <= OpeningWidthTolFt * 4.0;
                // ty is set to "curtain-LocationCurve" on every call, for both the end-face and
                // marker outcomes.
                auth.ty = "curtain-LocationCurve";
            }
        }

        /// <summary>
        /// Creates two detail-curve markers at the given stations in the plan view and returns
        /// references to them for dimensioning. It needs doc, plan and stationAxis, and returns
        /// false if any is null or either marker fails.
        /// </summary>
        private static bool TryPlaceAuthoritativeMarkersAuto(Document doc, ViewPlan plan, long hostWallId, XYZ stationAxis, XYZ outwardDirection, double authStart, double authEnd, List<ElementId> markerIds, out Reference r0, out Reference r1, out XYZ p0, out XYZ p1)
        {
            r0 = null;
            r1 = null;
            p0 = null;
            p1 = null;
            if (doc == null || plan == null || stationAxis == null)
            {
                return false;
            }
            XYZ markerDirection = outwardDirection;
            // Without a usable outward direction, the markers are oriented along the axis turned
            // 90 degrees counter-clockwise in plan. For example, an axis of (1,0,0) gives (0,1,0).
            if (markerDirection == null || markerDirection.GetLength() < 1E-09)
            {
                markerDirection = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
            }
            // The markers are positioned relative to the host wall's location-curve midpoint. With
            // no wall or curve the origin stays at the model origin.
            XYZ origin = XYZ.Zero;
            Wall hostWall = doc.GetElement(GalroLiaElementIdCompat.Create(hostWallId)) as Wall;
            if (hostWall != null)
            {
                LocationCurve locationCurve = hostWall.Location as LocationCurve;
                if (locationCurve != null && locationCurve.Curve != null)
                {
                    XYZ end0 = Flatten(locationCurve.Curve.GetEndPoint(0));
                    XYZ end1 = Flatten(locationCurve.Curve.GetEndPoint(1));
                    origin = (end0 + end1) * 0.5;
                }
            }
            double originStation = origin.DotProduct(stationAxis);
            double startStation = Math.Min(authStart, authEnd);
            double endStation = Math.Max(authStart, authEnd);
            // The point is moved along the axis by the station difference, so it keeps the
            // origin's offset across the axis. When stationAxis has unit length, its projection
            // equals the requested station. For example, with originStation 5 and startStation 8
            // it moves 3 ft along the axis.
            XYZ startPoint = Flatten(origin + stationAxis * (startStation - originStation));
            XYZ endPoint = Flatten(origin + stationAxis * (endStation - originStation));
            DetailCurve startMarker = TryCreateOpeningMarkerAuto(doc, plan, startPoint, markerDirection);
            DetailCurve endMarker = TryCreateOpeningMarkerAuto(doc, plan, endPoint, markerDirection);
            if (startMarker == null || endMarker == null)
            {
                return false;
            }
            // Both marker ids are handed to the caller's list only after both markers exist.
            if (markerIds != null)
            {
                markerIds.Add(startMarker.Id);
                markerIds.Add(endMarker.Id);
            }
            r0 = new Reference(startMarker);
            r1 = new Reference(endMarker);
            p0 = startPoint;
            p1 = endPoint;
            return true;
        }

        /// <summary>
        /// Writes one block per call with every record field, converting lengths from feet to
        /// millimetres and null strings to empty. Nothing is written if log or auth is null.
        /// </summary>
        private static void LogOpeningWidthAuthority(StringBuilder log, string sideName, OpeningWidthAuthorityRecord auth)
        {
            if (log != null && auth != null)
            {
                log.AppendLine();
                log.AppendLine("OPENING WIDTH AUTHORITY");
                log.AppendLine("-----------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("openingElementId=" + auth.A);
                log.AppendLine("openingMark=" + (auth.tp ?? string.Empty));
                log.AppendLine("openingType=" + (auth.a ?? string.Empty));
                log.AppendLine("hostWallId=" + auth.tq);
                log.AppendLine("instanceWidthMm=" + FtToMm(auth.tr));
                log.AppendLine("typeWidthMm=" + FtToMm(auth.ts));
                log.AppendLine("roughOpeningWidthMm=" + FtToMm(auth.B));
                log.AppendLine("hostCutWidthMm=" + FtToMm(auth.b));
                log.AppendLine("familyGeometryStartMm=" + FtToMm(auth.C));
                log.AppendLine("familyGeometryEndMm=" + FtToMm(auth.c));
                log.AppendLine("familyGeometryWidthMm=" + FtToMm(auth.D));
                log.AppendLine("authoritativeCentreStationMm=" + FtToMm(auth.d));
                log.AppendLine("authoritativeStartStationMm=" + FtToMm(auth.E));
                log.AppendLine("authoritativeEndStationMm=" + FtToMm(auth.e));
                log.AppendLine("authoritativeWidthMm=" + FtToMm(auth.F));
                log.AppendLine("selectedReferenceStartMm=" + FtToMm(auth.f));
                log.AppendLine("selectedReferenceEndMm=" + FtToMm(auth.G));
                log.AppendLine("selectedReferenceWidthMm=" + FtToMm(auth.tt));
                log.AppendLine("frameInflationMm=" + FtToMm(auth.H));
                log.AppendLine("frameGeometryRejected=" + (auth.tu ? "yes" : "no"));
                log.AppendLine("finalReferenceMethod=" + (auth.tv ?? string.Empty));
                log.AppendLine("validationPassed=" + (auth.tw ? "yes" : "no"));
                log.AppendLine("failureReason=" + (auth.tx ?? string.Empty));
                log.AppendLine("widthSource=" + (auth.ty ?? string.Empty));
            }
        }

        /// <summary>
        /// Picks the wall end face at the minimum station (wantMinimumStation) or the maximum among
        /// all candidate walls. It then corrects for an inner face one wall thickness inboard and
        /// logs every candidate. It returns null when candidateWalls is null or no face survives
        /// the filters.
        /// </summary>
        private static FacadeTerminalTraceV5Auto SelectExteriorTerminalFace(Document doc, ViewPlan plan, string sideName, string role, XYZ stationAxis, XYZ outwardDirection, List<Wall> candidateWalls, double rangeStart, double rangeEnd, bool wantMinimumStation, StringBuilder log)
        {
            List<ExteriorWallFaceCandidateRecord> list = new List<ExteriorWallFaceCandidateRecord>();
            if (candidateWalls == null)
            {
                return null;
            }
            foreach (Wall wall in candidateWalls)
            {
                if (wall == null)
                {
                    continue;
                }
                // A wall type whose Width cannot be read counts as thickness 0, which later
                // disables the thickness test for that candidate unless the other candidate has
                // one.
                double width = 0.0;
                try
                {
                    width = wall.WallType.Width;
                }
                catch
                {
                    width = 0.0;
                }
                foreach (FacadeWallEndFaceAuto face in CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis))
                {
                    // Faces belonging to an opening element are excluded, so only wall geometry
                    // can terminate the side.
                    if (face == null || face.A == null || IsOpeningElementReference(doc, face.A))
                    {
                        continue;
                    }
                    TryGetFaceNormalAndCentroid(doc, face.A, wall, out var normal, out var centroid);
                    if (centroid == null)
                    {
                        centroid = face.xo;
                    }
                    // Faces whose plan normal is not close enough to the station axis are dropped,
                    // because their absolute dot product is below OrthoWallEndFaceNormalDotMin.
                    // Faces without a normal, or with a vertical normal, are kept.
                    if (normal != null)
                    {
                        XYZ planNormal = new XYZ(normal.X, normal.Y, 0.0);
                        if (planNormal.GetLength() > 1E-09)
                        {
                            planNormal = planNormal.Normalize();
                            if (Math.Abs(planNormal.DotProduct(stationAxis)) < OrthoWallEndFaceNormalDotMin)
                            {
                                continue;
                            }
                        }
                    }
                    // The outside test is evaluated and recorded for logging and the trace for
                    // each kept face.
                    bool outsideValid = ValidateOutsideTestPoint(doc, plan, stationAxis, outwardDirection, wall, face.xn, centroid, normal, wantMinimumStation, out var outsideResult);
                    list.Add(new ExteriorWallFaceCandidateRecord
                    {
                        Wall = wall,
                        EndFace = face,
                        FaceNormal = normal,
                        FaceCentroid = centroid,
                        WallThickness = width,
                        OutsideTestResult = outsideResult,
                        OutsideTestPassed = outsideValid
                    });
                }
            }
            if (list.Count == 0)
            {
                return null;
            }
            // The first pick is the extreme xn: the lowest for the minimum end, the highest for
            // the maximum end.
            ExteriorWallFaceCandidateRecord exteriorWallFaceCandidateRecord = (wantMinimumStation ? list.OrderBy((ExteriorWallFaceCandidateRecord z) => z.EndFace.xn).First() : list.OrderByDescending((ExteriorWallFaceCandidateRecord z) => z.EndFace.xn).First());
            foreach (ExteriorWallFaceCandidateRecord other in list)
            {
                // Only other faces of the same wall, compared by id value, are checked against the
                // current pick.
                if (other.Wall == null || exteriorWallFaceCandidateRecord.Wall == null || GalroLiaElementIdCompat.GetValue(other.Wall.Id) != GalroLiaElementIdCompat.GetValue(exteriorWallFaceCandidateRecord.Wall.Id) || other == exteriorWallFaceCandidateRecord)
                {
                    continue;
                }
                double separation = Math.Abs(other.EndFace.xn - exteriorWallFaceCandidateRecord.EndFace.xn);
                // The thickness comes from the other candidate's wall type, or from the pick's if
                // that is 0. With both at 0 the pair is skipped.
                double thickness = ((other.WallThickness > 1E-09) ? other.WallThickness : exteriorWallFaceCandidateRecord.WallThickness);
                // A pair whose separation equals the wall thickness within WallThicknessMatchTolFt
                // is treated as an outer and inner face of one wall end. For example, with a
                // minimum end, faces at 10.0 and 10.8 on a 0.8 ft wall mark the 10.8 face as
                // inner. Otherwise the pick moves to the other face and the old pick takes the
                // rejection.
                if (!(thickness <= 1E-09) && Math.Abs(separation - thickness) <= WallThicknessMatchTolFt)
                {
                    if (wantMinimumStation ? (other.EndFace.xn > exteriorWallFaceCandidateRecord.EndFace.xn) : (other.EndFace.xn < exteriorWallFaceCandidateRecord.EndFace.xn))
                    {
                        other.RejectionReason = "terminal candidate lies one wall thickness inside the exterior façade end";
                    }
                    else
                    {
                        exteriorWallFaceCandidateRecord.RejectionReason = "terminal candidate lies one wall thickness inside the exterior façade end";
                        exteriorWallFaceCandidateRecord = other;
                    }
                }
            }
            foreach (ExteriorWallFaceCandidateRecord candidate in list)
            {
                bool selected = candidate == exteriorWallFaceCandidateRecord;
                string reason = candidate.RejectionReason;
                // Candidates not selected and not flagged as inner faces get a generic reason
                // naming the minimum or maximum rule.
                if (!selected && string.IsNullOrEmpty(reason))
                {
                    reason = (wantMinimumStation ? "not the minimum exterior end-face station" : "not the maximum exterior end-face station");
                }
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING TERMINAL EXTERIOR-FACE RESOLUTION");
                    log.AppendLine("-----------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("terminalRole=" + role);
                    log.AppendLine("candidateWallId=" + GalroLiaElementIdCompat.GetValue(candidate.Wall.Id));
                    log.AppendLine("candidateReferenceElementId=" + GalroLiaElementIdCompat.GetValue(candidate.EndFace.A.ElementId));
                    log.AppendLine("candidateStableRepresentation=" + StableRefAuto(doc, candidate.EndFace.A));
                    log.AppendLine("candidateStationMm=" + FtToMm(candidate.EndFace.xn));
                    log.AppendLine("candidateFaceNormal=" + ((candidate.FaceNormal != null) ? FormatXyz(candidate.FaceNormal) : "n/a"));
                    log.AppendLine("candidateFaceCentroid=" + ((candidate.FaceCentroid != null) ? FormatXyz(candidate.FaceCentroid) : "n/a"));
                    log.AppendLine("wallThicknessMm=" + FtToMm(candidate.WallThickness));
                    log.AppendLine("candidateIsWallReference=yes");
                    log.AppendLine("candidateIsOpeningReference=no");
                    log.AppendLine("outsideTestResult=" + (candidate.OutsideTestResult ?? string.Empty));
                    log.AppendLine("selected=" + (selected ? "yes" : "no"));
                    // innerFaceRejected is emitted only when the rejection text mentions "wall
                    // thickness", that is, for faces dropped by the thickness rule.
                    if (!selected && !string.IsNullOrEmpty(reason) && reason.IndexOf("wall thickness", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log.AppendLine("innerFaceRejected=yes");
                    }
                    log.AppendLine("rejectionReason=" + (selected ? string.Empty : reason));
                }
            }
            // The trace copies the final pick's wall id, face reference, stable representation,
            // xn, normal, centroid and outside test result. It tags the method as
            // "extreme-exterior-end-face-station".
            return new FacadeTerminalTraceV5Auto
            {
                A = role,
                rz = GalroLiaElementIdCompat.GetValue(exteriorWallFaceCandidateRecord.Wall.Id),
                sa = exteriorWallFaceCandidateRecord.EndFace.A,
                a = StableRefAuto(doc, exteriorWallFaceCandidateRecord.EndFace.A),
                sc = exteriorWallFaceCandidateRecord.EndFace.xn,
                FaceNormal = exteriorWallFaceCandidateRecord.FaceNormal,
                se = exteriorWallFaceCandidateRecord.FaceCentroid,
                sf = true,
                OutsideTestResult = exteriorWallFaceCandidateRecord.OutsideTestResult,
                b = "extreme-exterior-end-face-station",
                sg = true,
                sh = false
            };
        }

        /// <summary>
        /// Returns one run record per non-null visibility run, in ascending order of the run's
        /// lower station. Each record lists the accepted openings of that run's wall and their
        /// outer station extent. A null visibility or run list gives an empty list.
        /// </summary>
        private static List<OpeningRunV5Auto> BuildOpeningBearingRunsAuto(PerimeterVisibilityResultV5 visibility, StringBuilder log, string sideName)
        {
            List<OpeningRunV5Auto> runs = new List<OpeningRunV5Auto>();
            if (visibility == null || visibility.Runs == null)
            {
                return runs;
            }
            // The index is assigned after sorting and starts at 1, so A reflects station order.
            int runIndex = 0;
            foreach (VisibilityRunRecord projection in visibility.Runs.Where((VisibilityRunRecord r) => r != null).OrderBy((VisibilityRunRecord r) => Math.Min(r.StartStation, r.EndStation)))
            {
                runIndex++;
                double runStart = Math.Min(projection.StartStation, projection.EndStation);
                double runEnd = Math.Max(projection.StartStation, projection.EndStation);
                List<long> openingIds = new List<long>();
                if (visibility.Openings != null)
                {
                    foreach (OpeningVisibilityItem opening in visibility.Openings)
                    {
                        // An opening joins a run only if wi is set, its a equals the run's WallId,
                        // and its centre lies within the run span widened by OrthoVisibilityTolFt
                        // on each side. For example, run 0..20 and opening 19..21 (centre 20) is
                        // accepted.
                        if (opening != null && opening.wi && opening.a == projection.WallId)
                        {
                            double openingStart = Math.Min(opening.we, opening.wf);
                            double openingEnd = Math.Max(opening.we, opening.wf);
                            double openingCentre = 0.5 * (openingStart + openingEnd);
                            if (openingCentre >= runStart - OrthoVisibilityTolFt && openingCentre <= runEnd + OrthoVisibilityTolFt)
                            {
                                openingIds.Add(opening.A);
                            }
                        }
                    }
                }
                // uc holds the distinct opening ids and ud their count, so an opening listed twice
                // is counted once. un is set to "OpeningBearingExteriorFacadeRun" if any opening
                // matched.
                OpeningRunV5Auto run = new OpeningRunV5Auto
                {
                    A = runIndex,
                    SideName = sideName,
                    ua = new List<long> { projection.WallId },
                    ub = runStart,
                    a = runEnd,
                    B = projection.Depth,
                    uc = openingIds.Distinct().ToList(),
                    ud = openingIds.Distinct().Count(),
                    ul = true,
                    un = openingIds.Count > 0 ? "OpeningBearingExteriorFacadeRun" : "VisibilityOnlyProjection"
                };
                if (run.ud > 0)
                {
                    // Openings cannot be null here, because a positive count requires the opening loop
                    // to have run. The run's opening span is the outer station extent of the
                    // carried openings.
                    List<OpeningVisibilityItem> carried = visibility.Openings.Where((OpeningVisibilityItem x) => x != null && run.uc.Contains(x.A)).ToList();
                    // c/D span the lowest and highest we/wf station among the carried openings and
                    // may extend past the run's own ub..a span. b and C copy them.
                    run.c = carried.Min((OpeningVisibilityItem x) => Math.Min(x.we, x.wf));
                    run.D = carried.Max((OpeningVisibilityItem x) => Math.Max(x.we, x.wf));
                    run.b = run.c;
                    run.C = run.D;
                    run.CarriesAcceptedOpenings = true;
                    run.uo = "run carries accepted FullyVisible opening(s)";
                }
                else
                {
                    run.CarriesAcceptedOpenings = false;
                    run.uo = "projection carries no accepted visible opening";
                }
                runs.Add(run);
            }
            return runs;
        }
    }
}
