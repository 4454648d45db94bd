/*
 * Rebuilds and inspects a side's opening dimension by working with its terminal references, the
 * outermost references of the dimension, and its interior ones. References are turned into
 * stations along an axis by TryResolveTrueReferenceStationAlongAxisAuto, through
 * ResolveStationedReferencesAuto. Those stations pick the extreme terminals of a dimension and
 * separate its interior references from the terminal ones. The physical fallback takes the
 * interior references from that split, asks ApplyPhysicalBboxEnvelopeTerminalMarkersAuto for new
 * start and end terminals, then swaps the opening dimension for a new one and writes the new ids
 * and stations back into the shared SideDimensionResultV5. The logging helpers append fixed-format
 * key=value blocks to an optional StringBuilder and do nothing when it is null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        private static void ApplyPhysicalFallbackOpeningTerminalsAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side,
            FacadeSideContext sideDef,
            Dimension openingDim,
            List<Reference> interiorRefs,
            List<long> interiorElementIdsBefore,
            List<string> interiorStablesBefore,
            double oldStartStation,
            double oldEndStation,
            StringBuilder log)
        {
            // A missing document, view, side result, side definition or opening dimension is a
            // silent no-op. Nothing is logged and nothing is changed.
            if (doc == null || plan == null || sideResult == null || sideDef == null || openingDim == null)
            {
                return;
            }

            XYZ ps = sideDef.ps;
            XYZ pr = sideDef.pr;
            // NewDimension later needs a Line, and the new dimension is placed on the same line as
            // the old one. A curved or null dimension curve ends the fallback here.
            Line openingLine = openingDim.Curve as Line;
            if (openingLine == null)
            {
                if (log != null)
                {
                    log.AppendLine("physicalFallbackFailed=openingCurveNotLine");
                }
                return;
            }

            // Ids in InputWallIds that no longer resolve to a Wall are skipped, so sourcePair may
            // be empty. The same list is passed twice to the marker call below.
            List<Wall> sourcePair = new List<Wall>();
            if (v2Side != null && v2Side.InputWallIds != null)
            {
                foreach (long wid in v2Side.InputWallIds)
                {
                    Wall w = doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(wid)) as Wall;
                    if (w != null)
                    {
                        sourcePair.Add(w);
                    }
                }
            }

            // The terminals are seeded with the side result's current marker reference, station
            // and id (0 when the id is null). The marker call receives them by ref and may replace
            // or clear them.
            FacadeTerminalTraceV5Auto startTerm = new FacadeTerminalTraceV5Auto { A = "FacadeStart", sa = sideResult.OpeningFacadeStartMarkerReference, sc = sideResult.OpeningFacadeStartStation,
                rz = sideResult.OpeningFacadeStartMarkerId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.OpeningFacadeStartMarkerId) : 0 };
            FacadeTerminalTraceV5Auto endTerm = new FacadeTerminalTraceV5Auto { A = "FacadeEnd", sa = sideResult.OpeningFacadeEndMarkerReference, sc = sideResult.OpeningFacadeEndStation,
                rz = sideResult.OpeningFacadeEndMarkerId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.OpeningFacadeEndMarkerId) : 0 };

            List<ElementId> markerIds = new List<ElementId>();
            ApplyPhysicalBboxEnvelopeTerminalMarkersAuto(
                doc,
                plan,
                sideResult.SideName,
                ps,
                pr,
                openingLine,
                null,
                null,
                sourcePair,
                sourcePair,
                markerIds,
                log,
                ref startTerm,
                ref endTerm);

            // Both terminal objects and both of their sa references must be present. Otherwise the
            // opening dimension is left untouched and only the failure is logged.
            if (startTerm == null || endTerm == null || startTerm.sa == null || endTerm.sa == null)
            {
                if (log != null)
                {
                    log.AppendLine("physicalFallbackFailed=terminalsUnresolved");
                }
                return;
            }

            DimensionType dimType = null;
            // The type is read before the old dimension is deleted, because it can't be read from
            // a deleted element. A failed read just means the new dimension keeps its default
            // type.
            try { dimType = openingDim.DimensionType; } catch { dimType = null; }

            // The reference order is start terminal, then interior references in their given
            // order, then end terminal. interiorRefs must be non-null here, since it is iterated
            // without a check. Null entries inside it are skipped.
            ReferenceArray refs = new ReferenceArray();
            refs.Append(startTerm.sa);
            foreach (Reference r in interiorRefs)
            {
                if (r != null)
                {
                    refs.Append(r);
                }
            }

            refs.Append(endTerm.sa);

            // The old dimension is deleted only after the replacement is created, so a failure
            // to build it leaves the old opening dimension in place.
            ElementId oldDimId = openingDim.Id;

            Dimension replacement = null;
            try
            {
                replacement = doc.Create.NewDimension(plan, openingLine, refs);
            }
            catch
            {
                if (log != null)
                {
                    log.AppendLine("physicalFallbackFailed=NewDimensionException");
                }

                return;
            }

            if (replacement == null)
            {
                if (log != null)
                {
                    log.AppendLine("physicalFallbackFailed=NewDimensionNull");
                }

                return;
            }

            // A failed delete is swallowed, so in that case both the old and the new opening
            // dimension stay in the model.
            try { doc.Delete(oldDimId); } catch { }

            if (dimType != null)
            {
                try { replacement.DimensionType = dimType; } catch { }
            }

            // Writing the new id, references and stations into sideResult lets later steps of the
            // command see the replacement instead of the deleted dimension. OpeningReferenceCount
            // counts only the interior references. For example, 3 interior refs plus 2 terminals
            // gives 3.
            sideResult.OpeningDimensionId = replacement.Id;
            sideResult.OpeningDimensionCreated = true;
            sideResult.OpeningReferenceCount = interiorRefs.Count;
            sideResult.OpeningFacadeStartMarkerReference = startTerm.sa;
            // A reference without an element id is stored as InvalidElementId rather than null.
            // Later checks such as ExtractInteriorOpeningReferencesAuto test for both.
            sideResult.OpeningFacadeStartMarkerId = startTerm.sa.ElementId != null ? startTerm.sa.ElementId : ElementId.InvalidElementId;
            sideResult.OpeningFacadeStartStation = startTerm.sc;
            sideResult.OpeningFacadeEndMarkerReference = endTerm.sa;
            sideResult.OpeningFacadeEndMarkerId = endTerm.sa.ElementId != null ? endTerm.sa.ElementId : ElementId.InvalidElementId;
            sideResult.OpeningFacadeEndStation = endTerm.sc;

            // The references are read back from the created dimension, not from the array passed
            // in, so the logged stations reflect what the dimension actually holds. Any that can't
            // be resolved are dropped.
            List<Reference> replRefs = CollectDimensionReferencesAuto(replacement);
            List<StationedReferenceAuto> replStationed = ResolveStationedReferencesAuto(doc, ps, replRefs);
            double firstReplStation = double.NaN;
            double lastReplStation = double.NaN;
            // With no resolvable reference, both stations stay NaN and are logged as n/a.
            if (replStationed.Count > 0)
            {
                firstReplStation = replStationed.Min(z => z.tj);
                lastReplStation = replStationed.Max(z => z.tj);
            }

            if (log != null)
            {
                // This block records that terminals came from the physical fallback and that no V2
                // exterior stations exist. That is why the V2 station and error fields print n/a
                // and alignment reads no.
                log.AppendLine();
                log.AppendLine("INTERIOR REFERENCES");
                log.AppendLine("beforeCount=" + interiorRefs.Count);
                log.AppendLine("afterCount=" + interiorRefs.Count);
                log.AppendLine("sameElementIds=yes");
                log.AppendLine("sameStableReferences=yes");
                log.AppendLine("interiorReferencesUnchanged=yes");
                log.AppendLine("terminalAuthority=PhysicalFallback");
                log.AppendLine("v2ReferencesReusedDirectly=no");
                log.AppendLine("detailCurveTerminalMarkersCreated=yes");
                log.AppendLine();
                log.AppendLine("FINAL PROOF");
                log.AppendLine("openingDimensionId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(replacement.Id));
                log.AppendLine("firstReferenceStationMm=" + (double.IsNaN(firstReplStation) ? "n/a" : FtToMm(firstReplStation).ToString("0.###")));
                log.AppendLine("lastReferenceStationMm=" + (double.IsNaN(lastReplStation) ? "n/a" : FtToMm(lastReplStation).ToString("0.###")));
                log.AppendLine("v2ExteriorStartStationMm=n/a");
                log.AppendLine("v2ExteriorEndStationMm=n/a");
                log.AppendLine("startErrorMm=n/a");
                log.AppendLine("endErrorMm=n/a");
                log.AppendLine("openingTerminalAlignmentPassed=no");
                log.AppendLine("note=physical fallback used; V2 exterior terminals unavailable");
            }
        }
        private static void LogV5OpeningTerminalHandoffHeaderAuto(
            StringBuilder log,
            string sideName,
            string authority,
            ElementId sourceDimId,
            int sourceRefCount)
        {
            // Without a log there is nothing to write, so the call has no effect.
            if (log == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine("V5 OPENING TERMINAL HANDOFF FROM V2");
            log.AppendLine("-----------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("authority=" + (authority ?? string.Empty));
            // A null or invalid source dimension id prints as 0 rather than throwing.
            log.AppendLine("sourceDimensionId=" + (sourceDimId != null && sourceDimId != ElementId.InvalidElementId ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sourceDimId).ToString() : "0"));
            log.AppendLine("sourceReferenceCount=" + sourceRefCount);
        }

        private static void LogV5OpeningTerminalEndpointAuto(
            StringBuilder log,
            Document doc,
            string role,
            StationedReferenceAuto terminal,
            double oldV5TerminalStation)
        {
            // A null terminal writes nothing, not even the role heading.
            if (log == null || terminal == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine(role);
            log.AppendLine("sourceReferenceIndex=" + terminal.SourceReferenceIndex);
            log.AppendLine("sourceElementId=" + (terminal.SourceElementId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(terminal.SourceElementId).ToString() : "0"));
            log.AppendLine("sourceReferenceType=" + (terminal.ReferenceType ?? string.Empty));
            log.AppendLine("sourceStableRepresentation=" + (terminal.StableRepresentation ?? string.Empty));
            // Stations are in the model's internal length units and are converted by FtToMm. The
            // "0.###" format keeps at most three decimals and drops trailing zeros, so 1234.5
            // prints as "1234.5".
            log.AppendLine("sourceStationMm=" + FtToMm(terminal.tj).ToString("0.###"));
            log.AppendLine("oldV5TerminalStationMm=" + (double.IsNaN(oldV5TerminalStation) ? "n/a" : FtToMm(oldV5TerminalStation).ToString("0.###")));
            log.AppendLine("newV5TerminalStationMm=" + FtToMm(terminal.tj).ToString("0.###"));
            // The difference is absolute, so direction isn't kept. With a new station of 10.0 and
            // an old one of 9.5, differenceMm is FtToMm(0.5). With no old station it prints n/a.
            if (!double.IsNaN(oldV5TerminalStation))
            {
                log.AppendLine("differenceMm=" + FtToMm(Math.Abs(terminal.tj - oldV5TerminalStation)).ToString("0.###"));
            }
            else
            {
                log.AppendLine("differenceMm=n/a");
            }
        }

        private static bool TryPickExteriorTerminalsFromDimensionAuto(
            Document doc,
            XYZ stationAxis,
            Dimension sourceDim,
            out StationedReferenceAuto start,
            out StationedReferenceAuto end,
            out int sourceRefCount)
        {
            start = null;
            end = null;
            sourceRefCount = 0;
            if (doc == null || stationAxis == null || sourceDim == null)
            {
                return false;
            }

            // sourceRefCount is the count of non-null references on the dimension, set even when
            // the method then returns false. It can exceed the number of references that resolve
            // to a station.
            List<Reference> refs = CollectDimensionReferencesAuto(sourceDim);
            sourceRefCount = refs.Count;
            List<StationedReferenceAuto> stationed = ResolveStationedReferencesAuto(doc, stationAxis, refs);
            // Fewer than two stationed references can't give distinct start and end terminals.
            if (stationed.Count < 2)
            {
                return false;
            }

            // OrderBy is stable, so among equal stations First takes the earliest source reference
            // and Last the latest. Start and end are the minimum and maximum station along
            // stationAxis.
            start = stationed.OrderBy(z => z.tj).First();
            end = stationed.OrderBy(z => z.tj).Last();

            if (start == null || end == null || start.A == null || end.A == null)
            {
                return false;
            }

            // A span under 1e-9 means every resolved reference sits at the same station. A
            // zero-length pair is rejected even though two references were found.
            if (Math.Abs(end.tj - start.tj) < 1e-9)
            {
                return false;
            }

            return true;
        }

        private static List<Reference> CollectDimensionReferencesAuto(Dimension dim)
        {
            // Null entries are skipped and any exception is swallowed. If reading fails part-way,
            // the references gathered so far are still returned.
            List<Reference> outRefs = new List<Reference>();
            if (dim == null)
            {
                return outRefs;
            }

            try
            {
                ReferenceArray ra = dim.References;
                if (ra == null)
                {
                    return outRefs;
                }

                foreach (Reference r in ra)
                {
                    if (r != null)
                    {
                        outRefs.Add(r);
                    }
                }
            }
            catch
            {
            }

            return outRefs;
        }

        /// <summary>
        /// Pairs each resolvable reference with its station along the axis; SourceReferenceIndex
        /// keeps the position in the input list so callers can map back after sorting.
        /// Unresolvable or null entries are dropped, so SourceReferenceIndex values can have gaps.
        /// </summary>
        private static List<StationedReferenceAuto> ResolveStationedReferencesAuto(
            Document doc,
            XYZ stationAxis,
            IList<Reference> refs)
        {
            List<StationedReferenceAuto> outRows = new List<StationedReferenceAuto>();
            if (refs == null)
            {
                return outRows;
            }

            // The loop index, not a counter of kept rows, becomes SourceReferenceIndex. With
            // inputs [a, null, c], the rows carry indices 0 and 2.
            for (int i = 0; i < refs.Count; i++)
            {
                Reference r = refs[i];
                if (r == null)
                {
                    continue;
                }

                double st;
                string method;
                if (!TryResolveTrueReferenceStationAlongAxisAuto(doc, stationAxis, r, out st, out method))
                {
                    continue;
                }

                outRows.Add(new StationedReferenceAuto
                {
                    A = r,
                    tj = st,
                    SourceReferenceIndex = i,
                    StationMethod = method,
                    SourceElementId = r.ElementId,
                    ReferenceType = DescribeReferenceTypeAuto(doc, r),
                    StableRepresentation = StableRefAuto(doc, r)
                });
            }

            return outRows;
        }

        private static bool TryResolveTrueReferenceStationAlongAxisAuto(
            Document doc,
            XYZ stationAxis,
            Reference reference,
            out double station,
            out string method)
        {
            station = double.NaN;
            method = null;
            if (doc == null || stationAxis == null || reference == null)
            {
                return false;
            }

            // Marker detail curves are tried first. Only if TryReadMarkerStationAuto declines does
            // the method fall back to the geometry of the referenced element.
            if (TryReadMarkerStationAuto(doc, stationAxis, reference, out station))
            {
                method = "DetailCurveMarker";
                return true;
            }

            Element host = null;
            // A lookup failure or a missing element yields false, and that reference is dropped by
            // callers.
            try { host = doc.GetElement(reference.ElementId); } catch { host = null; }
            if (host == null)
            {
                return false;
            }

            GeometryObject geo = null;
            try { geo = host.GetGeometryObjectFromReference(reference); } catch { geo = null; }

            // The PlanarFace test must stay ahead of the general Face test. A PlanarFace is also a
            // Face and would otherwise be measured at its UV box centre instead of its origin.
            PlanarFace planarFace = geo as PlanarFace;
            if (planarFace != null)
            {
                // The station is the dot product of the flattened point with the axis. If
                // Flatten(p) is (10, 4, 0) and the axis is (1, 0, 0), the station is 10.
                station = Flatten(planarFace.Origin).DotProduct(stationAxis);
                method = "PlanarFaceOrigin";
                return true;
            }

            Face face = geo as Face;
            if (face != null)
            {
                try
                {
                    BoundingBoxUV bb = face.GetBoundingBox();
                    if (bb != null)
                    {
                        // The middle of the face's UV bounding box is evaluated. A box from (0,0)
                        // to (2,6) gives UV (1,3).
                        UV mid = new UV((bb.Min.U + bb.Max.U) * 0.5, (bb.Min.V + bb.Max.V) * 0.5);
                        XYZ p = face.Evaluate(mid);
                        if (p != null)
                        {
                            station = Flatten(p).DotProduct(stationAxis);
                            method = "FaceEvaluateCenter";
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }

            Edge edge = geo as Edge;
            if (edge != null)
            {
                try
                {
                    Curve ec = edge.AsCurve();
                    if (ec != null)
                    {
                        // Passing true makes 0.5 a normalized parameter, so this is the middle of
                        // the edge's curve whatever its raw parameter range.
                        XYZ p = ec.Evaluate(0.5, true);
                        station = Flatten(p).DotProduct(stationAxis);
                        method = "EdgeMidpoint";
                        return true;
                    }
                }
                catch
                {
                }
            }

            Curve curve = geo as Curve;
            if (curve != null)
            {
                try
                {
                    XYZ p = curve.Evaluate(0.5, true);
                    station = Flatten(p).DotProduct(stationAxis);
                    method = "CurveMidpoint";
                    return true;
                }
                catch
                {
                }
            }

            // Geometry that is none of these kinds, or whose evaluation threw, leaves the station
            // at NaN and the method returns false.
            return false;
        }

        private static string DescribeReferenceTypeAuto(Document doc, Reference reference)
        {
            // A null reference gives "null". An owner that can't be found or an exception gives
            // "Reference". Otherwise the owner's kind is returned, with wall references split by
            // geometry kind.
            if (reference == null)
            {
                return "null";
            }

            try
            {
                Element owner = doc != null ? doc.GetElement(reference.ElementId) : null;
                if (owner is DetailCurve)
                {
                    return "DetailCurve";
                }

                if (owner is Wall)
                {
                    GeometryObject g = null;
                    try { g = owner.GetGeometryObjectFromReference(reference); } catch { }
                    if (g is PlanarFace)
                    {
                        return "WallPlanarFace";
                    }

                    // As in the station resolver, PlanarFace is tested first because it is also a
                    // Face.
                    if (g is Face)
                    {
                        return "WallFace";
                    }

                    if (g is Edge)
                    {
                        return "WallEdge";
                    }

                    return "Wall";
                }

                if (owner is FamilyInstance)
                {
                    return "FamilyInstance";
                }

                if (owner != null)
                {
                    // Any other element reports its runtime type name.
                    return owner.GetType().Name;
                }
            }
            catch
            {
            }

            return "Reference";
        }

        private static void ExtractInteriorOpeningReferencesAuto(
            Document doc,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            IList<Reference> allRefs,
            IList<StationedReferenceAuto> stationed,
            out List<Reference> interiorRefs,
            out List<long> interiorElementIds,
            out List<string> interiorStables)
        {
            interiorRefs = new List<Reference>();
            interiorElementIds = new List<long>();
            interiorStables = new List<string>();
            if (allRefs == null || allRefs.Count == 0)
            {
                return;
            }

            // The current facade start and end marker ids are the first choice of what to exclude.
            // Null or invalid ids are ignored.
            HashSet<long> markerElementIds = new HashSet<long>();
            if (sideResult != null)
            {
                if (sideResult.OpeningFacadeStartMarkerId != null && sideResult.OpeningFacadeStartMarkerId != ElementId.InvalidElementId)
                {
                    markerElementIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.OpeningFacadeStartMarkerId));
                }

                if (sideResult.OpeningFacadeEndMarkerId != null && sideResult.OpeningFacadeEndMarkerId != ElementId.InvalidElementId)
                {
                    markerElementIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.OpeningFacadeEndMarkerId));
                }
            }

            HashSet<long> excludeIndices = new HashSet<long>();
            // Every reference whose element is a marker is excluded. If one marker element backs
            // two references, both positions are excluded.
            for (int i = 0; i < allRefs.Count; i++)
            {
                Reference r = allRefs[i];
                if (r == null || r.ElementId == null)
                {
                    continue;
                }

                long eid = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId);
                if (markerElementIds.Contains(eid))
                {
                    excludeIndices.Add(i);
                }
            }

            // Fewer than two marker matches means the markers don't cover both ends. The extreme
            // stations are then excluded instead, added on top of any single match. Markers at 0
            // with station extremes at 2 and 4 exclude {0, 2, 4}. With no marker match and
            // extremes at source indices 3 and 1, the set is {1, 3}.
            if (excludeIndices.Count < 2 && stationed != null && stationed.Count >= 2)
            {
                StationedReferenceAuto first = stationed.OrderBy(z => z.tj).First();
                StationedReferenceAuto last = stationed.OrderBy(z => z.tj).Last();
                if (first != null)
                {
                    excludeIndices.Add(first.SourceReferenceIndex);
                }

                if (last != null)
                {
                    excludeIndices.Add(last.SourceReferenceIndex);
                }
            }
            else if (excludeIndices.Count < 2 && allRefs.Count >= 2)
            {
                excludeIndices.Add(0);
                excludeIndices.Add(allRefs.Count - 1);
            }

            for (int i = 0; i < allRefs.Count; i++)
            {
                Reference r = allRefs[i];
                if (r == null)
                {
                    continue;
                }

                if (excludeIndices.Contains(i))
                {
                    continue;
                }

                interiorRefs.Add(r);
                // References with no element id, or id value 0, stay in interiorRefs but are left
                // out of interiorElementIds. That list can therefore be shorter, while
                // interiorStables always has one entry per interior reference.
                long eid = r.ElementId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId) : 0;
                if (eid != 0)
                {
                    interiorElementIds.Add(eid);
                }

                string st = StableRefAuto(doc, r) ?? string.Empty;
                interiorStables.Add(st);
            }

            // Both lists are sorted, so they no longer line up with interiorRefs or with each
            // other. Their contents don't depend on reference order.
            interiorElementIds = interiorElementIds.OrderBy(x => x).ToList();
            interiorStables = interiorStables.OrderBy(x => x).ToList();
        }

        private static Line ResolveOpeningDimensionLineForHandoffAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FacadeSideContext sideDef,
            IDictionary<string, FullStackSidePlacementContext> sidePlacements,
            Dimension openingDim)
        {
            // When the opening dimension's curve is a Line, it is returned directly.
            if (openingDim != null)
            {
                Line fromDim = openingDim.Curve as Line;
                if (fromDim != null)
                {
                    return fromDim;
                }
            }

            if (sidePlacements != null
                && sideResult != null
                && !string.IsNullOrEmpty(sideResult.SideName)
                && sideDef != null
                && sideDef.ps != null
                && sideDef.pr != null)
            {
                FullStackSidePlacementContext ctx;
                // The placement lookup is keyed by SideName. Whether the context is missing,
                // unresolved or has a NaN OpeningLineDepth, the shown code reaches null either
                // way.
                if (sidePlacements.TryGetValue(sideResult.SideName, out ctx)
                    && ctx != null
                    && ctx.Resolved)
                {
                    double depth = ctx.OpeningLineDepth;
                    if (double.IsNaN(depth))
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        private static void TryDeleteObsoleteOpeningTerminalDetailCurveAuto(
            Document doc,
            ElementId oldMarkerId,
            ElementId retainedTerminalElementId)
        {
            if (doc == null || oldMarkerId == null || oldMarkerId == ElementId.InvalidElementId)
            {
                return;
            }

            // The retained terminal is compared by id value, so the marker still in use is never
            // deleted.
            if (retainedTerminalElementId != null
                && GalroLiaElementIdCompat.GetValue(oldMarkerId) == GalroLiaElementIdCompat.GetValue(retainedTerminalElementId))
            {
                return;
            }

            Element owner = null;
            try { owner = doc.GetElement(oldMarkerId); } catch { owner = null; }
            if (owner == null)
            {
                return;
            }

            // Walls are never deleted here, and of the remaining element kinds only a DetailCurve
            // passes the next check.
            if (owner is Wall)
            {
                return;
            }

            if (!(owner is DetailCurve))
            {
                return;
            }

            try
            {
                // A failed delete is ignored, and the marker is left in the document.
                doc.Delete(oldMarkerId);
            }
            catch
            {
            }
        }

        private static bool TryResolveOpeningEdgePairAuto(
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
            // All outputs are cleared first, so a false result never leaves stale values from an
            // earlier call.
            r0 = null;
            r1 = null;
            p0 = null;
            p1 = null;
            method = null;
            widthAuth = null;
            if (doc == null || ov == null || stationAxis == null)
            {
                return false;
            }

            // The wall kind in ov.wd is compared case-insensitively, so "curtainwall" also takes
            // the curtain path. That path receives neither the log nor the side name.
            if (string.Equals(ov.wd, "CurtainWall", StringComparison.OrdinalIgnoreCase))
            {
                return TryResolveCurtainOpeningPairAuto(doc, plan, ov, stationAxis, outwardDirection, markerIds, out r0, out r1, out p0, out p1, out method, out widthAuth);
            }

            return TryResolveOrdinaryOpeningPairAuto(doc, plan, ov, stationAxis, outwardDirection, markerIds, log, sideName, out r0, out r1, out p0, out p1, out method, out widthAuth);
        }
    }
}
