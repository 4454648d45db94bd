/*
 * Builds a single Revit linear dimension chain along a side level, with witness references at the
 * two chain ends and at the edges of the openings found along the run.
 * TryCreateAndMoveSideLevelDimension collects candidate references as SideOpeningRef entries, each
 * with a station (its position projected onto alongDir), a role and opening metadata. It then
 * collapses entries that fall at the same millimetre and orders the survivors through
 * BuildSideLevelOpeningReferenceArray, which groups them opening by opening. Reference probes go
 * through TryAddRoughOpeningRefIfBuiltInOpening. StampOpeningAddition then relabels whatever each
 * probe appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Execution;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Returns true only when a dimension was created. On every false return failureReason is
        /// set, and step14Log holds the station log for failures found after the references were
        /// gathered. The ref counters are only ever increased, by the family-reference branch and
        /// by the probes.
        /// </summary>
        private static bool TryCreateAndMoveSideLevelDimension(
            Document doc,
            View view,
            Line baseLine,
            XYZ dimensionStart,
            XYZ dimensionEnd,
            ChainRunGeometry topLeftChain,
            ChainRunGeometry farRightChain,
            XYZ alongDir,
            XYZ perpDir,
            List<SectionPlanProbeResult> openings,
            DimensionType dimensionType,
            ref int topLeftSegmentCount,
            ref int rightSegmentCount,
            out string step14Log,
            out string failureReason)
        {
            // The out parameters are cleared first, so the two earliest failure returns hand back
            // a null log.
            step14Log = null;
            failureReason = null;

            // perpDir and dimensionType are not checked here; they are passed straight on to the
            // probes and to the dimension call.
            if (baseLine == null || topLeftChain == null || farRightChain == null || alongDir == null)
            {
                failureReason = "invalid side opening inputs";
                return false;
            }

            if (openings == null || openings.Count < 1)
            {
                failureReason = "no opening inserts";
                return false;
            }

            // Collects every candidate witness reference in insertion order; sorting by station
            // happens only at the dedup step.
            var orderedRefs = new List<SideOpeningRef>();
            // The element id is stored only as metadata on the SideOpeningRef; 0 means the chain
            // has no bounding plane.
            long topLeftRefElementId = topLeftChain != null && topLeftChain.BoundingPlane != null
                ? GalroLiaElementIdCompat.GetValue(topLeftChain.BoundingPlane.ElementId)
                : 0;
            long farRightRefElementId = farRightChain != null && farRightChain.BoundingPlane != null
                ? GalroLiaElementIdCompat.GetValue(farRightChain.BoundingPlane.ElementId)
                : 0;

            // Each chain end becomes a station by projecting the chain line position onto
            // alongDir; for example a position of (4,2,0) with alongDir (0,1,0) gives station 2
            // ft. OpeningIndex -1 keeps chain ends out of the per-opening grouping later.
            orderedRefs.Add(new SideOpeningRef
            {
                Reference = topLeftChain.BoundingPlane,
                Station = topLeftChain.LinePositionOnPerp.DotProduct(alongDir),
                RoleName = "chain-end",
                SourceElementId = topLeftRefElementId,
                ParentPanelId = 0,
                ReferenceKind = "chain-end",
                OpeningIndex = -1
            });

            orderedRefs.Add(new SideOpeningRef
            {
                Reference = farRightChain.BoundingPlane,
                Station = farRightChain.LinePositionOnPerp.DotProduct(alongDir),
                RoleName = "chain-end",
                SourceElementId = farRightRefElementId,
                ParentPanelId = 0,
                ReferenceKind = "chain-end",
                OpeningIndex = -1
            });

            // Holds source element ids already handled, so an element reported by several probes
            // contributes references only once.
            var seen = new HashSet<long>();
            int openingInsertRefs = 0;

            foreach (var probe in openings)
            {
                if (probe == null)
                {
                    continue;
                }

                // Run-extent probes add one reference at their ParentUv station and never reach
                // the element or fallback branches, even when they are missing a reference or
                // position.
                if (string.Equals(probe.Role, "run-extent", StringComparison.Ordinal))
                {
                    if (probe.Reference != null && probe.ParentUv != null)
                    {
                        orderedRefs.Add(new SideOpeningRef
                        {
                            Reference = probe.Reference,
                            Station = probe.ParentUv.DotProduct(alongDir),
                            RoleName = "run-extent",
                            SourceElementId = probe.SourceRunId,
                            ParentPanelId = 0,
                            ReferenceKind = "run-extent",
                            OpeningIndex = probe.OpeningIndex
                        });
                    }
                    continue;
                }

                // Element probes try three sources in turn: the family's left and right
                // references, then a pair of points spaced by the opening extent, then the
                // ParentUv path below if both of those fail.
                if (probe.SourceElement != null)
                {
                    long sid = GalroLiaElementIdCompat.GetValue(probe.SourceElement.Id);
                    // A repeated element id skips the whole probe, including the ParentUv path.
                    if (!seen.Add(sid))
                    {
                        continue;
                    }

                    Reference leftRef, rightRef;
                    // Each face is placed by its own UV when one can be read, and otherwise by the
                    // probe's ParentUv. If neither gives a point, this branch is abandoned.
                    if (TryGetRoughOpeningLinearReferences(probe.SourceElement, alongDir, out leftRef, out rightRef))
                    {
                        XYZ leftPerp = TryGetRoughOpeningFaceUv(leftRef) ?? probe.ParentUv;
                        XYZ rightPerp = TryGetRoughOpeningFaceUv(rightRef) ?? probe.ParentUv;
                        if (leftPerp != null && rightPerp != null)
                        {
                            orderedRefs.Add(new SideOpeningRef
                            {
                                Reference = leftRef,
                                Station = leftPerp.DotProduct(alongDir),
                                RoleName = probe.Role ?? "door",
                                SourceElementId = probe.SourceRunId,
                                ParentPanelId = 0,
                                ReferenceKind = "family-left-reference",
                                OpeningIndex = probe.OpeningIndex
                            });
                            orderedRefs.Add(new SideOpeningRef
                            {
                                Reference = rightRef,
                                Station = rightPerp.DotProduct(alongDir),
                                RoleName = probe.Role ?? "door",
                                SourceElementId = probe.SourceRunId,
                                ParentPanelId = 0,
                                ReferenceKind = "family-right-reference",
                                OpeningIndex = probe.OpeningIndex
                            });
                            // This branch counts its two references into topLeftSegmentCount,
                            // while the probe-based branches count through rightSegmentCount.
                            topLeftSegmentCount += 2;
                            openingInsertRefs += 2;
                            continue;
                        }
                    }

                    // Used when no family references came back. Both edges are derived from the
                    // insert's location point and its opening extent.
                    double openingExtent = TryGetOpeningExtent(probe.SourceElement);
                    if (openingExtent > 0)
                    {
                        var lp = probe.SourceElement.Location as LocationPoint;
                        if (lp != null)
                        {
                            // The centre is flattened to z = 0, and the edges sit half the extent
                            // either side along alongDir. For example, centre (10,5), extent 3 ft
                            // and alongDir (1,0,0) give edges at x = 8.5 and x = 11.5.
                            var center3 = new XYZ(lp.Point.X, lp.Point.Y, 0);
                            XYZ edgeA = center3 - alongDir * (openingExtent / 2.0);
                            XYZ edgeB = center3 + alongDir * (openingExtent / 2.0);

                            // The list count is saved before each probe so StampOpeningAddition
                            // relabels only the entry, if any, that this probe appended.
                            var refArrayStartSwitch = orderedRefs.Count;
                            TryAddRoughOpeningRefIfBuiltInOpening(doc, view, edgeA, perpDir, alongDir, probe.Role ?? "door", orderedRefs, ref rightSegmentCount);
                            StampOpeningAddition(orderedRefs, refArrayStartSwitch, probe.SourceRunId, 0, "fallback-marker", probe.OpeningIndex);

                            var refArrayStartSwitch2 = orderedRefs.Count;
                            TryAddRoughOpeningRefIfBuiltInOpening(doc, view, edgeB, perpDir, alongDir, probe.Role ?? "door", orderedRefs, ref rightSegmentCount);
                            StampOpeningAddition(orderedRefs, refArrayStartSwitch2, probe.SourceRunId, 0, "fallback-marker", probe.OpeningIndex);
                            // Measured from the first saved count, so the total covers both edges,
                            // whether zero, one or two were added.
                            openingInsertRefs += orderedRefs.Count - refArrayStartSwitch;
                            continue;
                        }
                    }
                }

                // Reached by probes that have no source element and by element probes whose
                // earlier branches added nothing. Curtain spans are stamped with their run id as
                // the parent panel.
                if (probe.ParentUv != null)
                {
                    var refArrayStartSwitch = orderedRefs.Count;
                    TryAddRoughOpeningRefIfBuiltInOpening(doc, view, probe.ParentUv, perpDir, alongDir, probe.Role ?? "curtain-span", orderedRefs, ref rightSegmentCount);
                    bool isCurtain = string.Equals(probe.Role, "curtain-span", StringComparison.Ordinal);
                    StampOpeningAddition(orderedRefs, refArrayStartSwitch, probe.SourceRunId, isCurtain ? probe.SourceRunId : 0, isCurtain ? "curtain-span-marker" : "fallback-marker", probe.OpeningIndex);
                    openingInsertRefs += orderedRefs.Count - refArrayStartSwitch;
                }
            }

            // refsBeforeDedup is kept only for the log line.
            int refsBeforeDedup = orderedRefs.Count;
            // Stations are converted from feet to whole millimetres (× 304.8, rounded), and
            // entries sharing a millimetre collapse to one. For example, 1.0000 ft and 1.0010 ft
            // become 304.8 and 305.1 mm, and both round to 305. Groups keep the sorted station
            // order. Within a group the lowest role rank wins, so a chain end beats a run extent,
            // which beats an opening edge. Equal ranks keep the lowest station because OrderBy is
            // stable.
            orderedRefs = orderedRefs
                .OrderBy(r => r.Station)
                .GroupBy(r => Math.Round(r.Station * 304.8, 0).ToString(CultureInfo.InvariantCulture))
                .Select(g => g.OrderBy(r => GetSideOpeningRoleRank(r)).First())
                .ToList();
            int refsAfterDedup = orderedRefs.Count;

            // The log reports counts and positions in millimetres. The line endpoints show only X
            // and Y, and are tagged as being before the offset.
            var stepBuilder = new StringBuilder();
            stepBuilder.AppendLine("  sideLevelOpenings: refsBeforeDedup=" + refsBeforeDedup + ", refsAfterDedup=" + refsAfterDedup + ", openingInsertRefs=" + openingInsertRefs +
                                    ", openingOffsetMm=" + Math.Round(ark * 304.8, 0) +
                                    ", openingLineStartMm=(" + Math.Round(dimensionStart.X * 304.8, 0) + "," + Math.Round(dimensionStart.Y * 304.8, 0) + ") +offset" +
                                    ", openingLineEndMm=(" + Math.Round(dimensionEnd.X * 304.8, 0) + "," + Math.Round(dimensionEnd.Y * 304.8, 0) + ") +offset");
            stepBuilder.Append("  orderedOpeningStationsMm=[");
            // Lists each surviving station in millimetres, with its role in brackets, in the order
            // they will be considered.
            for (int idx = 0; idx < orderedRefs.Count; idx++)
            {
                if (idx > 0) stepBuilder.Append(",");
                stepBuilder.Append(Math.Round(orderedRefs[idx].Station * 304.8, 0));
                if (!string.IsNullOrEmpty(orderedRefs[idx].RoleName)) stepBuilder.Append("(" + orderedRefs[idx].RoleName + ")");
            }
            stepBuilder.AppendLine("]");

            // A linear dimension needs at least two references.
            if (orderedRefs.Count < 2)
            {
                failureReason = "opening refs < 2 after dedup";
                step14Log = stepBuilder.ToString().TrimEnd();
                return false;
            }

            // If only chain ends survived, the chain would measure nothing but the overall run, so
            // it is refused.
            bool hasRealRef = orderedRefs.Any(r => !string.Equals(r.RoleName, "chain-end", StringComparison.Ordinal));
            if (!hasRealRef)
            {
                failureReason = "only chain-end refs, no openings";
                step14Log = stepBuilder.ToString().TrimEnd();
                return false;
            }

            // The array order comes from the per-opening grouping below, not straight from the
            // deduplicated station order, and that grouping can drop some entries.
            ReferenceArray openingArray = BuildSideLevelOpeningReferenceArray(orderedRefs);

            Dimension movedDimension = CreateAndTransformDimensionSafely(
                doc,
                view,
                baseLine,
                openingArray,
                dimensionType);

            // A null dimension is the only failure signal read from the creation helper.
            if (movedDimension == null)
            {
                failureReason = "CreateLinearDimension returned null";
                step14Log = stepBuilder.ToString().TrimEnd();
                return false;
            }

            stepBuilder.AppendLine("  created exactly one side-level opening chain");
            step14Log = stepBuilder.ToString().TrimEnd();
            return true;
        }

        /// <summary>
        /// Gives the tie-break priority used in dedup, where lower wins: chain-end 0, run-extent 1,
        /// any other role 2, and a null entry 9 so it never wins over a real one.
        /// </summary>
        private static int GetSideOpeningRoleRank(SideOpeningRef reference)
        {
            if (reference == null)
            {
                return 9;
            }

            if (string.Equals(reference.RoleName, "chain-end", StringComparison.Ordinal))
            {
                return 0;
            }

            if (string.Equals(reference.RoleName, "run-extent", StringComparison.Ordinal))
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Overwrites the metadata of every entry from startIndex to the end of the list. When the
        /// preceding probe appended nothing the loop runs zero times, so earlier entries are
        /// untouched.
        /// </summary>
        private static void StampOpeningAddition(
            List<SideOpeningRef> refs,
            int startIndex,
            long sourceRunId,
            long parentPanelId,
            string referenceKind,
            int openingIndex)
        {
            if (refs == null)
            {
                return;
            }

            for (int i = startIndex; i < refs.Count; i++)
            {
                refs[i].SourceElementId = sourceRunId;
                refs[i].ParentPanelId = parentPanelId;
                refs[i].ReferenceKind = referenceKind;
                refs[i].OpeningIndex = openingIndex;
            }
        }

        /// <summary>
        /// Orders references as leading chain end, then for each opening its left bound, its
        /// interior edges and its right bound, then trailing chain end. An empty or null list
        /// yields an empty array.
        /// </summary>
        private static ReferenceArray BuildSideLevelOpeningReferenceArray(List<SideOpeningRef> orderedRefs)
        {
            var openingArray = new ReferenceArray();
            if (orderedRefs == null || orderedRefs.Count < 1)
            {
                return openingArray;
            }

            // Stations closer than this tolerance to an opening bound count as on that bound when
            // checking chain ends and interior edges.
            double perpTolerance = ata;
            // For each opening index these hold the lowest and highest run-extent stations. Only
            // run-extent entries with a non-negative index take part.
            Dictionary<int, SideOpeningRef> openingLeft = new Dictionary<int, SideOpeningRef>();
            Dictionary<int, SideOpeningRef> openingRight = new Dictionary<int, SideOpeningRef>();

            foreach (var sideRef in orderedRefs)
            {
                if (sideRef == null || sideRef.Reference == null || sideRef.OpeningIndex < 0) continue;
                if (!string.Equals(sideRef.RoleName, "run-extent", StringComparison.Ordinal)) continue;
                SideOpeningRef existingLeft;
                if (!openingLeft.TryGetValue(sideRef.OpeningIndex, out existingLeft) || sideRef.Station < existingLeft.Station)
                    openingLeft[sideRef.OpeningIndex] = sideRef;
                SideOpeningRef existingRight;
                if (!openingRight.TryGetValue(sideRef.OpeningIndex, out existingRight) || sideRef.Station > existingRight.Station)
                    openingRight[sideRef.OpeningIndex] = sideRef;
            }

            // Run-extent entries are left out of nonChainRefs; they appear only as opening bounds.
            var chainRefs = new List<SideOpeningRef>();
            var nonChainRefs = new List<SideOpeningRef>();
            foreach (var sideRef in orderedRefs)
            {
                if (sideRef == null || sideRef.Reference == null) continue;
                if (string.Equals(sideRef.RoleName, "chain-end", StringComparison.Ordinal))
                    chainRefs.Add(sideRef);
                else if (!string.Equals(sideRef.RoleName, "run-extent", StringComparison.Ordinal))
                    nonChainRefs.Add(sideRef);
            }

            chainRefs = chainRefs.OrderBy(r => r.Station).ToList();

            // Opening indices come from run extents plus non-chain entries with an index of zero
            // or more. Non-chain entries with a negative index therefore join no opening in the
            // grouped branch.
            var allPanelIds = new HashSet<int>(openingLeft.Keys);
            foreach (var r in nonChainRefs)
                if (r.OpeningIndex >= 0) allPanelIds.Add(r.OpeningIndex);

            var unassignedNonChain = new List<SideOpeningRef>();
            Action<SideOpeningRef> appendUnassigned = reference =>
            {
                if (reference == null || reference.Reference == null)
                {
                    return;
                }

                unassignedNonChain.Add(reference);
            };

            // With no opening indices, the order is first chain end, the non-chain entries by
            // station, then the last chain end if there are two or more.
            if (allPanelIds.Count == 0)
            {
                if (chainRefs.Count >= 1) appendUnassigned(chainRefs[0]);
                foreach (var r in nonChainRefs.OrderBy(r => r.Station)) appendUnassigned(r);
                if (chainRefs.Count >= 2) appendUnassigned(chainRefs[chainRefs.Count - 1]);
            }
            else
            {
                // Openings are sorted by their run-extent left station, or by their lowest
                // non-chain station when they have no run extent.
                var sortedPanelIds = allPanelIds.OrderBy(id =>
                {
                    SideOpeningRef panelLeft;
                    if (openingLeft.TryGetValue(id, out panelLeft))
                    {
                        return panelLeft.Station;
                    }

                    double minStation = double.MaxValue;
                    foreach (var r in nonChainRefs)
                    {
                        if (r.OpeningIndex == id && r.Station < minStation)
                        {
                            minStation = r.Station;
                        }
                    }

                    return minStation;
                }).ToList();

                SideOpeningRef firstPanelLeft = null;
                if (openingLeft.ContainsKey(sortedPanelIds[0])) firstPanelLeft = openingLeft[sortedPanelIds[0]];
                else firstPanelLeft = nonChainRefs.Where(r => r.OpeningIndex == sortedPanelIds[0]).OrderBy(r => r.Station).FirstOrDefault();

                // The leading chain end is added only if it lies beyond tolerance before the first
                // opening's left bound, so it does not repeat that bound.
                if (chainRefs.Count >= 1 && firstPanelLeft != null && chainRefs[0].Station < firstPanelLeft.Station - perpTolerance)
                    appendUnassigned(chainRefs[0]);

                // Each opening is emitted left bound, interior entries by station, then right
                // bound.
                for (int pi = 0; pi < sortedPanelIds.Count; pi++)
                {
                    int pid = sortedPanelIds[pi];
                    SideOpeningRef pLeft = null, pRight = null;
                    openingLeft.TryGetValue(pid, out pLeft);
                    openingRight.TryGetValue(pid, out pRight);
                    // This makes pLeft the lower station. A missing side is filled from the other
                    // so the interior range test still has two bounds.
                    if (pLeft != null && pRight != null && pRight.Station < pLeft.Station) { var tmp = pLeft; pLeft = pRight; pRight = tmp; }
                    else if (pLeft != null && pRight == null) { pRight = pLeft; }
                    else if (pLeft == null && pRight != null) { pLeft = pRight; }

                    if (pLeft != null) appendUnassigned(pLeft);
                        // Entries of this opening that fall outside its bounds plus tolerance are
                        // dropped. When neither bound exists, every entry of the opening is kept.
                        var interiorRows = new List<SideOpeningRef>();
                        foreach (var r in nonChainRefs)
                        {
                            if (r.OpeningIndex == pid)
                            {
                                if (pLeft != null && pRight != null)
                                {
                                    double pMin = Math.Min(pLeft.Station, pRight.Station);
                                    double pMax = Math.Max(pLeft.Station, pRight.Station);
                                    if (r.Station < pMin - perpTolerance || r.Station > pMax + perpTolerance)
                                        continue;
                                }
                                interiorRows.Add(r);
                            }
                        }
                        interiorRows = interiorRows.OrderBy(r => r.Station).ToList();
                        foreach (var r in interiorRows)
                            appendUnassigned(r);
                        // The right bound is skipped when it is the same object as the left, so a
                        // single bound is not appended twice.
                        if (pRight != null && !ReferenceEquals(pRight, pLeft)) appendUnassigned(pRight);
                }

                // The trailing chain end is compared against the last opening's right bound,
                // falling back to its left bound or its highest non-chain station.
                SideOpeningRef lastPanelRight = null;
                int lastPid = sortedPanelIds[sortedPanelIds.Count - 1];
                if (openingRight.ContainsKey(lastPid)) lastPanelRight = openingRight[lastPid];
                else if (openingLeft.ContainsKey(lastPid)) lastPanelRight = openingLeft[lastPid];
                else lastPanelRight = nonChainRefs.Where(r => r.OpeningIndex == lastPid).OrderByDescending(r => r.Station).FirstOrDefault();

                if (chainRefs.Count >= 2 && lastPanelRight != null && chainRefs[chainRefs.Count - 1].Station > lastPanelRight.Station + perpTolerance)
                    appendUnassigned(chainRefs[chainRefs.Count - 1]);
            }

            // Only entries with a non-null Reference reach this list, because appendUnassigned
            // filters them.
            foreach (var sideRef in unassignedNonChain)
            {
                openingArray.Append(sideRef.Reference);
            }

            return openingArray;
        }

        /// <summary>
        /// Probes one point and appends at most one SideOpeningRef, whose metadata is left at its
        /// defaults for StampOpeningAddition to fill in.
        /// </summary>
        private static void TryAddRoughOpeningRefIfBuiltInOpening(
            Document doc,
            View view,
            XYZ point,
            XYZ perpDir,
            XYZ alongDir,
            string roleName,
            List<SideOpeningRef> orderedRefs,
            ref int refsBeforeDedup)
        {
            if (point == null || orderedRefs == null)
            {
                return;
            }

            var probeRefs = new List<Reference>();
            // Saves the counter before the probe so the code can tell whether the probe advanced
            // it.
            var probeStart = refsBeforeDedup;
            TryAddRoughOpeningRef(doc, view, point, perpDir, probeRefs, ref refsBeforeDedup);
            // Nothing is added unless the probe both returned a reference and advanced the
            // counter.
            if (probeRefs.Count < 1 || refsBeforeDedup <= probeStart)
            {
                return;
            }

            // Only the first probed reference is used. Its station is the point flattened to z = 0
            // and projected onto alongDir, matching how the other stations are measured.
            orderedRefs.Add(new SideOpeningRef
            {
                Reference = probeRefs[0],
                Station = new XYZ(point.X, point.Y, 0).DotProduct(alongDir),
                RoleName = roleName
            });
        }
    }
}
