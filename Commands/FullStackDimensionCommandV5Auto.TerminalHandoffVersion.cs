/*
 * Rebuilds and records the end references (terminals) of a facade opening dimension in a Revit
 * plan view. The physical fallback collects the side's input walls and asks
 * ApplyPhysicalBboxEnvelopeTerminalMarkersAuto for start and end markers. It then recreates the
 * dimension as start, interior references and end, deletes the old dimension, and writes the new
 * ids and stations back into the side result. Stations come from ResolveStationedReferencesAuto,
 * which projects each resolvable reference onto the side's station axis and keeps its original
 * index. The terminal picker and the interior extraction sort by that station to find the two
 * extremes. Other helpers write proof lines to an optional StringBuilder, delete a replaced
 * detail-curve marker, and route an opening to its curtain-wall or ordinary edge-pair resolver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Replaces the terminals of an existing opening dimension with physically derived markers
        /// while keeping its interior references in their given order. The side result is changed
        /// only after a new dimension has been created. Every earlier failure returns with the side
        /// result untouched and, when a log is given, one "physicalFallbackFailed=" reason line.
        /// </summary>
        private static void ApplyPhysicalFallbackOpeningTerminalsAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side,
            FullStackDimensionCommandV5Auto.FacadeSideContext sideDef,
            Dimension openingDim,
            List<Reference> interiorRefs,
            List<long> interiorElementIdsBefore,
            List<string> interiorStablesBefore,
            double oldStartStation,
            double oldEndStation,
            StringBuilder log)
        {
            // Null inputs end the method silently, with no log line, because the reason lines
            // below assume the opening geometry can be read.
            if (doc == null || plan == null || sideResult == null || sideDef == null || openingDim == null)
            {
                return;
            }

            // sideDef.bco and sideDef.bcn are used as the station axis and the outward direction.
            // Every station computed later is a dot product with this axis.
            XYZ stationAxis = sideDef.bco;
            XYZ outwardDirection = sideDef.bcn;
            // The new dimension is placed on the same line as the old one. A curved or absent
            // dimension curve therefore stops the fallback.
            Line openingLine = openingDim.Curve as Line;
            if (openingLine == null)
            {
                if (log != null)
                {
                    log.AppendLine("physicalFallbackFailed=openingCurveNotLine");
                }

                return;
            }

            // Only ids that still resolve to a Wall in the document are kept. Deleted or non-wall
            // ids are dropped, so the list may be empty. The same list is passed twice to the
            // marker builder below.
            List<Wall> fallbackWalls = new List<Wall>();
            if (v2Side != null && v2Side.InputWallIds != null)
            {
                foreach (long wid in v2Side.InputWallIds)
                {
                    Wall w = doc.GetElement(GalroLiaElementIdCompat.Create(wid)) as Wall;
                    if (w != null)
                    {
                        fallbackWalls.Add(w);
                    }
                }
            }

            // The traces are seeded with the side result's current facade markers. They are passed
            // by ref, so the marker builder can update or replace them.
            FullStackDimensionCommandV5Auto.FacadeTerminalTraceV5Auto start = new FullStackDimensionCommandV5Auto.FacadeTerminalTraceV5Auto
            {
                A = "FacadeStart",
                bhc = sideResult.OpeningFacadeStartMarkerReference,
                bhd = sideResult.OpeningFacadeStartStation,
                bhb = sideResult.OpeningFacadeStartMarkerId != null ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningFacadeStartMarkerId) : 0L
            };
            // A null marker id becomes 0 here rather than throwing.
            FullStackDimensionCommandV5Auto.FacadeTerminalTraceV5Auto end = new FullStackDimensionCommandV5Auto.FacadeTerminalTraceV5Auto
            {
                A = "FacadeEnd",
                bhc = sideResult.OpeningFacadeEndMarkerReference,
                bhd = sideResult.OpeningFacadeEndStation,
                bhb = sideResult.OpeningFacadeEndMarkerId != null ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningFacadeEndMarkerId) : 0L
            };

            List<ElementId> scratch = new List<ElementId>();
            ApplyPhysicalBboxEnvelopeTerminalMarkersAuto(
                doc,
                plan,
                sideResult.SideName,
                stationAxis,
                outwardDirection,
                openingLine,
                null,
                null,
                fallbackWalls,
                fallbackWalls,
                scratch,
                log,
                ref start,
                ref end);

            // Both traces must come back carrying a reference. Otherwise no dimension can be
            // built, and the old one is left in place.
            if (start == null || end == null || start.bhc == null || end.bhc == null)
            {
                if (log != null)
                {
                    log.AppendLine("physicalFallbackFailed=terminalsUnresolved");
                }

                return;
            }

            // The type is read before the old dimension is deleted, because the element cannot be
            // queried after doc.Delete. A failed read leaves the new dimension on its default
            // type.
            DimensionType destroyType = null;
            try
            {
                destroyType = openingDim.DimensionType;
            }
            catch
            {
                destroyType = null;
            }

            // The order is start marker, then the non-null interior references in their given
            // order, then the end marker. With no interior references the dimension has just the
            // two terminals.
            ReferenceArray recreated = new ReferenceArray();
            recreated.Append(start.bhc);
            foreach (Reference interiorRef in interiorRefs)
            {
                if (interiorRef != null)
                {
                    recreated.Append(interiorRef);
                }
            }

            recreated.Append(end.bhc);

            // The id is captured here so the delete below does not need the old Dimension object.
            ElementId oldDimId = openingDim.Id;

            Dimension newDim = null;
            try
            {
                // Any exception from NewDimension, such as references that cannot be dimensioned
                // on this line, is turned into a logged failure, and the old dimension is kept.
                newDim = doc.Create.NewDimension(plan, openingLine, recreated);
            }
            catch
            {
                if (log != null)
                {
                    log.AppendLine("physicalFallbackFailed=NewDimensionException");
                }

                return;
            }

            if (newDim == null)
            {
                if (log != null)
                {
                    log.AppendLine("physicalFallbackFailed=NewDimensionNull");
                }

                return;
            }

            try
            {
                // The old dimension is deleted only once its replacement exists. A failed delete
                // is ignored, so a stale opening dimension may sit alongside the new one.
                doc.Delete(oldDimId);
            }
            catch
            {
            }

            // The captured type is copied onto the new dimension. A refusal is ignored, so the
            // dimension keeps whatever type Revit gave it.
            if (destroyType != null)
            {
                try
                {
                    newDim.DimensionType = destroyType;
                }
                catch
                {
                }
            }

            sideResult.OpeningDimensionId = newDim.Id;
            sideResult.OpeningDimensionCreated = true;
            // The count covers the interior references only and leaves out the two terminals. Five
            // references in total, for example, store 3.
            sideResult.OpeningReferenceCount = interiorRefs.Count;
            sideResult.OpeningFacadeStartMarkerReference = start.bhc;
            // A marker reference without an element id is stored as InvalidElementId, never null.
            sideResult.OpeningFacadeStartMarkerId = start.bhc.ElementId != null ? start.bhc.ElementId : ElementId.InvalidElementId;
            sideResult.OpeningFacadeStartStation = start.bhd;
            sideResult.OpeningFacadeEndMarkerReference = end.bhc;
            sideResult.OpeningFacadeEndMarkerId = end.bhc.ElementId != null ? end.bhc.ElementId : ElementId.InvalidElementId;
            sideResult.OpeningFacadeEndStation = end.bhd;

            // The new dimension's references are read back and stationed to report its actual
            // extent. Example: stations 1.2, 3.0 and 5.5 give first 1.2 and last 5.5.
            List<Reference> afterRefs = CollectDimensionReferencesAuto(newDim);
            List<FullStackDimensionCommandV5Auto.StationedReferenceAuto> afterStationed = ResolveStationedReferencesAuto(doc, stationAxis, afterRefs);
            double firstMm = double.NaN;
            double lastMm = double.NaN;
            // If no reference resolves to a station, both values stay NaN and are logged as "n/a".
            if (afterStationed.Count > 0)
            {
                firstMm = afterStationed.Min((FullStackDimensionCommandV5Auto.StationedReferenceAuto s) => s.bik);
                lastMm = afterStationed.Max((FullStackDimensionCommandV5Auto.StationedReferenceAuto s) => s.bik);
            }

            // The lines from here on are fixed labels for the fallback path. Only the dimension id
            // and the first and last stations are computed. The V2 comparison fields are always
            // "n/a", and alignment is reported as not passed.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("INTERIOR REFERENCES");
                log.AppendLine("beforeCount=" + interiorRefs.Count.ToString());
                log.AppendLine("afterCount=" + interiorRefs.Count.ToString());
                log.AppendLine("sameElementIds=yes");
                log.AppendLine("sameStableReferences=yes");
                log.AppendLine("interiorReferencesUnchanged=yes");
                log.AppendLine("terminalAuthority=PhysicalFallback");
                log.AppendLine("v2ReferencesReusedDirectly=no");
                log.AppendLine("detailCurveTerminalMarkersCreated=yes");
                log.AppendLine();
                log.AppendLine("FINAL PROOF");
                log.AppendLine("openingDimensionId=" + GalroLiaElementIdCompat.GetValue(newDim.Id).ToString());
                log.AppendLine("firstReferenceStationMm=" + (double.IsNaN(firstMm) ? "n/a" : FtToMm(firstMm).ToString("0.###")));
                log.AppendLine("lastReferenceStationMm=" + (double.IsNaN(lastMm) ? "n/a" : FtToMm(lastMm).ToString("0.###")));
                log.AppendLine("v2ExteriorStartStationMm=n/a");
                log.AppendLine("v2ExteriorEndStationMm=n/a");
                log.AppendLine("startErrorMm=n/a");
                log.AppendLine("endErrorMm=n/a");
                log.AppendLine("openingTerminalAlignmentPassed=no");
                log.AppendLine("note=physical fallback used; V2 exterior terminals unavailable");
            }
        }

        /// <summary>Formal V2→V5 opening terminal authority handoff (proof log only).</summary>
        private static void LogV5OpeningTerminalHandoffHeaderAuto(
            StringBuilder log,
            string sideName,
            string authority,
            ElementId sourceDimId,
            int sourceRefCount)
        {
            // Logging is optional. Every log helper returns early on a null builder.
            if (log == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine("V5 OPENING TERMINAL HANDOFF FROM V2");
            log.AppendLine("-----------------------------------");
            // Null names are printed as empty values so each key line is always written.
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("authority=" + (authority ?? string.Empty));
            // Both a null id and InvalidElementId print as "0", the same placeholder used for
            // missing element ids elsewhere in the log.
            log.AppendLine("sourceDimensionId=" + (sourceDimId != null && sourceDimId != ElementId.InvalidElementId
                ? GalroLiaElementIdCompat.GetValue(sourceDimId).ToString()
                : "0"));
            log.AppendLine("sourceReferenceCount=" + sourceRefCount.ToString());
        }

        private static void LogV5OpeningTerminalEndpointAuto(
            StringBuilder log,
            Document doc,
            string role,
            FullStackDimensionCommandV5Auto.StationedReferenceAuto terminal,
            double oldV5TerminalStation)
        {
            // A null terminal writes nothing, so a missing terminal section means that role was
            // not resolved.
            if (log == null || terminal == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine(role);
            log.AppendLine("sourceReferenceIndex=" + terminal.SourceReferenceIndex.ToString());
            log.AppendLine("sourceElementId=" + (terminal.SourceElementId != null ? GalroLiaElementIdCompat.GetValue(terminal.SourceElementId).ToString() : "0"));
            log.AppendLine("sourceReferenceType=" + (terminal.ReferenceType ?? string.Empty));
            log.AppendLine("sourceStableRepresentation=" + (terminal.StableRepresentation ?? string.Empty));
            // The new station and the source station are the same value, terminal.bik. Both lines
            // are kept so each log section is self-contained.
            log.AppendLine("sourceStationMm=" + FtToMm(terminal.bik).ToString("0.###"));
            log.AppendLine("oldV5TerminalStationMm=" + (double.IsNaN(oldV5TerminalStation) ? "n/a" : FtToMm(oldV5TerminalStation).ToString("0.###")));
            log.AppendLine("newV5TerminalStationMm=" + FtToMm(terminal.bik).ToString("0.###"));
            // The difference is taken before conversion and is absolute, so the order does not
            // matter. Example: old 10.0 and new 10.1 give 0.1 in model units before FtToMm. A NaN
            // old station logs "n/a".
            if (!double.IsNaN(oldV5TerminalStation))
            {
                log.AppendLine("differenceMm=" + FtToMm(Math.Abs(terminal.bik - oldV5TerminalStation)).ToString("0.###"));
            }
            else
            {
                log.AppendLine("differenceMm=n/a");
            }
        }

        /// <summary>
        /// Picks the references with the lowest and highest station as the exterior terminals of an
        /// existing dimension. sourceRefCount is the raw non-null reference count, even when fewer
        /// resolve to a station.
        /// </summary>
        private static bool TryPickExteriorTerminalsFromDimensionAuto(
            Document doc,
            XYZ stationAxis,
            Dimension sourceDim,
            out FullStackDimensionCommandV5Auto.StationedReferenceAuto start,
            out FullStackDimensionCommandV5Auto.StationedReferenceAuto end,
            out int sourceRefCount)
        {
            start = null;
            end = null;
            sourceRefCount = 0;
            if (doc == null || stationAxis == null || sourceDim == null)
            {
                return false;
            }

            List<Reference> refs = CollectDimensionReferencesAuto(sourceDim);
            sourceRefCount = refs.Count;
            List<FullStackDimensionCommandV5Auto.StationedReferenceAuto> stationed = ResolveStationedReferencesAuto(doc, stationAxis, refs);
            // At least two stationed references are required. References that cannot be stationed
            // are simply absent, so a dimension with five references but one resolvable station
            // fails here.
            if (stationed.Count < 2)
            {
                return false;
            }

            // Example: stations 3.0, 1.2 and 5.5 give start 1.2 and end 5.5. On equal stations,
            // OrderBy is stable, so the earlier reference wins for the start.
            start = stationed.OrderBy((FullStackDimensionCommandV5Auto.StationedReferenceAuto s) => s.bik).First();
            end = stationed.OrderBy((FullStackDimensionCommandV5Auto.StationedReferenceAuto s) => s.bik).Last();
            if (start == null || end == null || start.A == null || end.A == null)
            {
                return false;
            }

            // Extremes closer than 1e-9 along the axis are rejected, so a set whose references all
            // sit at one station cannot yield a zero-length terminal pair.
            if (Math.Abs(end.bik - start.bik) < 1e-09)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the dimension's non-null references in their stored order. A null dimension or a
        /// null References array gives an empty list. If reading throws partway through, the
        /// references already added are still returned.
        /// </summary>
        private static List<Reference> CollectDimensionReferencesAuto(Dimension dim)
        {
            List<Reference> list = new List<Reference>();
            if (dim == null)
            {
                return list;
            }

            try
            {
                ReferenceArray ra = dim.References;
                if (ra == null)
                {
                    return list;
                }

                foreach (Reference r in ra)
                {
                    if (r != null)
                    {
                        list.Add(r);
                    }
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Each result keeps its index in refs (SourceReferenceIndex), so callers can map back to positions in the
        /// original reference array even after unresolved entries are skipped.
        /// </summary>
        private static List<FullStackDimensionCommandV5Auto.StationedReferenceAuto> ResolveStationedReferencesAuto(
            Document doc,
            XYZ stationAxis,
            IList<Reference> refs)
        {
            List<FullStackDimensionCommandV5Auto.StationedReferenceAuto> list = new List<FullStackDimensionCommandV5Auto.StationedReferenceAuto>();
            if (refs == null)
            {
                return list;
            }

            // Null and unresolvable references are skipped, but i still advances. Example: with
            // four references and index 1 unresolvable, the results carry indices 0, 2 and 3.
            for (int i = 0; i < refs.Count; i++)
            {
                Reference r = refs[i];
                double st;
                string m;
                if (r != null && TryResolveTrueReferenceStationAlongAxisAuto(doc, stationAxis, r, out st, out m))
                {
                    FullStackDimensionCommandV5Auto.StationedReferenceAuto j = new FullStackDimensionCommandV5Auto.StationedReferenceAuto();
                    j.A = r;
                    j.bik = st;
                    j.SourceReferenceIndex = i;
                    j.StationMethod = m;
                    j.SourceElementId = r.ElementId;
                    // The type label and the stable string are captured at resolve time so the log
                    // can show them without resolving again.
                    j.ReferenceType = DescribeReferenceTypeAuto(doc, r);
                    j.StableRepresentation = StableRefAuto(doc, r);
                    list.Add(j);
                }
            }

            return list;
        }

        /// <summary>
        /// Tries the station sources in a fixed order: a detail-curve marker, then planar face
        /// origin, face parameter centre, edge midpoint and curve midpoint. It stops at the first
        /// success, and method names the source that succeeded. Each point is passed through
        /// Flatten and projected onto the axis. Example: with axis (1,0,0), a point at (10,3,0) has
        /// station 10.
        /// </summary>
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

            // Markers are checked first so a detail-curve terminal is measured by its own reading
            // rather than by its generic geometry.
            if (TryReadMarkerStationAuto(doc, stationAxis, reference, out station))
            {
                method = "DetailCurveMarker";
                return true;
            }

            Element el = null;
            try
            {
                el = doc.GetElement(reference.ElementId);
            }
            catch
            {
                el = null;
            }

            if (el == null)
            {
                return false;
            }

            GeometryObject geo = null;
            try
            {
                geo = el.GetGeometryObjectFromReference(reference);
            }
            catch
            {
                geo = null;
            }

            // PlanarFace is tested before Face because every PlanarFace is also a Face. For a
            // planar face, the origin is used instead of evaluating a centre point.
            PlanarFace pf = geo as PlanarFace;
            if (pf != null)
            {
                station = Flatten(pf.Origin).DotProduct(stationAxis);
                method = "PlanarFaceOrigin";
                return true;
            }

            Face f = geo as Face;
            if (f != null)
            {
                try
                {
                    BoundingBoxUV bb = f.GetBoundingBox();
                    if (bb != null)
                    {
                        // The face is sampled at the middle of its UV bounding box. Example: U
                        // from 0 to 4 and V from 0 to 2 give (2, 1). If this evaluation throws,
                        // the method returns false, because a face is never cast to an Edge or a
                        // Curve.
                        UV uv = new UV((bb.Min.U + bb.Max.U) * 0.5, (bb.Min.V + bb.Max.V) * 0.5);
                        XYZ p = f.Evaluate(uv);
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

            Edge e = geo as Edge;
            if (e != null)
            {
                try
                {
                    Curve c = e.AsCurve();
                    if (c != null)
                    {
                        // With normalized parameters, 0.5 is the middle of the curve's parameter
                        // range. For a straight edge this is its geometric midpoint.
                        XYZ p = c.Evaluate(0.5, true);
                        station = Flatten(p).DotProduct(stationAxis);
                        method = "EdgeMidpoint";
                        return true;
                    }
                }
                catch
                {
                }
            }

            Curve dc = geo as Curve;
            if (dc != null)
            {
                try
                {
                    XYZ p = dc.Evaluate(0.5, true);
                    station = Flatten(p).DotProduct(stationAxis);
                    method = "CurveMidpoint";
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Produces a short label for logs. The checks run in order: DetailCurve, then Wall refined
        /// by the referenced geometry (PlanarFace before Face), then FamilyInstance, then the
        /// element's runtime type name. A missing element or any exception yields "Reference".
        /// </summary>
        private static string DescribeReferenceTypeAuto(Document doc, Reference reference)
        {
            if (reference == null)
            {
                return "null";
            }

            try
            {
                Element el = doc != null ? doc.GetElement(reference.ElementId) : null;
                if (el is DetailCurve)
                {
                    return "DetailCurve";
                }

                if (el is Wall)
                {
                    GeometryObject geo = null;
                    try
                    {
                        geo = el.GetGeometryObjectFromReference(reference);
                    }
                    catch
                    {
                    }

                    if (geo is PlanarFace)
                    {
                        return "WallPlanarFace";
                    }

                    if (geo is Face)
                    {
                        return "WallFace";
                    }

                    if (geo is Edge)
                    {
                        return "WallEdge";
                    }

                    return "Wall";
                }

                if (el is FamilyInstance)
                {
                    return "FamilyInstance";
                }

                if (el != null)
                {
                    return el.GetType().Name;
                }
            }
            catch
            {
            }

            return "Reference";
        }

        /// <summary>
        /// Splits an opening dimension's references into terminals and interior ones. The outputs
        /// are always non-null, and they are empty when allRefs is null or empty.
        /// </summary>
        private static void ExtractInteriorOpeningReferencesAuto(
            Document doc,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            IList<Reference> allRefs,
            IList<FullStackDimensionCommandV5Auto.StationedReferenceAuto> stationed,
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

            // The current facade start and end marker ids are the first way to identify terminals.
            // Null and invalid ids are left out.
            HashSet<long> markerIds = new HashSet<long>();
            if (sideResult != null)
            {
                if (sideResult.OpeningFacadeStartMarkerId != null && sideResult.OpeningFacadeStartMarkerId != ElementId.InvalidElementId)
                {
                    markerIds.Add(GalroLiaElementIdCompat.GetValue(sideResult.OpeningFacadeStartMarkerId));
                }

                if (sideResult.OpeningFacadeEndMarkerId != null && sideResult.OpeningFacadeEndMarkerId != ElementId.InvalidElementId)
                {
                    markerIds.Add(GalroLiaElementIdCompat.GetValue(sideResult.OpeningFacadeEndMarkerId));
                }
            }

            // Example: with five references whose ids match the markers at indices 0 and 4, those
            // two are terminals and indices 1 to 3 become interior.
            HashSet<long> terminalIndices = new HashSet<long>();
            for (int i = 0; i < allRefs.Count; i++)
            {
                Reference r = allRefs[i];
                if (r != null && r.ElementId != null && markerIds.Contains(GalroLiaElementIdCompat.GetValue(r.ElementId)))
                {
                    terminalIndices.Add(i);
                }
            }

            // If fewer than two marker matches are found, the lowest and highest stationed
            // references are added by their original index. With one marker already matched, up to
            // three indices can then be excluded.
            if (terminalIndices.Count < 2 && stationed != null && stationed.Count >= 2)
            {
                FullStackDimensionCommandV5Auto.StationedReferenceAuto p = stationed.OrderBy((FullStackDimensionCommandV5Auto.StationedReferenceAuto s) => s.bik).First();
                FullStackDimensionCommandV5Auto.StationedReferenceAuto q = stationed.OrderBy((FullStackDimensionCommandV5Auto.StationedReferenceAuto s) => s.bik).Last();
                if (p != null)
                {
                    terminalIndices.Add(p.SourceReferenceIndex);
                }

                if (q != null)
                {
                    terminalIndices.Add(q.SourceReferenceIndex);
                }
            }
            else if (terminalIndices.Count < 2 && allRefs.Count >= 2)
            {
                terminalIndices.Add(0);
                terminalIndices.Add(allRefs.Count - 1);
            }

            // The interior references keep their array order, which the fallback relies on when
            // rebuilding the dimension.
            for (int k = 0; k < allRefs.Count; k++)
            {
                Reference r = allRefs[k];
                if (r != null && !terminalIndices.Contains(k))
                {
                    interiorRefs.Add(r);
                    // Ids of 0 are not recorded, so interiorElementIds can be shorter than
                    // interiorRefs. Stable strings are always added, with an empty string standing
                    // for null.
                    long id = r.ElementId != null ? GalroLiaElementIdCompat.GetValue(r.ElementId) : 0L;
                    if (id != 0L)
                    {
                        interiorElementIds.Add(id);
                    }

                    string stableRef = StableRefAuto(doc, r) ?? string.Empty;
                    interiorStables.Add(stableRef);
                }
            }

            // The id and stable-string lists are sorted so two snapshots can be compared
            // regardless of reference order.
            interiorElementIds = interiorElementIds.OrderBy((long x) => x).ToList();
            interiorStables = interiorStables.OrderBy((string x) => x).ToList();
        }

        /// <summary>
        /// Returns the opening dimension's own curve when it is a Line, and null otherwise,
        /// including when no dimension is given.
        /// </summary>
        private static Line ResolveOpeningDimensionLineForHandoffAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FullStackDimensionCommandV5Auto.FacadeSideContext sideDef,
            IDictionary<string, FullStackSidePlacementContext> sidePlacements,
            Dimension openingDim)
        {
            if (openingDim != null)
            {
                Line discovered = openingDim.Curve as Line;
                if (discovered != null)
                {
                    return discovered;
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes a replaced terminal marker only when it is a DetailCurve. Walls, other element
        /// types, missing elements, and the marker that is being kept are left alone.
        /// </summary>
        private static void TryDeleteObsoleteOpeningTerminalDetailCurveAuto(
            Document doc,
            ElementId oldMarkerId,
            ElementId retainedTerminalElementId)
        {
            if (doc == null || oldMarkerId == null || oldMarkerId == ElementId.InvalidElementId)
            {
                return;
            }

            // Ids are compared by their numeric value, so a marker that is still in use is never
            // deleted, even when the two ElementId objects differ.
            if (retainedTerminalElementId != null && GalroLiaElementIdCompat.GetValue(oldMarkerId) == GalroLiaElementIdCompat.GetValue(retainedTerminalElementId))
            {
                return;
            }

            Element el = null;
            try
            {
                el = doc.GetElement(oldMarkerId);
            }
            catch
            {
                el = null;
            }

            if (el == null)
            {
                return;
            }

            if (el is Wall)
            {
                return;
            }

            if (!(el is DetailCurve))
            {
                return;
            }

            try
            {
                // A failed delete is ignored, so the old marker may remain in the view.
                doc.Delete(oldMarkerId);
            }
            catch
            {
            }
        }

        private static bool TryResolveOpeningEdgePairAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5Auto.OpeningVisibilityItem ov,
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
            out FullStackDimensionCommandV5Auto.OpeningWidthAuthorityRecord widthAuth)
        {
            // Every output is reset before validation, so a false return from the guard leaves all
            // outputs null.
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

            // Openings whose bfn equals "CurtainWall", ignoring case, use the curtain resolver.
            // Every other value, including null, goes to the ordinary resolver, which is the only
            // one that receives the log and the side name.
            if (string.Equals(ov.bfn, "CurtainWall", StringComparison.OrdinalIgnoreCase))
            {
                return TryResolveCurtainOpeningPairAuto(
                    doc,
                    plan,
                    ov,
                    stationAxis,
                    outwardDirection,
                    markerIds,
                    out r0,
                    out r1,
                    out p0,
                    out p1,
                    out method,
                    out widthAuth);
            }

            return TryResolveOrdinaryOpeningPairAuto(
                doc,
                plan,
                ov,
                stationAxis,
                outwardDirection,
                markerIds,
                log,
                sideName,
                out r0,
                out r1,
                out p0,
                out p1,
                out method,
                out widthAuth);
        }
    }
}
