/*
 * Works out, for each opening seen on a facade, the two references and station points that a width
 * dimension will snap to, and logs how that width was chosen. Curtain walls first try the wall's
 * own end faces and check them against the LocationCurve span; ordinary openings take their width
 * from instance, type or rough-opening parameters and centre it on the insert point. When real
 * faces cannot be used, two detail-line markers are drawn at the chosen stations and their ids are
 * appended to the caller's markerIds list. Each path fills an OpeningWidthAuthorityRecord that
 * LogOpeningWidthAuthority prints. The file also holds the pick of the outermost wall end face for
 * a terminal and the grouping of visible openings into bearing runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        // --- Opening auto-pair: authoritative width ---
        private static bool TryResolveCurtainOpeningPairAuto(
            Document doc,
            ViewPlan plan,
            OpeningVisibilityItem ov,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<ElementId> markerIds,
            out Reference r0,
            out Reference r1,
            out XYZ p0,
            out XYZ p1,
            out string method,
            out OpeningWidthAuthorityRecord widthAuth)
        {
            // All outputs are cleared first so every early false return leaves null references,
            // points and method for the caller.
            r0 = null; r1 = null; p0 = null; p1 = null; method = null;
            // Unlike the ordinary path, the record is built inline: the type text is the fixed
            // "CurtainWall" and no width parameters are read, because the span comes from
            // stations.
            widthAuth = new OpeningWidthAuthorityRecord { A = ov.A, bio = GetOpeningMarkAuto(doc, ov.A), a = "CurtainWall", biq = ov.a };

            // Curtain host: the host's two terminal FACE references win when they match
            // the curtain LocationCurve width.
            Wall curtainHost = doc.GetElement(GalroLiaElementIdCompat.Create(ov.A)) as Wall;
            // Default span from the item's bfo/bfp, ordered so the minimum comes first; it is
            // replaced by the LocationCurve span when the host has one.
            double xMinC = Math.Min(ov.bfo, ov.bfp);
            double xMaxC = Math.Max(ov.bfo, ov.bfp);
            if (curtainHost != null)
            {
                var cLoc = curtainHost.Location as LocationCurve;
                if (cLoc != null && cLoc.Curve != null)
                {
                    XYZ ce0 = Flatten(cLoc.Curve.GetEndPoint(0));
                    XYZ ce1 = Flatten(cLoc.Curve.GetEndPoint(1));
                    // Both curve ends are projected onto stationAxis; for ends at (10,0) and
                    // (13,0) with axis (1,0,0) the span is 10 to 13.
                    xMinC = Math.Min(ce0.DotProduct(stationAxis), ce1.DotProduct(stationAxis));
                    xMaxC = Math.Max(ce0.DotProduct(stationAxis), ce1.DotProduct(stationAxis));
                }

                FacadeWallEndFaceAuto cFaceMin, cFaceMax;
                string cFaceResult;
                // End faces are searched only inside the curve span, and both must be found or the
                // marker fallback is used.
                if (TryGetWallStationEndFacesAuto(doc, plan, curtainHost, stationAxis, outwardDirection, xMinC, xMaxC, out cFaceMin, out cFaceMax, out cFaceResult) &&
                    cFaceMin != null && cFaceMax != null)
                {
                    double faceMinStation = cFaceMin.bgx;
                    double faceMaxStation = cFaceMax.bgx;
                    double cWidth = Math.Abs(faceMaxStation - faceMinStation);
                    double cCurve = Math.Abs(xMaxC - xMinC);
                    // The faces count only if their width agrees with the curve width within four
                    // times OpeningWidthTolFt; faces at 10.0 and 13.0 (width 3.0) against a curve
                    // of 10.1 to 13.05 (width 2.95) differ by 0.05.
                    if (Math.Abs(cWidth - cCurve) <= OpeningWidthTolFt * 4.0)
                    {
                        r0 = cFaceMin.A;
                        r1 = cFaceMax.A;
                        p0 = cFaceMin.bgy;
                        p1 = cFaceMax.bgy;
                        method = "curtain-wall-end-faces";
                        // The curve span is stored as the authoritative width and the face
                        // stations as the selected width, so the log shows both.
                        FillWidthAuthFromStations(widthAuth, xMinC, xMaxC, faceMinStation, faceMaxStation, method);
                        return true;
                    }
                }
            }

            // Fallback: markers are placed at the curve (or bfo/bfp) span, positioned relative to
            // the wall whose id is the item's a value.
            if (!TryPlaceAuthoritativeMarkersAuto(doc, plan, ov.a, stationAxis, outwardDirection, xMinC, xMaxC, markerIds, out r0, out r1, out p0, out p1))
            {
                method = "curtain-wall marker creation failed";
                // Only the failure reason is recorded here; the width fields stay at their
                // defaults.
                widthAuth.biw = method;
                return false;
            }
            method = "curtain-wall-marker-fallback";
            // Passing the same span as both authority and selection makes the selected width equal
            // the authoritative width.
            FillWidthAuthFromStations(widthAuth, xMinC, xMaxC, xMinC, xMaxC, method);
            return true;
        }

        private static bool TryResolveOrdinaryOpeningPairAuto(
            Document doc,
            ViewPlan plan,
            OpeningVisibilityItem ov,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<ElementId> markerIds,
            StringBuilder log,
            string sideName,
            out Reference r0,
            out Reference r1,
            out XYZ p0,
            out XYZ p1,
            out string method,
            out OpeningWidthAuthorityRecord widthAuth)
        {
            r0 = null; r1 = null; p0 = null; p1 = null; method = null;
            // Width comes from family parameters, not from the visible geometry span.
            widthAuth = BuildOpeningWidthAuthorityAuto(doc, ov, stationAxis);
            // A width at or below OpeningPairDedupTolFt, including the 0 returned when no
            // parameter was found, stops the pair with no references.
            if (widthAuth.F <= OpeningPairDedupTolFt)
            {
                method = "no authoritative opening width available";
                widthAuth.biw = method;
                widthAuth.biv = false;
                LogOpeningWidthAuthority(log, sideName, widthAuth);
                return false;
            }

            // When the geometry span D exceeds the parameter width F by more than
            // OpeningWidthTolFt, the excess is recorded: D 3.3 and F 3.0 give H 0.3, logged as
            // frame inflation with frameGeometryRejected=yes; the parameter width is still used.
            if (widthAuth.D > widthAuth.F + OpeningWidthTolFt)
            {
                widthAuth.bit = true;
                widthAuth.H = widthAuth.D - widthAuth.F;
            }

            // E and e are the centre station minus and plus half of F, set by
            // BuildOpeningWidthAuthorityAuto.
            double authStart = widthAuth.E;
            double authEnd = widthAuth.e;
            if (TryPlaceAuthoritativeMarkersAuto(doc, plan, ov.a, stationAxis, outwardDirection, authStart, authEnd, markerIds, out r0, out r1, out p0, out p1))
            {
                method = "authoritative-width-marker";
                widthAuth.biu = method;
                // Selected stations are the authoritative ones, so selected width equals
                // authoritative width on success.
                widthAuth.f = authStart;
                widthAuth.G = authEnd;
                widthAuth.g = widthAuth.F;
                widthAuth.biv = true;
                LogOpeningWidthAuthority(log, sideName, widthAuth);
                return true;
            }

            method = "authoritative marker creation failed";
            widthAuth.biw = method;
            widthAuth.biv = false;
            LogOpeningWidthAuthority(log, sideName, widthAuth);
            return false;
        }

        /// <summary>
        /// Reads width parameters from the opening instance named by the item's A id, and returns
        /// E/e/d only when a usable width was found.
        /// </summary>
        private static OpeningWidthAuthorityRecord BuildOpeningWidthAuthorityAuto(Document doc, OpeningVisibilityItem visibilityOwner, XYZ stationAxis)
        {
            OpeningWidthAuthorityRecord auth = new OpeningWidthAuthorityRecord();
            auth.A = visibilityOwner.A;
            auth.bio = GetOpeningMarkAuto(doc, visibilityOwner.A);
            auth.a = visibilityOwner.bfn;
            auth.biq = visibilityOwner.a;
            // The geometry span is taken from bfo/bfp in either order; bfo 12 and bfp 15 give C
            // 12, c 15, D 3.
            auth.C = Math.Min(visibilityOwner.bfo, visibilityOwner.bfp);
            auth.c = Math.Max(visibilityOwner.bfo, visibilityOwner.bfp);
            auth.D = auth.c - auth.C;

            ElementId openingInstanceId = GalroLiaElementIdCompat.Create(visibilityOwner.A);
            // When the element is missing or not a FamilyInstance, all parameter widths stay 0 and
            // the method returns at the "none" branch.
            FamilyInstance openingInst = doc != null ? doc.GetElement(openingInstanceId) as FamilyInstance : null;
            if (openingInst != null)
            {
                // Each width is tried in order FAMILY_WIDTH_PARAM, DOOR_WIDTH, then a parameter
                // named "Width"; a zero result (missing, non-double or non-positive) moves to the
                // next.
                auth.bir = ReadOpeningWidthParamAuto(openingInst.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM));
                if (auth.bir <= 0)
                {
                    auth.bir = ReadOpeningWidthParamAuto(openingInst.get_Parameter(BuiltInParameter.DOOR_WIDTH));
                }
                if (auth.bir <= 0)
                {
                    auth.bir = ReadOpeningWidthParamAuto(openingInst.LookupParameter("Width"));
                }

                // The type's parameters are read separately so an instance value can win over a
                // type value.
                FamilySymbol openingType = openingInst.Symbol;
                if (openingType != null)
                {
                    auth.bis = ReadOpeningWidthParamAuto(openingType.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM));
                    if (auth.bis <= 0)
                    {
                        auth.bis = ReadOpeningWidthParamAuto(openingType.get_Parameter(BuiltInParameter.DOOR_WIDTH));
                    }
                    if (auth.bis <= 0)
                    {
                        auth.bis = ReadOpeningWidthParamAuto(openingType.LookupParameter("Width"));
                    }
                }

                // The rough width is read by name only, first "Rough Width" then
                // "RoughOpeningWidth".
                auth.B = ReadOpeningWidthParamAuto(openingInst.LookupParameter("Rough Width"));
                if (auth.B <= 0)
                {
                    auth.B = ReadOpeningWidthParamAuto(openingInst.LookupParameter("RoughOpeningWidth"));
                }
            }

            auth.b = 0.0;

            // Precedence is instance width, then type width, then rough width; each must exceed
            // OpeningPairDedupTolFt to be chosen.
            if (auth.bir > OpeningPairDedupTolFt)
            {
                auth.F = auth.bir;
                auth.bix = "instance-Width";
            }
            else if (auth.bis > OpeningPairDedupTolFt)
            {
                auth.F = auth.bis;
                auth.bix = "type-Width";
            }
            else if (auth.B > OpeningPairDedupTolFt)
            {
                auth.F = auth.B;
                auth.bix = "rough-opening-Width";
            }
            else
            {
                auth.F = 0.0;
                auth.bix = "none";
                auth.biw = "no authoritative Width parameter";
                // Early return leaves d, E and e at their defaults; the caller sees F of 0 and
                // stops.
                return auth;
            }

            // Fallback centre is the middle of the geometry span, used when the instance has no
            // LocationPoint or no axis is given.
            double centreStation = 0.5 * (auth.C + auth.c);
            if (openingInst != null && stationAxis != null)
            {
                var openingLocPt = openingInst.Location as LocationPoint;
                if (openingLocPt != null && openingLocPt.Point != null)
                {
                    // The insert point is projected onto the axis, so the authoritative width is
                    // centred on the insert point and not on the geometry span.
                    centreStation = Flatten(openingLocPt.Point).DotProduct(stationAxis);
                }
            }

            auth.d = centreStation;
            // A centre of 20.0 and width 3.0 give E 18.5 and e 21.5.
            auth.E = centreStation - 0.5 * auth.F;
            auth.e = centreStation + 0.5 * auth.F;
            return auth;
        }

        /// <summary>
        /// Returns a width in internal units, with 0 standing for "not available" so callers can
        /// chain fallbacks with a single &lt;= 0 test.
        /// </summary>
        private static double ReadOpeningWidthParamAuto(Parameter p)
        {
            // Only double-stored parameters carry a length; integer or string parameters named
            // Width are treated as absent.
            if (p == null || p.StorageType != StorageType.Double)
            {
                return 0.0;
            }

            try
            {
                double value = p.AsDouble();
                // Zero and negative values collapse to 0 so they cannot be chosen as a width.
                return value > 0.0 ? value : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Writes authoritative and selected spans into the record, ordering each pair so argument
        /// order does not matter.
        /// </summary>
        private static void FillWidthAuthFromStations(OpeningWidthAuthorityRecord auth, double authStart, double authEnd, double selStart, double selEnd, string method)
        {
            if (auth == null)
            {
                return;
            }

            // With authority 13 and 10 passed in, E becomes 10, e 13, F 3 and d 11.5.
            auth.E = Math.Min(authStart, authEnd);
            auth.e = Math.Max(authStart, authEnd);
            auth.F = auth.e - auth.E;
            auth.d = 0.5 * (auth.E + auth.e);
            auth.f = Math.Min(selStart, selEnd);
            auth.G = Math.Max(selStart, selEnd);
            auth.g = auth.G - auth.f;
            auth.biu = method;
            // Validation uses the same four-tolerance test as the curtain face check, so for the
            // two curtain callers shown it always comes out true.
            auth.biv = Math.Abs(auth.g - auth.F) <= OpeningWidthTolFt * 4.0;
            auth.bix = "curtain-LocationCurve";
        }

        /// <summary>
        /// Draws two detail-line markers at authStart and authEnd along the station axis in the
        /// given plan and returns references to them for dimensioning.
        /// </summary>
        private static bool TryPlaceAuthoritativeMarkersAuto(
            Document doc,
            ViewPlan plan,
            long hostWallId,
            XYZ stationAxis,
            XYZ outwardDirection,
            double authStart,
            double authEnd,
            List<ElementId> markerIds,
            out Reference r0,
            out Reference r1,
            out XYZ p0,
            out XYZ p1)
        {
            r0 = null; r1 = null; p0 = null; p1 = null;
            // Without a document, view or axis no marker can be placed.
            if (doc == null || plan == null || stationAxis == null)
            {
                return false;
            }

            XYZ outward = outwardDirection;
            if (outward == null || outward.GetLength() < 1e-9)
            {
                // A missing or zero outward vector is replaced by the axis turned a quarter turn
                // in plan: axis (1,0,0) gives outward (0,1,0).
                outward = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
            }

            // When the host wall or its curve is missing the reference point stays at the origin
            // and markers lie on the axis line through the origin.
            XYZ wallRefPoint = XYZ.Zero;
            Wall hostWall = doc.GetElement(GalroLiaElementIdCompat.Create(hostWallId)) as Wall;
            if (hostWall != null)
            {
                var hostLoc = hostWall.Location as LocationCurve;
                if (hostLoc != null && hostLoc.Curve != null)
                {
                    XYZ ep0 = Flatten(hostLoc.Curve.GetEndPoint(0));
                    XYZ ep1 = Flatten(hostLoc.Curve.GetEndPoint(1));
                    wallRefPoint = (ep0 + ep1) * 0.5;
                }
            }

            // The station of the wall midpoint lets each marker point be found by sliding from the
            // midpoint along the axis, keeping the midpoint's offset across the axis.
            double wallStation = wallRefPoint.DotProduct(stationAxis);
            double aStart = Math.Min(authStart, authEnd);
            double aEnd = Math.Max(authStart, authEnd);
            // Midpoint (5,2,0), axis (1,0,0) and aStart 3 give wallStation 5 and p0Start (5,2,0) +
            // (1,0,0)*(3-5) = (3,2,0).
            XYZ p0Start = Flatten(wallRefPoint + stationAxis * (aStart - wallStation));
            XYZ p1End = Flatten(wallRefPoint + stationAxis * (aEnd - wallStation));

            // Both markers must be created; if either is null the method returns false without
            // adding ids to markerIds.
            DetailCurve m0 = TryCreateOpeningMarkerAuto(doc, plan, p0Start, outward);
            DetailCurve m1 = TryCreateOpeningMarkerAuto(doc, plan, p1End, outward);
            if (m0 == null || m1 == null)
            {
                return false;
            }

            // Ids are appended, not replaced, so the caller's list collects markers from every
            // opening handled.
            if (markerIds != null)
            {
                markerIds.Add(m0.Id);
                markerIds.Add(m1.Id);
            }

            // References are built on the marker curves so the dimension snaps to the lines, while
            // p0 and p1 give the station points.
            r0 = new Reference(m0);
            r1 = new Reference(m1);
            p0 = p0Start;
            p1 = p1End;
            return true;
        }

        /// <summary>
        /// Writes one block per opening to the log, converting every length with FtToMm and
        /// printing null strings as empty.
        /// </summary>
        private static void LogOpeningWidthAuthority(
            StringBuilder log,
            string sideName,
            OpeningWidthAuthorityRecord auth)
        {
            if (log == null || auth == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine("OPENING WIDTH AUTHORITY");
            log.AppendLine("-----------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("openingElementId=" + auth.A);
            log.AppendLine("openingMark=" + (auth.bio ?? string.Empty));
            log.AppendLine("openingType=" + (auth.a ?? string.Empty));
            log.AppendLine("hostWallId=" + auth.biq);
            log.AppendLine("instanceWidthMm=" + FtToMm(auth.bir));
            log.AppendLine("typeWidthMm=" + FtToMm(auth.bis));
            log.AppendLine("roughOpeningWidthMm=" + FtToMm(auth.B));
            // The b field is set to 0 by BuildOpeningWidthAuthorityAuto and is not changed by the
            // other methods shown.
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
            log.AppendLine("selectedReferenceWidthMm=" + FtToMm(auth.g));
            log.AppendLine("frameInflationMm=" + FtToMm(auth.H));
            log.AppendLine("frameGeometryRejected=" + (auth.bit ? "yes" : "no"));
            log.AppendLine("finalReferenceMethod=" + (auth.biu ?? string.Empty));
            log.AppendLine("validationPassed=" + (auth.biv ? "yes" : "no"));
            log.AppendLine("failureReason=" + (auth.biw ?? string.Empty));
            log.AppendLine("widthSource=" + (auth.bix ?? string.Empty));
        }

        // ------------------------------
        // Opening pair exterior face selection
        // ------------------------------
        private static FacadeTerminalTraceV5Auto SelectExteriorTerminalFace(
            Document doc,
            ViewPlan plan,
            string sideName,
            string role,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<Wall> candidateWalls,
            double rangeStart,
            double rangeEnd,
            bool wantMinimumStation,
            StringBuilder log)
        {
            // Picks, from the end faces of the candidate walls inside the station range, the one
            // at the lowest or highest station, and logs a block for every candidate it weighed.
            var candidates = new List<ExteriorWallFaceCandidateRecord>();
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

                double wallThickness = 0.0;
                try
                {
                    // A wall type width that cannot be read counts as 0, which turns off the
                    // one-thickness test below when no other thickness is known.
                    wallThickness = wall.WallType.Width;
                }
                catch
                {
                    wallThickness = 0.0;
                }

                // Every face from CollectVerticalStationFacesAuto is checked; rangeStart and
                // rangeEnd are not used in this filtering.
                var facesOnWall = CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
                foreach (var f in facesOnWall)
                {
                    if (f == null || f.A == null) continue;
                    // References that belong to an opening element are dropped so only wall faces
                    // remain.
                    if (IsOpeningElementReference(doc, f.A)) continue;

                    XYZ normal;
                    XYZ centroid;
                    TryGetFaceNormalAndCentroid(doc, f.A, wall, out normal, out centroid);
                    // Without a computed centroid the face's own bgy point is used for the outside
                    // test and the log.
                    if (centroid == null) centroid = f.bgy;

                    // Only end faces qualify: a face whose plan normal does not run along the
                    // station axis is skipped.
                    if (normal != null)
                    {
                        XYZ normalXY = new XYZ(normal.X, normal.Y, 0.0);
                        if (normalXY.GetLength() > 1e-9)
                        {
                            normalXY = normalXY.Normalize();
                            // Uses the absolute dot product so faces pointing either way along the
                            // axis pass; a face whose normal is missing or has no plan part is
                            // kept.
                            double normalDotStation = Math.Abs(normalXY.DotProduct(stationAxis));
                            if (normalDotStation < OrthoWallEndFaceNormalDotMin)
                            {
                                continue;
                            }
                        }
                    }

                    string outsideResult;
                    // The outside test result and its text are stored on the candidate for the log
                    // and the returned trace; the pick below orders only by station.
                    bool cleanOutside = ValidateOutsideTestPoint(
                        doc,
                        plan,
                        stationAxis,
                        outwardDirection,
                        wall,
                        f.bgx,
                        centroid,
                        normal,
                        wantMinimumStation,
                        out outsideResult);

                    candidates.Add(new ExteriorWallFaceCandidateRecord
                    {
                        Wall = wall,
                        EndFace = f,
                        FaceNormal = normal,
                        FaceCentroid = centroid,
                        WallThickness = wallThickness,
                        OutsideTestResult = outsideResult,
                        bjs = cleanOutside
                    });
                }
            }

            // No usable faces means no terminal; the caller gets null.
            if (candidates.Count == 0)
            {
                return null;
            }

            // A face of the selected wall lying one wall thickness away from the current pick
            // is that wall's inner face; the exterior-most of the two is kept.
            L selected = wantMinimumStation
                ? candidates.OrderBy(f => f.EndFace.bgx).First()
                : candidates.OrderByDescending(f => f.EndFace.bgx).First();
            // The first pick is the extreme bgx; each other face of the same wall is then compared
            // by distance. With wantMinimumStation, a pick at 10.0 and a same-wall face at 10.8 on
            // a 0.8 thick wall differ by one thickness, and the 10.8 face is marked as the inner
            // face.
            foreach (var face in candidates)
            {
                if (face.Wall == null || selected.Wall == null) continue;
                long faceWallId = GalroLiaElementIdCompat.GetValue(face.Wall.Id);
                long selectedWallId = GalroLiaElementIdCompat.GetValue(selected.Wall.Id);

                if (faceWallId == selectedWallId && face != selected)
                {
                    double dx = Math.Abs(face.EndFace.bgx - selected.EndFace.bgx);
                    // The candidate's own thickness is used first, falling back to the selected
                    // wall's, so a 0 from a failed read does not stop the match.
                    double epsilon = (face.WallThickness > 1e-9 ? face.WallThickness : selected.WallThickness);
                    if (epsilon > 1e-9 && Math.Abs(dx - epsilon) <= WallThicknessMatchTolFt)
                    {
                        if (wantMinimumStation ? face.EndFace.bgx > selected.EndFace.bgx : face.EndFace.bgx < selected.EndFace.bgx)
                        {
                            face.RejectionReason = "terminal candidate lies one wall thickness inside the exterior façade end";
                        }
                        else
                        {
                            // The same-wall candidate is the true exterior terminal; demote the
                            // previous selection and prefer the new one.
                            selected.RejectionReason = "terminal candidate lies one wall thickness inside the exterior façade end";
                            selected = face;
                        }
                    }
                }
            }

            foreach (var face in candidates)
            {
                bool isSelected = object.ReferenceEquals(face, selected);
                string reason = face.RejectionReason;
                // Candidates that lost without a thickness reason get a generic reason naming the
                // minimum or maximum rule.
                if (!isSelected && string.IsNullOrEmpty(reason))
                {
                    reason = wantMinimumStation
                        ? "not the minimum exterior end-face station"
                        : "not the maximum exterior end-face station";
                }

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING TERMINAL EXTERIOR-FACE RESOLUTION");
                    log.AppendLine("-----------------------------------------");
                    log.AppendLine("side=" + sideName);
                    log.AppendLine("terminalRole=" + role);
                    log.AppendLine("candidateWallId=" + GalroLiaElementIdCompat.GetValue(face.Wall.Id));
                    log.AppendLine("candidateReferenceElementId=" + GalroLiaElementIdCompat.GetValue(face.EndFace.A.ElementId));
                    log.AppendLine("candidateStableRepresentation=" + StableRefAuto(doc, face.EndFace.A));
                    log.AppendLine("candidateStationMm=" + FtToMm(face.EndFace.bgx));
                    log.AppendLine("candidateFaceNormal=" + (face.FaceNormal != null ? FormatXyz(face.FaceNormal) : "n/a"));
                    log.AppendLine("candidateFaceCentroid=" + (face.FaceCentroid != null ? FormatXyz(face.FaceCentroid) : "n/a"));
                    log.AppendLine("wallThicknessMm=" + FtToMm(face.WallThickness));
                    log.AppendLine("candidateIsWallReference=yes");
                    log.AppendLine("candidateIsOpeningReference=no");
                    log.AppendLine("outsideTestResult=" + face.bjr);
                    log.AppendLine("selected=" + (isSelected ? "yes" : "no"));
                    // The inner-face flag is printed only when the reason text mentions wall
                    // thickness, so it tracks the reason set in the loop above.
                    if (!isSelected && !string.IsNullOrEmpty(reason) && reason.IndexOf("wall thickness", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log.AppendLine("innerFaceRejected=yes");
                    }
                    log.AppendLine("rejectionReason=" + (isSelected ? "" : reason));
                }
            }

            // The trace records the chosen wall, reference, station, normal and centroid; the
            // method text and the three flags are fixed for every pick this method returns.
            FacadeTerminalTraceV5Auto outFace = new FacadeTerminalTraceV5Auto
            {
                A = role,
                bhb = GalroLiaElementIdCompat.GetValue(selected.Wall.Id),
                bhc = selected.EndFace.A,
                a = StableRefAuto(doc, selected.EndFace.A),
                bhd = selected.EndFace.bgx,
                FaceNormal = selected.FaceNormal,
                bhf = selected.FaceCentroid,
                bhg = true,
                OutsideTestResult = selected.OutsideTestResult,
                b = "extreme-exterior-end-face-station",
                bhh = true,
                bhi = false
            };

            return outFace;
        }

        // ------------------------------
        // BEARING COMPOSITION FOR OPENING PROJECTIONS
        // ------------------------------
        private static List<OpeningRunV5Auto> BuildOpeningBearingRunsAuto(
            PerimeterVisibilityResultV5 visibility,
            StringBuilder log,
            string sideName)
        {
            // Groups the facade runs into opening runs and marks which of them carry accepted
            // openings; an empty list is returned when there is no visibility data.
            var runs = new List<OpeningRunV5Auto>();
            if (visibility == null || visibility.Runs == null)
            {
                return runs;
            }

            int runId = 0;
            // Only runs with d set are kept, ordered by E, so run ids count from 1 in that order.
            var normalFacades = visibility.Runs
                .Where(f => f != null && f.d)
                .OrderBy(f => f.E)
                .ToList();

            foreach (var facade in normalFacades)
            {
                runId++;

                double stationMin = Math.Min(facade.StartStation, facade.EndStation);
                double stationMax = Math.Max(facade.StartStation, facade.EndStation);

                List<long> hostDeps = new List<long>();
                if (visibility.Openings != null)
                {
                    foreach (var op in visibility.Openings)
                    {
                        // An opening counts for a run only if bfs is set, its a value equals the
                        // run's WallId and its centre falls inside the run's station range.
                        if (op == null || !op.bfs) continue;
                        if (op.a != facade.WallId) continue;

                        double opStart = Math.Min(op.bfo, op.bfp);
                        double opEnd = Math.Max(op.bfo, op.bfp);
                        double opCentre = 0.5 * (opStart + opEnd);

                        // The range is widened by OrthoVisibilityTolFt on both ends: for a run 0
                        // to 10, an opening spanning 9.5 to 11 has centre 10.25 and counts only
                        // when the tolerance is at least 0.25.
                        if (opCentre >= stationMin - OrthoVisibilityTolFt &&
                            opCentre <= stationMax + OrthoVisibilityTolFt)
                        {
                            hostDeps.Add(op.A);
                        }
                    }
                }

                // Normal wall facades are bearing ONLY when at least one accepted opening is
                // fully visible and host-dependent. Do not synthesise bearing from visibility-only,
                // wall side, or wall bounds evidence.
                var run = new OpeningRunV5Auto
                {
                    A = runId,
                    SideName = sideName,
                    biz = new List<long> { facade.WallId },
                    bja = stationMin,
                    a = stationMax,
                    B = facade.Depth,
                    bjb = hostDeps.Distinct().ToList(),
                    bjc = hostDeps.Distinct().Count(),
                    bjk = true,
                    bjm = hostDeps.Count > 0 ? "OpeningBearingExteriorFacadeRun" : "VisibilityOnlyProjection"
                };

                // A count above 0 implies hostDeps was filled, which implies visibility.Openings
                // is not null, so the query below cannot see a null list.
                if (run.bjc > 0)
                {
                    var hostedOpenings = visibility.Openings.Where(op => op != null && run.bjb.Contains(op.A)).ToList();
                    // The hosted extent runs from the lowest to the highest bfo/bfp across the
                    // run's openings; openings at 2 to 4 and 6 to 9 give c 2 and D 9, copied into
                    // b and C.
                    run.c = hostedOpenings.Min(op => Math.Min(op.bfo, op.bfp));
                    run.D = hostedOpenings.Max(op => Math.Max(op.bfo, op.bfp));
                    run.b = run.c;
                    run.C = run.D;
                    run.CarriesAcceptedOpenings = true;
                    run.bjn = "run carries accepted FullyVisible opening(s)";
                }
                else
                {
                    // Runs without host-dependent openings keep their station range but leave the
                    // opening extent fields unset.
                    run.CarriesAcceptedOpenings = false;
                    run.bjn = "projection carries no accepted visible opening";
                }

                runs.Add(run);
            }

            return runs;
        }
    } // end class
} // end namespace
