using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Engine lineage only:
    /// Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs
    /// </summary>
    public class StableProvenWallOverallEngine
    {
        public const string ProvenSnapshotPath = @"Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs";
        public const string ProvenSnapshotSourceHashPrefix = "2fc7e2737156a06511dbb3d2";
        public const string ProvenSnapshotFullHash = "2fc7e2737156a06511dbb3d204e767c1773bc30da61792696d68caa7e7417f5c";

        /// <summary>
        /// All lengths are in Revit internal feet. Most of the tolerances below are round metric
        /// values; for example, 1.6404… ft is 500 mm.
        /// </summary>
        private const double v5FaceInset = 0.25;
        private const double v5DimensionOffsetOpenings = 0.5;
        private const double v5DimensionOffsetWallChain = 1.25;
        private const double v5DimensionOffsetOverall = 2.0;
        private const string v5LogFileName = "FullStackV5.txt";
        private const long v5DiagnosticCurtainWallId = 3555473L;

        /// <summary>
        /// A |dot| of 0.98 allows roughly 11° between directions treated as parallel.
        /// </summary>
        private static readonly double v5ParallelTolerance = 0.98;
        /// <summary>
        /// 500 mm. This is the opening search margin beyond each chain end.
        /// </summary>
        private static readonly double v5StationTolerance = 1.6404199475065617;
        /// <summary>
        /// 300 mm. A parallel wall closer than this to the host depth never blocks an opening.
        /// </summary>
        private static readonly double v5BlockingDepthTolerance = 0.9842519685039369;
        /// <summary>
        /// 350 mm. This is the window around the approximate jamb stations and the host wall ends.
        /// </summary>
        private static readonly double v5JambStationTolerance = 1.1482939632545932;
        /// <summary>
        /// 5 mm. Faces closer than this are grouped into one jamb cluster.
        /// </summary>
        private static readonly double v5FaceClusterTolerance = 0.016404199475065617;
        /// <summary>
        /// 5 mm. Opening-chain stops closer than this are treated as coincident.
        /// </summary>
        private static readonly double v5OpeningChainStationTolerance = 0.016404199475065617;
        /// <summary>
        /// 50 mm. Openings and reference pairs this narrow or narrower are rejected.
        /// </summary>
        private static readonly double v5MinOpeningWidthFeet = 0.16404199475065617;
        /// <summary>
        /// 100 mm. Shorter face edges cannot define a station.
        /// </summary>
        private static readonly double v5MinimumFaceEdgeFeet = 0.32808398950131235;
        private static readonly double v5VerticalEdgeDot = 0.98;
        private static readonly double v5FamilyReferenceBoundsTolerance = 1.6404199475065617;
        private static readonly double v5FamilyReferenceWidthTolerance = 1.6404199475065617;
        private static readonly double v5AutoFacadeFaceMatchTolerance = 1.3123359580052494;
        private static readonly double v5AdjacentWidthTolerance = 1.6404199475065617;
        /// <summary>
        /// 25 mm. This is the allowed endpoint difference from the curtain wall's location curve.
        /// </summary>
        private static readonly double v5CurtainEndpointTolerance = 0.08202099737532809;
        /// <summary>
        /// 50 mm. This is the allowed width difference from the curtain wall's location curve.
        /// </summary>
        private static readonly double v5CurtainWidthTolerance = 0.16404199475065617;
        private static readonly double v5AutoFacadeEndFaceStationTolerance = 1.3123359580052494;
        /// <summary>
        /// A |dot| of 0.95 is roughly 18° of tolerance for a face normal along the station axis.
        /// </summary>
        private static readonly double v5FaceNormalParallelDot = 0.95;
        private static readonly double v5MarkerHeightFeet = 0.2;
        private static readonly double v5AutoFacadeStationDedupTolerance = 0.016404199475065617;
        private static readonly double v5AutoFacadeStationMergeTolerance = 0.16404199475065617;
        /// <summary>
        /// 300 mm. This is the endpoint join and depth band used in the connectivity tests.
        /// </summary>
        private static readonly double v5AutoFacadeConnectivityNodeTolerance = 0.9842519685039369;
        /// <summary>
        /// 150 mm. Shorter chain-wall fragments are ignored.
        /// </summary>
        private static readonly double v5AutoFacadeMinWallFragmentFeet = 0.49212598425196846;

        public class SideDimensionResultV5
        {
            public string SideName;
            public bool Success;
            public bool OpeningDimensionCreated;
            public bool WallChainCreated;
            public bool OverallCreated;
            public int OpeningDimensionsCreated;
            public int WallChainDimensionsCreated;
            public int OverallDimensionsCreated;
            public int VisibleOpeningCount;
            public int OpeningReferenceCount;
            public int MarkerFallbacksUsed;
            public double OverallStartStation;
            public double OverallEndStation;
            public string FailureReason;
            public ElementId OpeningDimensionId;
            public ElementId WallChainDimensionId;
            public ElementId OverallDimensionId;
            public List<ElementId> MarkerIds = new List<ElementId>();
            public List<long> ChainWallIds = new List<long>();
            public List<long> OpeningWallIds = new List<long>();
            public XYZ StationAxis;
            public XYZ OutwardDirection;
        }

        public class AutoFacadeStationV5
        {
            public Wall SourceWall;
            public Reference Reference;
            public XYZ Point;
            public double Station;
            public double Depth;
            public string Method;
        }

        public class AutoFacadeRunV5
        {
            public string SideName;
            public XYZ StationAxis;
            public XYZ OutwardDirection;
            public Reference StartReference;
            public Reference EndReference;
            public double StartStation;
            public double EndStation;
            public bool IsValid;
            public string FailureReason;
            public List<Wall> SourceWalls = new List<Wall>();
            public List<AutoFacadeStationV5> Stations = new List<AutoFacadeStationV5>();
        }

        public class FullStackV5Logger
        {
            private readonly StringBuilder builder;
            private readonly string path;

            /// <summary>
            /// A null builder is replaced by a new one. A null path makes Flush a no-op.
            /// </summary>
            public FullStackV5Logger(StringBuilder sb, string path)
            {
                builder = sb ?? new StringBuilder();
                this.path = path;
            }

            public StringBuilder Builder
            {
                get { return builder; }
            }

            public string Path
            {
                get { return path; }
            }

            public void AppendLine(string line)
            {
                builder.AppendLine(line ?? string.Empty);
            }

            /// <summary>
            /// Rewrites the whole file from the buffer each time, so repeated flushes leave the
            /// latest full log, not appended fragments.
            /// </summary>
            public void Flush()
            {
                WriteTextFile(path, builder);
            }
        }

        private class OpeningFaceInfoV5
        {
            public ElementId OpeningElementId;
            public ElementId HostWallId;
            public string OpeningType;
            public double StartStation;
            public double EndStation;
            public double ExactStartStation;
            public double ExactEndStation;
            public XYZ StartPoint;
            public XYZ EndPoint;
            public XYZ ExactStartPoint;
            public XYZ ExactEndPoint;
            public Reference ExactFaceReference;
            public Reference ExactOppositeFaceReference;
            public bool IsVisible;
            public bool HasUsableReferences;
            public string DiscoveryMethod;
            public string VisibilityReason;
            public string ReferenceMethod;
            public string FailureReason;
            public int VisibilitySamples;
            public bool NeedsMarkerFallback;
            public bool UsesMarkerFallback;
            public XYZ MarkerStartPoint;
            public XYZ MarkerEndPoint;
            public double AuthoritativeStartStation;
            public double AuthoritativeEndStation;
            public XYZ AuthoritativeStartPoint;
            public XYZ AuthoritativeEndPoint;
            public bool HasAuthoritativeStations;
            public string AttemptedReferenceMethod;
            public string PairRejectedReason;
            public bool PairAccepted;
            public double ResolvedStartStation;
            public double ResolvedEndStation;
            public bool HasResolvedStations;
            public string CurtainReferenceAttemptDiagnostics;
            public long AdjacentBasicWallIdStart;
            public long AdjacentBasicWallIdEnd;
        }

        private class ChainFaceReferenceV5
        {
            public Reference Reference;
            public XYZ Point;
            public double Station;
        }

        private class WallFaceReferenceInfoV5
        {
            public PlanarFace Face;
            public Transform FaceTransform;
            public Reference FaceReference;
            public double FaceStation;
            public double Area;
            public double VerticalOverlap;
        }

        private class OpeningChainReferenceV5
        {
            public Reference Reference;
            public double Station;
            public XYZ Point;
            public ElementId FaceOwnerElementId;
            public string FaceOwnerType;
            public string Role;
            public bool IsStartSide;
            public bool IsMarkerReference;
            public bool IsTerminalWallReference;
            public bool IsOpeningReference;
        }

        /// <summary>
        /// Lets the user pick walls only. Any reference on a wall is accepted.
        /// </summary>
        private class WallSelectionFilterV5 : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Wall;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return true;
            }
        }

        /// <summary>
        /// Fine detail with non-visible objects and computed references, so that the faces hidden
        /// in plan still yield dimensionable references.
        /// </summary>
        private static Options CreateV5ExactFaceHarvestOptions()
        {
            return new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Fine
            };
        }

        /// <summary>
        /// View-specific geometry restricted to what is visible in the given view.
        /// </summary>
        private static Options CreateV5ViewFaceOptions(View view)
        {
            return new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                View = view
            };
        }

        /// <summary>
        /// Wall-chain and overall dimensions only. The opening collection and opening dimension are
        /// skipped.
        /// </summary>
        public static SideDimensionResultV5 CreateStableWallAndOverallForSide(
            Document doc,
            ViewPlan plan,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ globalWallDirection,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            string sideName,
            FullStackV5Logger logger,
            AutoFacadeRunV5 reconstructedFacade)
        {
            return CreateDimensionsForSideV5(
                doc,
                plan,
                chainWalls,
                openingWalls,
                globalWallDirection,
                stationAxis,
                outwardDirection,
                baseLine,
                sideName,
                logger,
                reconstructedFacade,
                createOpeningDimension: false,
                createWallChainDimension: true,
                createOverallDimension: true);
        }

        /// <summary>
        /// Full stack without a reconstructed façade: chain faces come from the chain walls
        /// themselves.
        /// </summary>
        public static SideDimensionResultV5 CreateDimensionsForSideV5(
            Document doc,
            ViewPlan plan,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ globalWallDirection,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            string sideName,
            FullStackV5Logger logger)
        {
            return CreateDimensionsForSideV5(
                doc,
                plan,
                chainWalls,
                openingWalls,
                globalWallDirection,
                stationAxis,
                outwardDirection,
                baseLine,
                sideName,
                logger,
                reconstructedFacade: null,
                createOpeningDimension: true,
                createWallChainDimension: true,
                createOverallDimension: true);
        }

        /// <summary>
        /// Core side engine. It optionally collects opening faces, then builds the wall-chain and
        /// overall dimension strings, and optionally the opening chain, in one transaction. The
        /// opening string sits 0.5 ft outward of the base line, the wall chain 1.25 ft and the
        /// overall 2.0 ft. Failures are reported in result.FailureReason rather than thrown.
        /// Temporary marker detail lines are kept in the model and returned through MarkerIds.
        /// </summary>
        public static SideDimensionResultV5 CreateDimensionsForSideV5(
            Document doc,
            ViewPlan plan,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ globalWallDirection,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            string sideName,
            FullStackV5Logger logger,
            AutoFacadeRunV5 reconstructedFacade,
            bool createOpeningDimension = true,
            bool createWallChainDimension = true,
            bool createOverallDimension = true)
        {
            var result = new SideDimensionResultV5
            {
                SideName = sideName ?? string.Empty,
                StationAxis = stationAxis,
                OutwardDirection = outwardDirection,
                OpeningDimensionId = ElementId.InvalidElementId
            };

            var sb = logger != null ? logger.Builder : new StringBuilder();
            string diagnosticLogPath = logger != null ? logger.Path : null;
            // A reconstructed façade is used only when it is fully formed: valid, with at least
            // two stations and both terminal references. Otherwise the engine falls back to
            // harvesting end faces from the chain walls.
            bool useReconstructedFacade = reconstructedFacade != null
                && reconstructedFacade.IsValid
                && reconstructedFacade.Stations != null
                && reconstructedFacade.Stations.Count >= 2
                && reconstructedFacade.StartReference != null
                && reconstructedFacade.EndReference != null;

            // A reconstructed façade carries its own station references, so one chain wall is
            // enough. Without it, two walls are required to produce a chain.
            if (doc == null
                || plan == null
                || chainWalls == null
                || (useReconstructedFacade ? chainWalls.Count < 1 : chainWalls.Count < 2))
            {
                result.FailureReason = useReconstructedFacade
                    ? "Need at least 1 chain wall with a reconstructed façade."
                    : "Need at least 2 chain walls.";
                return result;
            }

            if (stationAxis == null || outwardDirection == null || baseLine == null)
            {
                result.FailureReason = "Missing side axes or base line.";
                return result;
            }

            foreach (var w in chainWalls)
            {
                if (w != null)
                {
                    result.ChainWallIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
                }
            }

            if (openingWalls != null)
            {
                foreach (var w in openingWalls)
                {
                    if (w != null)
                    {
                        result.OpeningWallIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("SIDE ENGINE: " + result.SideName);
            sb.AppendLine("chainWallIds=" + string.Join(",", result.ChainWallIds));
            sb.AppendLine("openingWallIds=" + string.Join(",", result.OpeningWallIds));
            sb.AppendLine("outwardDirection=" + Fmt(outwardDirection));
            sb.AppendLine("stationAxis=" + Fmt(stationAxis));
            sb.AppendLine("globalWallDirection=" + Fmt(globalWallDirection));
            sb.AppendLine("usingReconstructedFacade=" + (useReconstructedFacade ? "yes" : "no"));
            if (logger != null)
            {
                // The log is flushed early so the side header survives on disk even if later Revit
                // calls throw outside the handled paths.
                logger.Flush();
            }

            double chainStationMin;
            double chainStationMax;
            if (useReconstructedFacade)
            {
                chainStationMin = reconstructedFacade.StartStation;
                chainStationMax = reconstructedFacade.EndStation;
            }
            else
            {
                GetChainStationRangeV5(chainWalls.ToList(), stationAxis, out chainStationMin, out chainStationMax);
            }
            // Openings are searched up to 500 mm beyond each end of the chain. An opening that
            // straddles the terminal face is still found, and the opening chain later rejects
            // edges outside the overall range.
            double openingRangeMin = chainStationMin - v5StationTolerance;
            double openingRangeMax = chainStationMax + v5StationTolerance;

            var openingFaceInfos = new List<OpeningFaceInfoV5>();

            if (createOpeningDimension)
            {
                openingFaceInfos = GetOpeningFaceInfosForRangeV5(
                    doc,
                    plan,
                    stationAxis,
                    outwardDirection,
                    openingRangeMin,
                    openingRangeMax);
                // Visibility must be computed before the transaction. The reference steps inside
                // it skip every opening that is not marked visible.
                CalculateOpeningFaceVisibilityV5(doc, plan, openingFaceInfos, stationAxis, outwardDirection);
            }

            result.VisibleOpeningCount = openingFaceInfos.Count(o => o != null && o.IsVisible);

            var markerIds = new List<ElementId>();

            List<ChainFaceReferenceV5> chainFaceReferences;
            String chainFailureReason;

            if (useReconstructedFacade)
            {
                chainFaceReferences = new List<ChainFaceReferenceV5>();
                foreach (var st in reconstructedFacade.Stations)
                {
                    if (st == null || st.Reference == null)
                    {
                        continue;
                    }

                    chainFaceReferences.Add(new ChainFaceReferenceV5
                    {
                        Reference = st.Reference,
                        Point = st.Point,
                        Station = st.Station
                    });
                }

                // The stations are sorted so that index 0 and the last index act as the overall
                // terminals if this list is used for them.
                chainFaceReferences = chainFaceReferences.OrderBy(t => t.Station).ToList();

                if (chainFaceReferences.Count < 2)
                {
                    result.FailureReason = "Reconstructed façade has fewer than 2 station references.";
                    sb.AppendLine("failureReason=" + result.FailureReason);
                    if (logger != null)
                    {
                        logger.Flush();
                    }

                    return result;
                }
            }
            else
            {
                if (!TryCreateWallChainFaceReferencesV5(doc, plan, chainWalls.ToList(), stationAxis, out chainFaceReferences, out chainFailureReason))
                {
                    result.FailureReason = chainFailureReason ?? "Failed to build wall-chain faces.";
                    sb.AppendLine("failureReason=" + result.FailureReason);
                    if (logger != null)
                    {
                        logger.Flush();
                    }

                    return result;
                }
            }

            bool wallDimOk = false;
            bool overallDimOk = false;
            int dimsCreated = 0;
            string lastDimFailure = null;
            ElementId lastCreatedOpeningDimensionId = ElementId.InvalidElementId;
            ElementId wallChainDimId = ElementId.InvalidElementId;
            ElementId overallDimId = ElementId.InvalidElementId;

            // Every model change for one side happens in this transaction: marker detail lines and
            // the three dimensions. A failed required dimension rolls everything back, including
            // the markers.
            using (Transaction tx = new Transaction(doc, "Full Stack V5 — " + result.SideName))
            {
                tx.Start();

                try
                {
                    var openingDimLine = GetOffsetLineV5(baseLine, outwardDirection, v5DimensionOffsetOpenings);
                    var wallDimLine = GetOffsetLineV5(baseLine, outwardDirection, v5DimensionOffsetWallChain);
                    var overallDimLine = GetOffsetLineV5(baseLine, outwardDirection, v5DimensionOffsetOverall);

                    if (createOpeningDimension)
                    {
                        AddExactVisibleOpeningFaceReferencesV5(
                            doc,
                            plan,
                            openingFaceInfos,
                            stationAxis,
                            outwardDirection,
                            markerIds);
                        // This must run after the exact-reference pass. It only handles openings
                        // that the first pass flagged with NeedsMarkerFallback, and it creates the
                        // detail lines that provide their references.
                        AddExactVisibleOpeningFaceReferencesMissingV5(
                            doc,
                            plan,
                            openingFaceInfos,
                            stationAxis,
                            outwardDirection,
                            markerIds);
                        // Regeneration makes the newly created marker detail lines valid dimension
                        // references before any dimension uses them.
                        doc.Regenerate();
                        LogDiagnosticCurtainReferenceOwnershipV5(doc, openingFaceInfos, diagnosticLogPath, sb);
                    }
                    else
                    {
                        doc.Regenerate();
                    }

                    Reference overallStartRef;
                    Reference overallEndRef;
                    double overallStartStation;
                    double overallEndStation;
                    XYZ overallStartPoint;
                    XYZ overallEndPoint;

                    if (useReconstructedFacade)
                    {
                        overallStartRef = reconstructedFacade.StartReference;
                        overallEndRef = reconstructedFacade.EndReference;
                        overallStartStation = reconstructedFacade.StartStation;
                        overallEndStation = reconstructedFacade.EndStation;
                        overallStartPoint = reconstructedFacade.Stations[0].Point;
                        overallEndPoint = reconstructedFacade.Stations[reconstructedFacade.Stations.Count - 1].Point;
                    }
                    else
                    {
                        var startInfo = chainFaceReferences[0];
                        var endInfo = chainFaceReferences[chainFaceReferences.Count - 1];
                        overallStartRef = startInfo.Reference;
                        overallEndRef = endInfo.Reference;
                        overallStartStation = startInfo.Station;
                        overallEndStation = endInfo.Station;
                        overallStartPoint = startInfo.Point;
                        overallEndPoint = endInfo.Point;
                    }

                    // The stored overall range is normalised to min and max. The raw start and end
                    // values are still passed on unchanged, because the opening chain checks their
                    // order.
                    result.OverallStartStation = Math.Min(overallStartStation, overallEndStation);
                    result.OverallEndStation = Math.Max(overallStartStation, overallEndStation);

                    LogOverallTerminalReferencesV5(
                        doc,
                        sb,
                        overallStartRef,
                        overallStartStation,
                        overallEndRef,
                        overallEndStation);

                    if (createOpeningDimension)
                    {
                        // An opening-chain failure does not throw. It only records lastDimFailure,
                        // so the wall-chain and overall dimensions are still attempted and
                        // committed.
                        int intermediateDimCount = TryCreateOpeningChainIntermediateDimensionV5(
                            doc,
                            plan,
                            openingDimLine,
                            openingFaceInfos,
                            overallStartRef,
                            overallEndRef,
                            overallStartStation,
                            overallEndStation,
                            overallStartPoint,
                            overallEndPoint,
                            sb,
                            out lastCreatedOpeningDimensionId,
                            out lastDimFailure,
                            out _,
                            out _,
                            out _);
                        dimsCreated = intermediateDimCount;
                    }
                    else
                    {
                        dimsCreated = 0;
                        lastCreatedOpeningDimensionId = ElementId.InvalidElementId;
                        lastDimFailure = null;
                    }
                    // This counts only references of visible openings that ended with usable
                    // references. Each such opening contributes 0, 1 or 2.
                    result.OpeningReferenceCount = 0;
                    foreach (var f in openingFaceInfos)
                    {
                        if (f == null || !f.IsVisible || !f.HasUsableReferences)
                        {
                            continue;
                        }

                        if (f.ExactFaceReference != null)
                        {
                            result.OpeningReferenceCount++;
                        }

                        if (f.ExactOppositeFaceReference != null)
                        {
                            result.OpeningReferenceCount++;
                        }
                    }

                    // Regenerate again so the references are current before the wall-chain and
                    // overall dimensions are created.
                    doc.Regenerate();

                    if (createWallChainDimension)
                    {
                        var wallRefs = new ReferenceArray();
                        foreach (var info in chainFaceReferences)
                        {
                            wallRefs.Append(info.Reference);
                        }

                        var wallDimCreated = doc.Create.NewDimension(plan, wallDimLine, wallRefs);
                        wallDimOk = wallDimCreated != null;
                        if (!wallDimOk)
                        {
                            // Throwing here sends control to the catch block, which rolls back the
                            // whole side transaction, including any opening dimension already
                            // created.
                            throw new Exception("Failed to create wall-to-wall dimension.");
                        }

                        wallChainDimId = wallDimCreated.Id;
                    }
                    else
                    {
                        wallDimOk = false;
                        wallChainDimId = ElementId.InvalidElementId;
                    }

                    if (createOverallDimension)
                    {
                        var overallRefs = new ReferenceArray();
                        overallRefs.Append(overallStartRef);
                        overallRefs.Append(overallEndRef);

                        var overallDimCreated = doc.Create.NewDimension(plan, overallDimLine, overallRefs);
                        overallDimOk = overallDimCreated != null;
                        if (!overallDimOk)
                        {
                            throw new Exception("Failed to create overall dimension.");
                        }

                        overallDimId = overallDimCreated.Id;
                    }
                    else
                    {
                        overallDimOk = false;
                        overallDimId = ElementId.InvalidElementId;
                    }

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }

                    result.FailureReason = ex.Message;
                    sb.AppendLine("failureReason=" + result.FailureReason);
                    if (logger != null)
                    {
                        logger.Flush();
                    }

                    return result;
                }
            }

            // Markers are deliberately not deleted. MarkerIds lets the caller find them.
            sb.AppendLine("MarkerCleanupSkipped=yes (diagnostic retain markers)");

            bool openingAdded = false;
            // After commit, the opening dimension is re-read from the document. It counts as
            // created only if it still exists and is a valid object.
            if (createOpeningDimension
                && lastCreatedOpeningDimensionId != null
                && lastCreatedOpeningDimensionId != ElementId.InvalidElementId)
            {
                var openingDim = doc.GetElement(lastCreatedOpeningDimensionId) as Dimension;
                openingAdded = openingDim != null && openingDim.IsValidObject;
            }

            if (!createOpeningDimension)
            {
                dimsCreated = 0;
                lastDimFailure = null;
            }
            else if (openingAdded)
            {
                dimsCreated = 1;
            }
            else
            {
                dimsCreated = 0;
                if (string.IsNullOrEmpty(lastDimFailure))
                {
                    lastDimFailure = "Opening dimension did not survive post-commit verification.";
                }
            }

            result.MarkerIds = markerIds;
            result.OpeningDimensionId = lastCreatedOpeningDimensionId;
            result.WallChainDimensionId = wallChainDimId;
            result.OverallDimensionId = overallDimId;
            result.OpeningDimensionsCreated = dimsCreated;
            result.OpeningDimensionCreated = dimsCreated > 0;
            result.WallChainCreated = wallDimOk;
            result.OverallCreated = overallDimOk;
            result.WallChainDimensionsCreated = wallDimOk ? 1 : 0;
            result.OverallDimensionsCreated = overallDimOk ? 1 : 0;
            // A marker fallback counts only if the opening ended with usable references. A curtain
            // wall left on its location-curve fallback with no marker lines created therefore does
            // not count.
            result.MarkerFallbacksUsed = openingFaceInfos.Count(f => f != null
                && f.HasUsableReferences
                && (f.ReferenceMethod == "temporary-marker-fallback"
                    || f.ReferenceMethod == "curtain-wall-marker-fallback"
                    || f.ReferenceMethod == "curtain-wall-location-curve-marker-fallback"
                    || f.UsesMarkerFallback));
            // Success depends only on the dimensions that were requested. A failed opening chain
            // leaves Success true, with its message kept in FailureReason.
            bool wallChainOk = !createWallChainDimension || wallDimOk;
            bool overallOk = !createOverallDimension || overallDimOk;
            if (!wallChainOk || !overallOk)
            {
                result.FailureReason = String.IsNullOrEmpty(lastDimFailure)
                    ? "Required wall-chain/overall dimensions failed."
                    : lastDimFailure;
                result.Success = false;
            }
            else
            {
                result.FailureReason = lastDimFailure;
                result.Success = true;
            }

            sb.AppendLine("overallStartStationMm=" + ToMillimeters(result.OverallStartStation));
            sb.AppendLine("overallEndStationMm=" + ToMillimeters(result.OverallEndStation));
            sb.AppendLine("visibleOpeningCount=" + result.VisibleOpeningCount);
            sb.AppendLine("openingReferenceCount=" + result.OpeningReferenceCount);
            sb.AppendLine("openingDimensionCreated=" + (result.OpeningDimensionCreated ? "yes" : "no"));
            sb.AppendLine("wallChainCreated=" + (result.WallChainCreated ? "yes" : "no"));
            sb.AppendLine("overallCreated=" + (result.OverallCreated ? "yes" : "no"));
            sb.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
            if (logger != null)
            {
                logger.Flush();
            }

            return result;
        }

        /// <summary>
        /// Builds the façade station list for one side from chain-wall faces whose normals lie
        /// along the station axis. Walls that are not straight, shorter than 150 mm, have no faces,
        /// or are judged disconnected are rejected, and each rejection is logged. The run is valid
        /// only when at least two distinct stations remain. Its start and end are the first and
        /// last of the station-sorted list.
        /// </summary>
        public static AutoFacadeRunV5 ReconstructArchitecturalFacadeV5(
            Document doc,
            ViewPlan plan,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            string sideName,
            StringBuilder diagnosticLog)
        {
            var run = new AutoFacadeRunV5
            {
                SideName = sideName ?? string.Empty,
                StationAxis = stationAxis,
                OutwardDirection = outwardDirection,
                IsValid = false
            };

            if (doc == null
                || plan == null
                || stationAxis == null
                || outwardDirection == null
                || chainWalls == null
                || chainWalls.Count == 0)
            {
                run.FailureReason = "Missing inputs for façade reconstruction.";
                return run;
            }

            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("ARCHITECTURAL FACADE RECONSTRUCTION");
                diagnosticLog.AppendLine("-----------------------------------");
                diagnosticLog.AppendLine("side=" + run.SideName);
                diagnosticLog.AppendLine("sourceChainWallIds=" + string.Join(",", chainWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            }

            var rawStations = new List<AutoFacadeStationV5>();
            var acceptedWalls = new List<Wall>();

            foreach (var wall in chainWalls)
            {
                if (wall == null)
                {
                    continue;
                }

                run.SourceWalls.Add(wall);

                double wallLength = 0.0;
                Line wallLine = null;
                try
                {
                    var lc = wall.Location as LocationCurve;
                    wallLine = lc != null ? lc.Curve as Line : null;
                    if (wallLine != null)
                    {
                        wallLength = wallLine.Length;
                    }
                }
                catch
                {
                    wallLine = null;
                }

                if (wallLine == null)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("wallId=" + GalroLiaElementIdCompat.GetValue(wall.Id));
                        diagnosticLog.AppendLine("wallLengthMm=0");
                        diagnosticLog.AppendLine("usableStationFaceCount=0");
                        diagnosticLog.AppendLine("stationValuesMm=");
                        diagnosticLog.AppendLine("accepted=no");
                        diagnosticLog.AppendLine("rejectionReason=non-straight LocationCurve");
                    }
                    continue;
                }

                // 0.492 ft is 150 mm, which matches the logged rejection reason.
                if (wallLength < v5AutoFacadeMinWallFragmentFeet)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("wallId=" + GalroLiaElementIdCompat.GetValue(wall.Id));
                        diagnosticLog.AppendLine("wallLengthMm=" + ToMillimeters(wallLength));
                        diagnosticLog.AppendLine("usableStationFaceCount=0");
                        diagnosticLog.AppendLine("stationValuesMm=");
                        diagnosticLog.AppendLine("accepted=no");
                        diagnosticLog.AppendLine("rejectionReason=fragment shorter than 150 mm");
                    }
                    continue;
                }

                var wallFaces = GetCandidateWallFaceReferencesOnStationAxisV5(doc, plan, wall, stationAxis);
                var faceStations = new List<AutoFacadeStationV5>();

                foreach (var info in wallFaces)
                {
                    if (info == null || info.FaceReference == null || info.Face == null)
                    {
                        continue;
                    }

                    double station;
                    XYZ facePoint;
                    double edgeLength;
                    // Prefers the midpoint of a vertical boundary edge nearest the face's own
                    // station. If the face has no such edge, it falls back to the face origin.
                    if (!TryGetPlanarFaceStationDetailV5(
                        info.Face,
                        info.FaceTransform,
                        stationAxis,
                        info.FaceStation,
                        out station,
                        out facePoint,
                        out edgeLength))
                    {
                        station = info.FaceStation;
                        facePoint = Flatten(info.Face.Origin);
                    }

                    XYZ flatPoint = Flatten(facePoint);
                    faceStations.Add(new AutoFacadeStationV5
                    {
                        SourceWall = wall,
                        Reference = info.FaceReference,
                        Point = flatPoint,
                        Station = station,
                        Depth = flatPoint.DotProduct(outwardDirection),
                        Method = "vertical-boundary-edge"
                    });
                }

                var dedupInWall = DeduplicateStationCandidatesV5(faceStations);

                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("wallId=" + GalroLiaElementIdCompat.GetValue(wall.Id));
                    diagnosticLog.AppendLine("wallLengthMm=" + ToMillimeters(wallLength));
                    diagnosticLog.AppendLine("usableStationFaceCount=" + dedupInWall.Count);
                    diagnosticLog.AppendLine("stationValuesMm=" + string.Join(",", dedupInWall.Select(s => ToMillimeters(s.Station).ToString())));
                }

                if (dedupInWall.Count == 0)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("accepted=no");
                        diagnosticLog.AppendLine("rejectionReason=zero usable station faces");
                    }
                    continue;
                }

                var connected = IsACWallConnectedToNetworkV5(
                    wall,
                    wallLine,
                    dedupInWall,
                    openingWalls,
                    chainWalls,
                    stationAxis,
                    outwardDirection);

                if (!connected)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("accepted=no");
                        diagnosticLog.AppendLine("rejectionReason=isolated interior fragment (connectivity)");
                    }
                    continue;
                }

                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("accepted=yes");
                    diagnosticLog.AppendLine("rejectionReason=");
                }

                acceptedWalls.Add(wall);
                rawStations.AddRange(dedupInWall);
            }

            // Sorting by station and then by descending depth means that, among coincident
            // stations, the most outward face reaches the final dedup first and is kept.
            var stationsByDepth = rawStations
                .OrderBy(s => s.Station)
                .ThenByDescending(s => s.Depth)
                .ToList();

            var dedupRun = DeduplicateStationCandidatesFinalV5(doc, stationsByDepth);

            if (diagnosticLog != null)
            {
                for (int i = 0; i < dedupRun.Count; i++)
                {
                    var st = dedupRun[i];
                    diagnosticLog.AppendLine("index=" + i);
                    diagnosticLog.AppendLine("stationMm=" + ToMillimeters(st.Station));
                    diagnosticLog.AppendLine("depthMm=" + ToMillimeters(st.Depth));
                    diagnosticLog.AppendLine("sourceWallId=" + (st.SourceWall != null ? GalroLiaElementIdCompat.GetValue(st.SourceWall.Id).ToString() : ""));
                    diagnosticLog.AppendLine("referenceElementId=" + (st.Reference != null ? GalroLiaElementIdCompat.GetValue(st.Reference.ElementId).ToString() : ""));
                    diagnosticLog.AppendLine("stableRepresentation=" + (ConvertReferenceStableRepresentationV5(doc, st.Reference) ?? string.Empty));
                    diagnosticLog.AppendLine("method=" + (st.Method ?? string.Empty));
                }
            }

            if (dedupRun.Count < 2)
            {
                run.FailureReason = "Reconstructed façade has fewer than 2 distinct station references.";
                run.Stations = dedupRun;
                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("reconstructedReferenceCount=" + dedupRun.Count);
                    diagnosticLog.AppendLine("reconstructionValid=no");
                    diagnosticLog.AppendLine("reconstructionFailureReason=" + run.FailureReason);
                }
                return run;
            }

            run.Stations = dedupRun;
            run.StartReference = dedupRun[0].Reference;
            run.EndReference = dedupRun[dedupRun.Count - 1].Reference;
            run.StartStation = dedupRun[0].Station;
            run.EndStation = dedupRun[dedupRun.Count - 1].Station;
            run.IsValid = true;
            run.FailureReason = null;

            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine("reconstructedStartStationMm=" + ToMillimeters(run.StartStation));
                diagnosticLog.AppendLine("reconstructedEndStationMm=" + ToMillimeters(run.EndStation));
                diagnosticLog.AppendLine("reconstructedReferenceCount=" + dedupRun.Count);
                diagnosticLog.AppendLine("startReferenceElementId=" + GalroLiaElementIdCompat.GetValue(run.StartReference.ElementId));
                diagnosticLog.AppendLine("endReferenceElementId=" + GalroLiaElementIdCompat.GetValue(run.EndReference.ElementId));
                diagnosticLog.AppendLine("reconstructionValid=yes");
                diagnosticLog.AppendLine("reconstructionFailureReason=");
            }

            return run;
        }

        /// <summary>
        /// Per-wall reduction to at most two stations: the lowest and highest face candidates of
        /// one wall along the station axis. Any faces in between, such as inner jamb returns, are
        /// discarded here. An empty or null input returns an empty list, and one candidate is
        /// returned unchanged.
        /// </summary>
        private static List<AutoFacadeStationV5> DeduplicateStationCandidatesV5(List<AutoFacadeStationV5> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return new List<AutoFacadeStationV5>();
            }

            var sorted = candidates.OrderBy(c => c.Station).ToList();
            if (sorted.Count == 1)
            {
                return sorted;
            }

            // Conservative first pass: keep only the two extreme face candidates on the chosen station axis.
            var minC = sorted[0];
            var maxC = sorted[sorted.Count - 1];
            var kept = new List<AutoFacadeStationV5> { minC };
            // A wall whose two extreme faces lie within 5 mm of each other yields a single
            // station, so a face is never counted twice.
            if (Math.Abs(maxC.Station - minC.Station) > v5AutoFacadeStationDedupTolerance)
            {
                kept.Add(maxC);
            }

            return kept;
        }

        /// <summary>
        /// Decides whether a chain-wall fragment belongs to the façade network. The tests run in
        /// order and the first that passes returns true. They are: an endpoint within 300 mm of an
        /// opening-wall endpoint, an endpoint within 300 mm of another chain wall's endpoint, a
        /// face station inside the chain's station range widened by 300 mm, and a midpoint depth
        /// within 600 mm of the outermost chain wall's midpoint depth. The last fallback accepts
        /// any wall that still has faces.
        /// </summary>
        private static bool IsACWallConnectedToNetworkV5(
            Wall wall,
            Line wallLine,
            List<AutoFacadeStationV5> wallFaces,
            IList<Wall> openingWalls,
            IList<Wall> chainWalls,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            if (wallLine == null)
            {
                return false;
            }

            var p1 = Flatten(wallLine.GetEndPoint(0));
            var p2 = Flatten(wallLine.GetEndPoint(1));

            // Endpoint joins into opening walls or the validated chain indicate
            // real connectivity, not an isolated interior fragment.
            if (openingWalls != null)
            {
                foreach (var ow in openingWalls)
                {
                    Line owLine;
                    if (TryGetStraightWallLineV5(ow, out owLine))
                    {
                        var owA = Flatten(owLine.GetEndPoint(0));
                        var owB = Flatten(owLine.GetEndPoint(1));
                        if (p1.DistanceTo(owA) <= v5AutoFacadeConnectivityNodeTolerance
                            || p1.DistanceTo(owB) <= v5AutoFacadeConnectivityNodeTolerance
                            || p2.DistanceTo(owA) <= v5AutoFacadeConnectivityNodeTolerance
                            || p2.DistanceTo(owB) <= v5AutoFacadeConnectivityNodeTolerance)
                        {
                            return true;
                        }
                    }
                }
            }

            if (chainWalls != null)
            {
                foreach (var cw in chainWalls)
                {
                    Line cwLine;
                    // The wall's own endpoints are excluded. Otherwise every wall would match
                    // itself and pass the test.
                    if (cw != null && cw.Id != wall.Id && TryGetStraightWallLineV5(cw, out cwLine))
                    {
                        var cA = Flatten(cwLine.GetEndPoint(0));
                        var cB = Flatten(cwLine.GetEndPoint(1));
                        if (p1.DistanceTo(cA) <= v5AutoFacadeConnectivityNodeTolerance
                            || p1.DistanceTo(cB) <= v5AutoFacadeConnectivityNodeTolerance
                            || p2.DistanceTo(cA) <= v5AutoFacadeConnectivityNodeTolerance
                            || p2.DistanceTo(cB) <= v5AutoFacadeConnectivityNodeTolerance)
                        {
                            return true;
                        }
                    }
                }
            }

            // Faces that fall inside the station range of the chain are kept.
            double chainStationMin = double.MaxValue;
            double chainStationMax = double.MinValue;
            if (chainWalls != null)
            {
                foreach (var cw in chainWalls)
                {
                    Line cwLine;
                    if (TryGetStraightWallLineV5(cw, out cwLine))
                    {
                        double s1 = Flatten(cwLine.GetEndPoint(0)).DotProduct(stationAxis);
                        double s2 = Flatten(cwLine.GetEndPoint(1)).DotProduct(stationAxis);
                        chainStationMin = Math.Min(chainStationMin, Math.Min(s1, s2));
                        chainStationMax = Math.Max(chainStationMax, Math.Max(s1, s2));
                    }
                }
            }

            // The range test is skipped when no straight chain wall was found, because the min and
            // max then stay at their sentinel values.
            if (chainStationMax > chainStationMin && wallFaces != null)
            {
                foreach (var f in wallFaces)
                {
                    if (f.Station >= chainStationMin - v5AutoFacadeConnectivityNodeTolerance
                        && f.Station <= chainStationMax + v5AutoFacadeConnectivityNodeTolerance)
                    {
                        return true;
                    }
                }
            }

            // Geometry at or beyond the outermost chain wall on the outward normal
            // is treated as exterior facade.
            if (chainWalls != null && chainWalls.Count > 0)
            {
                double maxOutwardDepth = double.MinValue;
                foreach (var cw in chainWalls)
                {
                    Line cwLine;
                    if (TryGetStraightWallLineV5(cw, out cwLine))
                    {
                        var mid = Flatten((cwLine.GetEndPoint(0) + cwLine.GetEndPoint(1)) * 0.5);
                        maxOutwardDepth = Math.Max(maxOutwardDepth, mid.DotProduct(outwardDirection));
                    }
                }

                double wallOutwardDepth = Flatten((p1 + p2) * 0.5).DotProduct(outwardDirection);
                if (maxOutwardDepth > double.MinValue
                    && wallOutwardDepth >= maxOutwardDepth - (v5AutoFacadeConnectivityNodeTolerance * 2.0))
                {
                    return true;
                }
            }
            // Callers only reach this check with a non-empty face list, so in practice this final
            // branch returns true.
            if (wallFaces != null)
            {
                return wallFaces.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// Final de-duplication across all accepted walls. The input must arrive sorted by station
        /// and then by depth, descending. A candidate is dropped when its stable representation has
        /// already been seen. If it lies within the 5 mm dedup tolerance or the 50 mm merge
        /// tolerance of a kept station, it replaces that station only when it lies further outward.
        /// Example: stations 3.000 ft at depth 10 and 3.100 ft at depth 12 are about 30 mm apart,
        /// inside the merge tolerance, so only the depth-12 face survives.
        /// </summary>
        private static List<AutoFacadeStationV5> DeduplicateStationCandidatesFinalV5(Document doc, List<AutoFacadeStationV5> candidates)
        {
            var result = new List<AutoFacadeStationV5>();
            var seen = new HashSet<string>();

            foreach (var st in candidates)
            {
                if (st == null || st.Reference == null)
                {
                    continue;
                }

                var key = ConvertReferenceStableRepresentationV5(doc, st.Reference);
                // A null or empty stable representation is never entered into the set. Such
                // references are never rejected as duplicates here and fall through to the station
                // checks.
                if (!string.IsNullOrEmpty(key) && !seen.Add(key))
                {
                    continue;
                }

                int replaceIndex = -1;
                for (int j = 0; j < result.Count; j++)
                {
                    if (Math.Abs(result[j].Station - st.Station) <= v5AutoFacadeStationDedupTolerance)
                    {
                        replaceIndex = j;
                        break;
                    }
                }

                if (replaceIndex >= 0)
                {
                    if (st.Depth > result[replaceIndex].Depth)
                    {
                        result[replaceIndex] = st;
                    }

                    continue;
                }

                int conduitIndex = -1;
                for (int j = 0; j < result.Count; j++)
                {
                    if (Math.Abs(result[j].Station - st.Station) <= v5AutoFacadeStationMergeTolerance)
                    {
                        conduitIndex = j;
                        break;
                    }
                }

                if (conduitIndex >= 0)
                {
                    if (st.Depth > result[conduitIndex].Depth)
                    {
                        result[conduitIndex] = st;
                    }

                    continue;
                }

                result.Add(st);
            }

            // The replacement steps can leave the list out of station order. Re-sorting keeps
            // index 0 and the last index as the façade start and end references.
            return result.OrderBy(s => s.Station).ToList();
        }

        /// <summary>
        /// Requires every wall to be straight and within about 11° of the first wall's direction,
        /// since |dot| ≥ 0.98. Antiparallel walls are accepted. The returned direction is always
        /// the first wall's direction.
        /// </summary>
        private static bool TryGetGlobalWallDirectionV5(
            List<Wall> walls,
            out XYZ globalWallDirection,
            out string failureReason)
        {
            globalWallDirection = null;
            failureReason = null;

            if (walls == null || walls.Count == 0)
            {
                failureReason = "No walls selected.";
                return false;
            }

            XYZ direction = null;

            foreach (var wall in walls)
            {
                XYZ wallDir;
                if (!TryGetWallDirectionV5(wall, out wallDir))
                {
                    failureReason = "This version works on straight walls only.";
                    return false;
                }

                if (direction == null)
                {
                    direction = wallDir;
                    continue;
                }

                if (Math.Abs(wallDir.DotProduct(direction)) < v5ParallelTolerance)
                {
                    failureReason = "All selected walls must be approximately parallel.";
                    return false;
                }

                if (wallDir.DotProduct(direction) < 0.0)
                {
                    wallDir = -wallDir;
                }
            }

            globalWallDirection = direction;
            return true;
        }

        /// <summary>
        /// Derives the side frame from two picked points. The measurement direction is the wall
        /// direction rotated 90° in plan. The station axis takes the sign of point1's offset from
        /// the mean chain-wall midpoint along the wall direction, and the outward normal takes the
        /// sign of point2 − point1 across the walls. Example: with walls along +X and point2 0.5 ft
        /// in −Y from point1, the outward normal is (0, −1, 0).
        /// </summary>
        private static bool TryGetSideDimensionFrameV5(
            List<Wall> chainWalls,
            XYZ globalWallDirection,
            XYZ point1,
            XYZ point2,
            out XYZ dimensionDirection,
            out XYZ stationAxis,
            out XYZ outwardNormal,
            out XYZ measurementDirection,
            out XYZ avgWallMidpoint,
            out double outwardDot,
            out XYZ correctedDim2,
            out string sideName,
            out string failureReason)
        {
            dimensionDirection = null;
            stationAxis = null;
            outwardNormal = null;
            measurementDirection = null;
            avgWallMidpoint = null;
            outwardDot = 0.0;
            correctedDim2 = null;
            sideName = null;
            failureReason = null;

            if (globalWallDirection == null
                || point1 == null
                || point2 == null)
            {
                failureReason = "Could not determine side direction.";
                return false;
            }

            var globalDir = new XYZ(globalWallDirection.X, globalWallDirection.Y, 0);
            if (globalDir.GetLength() < 1e-9)
            {
                failureReason = "Could not determine side direction.";
                return false;
            }

            globalDir = globalDir.Normalize();
            measurementDirection = new XYZ(-globalDir.Y, globalDir.X, 0);
            if (measurementDirection.GetLength() < 1e-9)
            {
                failureReason = "Could not determine side direction.";
                return false;
            }

            measurementDirection = measurementDirection.Normalize();

            XYZ wallMidSum = XYZ.Zero;
            int midCount = 0;

            foreach (var wall in chainWalls)
            {
                Line line;
                if (TryGetStraightWallLineV5(wall, out line))
                {
                    XYZ midpoint = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
                    wallMidSum += new XYZ(midpoint.X, midpoint.Y, 0);
                    midCount++;
                }
            }

            if (midCount == 0)
            {
                failureReason = "Could not determine side mid-point.";
                return false;
            }

            avgWallMidpoint = wallMidSum / midCount;
            XYZ flatDim1 = new XYZ(point1.X, point1.Y, 0);
            XYZ flatDim2 = new XYZ(point2.X, point2.Y, 0);

            outwardDot = (flatDim1 - avgWallMidpoint).DotProduct(globalDir);
            if (outwardDot >= 0)
            {
                stationAxis = globalDir;
            }
            else
            {
                stationAxis = -globalDir;
            }

            double dimensionDirDot = (flatDim2 - flatDim1).DotProduct(measurementDirection);
            // Points closer than 0.1 ft across the walls give no usable outward sign.
            if (Math.Abs(dimensionDirDot) < 0.1)
            {
                failureReason = "Second point is too close to the first in the dimension direction.";
                return false;
            }
            if (dimensionDirDot < 0)
            {
                outwardNormal = -measurementDirection;
            }
            else
            {
                outwardNormal = measurementDirection;
            }
            dimensionDirection = outwardNormal;

            // point2 is snapped onto the outward normal through point1, so any along-wall offset
            // of the second pick is discarded.
            correctedDim2 = flatDim1 + (outwardNormal * Math.Abs(dimensionDirDot));
            sideName = GetCardinalDirectionV5(stationAxis);
            return true;
        }

        private static string GetCardinalDirectionV5(XYZ dir)
        {
            if (dir == null)
            {
                return "Unknown";
            }

            double absX = Math.Abs(dir.X);
            double absY = Math.Abs(dir.Y);

            // When |X| equals |Y| exactly, the direction is reported as East or West.
            if (absY > absX)
            {
                return dir.Y > 0 ? "North" : "South";
            }

            return dir.X > 0 ? "East" : "West";
        }

        /// <summary>
        /// Returns the station range covered by straight chain-wall location lines. When no
        /// straight wall is found, it returns 0..0 instead of the MaxValue and MinValue sentinels.
        /// </summary>
        private static void GetChainStationRangeV5(
            List<Wall> chainWalls,
            XYZ stationAxis,
            out double stationMin,
            out double stationMax)
        {
            stationMin = double.MaxValue;
            stationMax = double.MinValue;

            if (chainWalls != null)
            {
                foreach (var wall in chainWalls)
                {
                    Line line;
                    if (TryGetStraightWallLineV5(wall, out line))
                    {
                        double a = Flatten(line.GetEndPoint(0)).DotProduct(stationAxis);
                        double b = Flatten(line.GetEndPoint(1)).DotProduct(stationAxis);
                        stationMin = Math.Min(stationMin, Math.Min(a, b));
                        stationMax = Math.Max(stationMax, Math.Max(a, b));
                    }
                }
            }

            if (stationMin > stationMax)
            {
                stationMin = 0;
                stationMax = 0;
            }
        }

        /// <summary>
        /// Collects opening candidates on straight walls parallel to the station axis whose span
        /// overlaps the range and which pass the plan-level check. Each curtain wall becomes one
        /// candidate spanning its own location line, and those stations are authoritative. Doors
        /// and windows come from FindInserts on their host. The visited sets ensure that each
        /// insert and each curtain wall is added only once.
        /// </summary>
        private static List<OpeningFaceInfoV5> GetOpeningFaceInfosForRangeV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            double rangeMin,
            double rangeMax)
        {
            var infos = new List<OpeningFaceInfoV5>();
            var visited = new HashSet<long>();
            var visitedCurtainWalls = new HashSet<long>();

            foreach (Wall wall in new FilteredElementCollector(doc, plan.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>())
            {
                Line line;
                XYZ orientation;
                if (wall == null
                    || !TryGetStraightWallLineV5(wall, out line)
                    || !TryGetWallDirectionV5(wall, out orientation)
                    || Math.Abs(orientation.DotProduct(stationAxis)) < v5ParallelTolerance)
                {
                    continue;
                }

                double localA = Flatten(line.GetEndPoint(0)).DotProduct(stationAxis);
                double localB = Flatten(line.GetEndPoint(1)).DotProduct(stationAxis);
                double localMin = Math.Min(localA, localB);
                double localMax = Math.Max(localA, localB);

                if (!RangesOverlapV5(localMin, localMax, rangeMin, rangeMax, 0.0))
                {
                    continue;
                }

                if (!IsWallVisibleInPlanViewV5(wall, plan))
                {
                    continue;
                }

                bool isCurtainWall = false;
                try
                {
                    isCurtainWall = wall.WallType != null && wall.WallType.Kind == WallKind.Curtain;
                }
                catch
                {
                    isCurtainWall = false;
                }

                if (isCurtainWall)
                {
                    if (visitedCurtainWalls.Add(GalroLiaElementIdCompat.GetValue(wall.Id)))
                    {
                        double minS = localMin;
                        double maxS = localMax;
                        XYZ epA = Flatten(line.GetEndPoint(0));
                        XYZ epB = Flatten(line.GetEndPoint(1));
                        // The endpoints are ordered so that StartPoint always has the smaller
                        // station, matching StartStation = minS.
                        if (epA.DotProduct(stationAxis) > epB.DotProduct(stationAxis))
                        {
                            var swap = epA;
                            epA = epB;
                            epB = swap;
                        }

                        infos.Add(new OpeningFaceInfoV5
                        {
                            HostWallId = wall.Id,
                            OpeningElementId = wall.Id,
                            OpeningType = "CurtainWall",
                            StartStation = minS,
                            EndStation = maxS,
                            StartPoint = epA,
                            EndPoint = epB,
                            AuthoritativeStartStation = minS,
                            AuthoritativeEndStation = maxS,
                            AuthoritativeStartPoint = epA,
                            AuthoritativeEndPoint = epB,
                            HasAuthoritativeStations = true,
                            DiscoveryMethod = "curtain-wall-location-curve"
                        });
                    }

                    continue;
                }

                IList<ElementId> insertIds = null;
                try
                {
                    insertIds = wall.FindInserts(true, true, true, true);
                }
                catch
                {
                    insertIds = null;
                }
                if (insertIds == null)
                {
                    continue;
                }

                foreach (var insertId in insertIds)
                {
                    if (insertId == null)
                    {
                        continue;
                    }

                    var fi = doc.GetElement(insertId) as FamilyInstance;
                    // Only instances actually hosted by this wall are accepted. FindInserts can
                    // also return elements that merely cut the wall. Each is taken once, at its host.
                    if (fi == null || fi.Host == null || fi.Host.Id != wall.Id || fi.Category == null ||
                        !visited.Add(GalroLiaElementIdCompat.GetValue(insertId)))
                    {
                        continue;
                    }

                    long catId = GalroLiaElementIdCompat.GetValue(fi.Category.Id);
                    string openingType;
                    // These are the built-in category ids for doors and windows. Any other insert
                    // category is skipped.
                    const long doorCategoryId = -2000023L;
                    const long windowCategoryId = -2000014L;
                    if (catId == doorCategoryId)
                    {
                        openingType = "Door";
                    }
                    else if (catId == windowCategoryId)
                    {
                        openingType = "Window";
                    }
                    else
                    {
                        continue;
                    }

                    XYZ center;
                    double localWidth;
                    if (!TryGetOpeningCenterAndLocalWidthV5(doc, plan, fi, wall, stationAxis, out center, out localWidth)
                        || localWidth <= v5MinOpeningWidthFeet)
                    {
                        continue;
                    }

                    // The opening is modelled as a span of the family width centred on its
                    // location point along the station axis. The exact jamb faces are resolved
                    // later.
                    var halfWidth = stationAxis * (localWidth * 0.5);
                    var start = center - halfWidth;
                    var end = center + halfWidth;

                    var s1 = start.DotProduct(stationAxis);
                    var s2 = end.DotProduct(stationAxis);
                    var minS = Math.Min(s1, s2);
                    var maxS = Math.Max(s1, s2);

                    if (!RangesOverlapV5(minS, maxS, rangeMin, rangeMax, 0.0))
                    {
                        continue;
                    }

                    infos.Add(new OpeningFaceInfoV5
                    {
                        HostWallId = wall.Id,
                        OpeningElementId = fi.Id,
                        OpeningType = openingType,
                        StartStation = minS,
                        EndStation = maxS,
                        StartPoint = (s1 == minS) ? start : end,
                        EndPoint = (s1 == minS) ? end : start,
                        DiscoveryMethod = "host-wall-find-inserts"
                    });
                }
            }

            return infos;
        }

        /// <summary>
        /// The centre comes from the location point, or failing that from the bounding box in this
        /// view and then in the model. The width comes from family parameters, or failing that from
        /// the plan bounding-box extent along the station axis. The method succeeds only when the
        /// width exceeds 50 mm.
        /// </summary>
        private static bool TryGetOpeningCenterAndLocalWidthV5(
            Document doc,
            ViewPlan plan,
            FamilyInstance opening,
            Wall wall,
            XYZ stationAxis,
            out XYZ center,
            out double localWidth)
        {
            center = null;
            localWidth = 0.0;

            var locationPoint = opening.Location as LocationPoint;
            if (locationPoint != null && locationPoint.Point != null)
            {
                center = Flatten(locationPoint.Point);
            }
            else
            {
                BoundingBoxXYZ bbox = null;
                try
                {
                    bbox = opening.get_BoundingBox(plan);
                }
                catch
                {
                    bbox = null;
                }

                if (bbox == null || bbox.Min == null || bbox.Max == null)
                {
                    try
                    {
                        bbox = opening.get_BoundingBox(null);
                    }
                    catch
                    {
                        bbox = null;
                    }
                }

                if (bbox == null || bbox.Min == null || bbox.Max == null)
                {
                    return false;
                }

                center = Flatten((bbox.Min + bbox.Max) * 0.5);
            }

            localWidth = GetFamilyWidthV5(opening);
            if (localWidth <= v5MinOpeningWidthFeet)
            {
                BoundingBoxXYZ bbox = null;
                try
                {
                    bbox = opening.get_BoundingBox(plan);
                }
                catch
                {
                    bbox = null;
                }

                if (bbox != null && bbox.Min != null && bbox.Max != null)
                {
                    var p1 = Flatten(bbox.Min).DotProduct(stationAxis);
                    var p2 = Flatten(bbox.Max).DotProduct(stationAxis);
                    localWidth = Math.Max(p1, p2) - Math.Min(p1, p2);
                }
            }

            return center != null && localWidth > v5MinOpeningWidthFeet;
        }

        /// <summary>
        /// Width lookup order: instance parameters first, then type parameters. For each, the
        /// built-in width parameter is tried before the parameter named "Width". It returns 0 when
        /// nothing positive is found.
        /// </summary>
        private static double GetFamilyWidthV5(FamilyInstance opening)
        {
            if (opening == null)
            {
                return 0.0;
            }

            var width = GetPositiveParameterValueV5(opening.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM));
            if (width > 0.0)
            {
                return width;
            }

            width = GetPositiveParameterValueV5(opening.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM));
            if (width > 0.0)
            {
                return width;
            }

            width = GetPositiveParameterValueV5(opening.LookupParameter("Width"));
            if (width > 0.0)
            {
                return width;
            }

            var symbol = opening.Symbol;
            if (symbol == null)
            {
                return 0.0;
            }

            width = GetPositiveParameterValueV5(symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM));
            if (width > 0.0)
            {
                return width;
            }

            width = GetPositiveParameterValueV5(symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM));
            if (width > 0.0)
            {
                return width;
            }

            width = GetPositiveParameterValueV5(symbol.LookupParameter("Width"));
            return width;
        }

        /// <summary>
        /// Only double-storage parameters are read. Zero, negative values and read errors all
        /// return 0, so callers can treat ≤ 0 as "not found".
        /// </summary>
        private static double GetPositiveParameterValueV5(Parameter p)
        {
            if (p == null || p.StorageType != StorageType.Double)
            {
                return 0.0;
            }

            try
            {
                var value = p.AsDouble();
                return value > 0.0 ? value : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Samples each opening span at 10%, 30%, 50%, 70% and 90% of its width. An opening is
        /// visible when at least 3 of the 5 samples are not blocked by a parallel wall further
        /// outward.
        /// </summary>
        private static void CalculateOpeningFaceVisibilityV5(
            Document doc,
            ViewPlan plan,
            List<OpeningFaceInfoV5> faceInfos,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            var allWalls = new FilteredElementCollector(doc, plan.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(w => w != null)
                .ToList();

            double[] sampleTs = { 0.1, 0.3, 0.5, 0.7, 0.9 };

            foreach (var info in faceInfos)
            {
                if (info == null)
                {
                    continue;
                }

                var host = doc.GetElement(info.HostWallId) as Wall;
                double hostOutwardDepth = 0.0;
                Line hostLine;
                if (host != null && TryGetStraightWallLineV5(host, out hostLine))
                {
                    hostOutwardDepth = Flatten((hostLine.GetEndPoint(0) + hostLine.GetEndPoint(1)) * 0.5).DotProduct(outwardDirection);
                }

                int clearSamples = 0;
                int blockedSamples = 0;
                for (int i = 0; i < sampleTs.Length; i++)
                {
                    double t = sampleTs[i];
                    // Example: a span from 10.0 to 12.0 ft puts the t = 0.3 sample at station 10.6
                    // ft.
                    double sampleStation = info.StartStation + ((info.EndStation - info.StartStation) * t);
                    XYZ samplePoint = Flatten(info.StartPoint) + (stationAxis * (sampleStation - info.StartStation));

                    if (IsOpeningFaceSegmentBlockedV5(
                        doc,
                        allWalls,
                        info,
                        host,
                        samplePoint,
                        sampleStation,
                        hostOutwardDepth,
                        stationAxis,
                        outwardDirection))
                    {
                        blockedSamples++;
                    }
                    else
                    {
                        clearSamples++;
                    }
                }

                info.VisibilitySamples = clearSamples;

                if (clearSamples >= 3)
                {
                    info.IsVisible = true;
                    info.VisibilityReason = "visible (" + clearSamples + "/5 samples clear)";
                }
                else
                {
                    info.IsVisible = false;
                    info.VisibilityReason = "hidden (" + blockedSamples + "/5 samples blocked)";
                }
            }
        }

        /// <summary>
        /// A sample is blocked by any other straight wall parallel to the station axis that covers
        /// the sample's station and whose midpoint lies more than 300 mm further outward than the
        /// host. Walls at or behind the host depth, or within 300 mm of it, never block.
        /// </summary>
        private static bool IsOpeningFaceSegmentBlockedV5(
            Document doc,
            List<Wall> allWalls,
            OpeningFaceInfoV5 info,
            Wall hostWall,
            XYZ samplePoint,
            double sampleStation,
            double hostOutwardDepth,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            foreach (var wall in allWalls)
            {
                if (wall == null)
                {
                    continue;
                }

                if (hostWall != null && wall.Id == hostWall.Id)
                {
                    continue;
                }

                // For curtain walls the opening is the wall itself, so it must not be counted as
                // blocking itself.
                if (info.OpeningType == "CurtainWall" && wall.Id == info.OpeningElementId)
                {
                    continue;
                }

                Line line;
                XYZ orientation;
                if (!TryGetStraightWallLineV5(wall, out line)
                    || !TryGetWallDirectionV5(wall, out orientation)
                    || Math.Abs(orientation.DotProduct(stationAxis)) < v5ParallelTolerance)
                {
                    continue;
                }

                double sA = Flatten(line.GetEndPoint(0)).DotProduct(stationAxis);
                double sB = Flatten(line.GetEndPoint(1)).DotProduct(stationAxis);
                double minS = Math.Min(sA, sB);
                double maxS = Math.Max(sA, sB);

                if (sampleStation < minS - 1e-6 || sampleStation > maxS + 1e-6)
                {
                    continue;
                }

                double cDepth = Flatten((line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5).DotProduct(outwardDirection);
                if (cDepth <= hostOutwardDepth + 0.0001 || Math.Abs(cDepth - hostOutwardDepth) <= v5BlockingDepthTolerance)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reference resolution for visible openings, tried in order. For curtain walls: the
        /// adjacent-wall evaluation runs for logging only, then the wall's own end faces, then
        /// boundary mullions, then location-curve markers. For doors and windows: the host wall's
        /// cut jamb faces, then family references, then marker lines. The markerIds parameter is
        /// not used here; markers are created by the following pass.
        /// </summary>
        private static void AddExactVisibleOpeningFaceReferencesV5(
            Document doc,
            ViewPlan plan,
            List<OpeningFaceInfoV5> faceInfos,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<ElementId> markerIds)
        {
            foreach (var info in faceInfos)
            {
                if (info == null || !info.IsVisible)
                {
                    continue;
                }

                if (info.OpeningType == "CurtainWall")
                {
                    EnsureAuthoritativeStationsV5(info);
                    EvaluateCurtainAdjacentReferencesV5(doc, plan, info, stationAxis, outwardDirection);
                    if (!TryResolveCurtainOwnEndFacesV5(doc, plan, info, stationAxis)
                        && !TryResolveCurtainGridMullionReferencesV5(doc, plan, info, stationAxis))
                    {
                        ApplyCurtainLocationCurveMarkerFallbackV5(info);
                        AppendCurtainReferenceAttemptV5(info);
                    }
                    continue;
                }

                var host = doc.GetElement(info.HostWallId) as Wall;
                var opening = doc.GetElement(info.OpeningElementId) as FamilyInstance;
                if (host == null || opening == null)
                {
                    info.FailureReason = "missing host or family instance";
                    continue;
                }

                if (!TryResolveHostWallCutJambFacesV5(doc, plan, info, opening, host, stationAxis)
                    && !TryResolveFamilyReferenceFallbackV5(doc, info, opening, stationAxis))
                {
                    ApplyMarkerFallbackV5(info, "temporary-marker-fallback");
                }
            }
        }

        /// <summary>
        /// Marks an opening for marker lines at its approximate stations. HasUsableReferences stays
        /// false until the markers are actually created.
        /// </summary>
        private static void ApplyMarkerFallbackV5(OpeningFaceInfoV5 info, string method)
        {
            info.NeedsMarkerFallback = true;
            info.UsesMarkerFallback = string.Equals(method, "curtain-wall-location-curve-marker-fallback", StringComparison.Ordinal)
                || string.Equals(method, "curtain-wall-marker-fallback", StringComparison.Ordinal)
                || string.Equals(method, "temporary-marker-fallback", StringComparison.Ordinal);
            info.MarkerStartPoint = info.StartPoint;
            info.MarkerEndPoint = info.EndPoint;
            info.ExactStartStation = info.StartStation;
            info.ExactEndStation = info.EndStation;
            info.ExactStartPoint = info.StartPoint;
            info.ExactEndPoint = info.EndPoint;
            info.ReferenceMethod = method;
            info.AttemptedReferenceMethod = method;
            info.FailureReason = null;
            info.PairAccepted = true;
            info.PairRejectedReason = null;
        }

        /// <summary>
        /// Last resort for curtain walls: markers placed at the location-curve endpoints. The
        /// approximate and exact stations are overwritten with the authoritative ones, so the chain
        /// measures the curtain wall's full length.
        /// </summary>
        private static void ApplyCurtainLocationCurveMarkerFallbackV5(OpeningFaceInfoV5 info)
        {
            EnsureAuthoritativeStationsV5(info);
            info.NeedsMarkerFallback = true;
            info.UsesMarkerFallback = true;
            info.MarkerStartPoint = info.AuthoritativeStartPoint;
            info.MarkerEndPoint = info.AuthoritativeEndPoint;
            info.ExactStartStation = info.AuthoritativeStartStation;
            info.ExactEndStation = info.AuthoritativeEndStation;
            info.ExactStartPoint = info.AuthoritativeStartPoint;
            info.ExactEndPoint = info.AuthoritativeEndPoint;
            info.StartStation = info.AuthoritativeStartStation;
            info.EndStation = info.AuthoritativeEndStation;
            info.StartPoint = info.AuthoritativeStartPoint;
            info.EndPoint = info.AuthoritativeEndPoint;
            info.ExactFaceReference = null;
            info.ExactOppositeFaceReference = null;
            info.HasUsableReferences = false;
            info.ReferenceMethod = "curtain-wall-location-curve-marker-fallback";
            info.AttemptedReferenceMethod = "curtain-wall-location-curve-marker-fallback";
            info.PairAccepted = true;
            info.PairRejectedReason = null;
            info.FailureReason = null;
            info.ResolvedStartStation = info.AuthoritativeStartStation;
            info.ResolvedEndStation = info.AuthoritativeEndStation;
            info.HasResolvedStations = true;
        }

        /// <summary>
        /// Creates two short detail lines for each visible opening flagged for markers. The lines
        /// stand perpendicular to the station axis, so their references give dimension stops at the
        /// marker stations. If marker creation fails, the opening has no usable references and is
        /// left out of the chain.
        /// </summary>
        private static void AddExactVisibleOpeningFaceReferencesMissingV5(
            Document doc,
            ViewPlan plan,
            List<OpeningFaceInfoV5> faceInfos,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<ElementId> markerIds)
        {
            foreach (var info in faceInfos)
            {
                if (info == null || !info.IsVisible || !info.NeedsMarkerFallback)
                {
                    continue;
                }

                if (info.HasUsableReferences && info.ExactFaceReference != null && info.ExactOppositeFaceReference != null)
                {
                    continue;
                }

                XYZ markerDirection = null;
                if (stationAxis != null)
                {
                    // This is the station axis rotated 90° in plan. The outward direction is used
                    // only if that rotation degenerates.
                    markerDirection = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
                    if (markerDirection.GetLength() > 1e-9)
                    {
                        markerDirection = markerDirection.Normalize();
                    }
                    else
                    {
                        markerDirection = null;
                    }
                }

                if (markerDirection == null)
                {
                    markerDirection = outwardDirection;
                }

                Reference rightReference;
                Reference leftReference;
                ElementId rightMarkerId;
                ElementId leftMarkerId;
                if (!TryCreateTemporaryVerticalMarkerLineAndReferenceV5(
                        doc,
                        plan,
                        info.MarkerStartPoint,
                        info.MarkerEndPoint,
                        markerDirection,
                        out rightReference,
                        out leftReference,
                        out rightMarkerId,
                        out leftMarkerId))
                {
                    info.HasUsableReferences = false;
                    info.FailureReason = "temporary marker creation failed";
                    continue;
                }

                info.ExactFaceReference = rightReference;
                info.ExactOppositeFaceReference = leftReference;
                if (info.OpeningType == "CurtainWall" && info.HasAuthoritativeStations)
                {
                    info.ExactStartStation = info.AuthoritativeStartStation;
                    info.ExactEndStation = info.AuthoritativeEndStation;
                    info.ExactStartPoint = info.AuthoritativeStartPoint;
                    info.ExactEndPoint = info.AuthoritativeEndPoint;
                }
                else
                {
                    info.ExactStartStation = info.StartStation;
                    info.ExactEndStation = info.EndStation;
                    info.ExactStartPoint = info.StartPoint;
                    info.ExactEndPoint = info.EndPoint;
                }
                info.HasUsableReferences = true;
                if (rightMarkerId != null && rightMarkerId != ElementId.InvalidElementId)
                {
                    markerIds.Add(rightMarkerId);
                }

                if (leftMarkerId != null && leftMarkerId != ElementId.InvalidElementId)
                {
                    markerIds.Add(leftMarkerId);
                }
            }
        }

        /// <summary>
        /// The detail lines are created at p1 and p2. The first line's reference is returned as the
        /// face reference and the second's as the opposite face, matching the start and end order
        /// of the marker points.
        /// </summary>
        private static bool TryCreateTemporaryVerticalMarkerLineAndReferenceV5(
            Document doc,
            ViewPlan plan,
            XYZ p1,
            XYZ p2,
            XYZ direction,
            out Reference rightReference,
            out Reference leftReference,
            out ElementId rightMarkerId,
            out ElementId leftMarkerId)
        {
            rightReference = null;
            leftReference = null;
            rightMarkerId = ElementId.InvalidElementId;
            leftMarkerId = ElementId.InvalidElementId;

            if (p1 == null || p2 == null || direction == null)
            {
                return false;
            }

            var right = CreateShortVerticalDetailLineV5(doc, plan, p1, direction);
            var left = CreateShortVerticalDetailLineV5(doc, plan, p2, direction);
            if (right == null || left == null
                || right.GeometryCurve == null || left.GeometryCurve == null
                || right.GeometryCurve.Reference == null || left.GeometryCurve.Reference == null)
            {
                return false;
            }

            rightReference = right.GeometryCurve.Reference;
            leftReference = left.GeometryCurve.Reference;
            rightMarkerId = right.Id;
            leftMarkerId = left.Id;
            return true;
        }

        private static DetailCurve CreateShortVerticalDetailLineV5(
            Document doc,
            ViewPlan plan,
            XYZ point,
            XYZ direction)
        {
            var p = Flatten(point);
            // Each marker spans 0.2 ft on either side of the point, so the line is 0.4 ft long.
            var pHi = p + (direction * v5MarkerHeightFeet);
            var pLo = p - (direction * v5MarkerHeightFeet);
            Line line = Line.CreateBound(pHi, pLo);
            try
            {
                return doc.Create.NewDetailCurve(plan, line);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for the wall faces cut by the opening. These must be planar, roughly vertical with
        /// |normal.Z| ≤ 0.3, and have a normal along the station axis but not along the wall's own
        /// normal. They must lie within 350 mm of either approximate jamb station but not within
        /// 350 mm of the host wall's ends, and overlap the opening's height. The pair that is
        /// chosen must then pass the shared acceptance check.
        /// </summary>
        private static bool TryResolveHostWallCutJambFacesV5(
            Document doc,
            ViewPlan plan,
            OpeningFaceInfoV5 info,
            FamilyInstance opening,
            Wall host,
            XYZ stationAxis)
        {
            XYZ wallDir;
            if (!TryGetWallDirectionV5(host, out wallDir))
            {
                return false;
            }

            double hostStationMin;
            double hostStationMax;
            Line hostLine;
            if (TryGetStraightWallLineV5(host, out hostLine))
            {
                double s0 = Flatten(hostLine.GetEndPoint(0)).DotProduct(stationAxis);
                double s1 = Flatten(hostLine.GetEndPoint(1)).DotProduct(stationAxis);
                hostStationMin = Math.Min(s0, s1);
                hostStationMax = Math.Max(s0, s1);
            }
            else
            {
                hostStationMin = info.StartStation;
                hostStationMax = info.EndStation;
            }

            double openingMinZ;
            double openingMaxZ;
            GetElementZBoundsV5(opening, plan, out openingMinZ, out openingMaxZ);

            Options opt = CreateV5ExactFaceHarvestOptions();
            GeometryElement geom = null;
            try
            {
                geom = host.get_Geometry(opt);
            }
            catch
            {
                geom = null;
            }

            if (geom == null)
            {
                return false;
            }

            var solids = new List<Tuple<Solid, Transform>>();
            CollectSolidsWithTransformsForHarvestV5(geom, Transform.Identity, solids, new HashSet<long>());

            XYZ hostNormal = null;
            try
            {
                var orientation = host.Orientation;
                hostNormal = new XYZ(orientation.X, orientation.Y, 0.0);
                if (hostNormal.GetLength() > 1e-9)
                {
                    hostNormal = hostNormal.Normalize();
                }
                else
                {
                    hostNormal = null;
                }
            }
            catch
            {
                hostNormal = null;
            }

            double targetStart = info.StartStation;
            double targetEnd = info.EndStation;
            var picks = new List<WallFaceReferenceInfoV5>();

            for (int i = 0; i < solids.Count; i++)
            {
                var solid = solids[i].Item1;
                var st = solids[i].Item2 ?? Transform.Identity;
                if (solid.Faces == null)
                {
                    continue;
                }

                foreach (Face solidFace in solid.Faces)
                {
                    var face = solidFace as PlanarFace;
                    if (face == null)
                    {
                        continue;
                    }

                    Reference faceReference = null;
                    try
                    {
                        faceReference = face.Reference;
                    }
                    catch
                    {
                        faceReference = null;
                    }

                    if (faceReference == null)
                    {
                        continue;
                    }

                    XYZ normal = face.FaceNormal;
                    try
                    {
                        normal = st.OfVector(normal);
                    }
                    catch
                    {
                    }

                    if (Math.Abs(normal.Z) > 0.3)
                    {
                        continue;
                    }

                    var flattened = new XYZ(normal.X, normal.Y, 0.0);
                    if (flattened.GetLength() < 1e-9)
                    {
                        continue;
                    }

                    flattened = flattened.Normalize();
                    if (Math.Abs(flattened.DotProduct(stationAxis)) < v5FaceNormalParallelDot)
                    {
                        continue;
                    }

                    // Faces parallel to the wall orientation are the wall's long sides and cannot
                    // be jambs.
                    if (hostNormal != null && Math.Abs(flattened.DotProduct(hostNormal)) > v5FaceNormalParallelDot)
                    {
                        continue;
                    }

                    double faceStation;
                    XYZ facePoint;
                    double edgeLength;
                    if (!TryGetPlanarFaceStationDetailV5(face, st, stationAxis, 0.5 * (targetStart + targetEnd), out faceStation, out facePoint, out edgeLength))
                    {
                        XYZ origin = face.Origin;
                        try
                        {
                            origin = st.OfPoint(origin);
                        }
                        catch
                        {
                        }

                        faceStation = Flatten(origin).DotProduct(stationAxis);
                    }

                    // Faces at the host wall's own ends are not jambs.
                    if (Math.Abs(faceStation - hostStationMin) <= v5JambStationTolerance
                        || Math.Abs(faceStation - hostStationMax) <= v5JambStationTolerance)
                    {
                        continue;
                    }

                    if (Math.Abs(faceStation - targetStart) > v5JambStationTolerance
                        && Math.Abs(faceStation - targetEnd) > v5JambStationTolerance)
                    {
                        continue;
                    }

                    double faceMinZ;
                    double faceMaxZ;
                    double faceArea;
                    GetPlanarFaceHarvestExtentsV5(face, st, out faceMinZ, out faceMaxZ, out faceArea);
                    double verticalOverlap = Math.Min(faceMaxZ, openingMaxZ) - Math.Max(faceMinZ, openingMinZ);
                    // A small negative overlap of down to −0.1 ft is tolerated. Slivers under 0.05
                    // ft² are ignored.
                    if (verticalOverlap < -0.1 || faceArea < 0.05)
                    {
                        continue;
                    }

                    picks.Add(new WallFaceReferenceInfoV5
                    {
                        Face = face,
                        FaceTransform = st,
                        FaceReference = faceReference,
                        FaceStation = faceStation,
                        Area = faceArea,
                        VerticalOverlap = Math.Max(0.0, verticalOverlap)
                    });
                }
            }

            if (picks.Count < 2)
            {
                return false;
            }

            var left = PickBestVerticalFaceV5(picks, targetStart);
            var right = PickBestVerticalFaceV5(picks, targetEnd);
            if (left == null || right == null)
            {
                return false;
            }

            double leftStation;
            XYZ leftPoint;
            double leftEdge;
            if (!TryGetPlanarFaceStationDetailV5(left.Face, left.FaceTransform, stationAxis, targetStart, out leftStation, out leftPoint, out leftEdge))
            {
                return false;
            }

            double rightStation;
            XYZ rightPoint;
            double rightEdge;
            if (!TryGetPlanarFaceStationDetailV5(right.Face, right.FaceTransform, stationAxis, targetEnd, out rightStation, out rightPoint, out rightEdge))
            {
                return false;
            }

            if (!AreOpeningStationsAcceptedV5(doc, left.FaceReference, right.FaceReference, leftStation, rightStation, targetStart, targetEnd, targetEnd - targetStart))
            {
                return false;
            }

            ApplyPickToOpeningInfoV5(
                info,
                left.FaceReference,
                right.FaceReference,
                leftStation,
                rightStation,
                Flatten(leftPoint),
                Flatten(rightPoint),
                "host-wall-cut-jamb-faces");
            return true;
        }

        /// <summary>
        /// Picks the face for one jamb. Candidates within 350 mm of the target are grouped into 5
        /// mm clusters by running average. The cluster whose mean is nearest the target wins, and
        /// within it the largest face wins, with ties broken by vertical overlap.
        /// </summary>
        private static WallFaceReferenceInfoV5 PickBestVerticalFaceV5(List<WallFaceReferenceInfoV5> picks, double targetStation)
        {
            var nearby = picks
                .Where(p => Math.Abs(p.FaceStation - targetStation) <= v5JambStationTolerance)
                .OrderBy(p => p.FaceStation)
                .ToList();

            if (nearby.Count == 0)
            {
                return null;
            }

            var clusters = new List<List<WallFaceReferenceInfoV5>>();
            foreach (var pick in nearby)
            {
                List<WallFaceReferenceInfoV5> cluster = null;
                for (int i = 0; i < clusters.Count; i++)
                {
                    if (Math.Abs(clusters[i].Average(p => p.FaceStation) - pick.FaceStation) <= v5FaceClusterTolerance)
                    {
                        cluster = clusters[i];
                        break;
                    }
                }

                if (cluster == null)
                {
                    cluster = new List<WallFaceReferenceInfoV5>();
                    clusters.Add(cluster);
                }

                cluster.Add(pick);
            }

            List<WallFaceReferenceInfoV5> bestCluster = null;
            double bestDelta = double.MaxValue;
            foreach (var cluster in clusters)
            {
                double delta = Math.Abs(cluster.Average(p => p.FaceStation) - targetStation);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    bestCluster = cluster;
                }
            }

            if (bestCluster == null)
            {
                return null;
            }

            return bestCluster
                .OrderByDescending(p => p.Area)
                .ThenByDescending(p => p.VerticalOverlap)
                .First();
        }

        /// <summary>
        /// Fallback that uses the family's Left, Right, Strong and Weak references. Each reference
        /// is located by its own point.
        /// It takes the pair with the smallest combined distance to the two target stations. Both
        /// members must lie within 350 mm of a target, be over 50 mm apart, and be no more than 500
        /// mm wider than expected.
        /// </summary>
        private static bool TryResolveFamilyReferenceFallbackV5(
            Document doc,
            OpeningFaceInfoV5 info,
            FamilyInstance opening,
            XYZ stationAxis)
        {
            var candidates = new List<Tuple<Reference, XYZ, double>>();
            CollectFamilyReferencesV5(opening, FamilyInstanceReferenceType.Left, stationAxis, candidates);
            CollectFamilyReferencesV5(opening, FamilyInstanceReferenceType.Right, stationAxis, candidates);
            CollectFamilyReferencesV5(opening, FamilyInstanceReferenceType.StrongReference, stationAxis, candidates);
            CollectFamilyReferencesV5(opening, FamilyInstanceReferenceType.WeakReference, stationAxis, candidates);
            if (candidates.Count < 2)
            {
                return false;
            }

            double targetStart = info.StartStation;
            double targetEnd = info.EndStation;
            double expectedWidth = targetEnd - targetStart;
            Tuple<Reference, XYZ, double> bestFirst = null;
            Tuple<Reference, XYZ, double> bestSecond = null;
            double bestScore = double.MaxValue;

            for (int i = 0; i < candidates.Count; i++)
            {
                for (int j = i + 1; j < candidates.Count; j++)
                {
                    double separation = Math.Abs(candidates[i].Item3 - candidates[j].Item3);
                    if (separation <= v5MinOpeningWidthFeet || separation > expectedWidth + v5FamilyReferenceWidthToleranceValue())
                    {
                        continue;
                    }

                    string repI = ConvertReferenceStableRepresentationV5(doc, candidates[i].Item1);
                    string repJ = ConvertReferenceStableRepresentationV5(doc, candidates[j].Item1);
                    if (string.IsNullOrEmpty(repI) || string.Equals(repI, repJ, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    bool iNearEnd = Math.Abs(candidates[i].Item3 - targetStart) <= v5JambStationTolerance
                        || Math.Abs(candidates[i].Item3 - targetEnd) <= v5JambStationTolerance;
                    bool jNearEnd = Math.Abs(candidates[j].Item3 - targetStart) <= v5JambStationTolerance
                        || Math.Abs(candidates[j].Item3 - targetEnd) <= v5JambStationTolerance;
                    if (!iNearEnd || !jNearEnd)
                    {
                        continue;
                    }

                    double startDelta = Math.Min(Math.Abs(candidates[i].Item3 - targetStart), Math.Abs(candidates[j].Item3 - targetStart));
                    double endDelta = Math.Min(Math.Abs(candidates[i].Item3 - targetEnd), Math.Abs(candidates[j].Item3 - targetEnd));
                    double score = startDelta + endDelta;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestFirst = candidates[i];
                        bestSecond = candidates[j];
                    }
                }
            }

            if (bestFirst == null || bestSecond == null)
            {
                return false;
            }

            if (!AreOpeningStationsAcceptedV5(doc, bestFirst.Item1, bestSecond.Item1, bestFirst.Item3, bestSecond.Item3, targetStart, targetEnd, expectedWidth))
            {
                return false;
            }

            ApplyPickToOpeningInfoV5(info, bestFirst.Item1, bestSecond.Item1, bestFirst.Item3, bestSecond.Item3, bestFirst.Item2, bestSecond.Item2, "family-reference-fallback");
            return true;
        }

        private static double v5FamilyReferenceWidthToleranceValue()
        {
            return v5FamilyReferenceWidthTolerance;
        }

        private static void CollectFamilyReferencesV5(
            FamilyInstance opening,
            FamilyInstanceReferenceType referenceType,
            XYZ stationAxis,
            List<Tuple<Reference, XYZ, double>> output)
        {
            if (opening == null || output == null)
            {
                return;
            }

            IList<Reference> references;
            try
            {
                references = opening.GetReferences(referenceType);
            }
            catch
            {
                return;
            }

            if (references == null)
            {
                return;
            }

            foreach (var reference in references)
            {
                if (reference == null)
                {
                    continue;
                }

                string stable;
                try
                {
                    stable = reference.ConvertToStableRepresentation(opening.Document);
                }
                catch
                {
                    stable = null;
                }

                // References whose stable representation contains "center" are skipped, since a
                // centre plane cannot be a jamb.
                if (!string.IsNullOrEmpty(stable) && stable.IndexOf("center", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                XYZ point = null;
                try
                {
                    // Each reference is placed by its own point, not by its element's box.
                    point = Flatten(reference.GlobalPoint);
                }
                catch
                {
                    point = null;
                }

                if (point != null)
                {
                    output.Add(Tuple.Create(reference, point, point.DotProduct(stationAxis)));
                }
            }
        }

        /// <summary>
        /// Makes the authoritative stations available and ordered start ≤ end. When none exist yet,
        /// they are copied from the approximate stations. Callers may therefore invoke this
        /// repeatedly.
        /// </summary>
        private static void EnsureAuthoritativeStationsV5(OpeningFaceInfoV5 info)
        {
            if (info == null)
            {
                return;
            }

            if (info.HasAuthoritativeStations && info.AuthoritativeStartPoint != null && info.AuthoritativeEndPoint != null)
            {
                if (info.AuthoritativeStartStation > info.AuthoritativeEndStation)
                {
                    double swapStation = info.AuthoritativeStartStation;
                    info.AuthoritativeStartStation = info.AuthoritativeEndStation;
                    info.AuthoritativeEndStation = swapStation;
                    XYZ swapPoint = info.AuthoritativeStartPoint;
                    info.AuthoritativeStartPoint = info.AuthoritativeEndPoint;
                    info.AuthoritativeEndPoint = swapPoint;
                }

                return;
            }

            double start = info.StartStation;
            double end = info.EndStation;
            XYZ startPoint = info.StartPoint;
            XYZ endPoint = info.EndPoint;
            if (start <= end)
            {
                info.AuthoritativeStartStation = start;
                info.AuthoritativeEndStation = end;
                info.AuthoritativeStartPoint = startPoint;
                info.AuthoritativeEndPoint = endPoint;
            }
            else
            {
                info.AuthoritativeStartStation = end;
                info.AuthoritativeEndStation = start;
                info.AuthoritativeStartPoint = endPoint;
                info.AuthoritativeEndPoint = startPoint;
            }

            info.HasAuthoritativeStations = true;
        }

        private static void ClearOpeningReferencesV5(OpeningFaceInfoV5 info)
        {
            if (info == null)
            {
                return;
            }

            info.ExactFaceReference = null;
            info.ExactOppositeFaceReference = null;
            info.HasUsableReferences = false;
            info.NeedsMarkerFallback = false;
            info.UsesMarkerFallback = false;
        }

        private static void SetResolvedStationsV5(OpeningFaceInfoV5 info)
        {
            if (info == null)
            {
                return;
            }

            info.ResolvedStartStation = Math.Min(info.ExactStartStation, info.ExactEndStation);
            info.ResolvedEndStation = Math.Max(info.ExactStartStation, info.ExactEndStation);
            info.HasResolvedStations = true;
        }

        /// <summary>
        /// Accepts a curtain reference pair only if each end lies within 25 mm of the
        /// location-curve endpoints and the width is within 50 mm of the location-curve length. On
        /// rejection, the references are cleared and the attempt is logged either way.
        /// </summary>
        private static bool FinalizeCurtainReferencePairV5(OpeningFaceInfoV5 info, string method)
        {
            if (info == null)
            {
                return false;
            }

            EnsureAuthoritativeStationsV5(info);
            info.AttemptedReferenceMethod = method;
            if (info.ExactFaceReference == null || info.ExactOppositeFaceReference == null || !info.HasAuthoritativeStations)
            {
                ClearOpeningReferencesV5(info);
                info.HasResolvedStations = false;
                info.PairAccepted = false;
                info.PairRejectedReason = "missing references or authoritative stations";
                AppendCurtainReferenceAttemptV5(info);
                return false;
            }

            SetResolvedStationsV5(info);
            double resolvedStart = info.ResolvedStartStation;
            double resolvedEnd = info.ResolvedEndStation;
            double resolvedWidth = resolvedEnd - resolvedStart;
            double authoritativeStart = info.AuthoritativeStartStation;
            double authoritativeEnd = info.AuthoritativeEndStation;
            double authoritativeWidth = authoritativeEnd - authoritativeStart;
            if (Math.Abs(resolvedStart - authoritativeStart) > v5CurtainEndpointTolerance
                || Math.Abs(resolvedEnd - authoritativeEnd) > v5CurtainEndpointTolerance
                || Math.Abs(resolvedWidth - authoritativeWidth) > v5CurtainWidthTolerance)
            {
                ClearOpeningReferencesV5(info);
                info.PairAccepted = false;
                info.PairRejectedReason = "endpoint mismatch with curtain wall LocationCurve";
                info.ReferenceMethod = null;
                AppendCurtainReferenceAttemptV5(info);
                return false;
            }

            info.PairAccepted = true;
            info.PairRejectedReason = null;
            info.ReferenceMethod = method;
            info.HasUsableReferences = true;
            info.NeedsMarkerFallback = false;
            info.UsesMarkerFallback = false;
            info.FailureReason = null;
            AppendCurtainReferenceAttemptV5(info);
            return true;
        }

        private static void AppendCurtainReferenceAttemptV5(OpeningFaceInfoV5 info)
        {
            if (info == null)
            {
                return;
            }

            EnsureAuthoritativeStationsV5(info);
            double authoritativeWidth = info.AuthoritativeEndStation - info.AuthoritativeStartStation;
            var sb = new StringBuilder();
            sb.AppendLine("AuthoritativeStartMm=" + ToMillimeters(info.AuthoritativeStartStation));
            sb.AppendLine("AuthoritativeEndMm=" + ToMillimeters(info.AuthoritativeEndStation));
            sb.AppendLine("AuthoritativeWidthMm=" + ToMillimeters(authoritativeWidth));
            sb.AppendLine("AttemptedReferenceMethod=" + (info.AttemptedReferenceMethod ?? string.Empty));
            if (info.HasResolvedStations)
            {
                double resolvedWidth = info.ResolvedEndStation - info.ResolvedStartStation;
                sb.AppendLine("ResolvedStartMm=" + ToMillimeters(info.ResolvedStartStation));
                sb.AppendLine("ResolvedEndMm=" + ToMillimeters(info.ResolvedEndStation));
                sb.AppendLine("ResolvedWidthMm=" + ToMillimeters(resolvedWidth));
                sb.AppendLine("StartDifferenceMm=" + ToMillimeters(Math.Abs(info.ResolvedStartStation - info.AuthoritativeStartStation)));
                sb.AppendLine("EndDifferenceMm=" + ToMillimeters(Math.Abs(info.ResolvedEndStation - info.AuthoritativeEndStation)));
                sb.AppendLine("WidthDifferenceMm=" + ToMillimeters(Math.Abs(resolvedWidth - authoritativeWidth)));
            }
            else
            {
                sb.AppendLine("ResolvedStartMm=");
                sb.AppendLine("ResolvedEndMm=");
                sb.AppendLine("ResolvedWidthMm=");
                sb.AppendLine("StartDifferenceMm=");
                sb.AppendLine("EndDifferenceMm=");
                sb.AppendLine("WidthDifferenceMm=");
            }

            sb.AppendLine("ReferencePairAccepted=" + (info.PairAccepted ? "yes" : "no"));
            sb.AppendLine("ReferencePairRejectedReason=" + (info.PairRejectedReason ?? string.Empty));
            sb.AppendLine("FinalReferenceMethod=" + (info.ReferenceMethod ?? string.Empty));
            if (info.HasUsableReferences)
            {
                sb.AppendLine("FinalWidthMm=" + ToMillimeters(info.ExactEndStation - info.ExactStartStation));
            }
            else if (string.Equals(info.ReferenceMethod, "curtain-wall-location-curve-marker-fallback", StringComparison.Ordinal))
            {
                sb.AppendLine("FinalWidthMm=" + ToMillimeters(authoritativeWidth));
            }
            else
            {
                sb.AppendLine("FinalWidthMm=");
            }

            string attempt = sb.ToString();
            if (string.IsNullOrEmpty(info.CurtainReferenceAttemptDiagnostics))
            {
                info.CurtainReferenceAttemptDiagnostics = attempt;
                return;
            }

            info.CurtainReferenceAttemptDiagnostics = info.CurtainReferenceAttemptDiagnostics + "---\n" + attempt;
        }

        /// <summary>
        /// Evaluates adjacent basic-wall end faces for diagnostics only. Whether or not they match,
        /// the references are cleared and the pair is marked rejected, so this path never supplies
        /// the final references. It does leave the adjacent wall ids for the ownership log.
        /// </summary>
        private static void EvaluateCurtainAdjacentReferencesV5(
            Document doc,
            ViewPlan plan,
            OpeningFaceInfoV5 info,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            if (info == null)
            {
                return;
            }

            EnsureAuthoritativeStationsV5(info);
            ClearOpeningReferencesV5(info);
            info.AttemptedReferenceMethod = "adjacent-basic-wall-end-faces";
            info.HasResolvedStations = false;

            if (TryResolveCurtainAdjacentGeometryReferencesV5(doc, plan, info, stationAxis, outwardDirection)
                && info.ExactFaceReference != null
                && info.ExactOppositeFaceReference != null)
            {
                SetResolvedStationsV5(info);
                double resolvedStart = info.ResolvedStartStation;
                double resolvedEnd = info.ResolvedEndStation;
                double resolvedWidth = resolvedEnd - resolvedStart;
                double authoritativeStart = info.AuthoritativeStartStation;
                double authoritativeEnd = info.AuthoritativeEndStation;
                double authoritativeWidth = authoritativeEnd - authoritativeStart;
                bool endpointsMatch = Math.Abs(resolvedStart - authoritativeStart) <= v5CurtainEndpointTolerance
                    && Math.Abs(resolvedEnd - authoritativeEnd) <= v5CurtainEndpointTolerance
                    && Math.Abs(resolvedWidth - authoritativeWidth) <= v5CurtainWidthTolerance;
                ClearOpeningReferencesV5(info);
                info.PairAccepted = false;
                info.ReferenceMethod = null;
                info.PairRejectedReason = endpointsMatch
                    ? "adjacent-basic-wall-end-faces disabled for curtain-wall final dimensions"
                    : "endpoint mismatch with curtain wall LocationCurve";
            }
            else
            {
                ClearOpeningReferencesV5(info);
                info.PairAccepted = false;
                info.ReferenceMethod = null;
                info.PairRejectedReason = "adjacent pair not found";
                info.HasResolvedStations = false;
            }

            AppendCurtainReferenceAttemptV5(info);
        }

        /// <summary>
        /// First real curtain-wall attempt: the curtain wall's own faces along the station axis.
        /// The start and end are the faces within 400 mm of each authoritative endpoint, the later
        /// candidate winning ties. They must be distinct references and pass the 25 mm / 50 mm
        /// finalize check.
        /// </summary>
        private static bool TryResolveCurtainOwnEndFacesV5(
            Document doc,
            ViewPlan plan,
            OpeningFaceInfoV5 info,
            XYZ stationAxis)
        {
            if (info == null || doc == null || stationAxis == null)
            {
                return false;
            }

            EnsureAuthoritativeStationsV5(info);
            var panel = doc.GetElement(info.OpeningElementId) as Wall;
            if (panel == null)
            {
                info.AttemptedReferenceMethod = "curtain-wall-own-stable-end-faces";
                info.PairAccepted = false;
                info.PairRejectedReason = "curtain wall missing";
                info.HasResolvedStations = false;
                AppendCurtainReferenceAttemptV5(info);
                return false;
            }

            double panelMinU = info.AuthoritativeStartStation;
            double panelMaxU = info.AuthoritativeEndStation;

            var references = GetCandidateWallFaceReferencesOnStationAxisV5(doc, plan, panel, stationAxis);

            Reference startReference = null;
            Reference endReference = null;
            double startU = 0.0;
            double endU = 0.0;
            XYZ startPoint = null;
            XYZ endPoint = null;
            double bestStart = v5AutoFacadeFaceMatchTolerance;
            double bestEnd = v5AutoFacadeFaceMatchTolerance;

            foreach (var info2 in references)
            {
                if (info2 == null || info2.Face == null || info2.FaceReference == null)
                {
                    continue;
                }

                double s;
                XYZ pt;
                double d;
                if (TryGetPlanarFaceStationDetailV5(info2.Face, info2.FaceTransform, stationAxis, panelMinU, out s, out pt, out d))
                {
                    var deltaStart = Math.Abs(s - panelMinU);
                    if (deltaStart <= v5AutoFacadeFaceMatchTolerance && deltaStart <= bestStart)
                    {
                        bestStart = deltaStart;
                        startReference = info2.FaceReference;
                        startU = s;
                        startPoint = Flatten(pt);
                    }
                }

                if (TryGetPlanarFaceStationDetailV5(info2.Face, info2.FaceTransform, stationAxis, panelMaxU, out s, out pt, out d))
                {
                    var deltaEnd = Math.Abs(s - panelMaxU);
                    if (deltaEnd <= v5AutoFacadeFaceMatchTolerance && deltaEnd <= bestEnd)
                    {
                        bestEnd = deltaEnd;
                        endReference = info2.FaceReference;
                        endU = s;
                        endPoint = Flatten(pt);
                    }
                }
            }

            if (startReference == null || endReference == null)
            {
                info.AttemptedReferenceMethod = "curtain-wall-own-stable-end-faces";
                info.PairAccepted = false;
                info.PairRejectedReason = "own stable end faces not found";
                info.HasResolvedStations = false;
                ClearOpeningReferencesV5(info);
                AppendCurtainReferenceAttemptV5(info);
                return false;
            }

            string startRep = ConvertReferenceStableRepresentationV5(doc, startReference);
            string endRep = ConvertReferenceStableRepresentationV5(doc, endReference);
            if (string.IsNullOrEmpty(startRep)
                || string.IsNullOrEmpty(endRep)
                || string.Equals(startRep, endRep, StringComparison.Ordinal))
            {
                info.AttemptedReferenceMethod = "curtain-wall-own-stable-end-faces";
                info.PairAccepted = false;
                info.PairRejectedReason = "own end face references not distinct";
                info.HasResolvedStations = false;
                ClearOpeningReferencesV5(info);
                AppendCurtainReferenceAttemptV5(info);
                return false;
            }

            ApplyPickToOpeningInfoV5(info, startReference, endReference, startU, endU, startPoint, endPoint, "curtain-wall-own-stable-end-faces");
            return FinalizeCurtainReferencePairV5(info, "curtain-wall-own-stable-end-faces");
        }

        /// <summary>
        /// Searches non-curtain straight walls whose station span reaches within 400 mm of a
        /// curtain endpoint, and takes their axis-facing faces nearest each endpoint. A wall
        /// touching both endpoints can supply both references.
        /// </summary>
        private static bool TryResolveCurtainAdjacentGeometryReferencesV5(
            Document doc,
            ViewPlan plan,
            OpeningFaceInfoV5 info,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            var panel = doc.GetElement(info.OpeningElementId) as Wall;
            if (panel == null)
            {
                return false;
            }

            EnsureAuthoritativeStationsV5(info);

            double panelMinU = info.HasAuthoritativeStations
                ? info.AuthoritativeStartStation
                : info.StartStation;
            double panelMaxU = info.HasAuthoritativeStations
                ? info.AuthoritativeEndStation
                : info.EndStation;

            Reference startReference = null;
            Reference endReference = null;
            double startStation = 0.0;
            double endStation = 0.0;
            XYZ startPoint = null;
            XYZ endPoint = null;
            double bestStart = v5AutoFacadeEndFaceStationTolerance;
            double bestEnd = v5AutoFacadeEndFaceStationTolerance;
            long startHostId = 0L;
            long endHostId = 0L;

            foreach (var candidate in new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (candidate == null || candidate.Id == panel.Id)
                {
                    continue;
                }

                try
                {
                    if (candidate.WallType != null && candidate.WallType.Kind == WallKind.Curtain)
                    {
                        continue;
                    }
                }
                catch
                {
                }

                Line candidateLine;
                if (!TryGetStraightWallLineV5(candidate, out candidateLine))
                {
                    continue;
                }

                double a = Flatten(candidateLine.GetEndPoint(0)).DotProduct(stationAxis);
                double b = Flatten(candidateLine.GetEndPoint(1)).DotProduct(stationAxis);
                double minA = Math.Min(a, b);
                double maxA = Math.Max(a, b);

                bool touchesStart = maxA >= panelMinU - v5AutoFacadeEndFaceStationTolerance
                    && minA <= panelMinU + v5AutoFacadeEndFaceStationTolerance;
                bool touchesEnd = maxA >= panelMaxU - v5AutoFacadeEndFaceStationTolerance
                    && minA <= panelMaxU + v5AutoFacadeEndFaceStationTolerance;

                if (!touchesStart && !touchesEnd)
                {
                    continue;
                }

                foreach (var info2 in GetCandidateWallFaceReferencesOnStationAxisV5(doc, plan, candidate, stationAxis))
                {
                    double s;
                    XYZ pt;
                    double d;
                    if (!TryGetPlanarFaceStationDetailV5(info2.Face, info2.FaceTransform, stationAxis, touchesStart ? panelMinU : panelMaxU, out s, out pt, out d))
                    {
                        continue;
                    }

                    if (touchesStart)
                    {
                        double deltaStart = Math.Abs(s - panelMinU);
                        if (deltaStart <= v5AutoFacadeEndFaceStationTolerance && deltaStart <= bestStart)
                        {
                            bestStart = deltaStart;
                            startReference = info2.FaceReference;
                            startStation = s;
                            startPoint = Flatten(pt);
                            startHostId = GalroLiaElementIdCompat.GetValue(candidate.Id);
                        }
                    }

                    if (touchesEnd)
                    {
                        double deltaEnd = Math.Abs(s - panelMaxU);
                        if (deltaEnd <= v5AutoFacadeEndFaceStationTolerance && deltaEnd <= bestEnd)
                        {
                            bestEnd = deltaEnd;
                            endReference = info2.FaceReference;
                            endStation = s;
                            endPoint = Flatten(pt);
                            endHostId = GalroLiaElementIdCompat.GetValue(candidate.Id);
                        }
                    }
                }
            }

            if (startReference == null || endReference == null)
            {
                return false;
            }

            if (!AreAdjacentStationsAcceptedV5(doc, startReference, endReference, startStation, endStation, panelMinU, panelMaxU))
            {
                return false;
            }

            ApplyPickToOpeningInfoV5(
                info,
                startReference,
                endReference,
                startStation,
                endStation,
                startPoint,
                endPoint,
                "adjacent-basic-wall-end-faces");

            // The stored adjacent wall ids follow the final ordering by station, matching how
            // ApplyPickToOpeningInfoV5 orders the references.
            if (startStation <= endStation)
            {
                info.AdjacentBasicWallIdStart = startHostId;
                info.AdjacentBasicWallIdEnd = endHostId;
            }
            else
            {
                info.AdjacentBasicWallIdStart = endHostId;
                info.AdjacentBasicWallIdEnd = startHostId;
            }

            return true;
        }

        /// <summary>
        /// Second curtain-wall attempt: the faces of mullions whose approximate station lies within
        /// 400 mm of an authoritative endpoint. If one mullion serves both ends, its two references
        /// must differ.
        /// </summary>
        private static bool TryResolveCurtainGridMullionReferencesV5(
            Document doc,
            ViewPlan plan,
            OpeningFaceInfoV5 info,
            XYZ stationAxis)
        {
            var panel = doc.GetElement(info.OpeningElementId) as Wall;
            if (panel == null)
            {
                info.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                info.PairAccepted = false;
                info.PairRejectedReason = "curtain wall missing";
                info.HasResolvedStations = false;
                AppendCurtainReferenceAttemptV5(info);
                return false;
            }

            EnsureAuthoritativeStationsV5(info);

            CurtainGrid grid = null;
            try
            {
                grid = panel.CurtainGrid;
            }
            catch
            {
                grid = null;
            }

            if (grid == null)
            {
                info.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                info.PairAccepted = false;
                info.PairRejectedReason = "curtain grid missing";
                info.HasResolvedStations = false;
                AppendCurtainReferenceAttemptV5(info);
                return false;
            }

            ICollection<ElementId> mullionIds = null;
            try
            {
                mullionIds = grid.GetMullionIds();
            }
            catch
            {
                mullionIds = null;
            }

            if (mullionIds == null || mullionIds.Count == 0)
            {
                info.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                info.PairAccepted = false;
                info.PairRejectedReason = "no mullions on curtain grid";
                info.HasResolvedStations = false;
                AppendCurtainReferenceAttemptV5(info);
                return false;
            }

            double panelMinU = info.AuthoritativeStartStation;
            double panelMaxU = info.AuthoritativeEndStation;
            Mullion leftMullion = null;
            Mullion rightMullion = null;
            Reference leftReference = null;
            Reference rightReference = null;
            double leftStation = 0.0;
            double rightStation = 0.0;
            XYZ leftPoint = null;
            XYZ rightPoint = null;
            double bestLeftDelta = double.MaxValue;
            double bestRightDelta = double.MaxValue;

            foreach (var mullionId in mullionIds)
            {
                var mullion = doc.GetElement(mullionId) as Mullion;
                double mullionStation;
                if (mullion == null || !TryGetApproximateMullionStationV5(mullion, stationAxis, out mullionStation))
                {
                    continue;
                }

                bool matchesStart = Math.Abs(mullionStation - panelMinU) <= v5AutoFacadeFaceMatchTolerance;
                bool matchesEnd = Math.Abs(mullionStation - panelMaxU) <= v5AutoFacadeFaceMatchTolerance;
                if (!matchesStart && !matchesEnd)
                {
                    continue;
                }

                Reference reference;
                double actualStation;
                XYZ actualPoint;
                if (!TryGetMullionBoundaryReferenceV5(
                        doc,
                        plan,
                        mullion,
                        stationAxis,
                        matchesStart ? panelMinU : panelMaxU,
                        out reference,
                        out actualStation,
                        out actualPoint))
                {
                    continue;
                }

                if (matchesStart)
                {
                    double delta = Math.Abs(actualStation - panelMinU);
                    if (delta < bestLeftDelta)
                    {
                        bestLeftDelta = delta;
                        leftMullion = mullion;
                        leftReference = reference;
                        leftStation = actualStation;
                        leftPoint = actualPoint;
                    }
                }

                if (matchesEnd)
                {
                    double delta = Math.Abs(actualStation - panelMaxU);
                    if (delta < bestRightDelta)
                    {
                        bestRightDelta = delta;
                        rightMullion = mullion;
                        rightReference = reference;
                        rightStation = actualStation;
                        rightPoint = actualPoint;
                    }
                }
            }

            if (leftMullion == null || rightMullion == null || leftReference == null || rightReference == null)
            {
                info.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                info.PairAccepted = false;
                info.PairRejectedReason = "boundary mullion pair not found";
                info.HasResolvedStations = false;
                ClearOpeningReferencesV5(info);
                AppendCurtainReferenceAttemptV5(info);
                return false;
            }

            if (leftMullion.Id == rightMullion.Id)
            {
                string leftRep = ConvertReferenceStableRepresentationV5(doc, leftReference);
                string rightRep = ConvertReferenceStableRepresentationV5(doc, rightReference);
                if (string.IsNullOrEmpty(leftRep)
                    || string.Equals(leftRep, rightRep, StringComparison.Ordinal))
                {
                    info.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                    info.PairAccepted = false;
                    info.PairRejectedReason = "boundary mullion references not distinct";
                    info.HasResolvedStations = false;
                    ClearOpeningReferencesV5(info);
                    AppendCurtainReferenceAttemptV5(info);
                    return false;
                }
            }

            ApplyPickToOpeningInfoV5(
                info,
                leftReference,
                rightReference,
                leftStation,
                rightStation,
                leftPoint,
                rightPoint,
                "boundary-mullion-outer-faces");

            return FinalizeCurtainReferencePairV5(info, "boundary-mullion-outer-faces");
        }

        /// <summary>
        /// A point-located mullion uses its point. A curve-located mullion uses the mean station of
        /// its curve endpoints. Any failure returns false.
        /// </summary>
        private static bool TryGetApproximateMullionStationV5(Mullion mullion, XYZ stationAxis, out double station)
        {
            station = 0.0;
            try
            {
                var lp = mullion.Location as LocationPoint;
                if (lp != null && lp.Point != null)
                {
                    station = Flatten(lp.Point).DotProduct(stationAxis);
                    return true;
                }

                var lc = mullion.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    var p1 = Flatten(lc.Curve.GetEndPoint(0));
                    var p2 = Flatten(lc.Curve.GetEndPoint(1));
                    station = 0.5 * (p1.DotProduct(stationAxis) + p2.DotProduct(stationAxis));
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool TryGetMullionBoundaryReferenceV5(
            Document doc,
            ViewPlan plan,
            Mullion mullion,
            XYZ stationAxis,
            double targetStation,
            out Reference reference,
            out double actualStation,
            out XYZ actualPoint)
        {
            reference = null;
            actualStation = 0.0;
            actualPoint = null;

            Options opt = CreateV5ExactFaceHarvestOptions();
            GeometryElement geom = null;
            try
            {
                geom = mullion.get_Geometry(opt);
            }
            catch
            {
                geom = null;
            }

            if (geom == null)
            {
                return false;
            }

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            CollectSolidsWithTransformsForHarvestV5(geom, Transform.Identity, solids, new HashSet<long>());
            double bestDelta = double.MaxValue;
            for (int i = 0; i < solids.Count; i++)
            {
                var solid = solids[i].Item1;
                var st = solids[i].Item2 ?? Transform.Identity;
                if (solid.Faces == null)
                {
                    continue;
                }

                foreach (Face solidFace in solid.Faces)
                {
                    var face = solidFace as PlanarFace;
                    if (face == null)
                    {
                        continue;
                    }

                    Reference faceReference = null;
                    try
                    {
                        faceReference = face.Reference;
                    }
                    catch
                    {
                        faceReference = null;
                    }

                    if (faceReference == null)
                    {
                        continue;
                    }

                    XYZ normal = face.FaceNormal;
                    try
                    {
                        normal = st.OfVector(normal);
                    }
                    catch
                    {
                    }

                    if (Math.Abs(normal.Z) > 0.3)
                    {
                        continue;
                    }

                    double faceStation;
                    XYZ edgeMidpoint;
                    double edgeLength;
                    if (!TryGetPlanarFaceStationDetailV5(face, st, stationAxis, targetStation, out faceStation, out edgeMidpoint, out edgeLength))
                    {
                        continue;
                    }

                    var delta = Math.Abs(faceStation - targetStation);
                    if (delta > v5AutoFacadeFaceMatchTolerance || delta >= bestDelta)
                    {
                        continue;
                    }

                    bestDelta = delta;
                    reference = faceReference;
                    actualStation = faceStation;
                    actualPoint = Flatten(edgeMidpoint);
                }
            }

            return reference != null;
        }

        /// <summary>
        /// Harvests every planar, roughly vertical face of the wall, including non-visible geometry
        /// at fine detail, whose normal is within about 18° of the station axis. Each face gets a
        /// station from its vertical edge nearest station 0. Faces with no vertical edge of at
        /// least 100 mm are dropped.
        /// </summary>
        private static List<WallFaceReferenceInfoV5> GetCandidateWallFaceReferencesOnStationAxisV5(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ stationAxis)
        {
            var result = new List<WallFaceReferenceInfoV5>();
            Options opt = CreateV5ExactFaceHarvestOptions();
            GeometryElement geom = null;
            try
            {
                geom = wall.get_Geometry(opt);
            }
            catch
            {
                geom = null;
            }

            if (geom == null)
            {
                return result;
            }

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            CollectSolidsWithTransformsForHarvestV5(geom, Transform.Identity, solids, new HashSet<long>());
            for (int i = 0; i < solids.Count; i++)
            {
                var solid = solids[i].Item1;
                var st = solids[i].Item2 ?? Transform.Identity;
                if (solid.Faces == null)
                {
                    continue;
                }

                foreach (Face solidFace in solid.Faces)
                {
                    var face = solidFace as PlanarFace;
                    if (face == null)
                    {
                        continue;
                    }

                    Reference faceReference = null;
                    try
                    {
                        faceReference = face.Reference;
                    }
                    catch
                    {
                        faceReference = null;
                    }

                    if (faceReference == null)
                    {
                        continue;
                    }

                    XYZ normal = face.FaceNormal;
                    try
                    {
                        normal = st.OfVector(normal);
                    }
                    catch
                    {
                    }

                    if (Math.Abs(normal.Z) > 0.3)
                    {
                        continue;
                    }

                    var flattened = new XYZ(normal.X, normal.Y, 0.0);
                    if (flattened.GetLength() < 1e-9)
                    {
                        continue;
                    }

                    flattened = flattened.Normalize();
                    if (Math.Abs(flattened.DotProduct(stationAxis)) < v5FaceNormalParallelDot)
                    {
                        continue;
                    }

                    double faceStation;
                    XYZ edgeMidpoint;
                    double edgeLength;
                    // A target of 0.0 only serves to pick one vertical edge. Callers that need the
                    // edge nearest a given station call TryGetPlanarFaceStationDetailV5 again with
                    // that station.
                    if (!TryGetPlanarFaceStationDetailV5(face, st, stationAxis, 0.0, out faceStation, out edgeMidpoint, out edgeLength))
                    {
                        continue;
                    }

                    double area = 0.0;
                    try
                    {
                        area = face.Area;
                    }
                    catch
                    {
                        area = 0.0;
                    }

                    result.Add(new WallFaceReferenceInfoV5
                    {
                        Face = face,
                        FaceTransform = st,
                        FaceReference = faceReference,
                        FaceStation = faceStation,
                        Area = area
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Stores a reference pair ordered by station, so ExactFaceReference always carries the
        /// lower station.
        /// </summary>
        private static void ApplyPickToOpeningInfoV5(
            OpeningFaceInfoV5 info,
            Reference start,
            Reference end,
            double startStation,
            double endStation,
            XYZ startPoint,
            XYZ endPoint,
            string method)
        {
            if (startStation <= endStation)
            {
                info.ExactFaceReference = start;
                info.ExactOppositeFaceReference = end;
                info.ExactStartStation = startStation;
                info.ExactEndStation = endStation;
                info.ExactStartPoint = startPoint;
                info.ExactEndPoint = endPoint;
            }
            else
            {
                info.ExactFaceReference = end;
                info.ExactOppositeFaceReference = start;
                info.ExactStartStation = endStation;
                info.ExactEndStation = startStation;
                info.ExactStartPoint = endPoint;
                info.ExactEndPoint = startPoint;
            }

            info.HasUsableReferences = true;
            info.ReferenceMethod = method;
            info.FailureReason = null;
            info.NeedsMarkerFallback = false;
            info.UsesMarkerFallback = false;
        }

        /// <summary>
        /// Shared acceptance for jamb and family pairs. The two references must be distinct and
        /// non-empty, the span must exceed 50 mm, each end must lie within 500 mm of its target,
        /// and the width must not exceed the expected width plus 500 mm. A narrower pair is not
        /// rejected by the width test.
        /// </summary>
        private static bool AreOpeningStationsAcceptedV5(
            Document doc,
            Reference startReference,
            Reference endReference,
            double startStation,
            double endStation,
            double targetStart,
            double targetEnd,
            double expectedWidth)
        {
            if (startReference == null || endReference == null)
            {
                return false;
            }

            string startRep = ConvertReferenceStableRepresentationV5(doc, startReference);
            string endRep = ConvertReferenceStableRepresentationV5(doc, endReference);
            if (string.IsNullOrEmpty(startRep) || string.IsNullOrEmpty(endRep))
            {
                return false;
            }

            if (string.Equals(startRep, endRep, StringComparison.Ordinal))
            {
                return false;
            }

            double minStation = Math.Min(startStation, endStation);
            double maxStation = Math.Max(startStation, endStation);
            double width = maxStation - minStation;
            if (width <= v5MinOpeningWidthFeet)
            {
                return false;
            }

            if (Math.Abs(minStation - Math.Min(targetStart, targetEnd)) > v5FamilyReferenceBoundsTolerance)
            {
                return false;
            }

            if (Math.Abs(maxStation - Math.Max(targetStart, targetEnd)) > v5FamilyReferenceBoundsTolerance)
            {
                return false;
            }

            if (width > expectedWidth + v5FamilyReferenceWidthTolerance)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Like the opening check, but with 400 mm endpoint tolerance and a two-sided width test:
        /// the width must be within 500 mm of the target.
        /// </summary>
        private static bool AreAdjacentStationsAcceptedV5(
            Document doc,
            Reference startReference,
            Reference endReference,
            double startStation,
            double endStation,
            double targetStart,
            double targetEnd)
        {
            if (startReference == null || endReference == null)
            {
                return false;
            }

            string startRep = ConvertReferenceStableRepresentationV5(doc, startReference);
            string endRep = ConvertReferenceStableRepresentationV5(doc, endReference);
            if (string.IsNullOrEmpty(startRep) || string.IsNullOrEmpty(endRep))
            {
                return false;
            }

            if (string.Equals(startRep, endRep, StringComparison.Ordinal))
            {
                return false;
            }

            double minStation = Math.Min(startStation, endStation);
            double maxStation = Math.Max(startStation, endStation);
            double width = maxStation - minStation;
            double targetWidth = Math.Abs(targetEnd - targetStart);
            if (width <= v5MinOpeningWidthFeet)
            {
                return false;
            }

            if (Math.Abs(minStation - Math.Min(targetStart, targetEnd)) > v5AutoFacadeFaceMatchTolerance)
            {
                return false;
            }

            if (Math.Abs(maxStation - Math.Max(targetStart, targetEnd)) > v5AutoFacadeFaceMatchTolerance)
            {
                return false;
            }

            if (Math.Abs(width - targetWidth) > v5AdjacentWidthTolerance)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds a station for a planar face from its straight boundary edges at least 100 mm long
        /// and within about 11° of vertical. It returns the edge whose midpoint station is closest
        /// to targetStation. The point is in model coordinates, so callers flatten it. It returns
        /// false when no such edge exists.
        /// </summary>
        private static bool TryGetPlanarFaceStationDetailV5(
            PlanarFace face,
            Transform transform,
            XYZ direction,
            double targetStation,
            out double station,
            out XYZ pointOnFace,
            out double edgeLength)
        {
            station = 0.0;
            pointOnFace = null;
            edgeLength = 0.0;
            if (face == null || direction == null)
            {
                return false;
            }

            var t = transform ?? Transform.Identity;
            IList<CurveLoop> loops = null;
            try
            {
                loops = face.GetEdgesAsCurveLoops();
            }
            catch
            {
                loops = null;
            }

            if (loops == null || loops.Count == 0)
            {
                return false;
            }

            double bestDelta = double.MaxValue;
            bool any = false;
            foreach (var loop in loops)
            {
                if (loop == null)
                {
                    continue;
                }

                foreach (Curve cAny in loop)
                {
                    var line = cAny as Line;
                    if (line == null)
                    {
                        continue;
                    }

                    var p1 = t.OfPoint(line.GetEndPoint(0));
                    var p2 = t.OfPoint(line.GetEndPoint(1));
                    var edge = p2 - p1;
                    var len = edge.GetLength();
                    if (len < v5MinimumFaceEdgeFeet)
                    {
                        continue;
                    }

                    // Only near-vertical boundary edges mark a station.
                    if (Math.Abs(edge.Normalize().DotProduct(XYZ.BasisZ)) < v5VerticalEdgeDot)
                    {
                        continue;
                    }

                    var mid = (p1 + p2) * 0.5;
                    var edgeStation = mid.DotProduct(direction);
                    var delta = Math.Abs(edgeStation - targetStation);
                    if (!any || delta < bestDelta)
                    {
                        any = true;
                        bestDelta = delta;
                        station = edgeStation;
                        pointOnFace = mid;
                        edgeLength = len;
                    }
                }
            }

            return any;
        }

        /// <summary>
        /// Takes the lowest and highest axis-facing faces of each chain wall and merges them by
        /// stable representation. Faces without one are keyed by element id and station, so joined
        /// walls sharing a face give one stop. Every wall needs at least two faces, and at least
        /// two distinct stops must remain.
        /// </summary>
        private static bool TryCreateWallChainFaceReferencesV5(
            Document doc,
            ViewPlan plan,
            List<Wall> chainWalls,
            XYZ stationAxis,
            out List<ChainFaceReferenceV5> chainFaceReferences,
            out string failureReason)
        {
            chainFaceReferences = new List<ChainFaceReferenceV5>();
            failureReason = null;
            var candidates = new List<ChainFaceReferenceV5>();

            foreach (var wall in chainWalls)
            {
                var faces = GetCandidateWallFaceReferencesOnStationAxisV5(doc, plan, wall, stationAxis);
                if (faces.Count < 2)
                {
                    failureReason = "Could not find two valid end faces for one of the selected walls.";
                    return false;
                }

                var ordered = faces.OrderBy(f => f.FaceStation).ToList();
                var first = ordered[0];
                var last = ordered[ordered.Count - 1];

                double firstStation;
                XYZ firstPoint;
                double firstEdge;
                if (!TryGetPlanarFaceStationDetailV5(first.Face, first.FaceTransform, stationAxis, first.FaceStation, out firstStation, out firstPoint, out firstEdge))
                {
                    firstStation = first.FaceStation;
                    firstPoint = Flatten(first.Face.Origin);
                }

                double lastStation;
                XYZ lastPoint;
                double lastEdge;
                if (!TryGetPlanarFaceStationDetailV5(last.Face, last.FaceTransform, stationAxis, last.FaceStation, out lastStation, out lastPoint, out lastEdge))
                {
                    lastStation = last.FaceStation;
                    lastPoint = Flatten(last.Face.Origin);
                }

                candidates.Add(new ChainFaceReferenceV5
                {
                    Reference = first.FaceReference,
                    Point = Flatten(firstPoint),
                    Station = firstStation
                });
                candidates.Add(new ChainFaceReferenceV5
                {
                    Reference = last.FaceReference,
                    Point = Flatten(lastPoint),
                    Station = lastStation
                });
            }

            var byKey = new Dictionary<string, ChainFaceReferenceV5>();
            foreach (var candidate in candidates)
            {
                if (candidate == null || candidate.Reference == null)
                {
                    continue;
                }

                string key = ConvertReferenceStableRepresentationV5(doc, candidate.Reference);
                if (string.IsNullOrEmpty(key))
                {
                    key = GalroLiaElementIdCompat.GetValue(candidate.Reference.ElementId) + "|" + candidate.Station.ToString("F4");
                }

                if (!byKey.ContainsKey(key))
                {
                    byKey[key] = candidate;
                }
            }

            chainFaceReferences = byKey.Values.OrderBy(c => c.Station).ToList();
            if (chainFaceReferences.Count < 2)
            {
                failureReason = "Need at least 2 distinct wall faces.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Defaults to 0..10 ft when neither the view nor the model bounding box is available.
        /// </summary>
        private static void GetElementZBoundsV5(Element el, ViewPlan plan, out double minZ, out double maxZ)
        {
            minZ = 0.0;
            maxZ = 10.0;
            BoundingBoxXYZ bbox = null;
            try
            {
                bbox = el.get_BoundingBox(plan);
            }
            catch
            {
                bbox = null;
            }

            if (bbox == null)
            {
                try
                {
                    bbox = el.get_BoundingBox(null);
                }
                catch
                {
                    bbox = null;
                }
            }

            if (bbox != null && bbox.Min != null && bbox.Max != null)
            {
                minZ = Math.Min(bbox.Min.Z, bbox.Max.Z);
                maxZ = Math.Max(bbox.Min.Z, bbox.Max.Z);
            }
        }

        private static bool TryGetStraightWallLineV5(Wall wall, out Line line)
        {
            line = null;
            if (wall == null)
            {
                return false;
            }

            LocationCurve locationCurve = wall.Location as LocationCurve;
            if (locationCurve == null)
            {
                return false;
            }

            line = locationCurve.Curve as Line;
            return line != null;
        }

        private static bool TryGetWallDirectionV5(Wall wall, out XYZ dir)
        {
            dir = null;
            Line line;
            if (!TryGetStraightWallLineV5(wall, out line))
            {
                return false;
            }

            var v = line.GetEndPoint(1) - line.GetEndPoint(0);
            v = new XYZ(v.X, v.Y, 0);
            if (v.GetLength() < 1e-9)
            {
                return false;
            }

            dir = v.Normalize();
            return true;
        }

        /// <summary>
        /// A wall counts as on the plan's level when its bounding box comes within 2 ft of the
        /// level elevation. Any missing data or error counts as visible, so walls are excluded only
        /// on positive evidence.
        /// </summary>
        private static bool IsWallVisibleInPlanViewV5(Wall wall, ViewPlan plan)
        {
            if (wall == null || plan == null)
            {
                return true;
            }

            try
            {
                var level = plan.GenLevel;
                if (level == null)
                {
                    return true;
                }

                double z = level.Elevation;
                var box = wall.get_BoundingBox(plan);
                if (box == null)
                {
                    box = wall.get_BoundingBox(null);
                }

                if (box == null || box.Min == null || box.Max == null)
                {
                    return true;
                }

                return (box.Min.Z <= z + 2.0) && (box.Max.Z >= z - 2.0);
            }
            catch
            {
                return true;
            }
        }

        private static bool RangesOverlapV5(double a1, double a2, double b1, double b2, double tolerance)
        {
            var minA = Math.Min(a1, a2);
            var maxA = Math.Max(a1, a2);
            var minB = Math.Min(b1, b2);
            var maxB = Math.Max(b1, b2);
            return maxA >= minB - tolerance && minA <= maxB + tolerance;
        }

        private static XYZ Flatten(XYZ p)
        {
            if (p == null)
            {
                return null;
            }

            return new XYZ(p.X, p.Y, 0);
        }

        private static string ConvertReferenceStableRepresentationV5(Document doc, Reference reference)
        {
            if (doc == null || reference == null)
            {
                return null;
            }

            try
            {
                return reference.ConvertToStableRepresentation(doc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a line parallel to the station axis from the first to the last chain station,
        /// offset outward. It is extended to 1 ft when the two stations coincide, because
        /// Line.CreateBound rejects zero-length lines.
        /// </summary>
        private static Line BuildChainDimensionLineV5(
            List<ChainFaceReferenceV5> chainFaceReferences,
            XYZ stationAxis,
            XYZ outwardDirection,
            double offset)
        {
            double startStation = chainFaceReferences[0].Station;
            double endStation = chainFaceReferences[chainFaceReferences.Count - 1].Station;
            XYZ basePoint = Flatten(chainFaceReferences[0].Point);
            XYZ axisOrigin = basePoint - (stationAxis * basePoint.DotProduct(stationAxis));
            XYZ start = axisOrigin + (stationAxis * startStation) + (outwardDirection * offset);
            XYZ end = axisOrigin + (stationAxis * endStation) + (outwardDirection * offset);
            if ((end - start).GetLength() < 1e-6)
            {
                end = start + (stationAxis * 1.0);
            }

            return Line.CreateBound(start, end);
        }

        private static Line GetOffsetLineV5(Line baseLine, XYZ outwardDirection, double offset)
        {
            var delta = outwardDirection * offset;
            return Line.CreateBound(baseLine.GetEndPoint(0) + delta, baseLine.GetEndPoint(1) + delta);
        }

        private static void LogOverallTerminalReferencesV5(
            Document doc,
            StringBuilder sb,
            Reference startReference,
            double startStation,
            Reference endReference,
            double endStation)
        {
            if (sb == null)
            {
                return;
            }

            sb.AppendLine();
            sb.AppendLine("OVERALL TERMINAL REFERENCES");
            sb.AppendLine("---------------------------");
            sb.AppendLine("overallStartReferenceElementId=" +
                (startReference != null ? GalroLiaElementIdCompat.GetValue(startReference.ElementId).ToString() : ""));
            sb.AppendLine("overallStartStationMm=" + ToMillimeters(startStation));
            sb.AppendLine("overallStartStableRepresentation=" +
                (ConvertReferenceStableRepresentationV5(doc, startReference) ?? string.Empty));
            sb.AppendLine("overallEndReferenceElementId=" +
                (endReference != null ? GalroLiaElementIdCompat.GetValue(endReference.ElementId).ToString() : ""));
            sb.AppendLine("overallEndStationMm=" + ToMillimeters(endStation));
            sb.AppendLine("overallEndStableRepresentation=" +
                (ConvertReferenceStableRepresentationV5(doc, endReference) ?? string.Empty));
        }

        /// <summary>
        /// Creates the opening dimension from facade start, opening edges and facade end. It
        /// returns 1 with the new id, or 0 with failureReason set. Revit exceptions are caught
        /// here, so they never roll back the side transaction.
        /// </summary>
        private static int TryCreateOpeningChainIntermediateDimensionV5(
            Document doc,
            ViewPlan plan,
            Line dimLine,
            List<OpeningFaceInfoV5> faceInfos,
            Reference overallStartReference,
            Reference overallEndReference,
            double overallStartStation,
            double overallEndStation,
            XYZ overallStartPoint,
            XYZ overallEndPoint,
            StringBuilder sb,
            out ElementId createdDimensionId,
            out string failureReason,
            out bool dimensionAttempted,
            out bool dimensionInvalid,
            out string exceptionMessage)
        {
            failureReason = null;
            createdDimensionId = ElementId.InvalidElementId;
            dimensionAttempted = false;
            dimensionInvalid = false;
            exceptionMessage = null;

            List<OpeningChainReferenceV5> chainRefs;
            if (!TryBuildOpeningFaceDimensionReferenceArrayV5(
                    doc,
                    faceInfos,
                    overallStartReference,
                    overallEndReference,
                    overallStartStation,
                    overallEndStation,
                    overallStartPoint,
                    overallEndPoint,
                    sb,
                    out chainRefs,
                    out failureReason))
            {
                return 0;
            }

            LogFinalOpeningFaceReferenceChainV5(doc, sb, chainRefs);

            if (chainRefs.Count < 2)
            {
                failureReason = "Architectural opening chain has fewer than two references.";
                return 0;
            }

            var refs = new ReferenceArray();
            foreach (var part in chainRefs)
            {
                refs.Append(part.Reference);
            }

            dimensionAttempted = true;
            try
            {
                var dim = doc.Create.NewDimension(plan, dimLine, refs);
                if (dim == null)
                {
                    dimensionInvalid = true;
                    failureReason = "NewDimension returned null for opening chain ReferenceArray.";
                    return 0;
                }

                if (dim.Id == null || dim.Id == ElementId.InvalidElementId || !dim.IsValidObject)
                {
                    dimensionInvalid = true;
                    failureReason = "NewDimension returned an invalid Dimension object (opening chain).";
                    return 0;
                }

                createdDimensionId = dim.Id;
                return 1;
            }
            catch (Exception ex)
            {
                exceptionMessage = ex.Message;
                failureReason = "Opening chain ReferenceArray rejected by Revit: " + ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Assembles the opening chain. The terminal references must be the same stable references
        /// as the overall terminals. Opening edges whose start or end falls outside the overall
        /// range by more than 5 mm are dropped and logged. After filtering, the first and last
        /// references must still be the façade terminals.
        /// </summary>
        private static bool TryBuildOpeningFaceDimensionReferenceArrayV5(
            Document doc,
            List<OpeningFaceInfoV5> faceInfos,
            Reference overallStartReference,
            Reference overallEndReference,
            double overallStartStation,
            double overallEndStation,
            XYZ overallStartPoint,
            XYZ overallEndPoint,
            StringBuilder sb,
            out List<OpeningChainReferenceV5> chainRefs,
            out string failureReason)
        {
            chainRefs = new List<OpeningChainReferenceV5>();
            failureReason = null;

            if (overallStartReference == null || overallEndReference == null)
            {
                failureReason = "Overall terminal references unavailable.";
                return false;
            }

            // The opening terminals are the overall terminals themselves. The match checks below
            // guard this invariant if the assignment ever changes.
            Reference openingStartReference = overallStartReference;
            Reference openingEndReference = overallEndReference;
            double openingStartStation = overallStartStation;
            double openingEndStation = overallEndStation;
            XYZ openingStartPoint = overallStartPoint;
            XYZ openingEndPoint = overallEndPoint;

            string overallStartRep = ConvertReferenceStableRepresentationV5(doc, overallStartReference) ?? string.Empty;
            string overallEndRep = ConvertReferenceStableRepresentationV5(doc, overallEndReference) ?? string.Empty;
            string openingStartRep = ConvertReferenceStableRepresentationV5(doc, openingStartReference) ?? string.Empty;
            string openingEndRep = ConvertReferenceStableRepresentationV5(doc, openingEndReference) ?? string.Empty;
            bool startMatches = string.Equals(openingStartRep, overallStartRep, StringComparison.Ordinal) && !string.IsNullOrEmpty(openingStartRep);
            bool endMatches = string.Equals(openingEndRep, overallEndRep, StringComparison.Ordinal) && !string.IsNullOrEmpty(openingEndRep);

            if (sb != null)
            {
                sb.AppendLine();
                sb.AppendLine("OPENING TERMINAL REFERENCES");
                sb.AppendLine("---------------------------");
                sb.AppendLine("openingStartReferenceElementId=" + GalroLiaElementIdCompat.GetValue(openingStartReference.ElementId));
                sb.AppendLine("openingStartStationMm=" + ToMillimeters(openingStartStation));
                sb.AppendLine("openingStartStableRepresentation=" + openingStartRep);
                sb.AppendLine("openingEndReferenceElementId=" + GalroLiaElementIdCompat.GetValue(openingEndReference.ElementId));
                sb.AppendLine("openingEndStationMm=" + ToMillimeters(openingEndStation));
                sb.AppendLine("openingEndStableRepresentation=" + openingEndRep);
                sb.AppendLine("startReferenceMatchesOverall=" + (startMatches ? "yes" : "no"));
                sb.AppendLine("endReferenceMatchesOverall=" + (endMatches ? "yes" : "no"));
                sb.AppendLine("startStationDifferenceMm=" + ToMillimeters(Math.Abs(openingStartStation - overallStartStation)));
                sb.AppendLine("endStationDifferenceMm=" + ToMillimeters(Math.Abs(openingEndStation - overallEndStation)));
            }

            if (!startMatches || !endMatches)
            {
                failureReason = "Opening terminal reference does not match overall terminal reference";
                if (sb != null)
                {
                    sb.AppendLine(failureReason);
                }

                return false;
            }

            double overallMin = Math.Min(overallStartStation, overallEndStation);
            double overallMax = Math.Max(overallStartStation, overallEndStation);
            double tolerance = v5OpeningChainStationTolerance;

            double chainStartStation;
            double chainEndStation;
            Reference chainStartReference;
            Reference chainEndReference;
            XYZ chainStartPoint;
            XYZ chainEndPoint;
            // When the overall start lies at a higher station than the end, the terminals are
            // swapped so the chain runs in increasing station order.
            if (overallStartStation <= overallEndStation)
            {
                chainStartStation = openingStartStation;
                chainEndStation = openingEndStation;
                chainStartReference = openingStartReference;
                chainEndReference = openingEndReference;
                chainStartPoint = openingStartPoint;
                chainEndPoint = openingEndPoint;
            }
            else
            {
                chainStartStation = openingEndStation;
                chainEndStation = openingStartStation;
                chainStartReference = openingEndReference;
                chainEndReference = openingStartReference;
                chainStartPoint = openingEndPoint;
                chainEndPoint = openingStartPoint;
            }

            var candidateFacade = new List<OpeningChainReferenceV5>
            {
                new OpeningChainReferenceV5
                {
                    Reference = chainStartReference,
                    Station = chainStartStation,
                    Point = chainStartPoint,
                    FaceOwnerElementId = chainStartReference.ElementId,
                    FaceOwnerType = "Facade",
                    Role = "FacadeStart",
                    IsStartSide = true,
                    IsMarkerReference = false,
                    IsTerminalWallReference = true,
                    IsOpeningReference = false
                }
            };

            if (faceInfos != null)
            {
                foreach (var w in faceInfos)
                {
                    if (w == null
                        || !w.IsVisible
                        || !w.HasUsableReferences
                        || w.ExactFaceReference == null
                        || w.ExactOppositeFaceReference == null)
                    {
                        continue;
                    }

                    bool startInRange = w.ExactStartStation >= overallMin - tolerance && w.ExactStartStation <= overallMax + tolerance;
                    bool endInRange = w.ExactEndStation >= overallMin - tolerance && w.ExactEndStation <= overallMax + tolerance;
                    if (!startInRange && sb != null)
                    {
                        sb.AppendLine("RejectedOpeningEdgeOutsideOverallRange=sourceElementId=" + GalroLiaElementIdCompat.GetValue(w.OpeningElementId) + " role=OpeningStart stationMm=" + ToMillimeters(w.ExactStartStation));
                    }

                    if (!endInRange && sb != null)
                    {
                        sb.AppendLine("RejectedOpeningEdgeOutsideOverallRange=sourceElementId=" + GalroLiaElementIdCompat.GetValue(w.OpeningElementId) + " role=OpeningEnd stationMm=" + ToMillimeters(w.ExactEndStation));
                    }

                    if (!startInRange || !endInRange)
                    {
                        continue;
                    }

                    candidateFacade.Add(new OpeningChainReferenceV5
                    {
                        Reference = w.ExactFaceReference,
                        Station = w.ExactStartStation,
                        Point = w.ExactStartPoint,
                        FaceOwnerElementId = w.OpeningElementId,
                        FaceOwnerType = w.OpeningType,
                        Role = "OpeningStart",
                        IsStartSide = true,
                        IsMarkerReference = w.NeedsMarkerFallback || w.UsesMarkerFallback,
                        IsTerminalWallReference = false,
                        IsOpeningReference = true
                    });
                    candidateFacade.Add(new OpeningChainReferenceV5
                    {
                        Reference = w.ExactOppositeFaceReference,
                        Station = w.ExactEndStation,
                        Point = w.ExactEndPoint,
                        FaceOwnerElementId = w.OpeningElementId,
                        FaceOwnerType = w.OpeningType,
                        Role = "OpeningEnd",
                        IsStartSide = false,
                        IsMarkerReference = w.NeedsMarkerFallback || w.UsesMarkerFallback,
                        IsTerminalWallReference = false,
                        IsOpeningReference = true
                    });
                }
            }

            candidateFacade.Add(new OpeningChainReferenceV5
            {
                Reference = chainEndReference,
                Station = chainEndStation,
                Point = chainEndPoint,
                FaceOwnerElementId = chainEndReference.ElementId,
                FaceOwnerType = "Facade",
                Role = "FacadeEnd",
                IsStartSide = false,
                IsMarkerReference = false,
                IsTerminalWallReference = true,
                IsOpeningReference = false
            });

            chainRefs = FilterValidOpeningReferencesV5(doc, candidateFacade);
            if (chainRefs.Count < 2)
            {
                failureReason = "Architectural opening chain has fewer than two references.";
                return false;
            }

            var startStableRepresentation = ConvertReferenceStableRepresentationV5(doc, chainRefs[0].Reference);
            if (startStableRepresentation == null)
            {
                startStableRepresentation = string.Empty;
            }

            var endStableRepresentation = ConvertReferenceStableRepresentationV5(doc, chainRefs[chainRefs.Count - 1].Reference) ?? string.Empty;
            var expectedStart = ConvertReferenceStableRepresentationV5(doc, chainStartReference) ?? string.Empty;
            var expectedEnd = ConvertReferenceStableRepresentationV5(doc, chainEndReference) ?? string.Empty;
            if (!string.Equals(startStableRepresentation, expectedStart, StringComparison.Ordinal)
                || !string.Equals(endStableRepresentation, expectedEnd, StringComparison.Ordinal))
            {
                failureReason = "Opening terminal reference does not match overall terminal reference";
                if (sb != null)
                {
                    sb.AppendLine(failureReason);
                }

                chainRefs = new List<OpeningChainReferenceV5>();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Orders by station and then by role, so a facade start precedes an opening start at the
        /// same station. Exact stable-reference duplicates are dropped. A different reference
        /// within 5 mm of a kept one is still added, because every entry here is a terminal or an
        /// opening reference.
        /// </summary>
        private static List<OpeningChainReferenceV5> FilterValidOpeningReferencesV5(
            Document doc,
            List<OpeningChainReferenceV5> refs)
        {
            var valid = refs
                .Where(r => r != null && r.Reference != null)
                .OrderBy(r => r.Station)
                .ThenBy(r => OpeningChainPartOrderV5(r.Role))
                .ToList();

            var deduped = new List<OpeningChainReferenceV5>();
            var seenByKey = new HashSet<string>();
            foreach (var r in valid)
            {
                var key = ConvertReferenceStableRepresentationV5(doc, r.Reference);
                if (!string.IsNullOrEmpty(key) && !seenByKey.Add(key))
                {
                    continue;
                }

                OpeningChainReferenceV5 existing = null;
                for (int i = 0; i < deduped.Count; i++)
                {
                    if (Math.Abs(deduped[i].Station - r.Station) <= v5OpeningChainStationTolerance)
                    {
                        existing = deduped[i];
                        break;
                    }
                }

                if (existing == null)
                {
                    deduped.Add(r);
                    continue;
                }

                var existingRep = ConvertReferenceStableRepresentationV5(doc, existing.Reference);
                bool sameReference = !string.IsNullOrEmpty(key)
                    && string.Equals(key, existingRep, StringComparison.Ordinal);
                if (!sameReference
                    && (r.IsTerminalWallReference || r.IsOpeningReference || existing.IsTerminalWallReference || existing.IsOpeningReference))
                {
                    deduped.Add(r);
                }
            }

            // If de-duplication removed a façade terminal, it is restored so the chain still ends
            // on the overall references.
            PreservePositiveStationTerminalOpeningReferenceV5(valid, deduped, true);
            PreservePositiveStationTerminalOpeningReferenceV5(valid, deduped, false);

            return deduped.OrderBy(r => r.Station)
                .ThenBy(r => OpeningChainPartOrderV5(r.Role))
                .ToList();
        }

        private static int OpeningChainPartOrderV5(string role)
        {
            if (string.Equals(role, "FacadeStart", StringComparison.Ordinal))
            {
                return 0;
            }

            if (string.Equals(role, "OpeningStart", StringComparison.Ordinal))
            {
                return 1;
            }

            if (string.Equals(role, "OpeningEnd", StringComparison.Ordinal))
            {
                return 2;
            }

            if (string.Equals(role, "FacadeEnd", StringComparison.Ordinal))
            {
                return 3;
            }

            return 4;
        }

        private static void PreservePositiveStationTerminalOpeningReferenceV5(
            List<OpeningChainReferenceV5> overallTerminalReferences,
            List<OpeningChainReferenceV5> filteredOpeningReferences,
            bool isStart)
        {
            var roleToPreserve = isStart
                ? "FacadeStart"
                : "FacadeEnd";
            if (filteredOpeningReferences.Any(r => r != null && string.Equals(r.Role, roleToPreserve, StringComparison.Ordinal)))
            {
                return;
            }

            var terminalCandidate = overallTerminalReferences.FirstOrDefault(r =>
                r != null
                && string.Equals(r.Role, roleToPreserve, StringComparison.Ordinal));
            if (terminalCandidate == null)
            {
                return;
            }

            filteredOpeningReferences.Add(terminalCandidate);
        }

        private static void LogFinalOpeningFaceReferenceChainV5(
            Document doc,
            StringBuilder sb,
            List<OpeningChainReferenceV5> chainRefs)
        {
            if (sb == null)
            {
                return;
            }

            sb.AppendLine();
            sb.AppendLine("FINAL ARCHITECTURAL OPENING CHAIN");
            sb.AppendLine("---------------------------------");
            sb.AppendLine("referenceCount=" + (chainRefs == null ? 0 : chainRefs.Count));

            if (chainRefs == null)
            {
                return;
            }

            for (int i = 0; i < chainRefs.Count; i++)
            {
                var part = chainRefs[i];
                sb.AppendLine("index=" + i);
                sb.AppendLine("role=" + (part == null ? "" : part.Role ?? string.Empty));
                sb.AppendLine("stationMm=" + (part != null ? ToMillimeters(part.Station).ToString() : ""));
                sb.AppendLine("sourceElementId=" + (part != null && part.FaceOwnerElementId != null ? GalroLiaElementIdCompat.GetValue(part.FaceOwnerElementId).ToString() : ""));
                sb.AppendLine("openingType=" + (part == null ? "" : part.FaceOwnerType ?? string.Empty));
                long referenceElementId = 0;
                string stableRepresentation = string.Empty;
                if (part != null && part.Reference != null && doc != null)
                {
                    try
                    {
                        referenceElementId = GalroLiaElementIdCompat.GetValue(part.Reference.ElementId);
                    }
                    catch
                    {
                        referenceElementId = 0;
                    }

                    stableRepresentation = ConvertReferenceStableRepresentationV5(doc, part.Reference) ?? string.Empty;
                }

                sb.AppendLine("referenceElementId=" + referenceElementId);
                sb.AppendLine("stableRepresentation=" + stableRepresentation);
            }

            sb.AppendLine();
            sb.AppendLine("OPENING CHAIN SEGMENTS");
            sb.AppendLine("----------------------");
            for (int i = 0; i + 1 < chainRefs.Count; i++)
            {
                var a = chainRefs[i];
                var b = chainRefs[i + 1];
                var len = b != null && a != null ? b.Station - a.Station : 0.0;
                sb.AppendLine("segmentIndex=" + i);
                sb.AppendLine("startRole=" + (a == null ? "" : a.Role ?? string.Empty));
                sb.AppendLine("endRole=" + (b == null ? "" : b.Role ?? string.Empty));
                sb.AppendLine("startStationMm=" + (a != null ? ToMillimeters(a.Station).ToString() : ""));
                sb.AppendLine("endStationMm=" + (b != null ? ToMillimeters(b.Station).ToString() : ""));
                sb.AppendLine("lengthMm=" + ToMillimeters(len));
            }
        }

        private static void ValidateFinalOpeningFaceReferenceChainV5(
            Document doc,
            StringBuilder sb,
            List<OpeningChainReferenceV5> chainRefs)
        {
            LogFinalOpeningFaceReferenceChainV5(doc, sb, chainRefs);
        }

        private static List<OpeningChainReferenceV5> FilterValidOpeningFaceReferencesV5(
            Document doc,
            List<OpeningChainReferenceV5> refs)
        {
            return FilterValidOpeningReferencesV5(doc, refs);
        }

        private static void CleanupTemporaryMarkersV5(
            Document doc,
            ViewPlan plan,
            List<ElementId> markerIds)
        {
        }

        /// <summary>
        /// Flattens nested geometry into world-space solids. Each solid is paired with the composed
        /// transform of its enclosing instances. Empty or zero-volume solids are skipped, and
        /// repeated solid objects are kept once by hash code.
        /// </summary>
        private static void CollectSolidsWithTransformsForHarvestV5(
            GeometryElement geom,
            Transform transform,
            List<Tuple<Solid, Transform>> outSolids,
            HashSet<long> seenSolidHashes)
        {
            if (geom == null || outSolids == null)
            {
                return;
            }

            if (transform == null)
            {
                transform = Transform.Identity;
            }

            if (seenSolidHashes == null)
            {
                seenSolidHashes = new HashSet<long>();
            }

            foreach (var obj in geom)
            {
                var solid = obj as Solid;
                if (solid != null)
                {
                    try
                    {
                        if (solid.Faces == null || solid.Faces.Size == 0)
                        {
                            continue;
                        }

                        if (solid.Volume <= 1e-9)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    var h = (long)solid.GetHashCode();
                    if (seenSolidHashes.Add(h))
                    {
                        outSolids.Add(Tuple.Create(solid, transform));
                    }

                    continue;
                }

                var instance = obj as GeometryInstance;
                if (instance != null)
                {
                    GeometryElement inner = null;
                    try
                    {
                        // Symbol geometry is in the symbol's own coordinates; the instance
                        // transform composed below places it.
                        inner = instance.GetSymbolGeometry();
                    }
                    catch
                    {
                        inner = null;
                    }

                    if (inner == null)
                    {
                        continue;
                    }

                    var next = transform;
                    try
                    {
                        if (instance.Transform != null)
                        {
                            // The outer transform is applied after the instance's own transform,
                            // so nested instances compose correctly.
                            next = transform.Multiply(instance.Transform);
                        }
                    }
                    catch
                    {
                        next = transform;
                    }

                    CollectSolidsWithTransformsForHarvestV5(inner, next, outSolids, seenSolidHashes);
                }
            }
        }

        /// <summary>
        /// Returns the face area and the Z range of its transformed edge endpoints. Both stay 0
        /// when the loops cannot be read.
        /// </summary>
        private static void GetPlanarFaceHarvestExtentsV5(
            PlanarFace face,
            Transform transform,
            out double minZ,
            out double maxZ,
            out double area)
        {
            minZ = 0.0;
            maxZ = 0.0;
            area = 0.0;

            try
            {
                area = face.Area;
            }
            catch
            {
                area = 0.0;
            }

            bool any = false;
            IList<CurveLoop> loops = null;
            try
            {
                loops = face.GetEdgesAsCurveLoops();
            }
            catch
            {
                loops = null;
            }

            if (loops == null)
            {
                return;
            }

            var t = transform ?? Transform.Identity;
            foreach (var loop in loops)
            {
                if (loop == null)
                {
                    continue;
                }

                foreach (Curve curve in loop)
                {
                    try
                    {
                        var p1 = t.OfPoint(curve.GetEndPoint(0));
                        var p2 = t.OfPoint(curve.GetEndPoint(1));

                        if (!any)
                        {
                            minZ = Math.Min(p1.Z, p2.Z);
                            maxZ = Math.Max(p1.Z, p2.Z);
                            any = true;
                        }
                        else
                        {
                            minZ = Math.Min(minZ, Math.Min(p1.Z, p2.Z));
                            maxZ = Math.Max(maxZ, Math.Max(p1.Z, p2.Z));
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Writes a detailed reference-ownership report for the one curtain wall whose id equals
        /// v5DiagnosticCurtainWallId. Nothing is logged when that wall is not among the candidates.
        /// It rewrites the whole log file from sb.
        /// </summary>
        private static void LogDiagnosticCurtainReferenceOwnershipV5(
            Document doc,
            List<OpeningFaceInfoV5> faceInfos,
            string logPath,
            StringBuilder sb)
        {
            if (doc == null || faceInfos == null || sb == null)
            {
                return;
            }

            OpeningFaceInfoV5 target = null;
            foreach (var info in faceInfos)
            {
                if (info != null
                    && info.OpeningElementId != null
                    && GalroLiaElementIdCompat.GetValue(info.OpeningElementId) == v5DiagnosticCurtainWallId)
                {
                    target = info;
                    break;
                }
            }

            if (target == null)
            {
                return;
            }

            sb.AppendLine();
            sb.AppendLine("=== GW05 CURTAIN REFERENCE OWNERSHIP ===");
            sb.AppendLine("CurtainWallId=" + GalroLiaElementIdCompat.GetValue(target.OpeningElementId));
            sb.AppendLine("ApproximateStartMm=" + ToMillimeters(target.StartStation));
            sb.AppendLine("ApproximateEndMm=" + ToMillimeters(target.EndStation));
            sb.AppendLine("ApproximateWidthMm=" + ToMillimeters(target.EndStation - target.StartStation));
            EnsureAuthoritativeStationsV5(target);
            sb.AppendLine("AuthoritativeStartMm=" + ToMillimeters(target.AuthoritativeStartStation));
            sb.AppendLine("AuthoritativeEndMm=" + ToMillimeters(target.AuthoritativeEndStation));
            sb.AppendLine("AuthoritativeWidthMm=" + ToMillimeters(target.AuthoritativeEndStation - target.AuthoritativeStartStation));
            if (!string.IsNullOrEmpty(target.CurtainReferenceAttemptDiagnostics))
            {
                sb.AppendLine("CURTAIN_REFERENCE_ATTEMPTS");
                sb.Append(target.CurtainReferenceAttemptDiagnostics);
            }

            sb.AppendLine("FinalReferenceMethod=" + (target.ReferenceMethod ?? string.Empty));
            sb.AppendLine("ReferenceMethod=" + (target.ReferenceMethod ?? string.Empty));
            sb.AppendLine("HasUsableReferences=" + (target.HasUsableReferences ? "yes" : "no"));
            sb.AppendLine("UsesMarkerFallback=" + (target.UsesMarkerFallback ? "yes" : "no"));
            if (target.HasUsableReferences)
            {
                sb.AppendLine("FinalWidthMm=" + ToMillimeters(target.ExactEndStation - target.ExactStartStation));
            }

            LogCurtainTerminalReferenceV5(doc, sb, "Start", target.ExactFaceReference, target.ExactStartPoint, target.OpeningElementId);
            LogCurtainTerminalReferenceV5(doc, sb, "End", target.ExactOppositeFaceReference, target.ExactEndPoint, target.OpeningElementId);

            XYZ locationStart;
            XYZ locationEnd;
            GetWallLocationEndpointsV5(doc, target.OpeningElementId, out locationStart, out locationEnd);
            sb.AppendLine("StartReferenceDistanceFromLocationEndpointMm=" + FormatDistanceFromEndpointsMmV5(target.ExactStartPoint, locationStart, locationEnd));
            sb.AppendLine("EndReferenceDistanceFromLocationEndpointMm=" + FormatDistanceFromEndpointsMmV5(target.ExactEndPoint, locationStart, locationEnd));
            sb.AppendLine("AdjacentBasicWallIdForStartReference=" + (target.AdjacentBasicWallIdStart > 0L ? target.AdjacentBasicWallIdStart.ToString() : "none"));
            sb.AppendLine("AdjacentBasicWallIdForEndReference=" + (target.AdjacentBasicWallIdEnd > 0L ? target.AdjacentBasicWallIdEnd.ToString() : "none"));
            if (target.AdjacentBasicWallIdStart > 0L || target.AdjacentBasicWallIdEnd > 0L)
            {
                sb.AppendLine("AdjacentBasicWallIdsSelectedByTryResolveCurtainAdjacent=" + target.AdjacentBasicWallIdStart + "," + target.AdjacentBasicWallIdEnd);
            }
            else
            {
                sb.AppendLine("AdjacentBasicWallIdsSelectedByTryResolveCurtainAdjacent=none");
            }

            WriteTextFile(logPath, sb);
        }

        private static void LogCurtainTerminalReferenceV5(
            Document doc,
            StringBuilder sb,
            string prefix,
            Reference reference,
            XYZ point,
            ElementId curtainWallId)
        {
            long referenceElementId = 0L;
            string stableRepresentation = string.Empty;
            string categoryName = string.Empty;
            string elementName = string.Empty;
            bool belongsToCurtainWall = false;

            if (reference != null && doc != null)
            {
                try
                {
                    referenceElementId = GalroLiaElementIdCompat.GetValue(reference.ElementId);
                }
                catch
                {
                    referenceElementId = 0L;
                }

                try
                {
                    stableRepresentation = reference.ConvertToStableRepresentation(doc) ?? string.Empty;
                }
                catch
                {
                    stableRepresentation = string.Empty;
                }

                Element element = null;
                try
                {
                    element = doc.GetElement(reference.ElementId);
                }
                catch
                {
                    element = null;
                }

                if (element != null)
                {
                    try
                    {
                        elementName = element.Name ?? string.Empty;
                    }
                    catch
                    {
                        elementName = string.Empty;
                    }

                    try
                    {
                        if (element.Category != null)
                        {
                            categoryName = element.Category.Name ?? string.Empty;
                        }
                    }
                    catch
                    {
                        categoryName = string.Empty;
                    }
                }

                if (curtainWallId != null && referenceElementId == GalroLiaElementIdCompat.GetValue(curtainWallId))
                {
                    belongsToCurtainWall = true;
                }
            }

            sb.AppendLine(prefix + "ReferenceElementId=" + referenceElementId);
            sb.AppendLine(prefix + "ReferenceStableRepresentation=" + stableRepresentation);
            sb.AppendLine(prefix + "ReferenceElementCategory=" + categoryName);
            sb.AppendLine(prefix + "ReferenceElementName=" + elementName);
            sb.AppendLine(prefix + "ReferencePointMm=" + FormatPointMmV5(point));
            sb.AppendLine(prefix + "ReferenceBelongsToCurtainWall=" + (belongsToCurtainWall ? "yes" : "no"));
        }

        private static string FormatPointMmV5(XYZ p)
        {
            if (p == null)
            {
                return "null";
            }

            return ToMillimeters(p.X) + "," + ToMillimeters(p.Y) + "," + ToMillimeters(p.Z);
        }

        private static void GetWallLocationEndpointsV5(Document doc, ElementId wallId, out XYZ start, out XYZ end)
        {
            start = null;
            end = null;
            if (doc == null || wallId == null)
            {
                return;
            }

            Line line;
            if (!TryGetStraightWallLineV5(doc.GetElement(wallId) as Wall, out line))
            {
                return;
            }

            start = Flatten(line.GetEndPoint(0));
            end = Flatten(line.GetEndPoint(1));
        }

        private static string FormatDistanceFromEndpointsMmV5(XYZ point, XYZ endpointA, XYZ endpointB)
        {
            if (point == null)
            {
                return "";
            }

            XYZ flat = Flatten(point);
            double best = double.MaxValue;
            if (endpointA != null)
            {
                best = Math.Min(best, flat.DistanceTo(Flatten(endpointA)));
            }

            if (endpointB != null)
            {
                best = Math.Min(best, flat.DistanceTo(Flatten(endpointB)));
            }

            if (best == double.MaxValue)
            {
                return "";
            }

            return ToMillimeters(best).ToString();
        }

        /// <summary>
        /// Overwrites the file with the full builder contents on every call. Empty paths and I/O
        /// errors are ignored, so logging never interrupts dimensioning.
        /// </summary>
        private static void WriteTextFile(string path, StringBuilder sb)
        {
            if (string.IsNullOrEmpty(path) || sb == null)
            {
                return;
            }

            try
            {
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static void LogChainWallSelectionDiagnosticV5(string path, StringBuilder sb, List<Wall> chainWalls)
        {
            if (sb == null)
            {
                return;
            }

            sb.AppendLine();
            sb.AppendLine("=== CHAIN WALL SELECTION DIAGNOSTIC ===");

            if (chainWalls != null)
            {
                foreach (var wall in chainWalls)
                {
                    if (wall == null)
                    {
                        continue;
                    }

                    XYZ start = null;
                    XYZ end = null;
                    XYZ dir = null;
                    double lenMm = 0.0;
                    XYZ mid = null;

                    Line line;
                    if (TryGetStraightWallLineV5(wall, out line))
                    {
                        start = Flatten(line.GetEndPoint(0));
                        end = Flatten(line.GetEndPoint(1));
                        XYZ diff = end - start;
                        lenMm = diff.GetLength() * 304.8;
                        mid = Flatten((line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5);
                        if (diff.GetLength() > 1e-9)
                        {
                            dir = diff.Normalize();
                        }
                    }

                    sb.AppendLine("ChainWallId=" + GalroLiaElementIdCompat.GetValue(wall.Id));
                    sb.AppendLine("Start=" + Fmt(start));
                    sb.AppendLine("End=" + Fmt(end));
                    sb.AppendLine("Direction=" + Fmt(dir));
                    sb.AppendLine("LengthMm=" + (int)Math.Round(lenMm));
                    sb.AppendLine("Midpoint=" + Fmt(mid));
                }
            }

            WriteTextFile(path, sb);
        }

        private static string GetFullStackV5LogPath()
        {
            string logDir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            return Path.Combine(logDir, v5LogFileName);
        }

        /// <summary>
        /// 1 ft = 304.8 mm. The result is rounded to whole millimetres, for example 1.6404 ft gives
        /// 500.
        /// </summary>
        private static int ToMillimeters(double lengthFeet)
        {
            return (int)Math.Round(lengthFeet * 304.8);
        }

        private static void WriteFullStackV5Log(
            List<Wall> chainWalls,
            XYZ globalWallDirection,
            XYZ candidateDimensionDirection,
            XYZ avgWallMidpoint,
            XYZ roughPoint1,
            double outwardDot,
            XYZ stationAxis,
            XYZ outwardDirection,
            XYZ measurementDirection,
            string sideName,
            XYZ correctedDim2,
            double ws,
            double we,
            List<OpeningFaceInfoV5> faceInfos,
            int openingDimensionsCreated,
            bool wallChainCreated,
            bool overallCreated,
            int markerFallbacksUsed)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Full Stack Dimensions V5");
                sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine();

                sb.AppendLine("SIDE");
                sb.AppendLine("----");
                sb.AppendLine("globalWallDirection=" + Fmt(globalWallDirection));
                sb.AppendLine("candidateDimensionDirection=" + Fmt(candidateDimensionDirection));
                sb.AppendLine("dimensionDirection=" + Fmt(measurementDirection));
                sb.AppendLine("stationAxis=" + Fmt(stationAxis));
                sb.AppendLine("outwardDot=" + outwardDot.ToString("F6"));
                sb.AppendLine("outwardDirection=" + Fmt(outwardDirection));
                sb.AppendLine("selectedSideCardinal=" + (sideName ?? string.Empty));
                sb.AppendLine("averageWallMidpoint=" + Fmt(avgWallMidpoint));
                sb.AppendLine("roughPoint1=" + Fmt(roughPoint1));
                sb.AppendLine("correctedPoint2=" + Fmt(correctedDim2));
                sb.AppendLine("sideStartStationMm=" + ToMillimeters(ws));
                sb.AppendLine("sideEndStationMm=" + ToMillimeters(we));
                sb.AppendLine("selectedWallIds=" + string.Join(",", chainWalls.Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
                sb.AppendLine();

                int doorCandidates = faceInfos.Count(o => o.OpeningType == "Door");
                int windowCandidates = faceInfos.Count(o => o.OpeningType == "Window");
                int curtainCandidates = faceInfos.Count(o => o.OpeningType == "CurtainWall");
                sb.AppendLine("CANDIDATE TOTALS");
                sb.AppendLine("----------------");
                sb.AppendLine("doorCandidates=" + doorCandidates);
                sb.AppendLine("windowCandidates=" + windowCandidates);
                sb.AppendLine("curtainWallCandidates=" + curtainCandidates);
                sb.AppendLine("totalCandidates=" + faceInfos.Count);
                sb.AppendLine();

                foreach (var f in faceInfos.OrderBy(o => o.StartStation))
                {
                    double faceW = f.EndStation - f.StartStation;
                    double exactWidth = f.HasUsableReferences ? (f.ExactEndStation - f.ExactStartStation) : 0.0;
                    sb.AppendLine("OpeningType=" + f.OpeningType);
                    sb.AppendLine("SourceElementId=" + GalroLiaElementIdCompat.GetValue(f.OpeningElementId));
                    sb.AppendLine("HostWallId=" + GalroLiaElementIdCompat.GetValue(f.HostWallId));
                    sb.AppendLine("ApproximateStartMm=" + ToMillimeters(f.StartStation));
                    sb.AppendLine("ApproximateEndMm=" + ToMillimeters(f.EndStation));
                    sb.AppendLine("ApproximateWidthMm=" + ToMillimeters(faceW));
                    if (f.OpeningType == "CurtainWall")
                    {
                        EnsureAuthoritativeStationsV5(f);
                        double authoritativeWidth = f.AuthoritativeEndStation - f.AuthoritativeStartStation;
                        sb.AppendLine("AuthoritativeStartMm=" + ToMillimeters(f.AuthoritativeStartStation));
                        sb.AppendLine("AuthoritativeEndMm=" + ToMillimeters(f.AuthoritativeEndStation));
                        sb.AppendLine("AuthoritativeWidthMm=" + ToMillimeters(authoritativeWidth));
                        if (!string.IsNullOrEmpty(f.CurtainReferenceAttemptDiagnostics))
                        {
                            sb.AppendLine("CURTAIN_REFERENCE_ATTEMPTS");
                            sb.Append(f.CurtainReferenceAttemptDiagnostics);
                            if (!f.CurtainReferenceAttemptDiagnostics.EndsWith("\n"))
                            {
                                sb.AppendLine();
                            }
                        }
                        sb.AppendLine("AttemptedReferenceMethod=" + (f.AttemptedReferenceMethod ?? string.Empty));
                        if (f.HasResolvedStations)
                        {
                            double resolvedWidth = f.ResolvedEndStation - f.ResolvedStartStation;
                            sb.AppendLine("ResolvedStartMm=" + ToMillimeters(f.ResolvedStartStation));
                            sb.AppendLine("ResolvedEndMm=" + ToMillimeters(f.ResolvedEndStation));
                            sb.AppendLine("ResolvedWidthMm=" + ToMillimeters(resolvedWidth));
                            sb.AppendLine("StartDifferenceMm=" + ToMillimeters(Math.Abs(f.ResolvedStartStation - f.AuthoritativeStartStation)));
                            sb.AppendLine("EndDifferenceMm=" + ToMillimeters(Math.Abs(f.ResolvedEndStation - f.AuthoritativeEndStation)));
                            sb.AppendLine("WidthDifferenceMm=" + ToMillimeters(Math.Abs(resolvedWidth - authoritativeWidth)));
                        }
                        sb.AppendLine("ReferencePairAccepted=" + (f.PairAccepted ? "yes" : "no"));
                        sb.AppendLine("ReferencePairRejectedReason=" + (f.PairRejectedReason ?? string.Empty));
                        sb.AppendLine("FinalReferenceMethod=" + (f.ReferenceMethod ?? string.Empty));
                        sb.AppendLine("FinalWidthMm=" + (f.HasUsableReferences ? ToMillimeters(exactWidth).ToString() : (string.Equals(f.ReferenceMethod, "curtain-wall-location-curve-marker-fallback", StringComparison.Ordinal) ? ToMillimeters(authoritativeWidth).ToString() : string.Empty)));
                        sb.AppendLine("UsesMarkerFallback=" + (f.UsesMarkerFallback ? "yes" : "no"));
                    }
                    sb.AppendLine("VisibilitySamplesClear=" + f.VisibilitySamples);
                    sb.AppendLine("IsVisible=" + (f.IsVisible ? "yes" : "no"));
                    sb.AppendLine("VisibilityReason=" + (f.VisibilityReason ?? string.Empty));
                    sb.AppendLine("ReferenceMethod=" + (f.ReferenceMethod ?? string.Empty));
                    sb.AppendLine("HasUsableReferences=" + (f.HasUsableReferences ? "yes" : "no"));
                    sb.AppendLine("ExactStartMm=" + (f.HasUsableReferences ? ToMillimeters(f.ExactStartStation).ToString() : ""));
                    sb.AppendLine("ExactEndMm=" + (f.HasUsableReferences ? ToMillimeters(f.ExactEndStation).ToString() : ""));
                    sb.AppendLine("ExactWidthMm=" + (f.HasUsableReferences ? ToMillimeters(exactWidth).ToString() : ""));
                    sb.AppendLine("FailureReason=" + (f.FailureReason ?? string.Empty));
                    sb.AppendLine();
                }

                int visibleDoors = faceInfos.Count(f => f.IsVisible && f.OpeningType == "Door");
                int visibleWindows = faceInfos.Count(f => f.IsVisible && f.OpeningType == "Window");
                int visibleCurtainWalls = faceInfos.Count(f => f.IsVisible && f.OpeningType == "CurtainWall");
                int hiddenCount = faceInfos.Count(f => !f.IsVisible);
                int exactCount = faceInfos.Count(f => f.HasUsableReferences && !f.NeedsMarkerFallback && f.IsVisible);
                int fallbackCount = faceInfos.Count(f => f.HasUsableReferences && f.NeedsMarkerFallback);
                int dimensionReadyCount = faceInfos.Count(f => f.IsVisible && f.HasUsableReferences);

                sb.AppendLine("SUMMARY");
                sb.AppendLine("-------");
                sb.AppendLine("visibleDoors=" + visibleDoors);
                sb.AppendLine("visibleWindows=" + visibleWindows);
                sb.AppendLine("visibleCurtainWalls=" + visibleCurtainWalls);
                sb.AppendLine("hiddenCandidates=" + hiddenCount);
                sb.AppendLine("permanentReferenceCandidates=" + exactCount);
                sb.AppendLine("markerFallbackCandidates=" + fallbackCount);
                sb.AppendLine("dimensionReadyCandidates=" + dimensionReadyCount);
                sb.AppendLine("openingDimensionsCreated=" + openingDimensionsCreated);
                sb.AppendLine("wallChainCreated=" + (wallChainCreated ? "yes" : "no"));
                sb.AppendLine("overallCreated=" + (overallCreated ? "yes" : "no"));
                sb.AppendLine("markerFallbacksUsed=" + markerFallbacksUsed);
                sb.AppendLine("openingOffsetFt=" + v5DimensionOffsetOpenings.ToString("F2") + " wallChainOffsetFt=" + v5DimensionOffsetWallChain.ToString("F2") + " overallOffsetFt=" + v5DimensionOffsetOverall.ToString("F2"));
                sb.AppendLine("markerCleanupSkipped=yes");

                File.WriteAllText(GetFullStackV5LogPath(), sb.ToString());
            }
            catch
            {
            }
        }

        private static string Fmt(XYZ p)
        {
            if (p == null)
            {
                return "null";
            }

            return p.X.ToString("F6") + "," + p.Y.ToString("F6") + "," + p.Z.ToString("F6");
        }
    }
}
