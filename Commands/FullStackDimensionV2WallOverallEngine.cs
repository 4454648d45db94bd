/*
 * Exposes a static entry point for creating wall-chain and overall dimensions in a Revit plan
 * view, along with the data classes that carry inputs and results. Each shorter overload of
 * CreateAutomaticWallAndOverallV2 passes null for the arguments it lacks and calls the next longer
 * one. The longest overload picks a StringBuilder for logging and hands everything to
 * FullStackDimensionCommandV2.CreateAutomaticWallAndOverallOnlyV2. That call produces the run
 * result. The private enums are added to the partial command class so they can be used there.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2
    {
        /// <summary>
        /// Each member has an explicit integer value, so its numeric form stays the same even if
        /// members are reordered.
        /// </summary>
        private enum FacadeAxis
        {
            Primary = 0,
            Secondary = 1,
        }

        private enum ReferenceOrigin
        {
            Wall = 0,
            Opening = 1,
            Marker = 2,
        }

        private enum ChainTier
        {
            Opening = 0,
            Wall = 1,
            Overall = 2,
        }
    }

    // V2 wall/overall engine facade.
    public static class FullStackDimensionV2WallOverallEngine
    {
        public const string SourceFile = "FullStackDimensionCommandV2.cs";

        /// <summary>
        /// A null builder passed to the constructor is replaced with a new one, so Builder is never
        /// null and AppendLine cannot fail on it. A null line is written as an empty line.
        /// </summary>
        public class V2WallOverallLogger
        {
            private readonly StringBuilder _builder;
            public V2WallOverallLogger(StringBuilder sb) { _builder = sb ?? new StringBuilder(); }
            public StringBuilder Builder { get { return _builder; } }
            public void AppendLine(string line) { _builder.AppendLine(line ?? string.Empty); }
        }

        /// <summary>
        /// Holds three sets of wall ids for one side, stored as long values. Nothing in this class
        /// stops an id from appearing in more than one set.
        /// </summary>
        public class V5FacadeVisibilityMaskForV2
        {
            public string SideName;
            public HashSet<long> FullFacadeWallIds = new HashSet<long>();
            public HashSet<long> PartialFacadeWallIds = new HashSet<long>();
            public HashSet<long> HiddenFacadeWallIds = new HashSet<long>();
            public bool VisibilityResolved;
        }

        /// <summary>
        /// The marker ids default to InvalidElementId rather than null. IsValid does not check
        /// them; it looks only at the references and the stations.
        /// </summary>
        public class V5TerminalHandoffForV2
        {
            public string SideName;
            public Reference StartMarkerReference;
            public ElementId StartMarkerId = ElementId.InvalidElementId;
            public double StartStation;
            public Reference EndMarkerReference;
            public ElementId EndMarkerId = ElementId.InvalidElementId;
            public double EndStation;
            public V2PhysicalTerminalResult ResolvedStartPhysicalTerminal;
            public V2PhysicalTerminalResult ResolvedEndPhysicalTerminal;
            /// <summary>
            /// Both marker references must be set, and the two stations must differ by more than
            /// 1e-6 in either direction. For example, a start of 10.0 and an end of 10.0000005
            /// gives a gap of 5e-7, which is not valid.
            /// </summary>
            public bool IsValid { get { return StartMarkerReference != null && EndMarkerReference != null && Math.Abs(EndStation - StartStation) > 1e-6; } }
        }

        /// <summary>
        /// Every ElementId field starts as InvalidElementId and the candidate list starts empty.
        /// Code that reads a result left unpopulated sees invalid ids and an empty list, not null
        /// values.
        /// </summary>
        public class V2PhysicalTerminalResult
        {
            public string SideName;
            public string TerminalRole;
            public Reference V5MarkerReference;
            public ElementId V5MarkerElementId = ElementId.InvalidElementId;
            public double V5MarkerStation;
            public long ControllingWallId;
            public double WallWidth;
            public double MinimumPhysicalFaceStation;
            public double MaximumPhysicalFaceStation;
            public double SelectedOutsideFaceStation;
            public double SelectedInsideFaceStation;
            public Reference SelectedOutsideFaceReference;
            public ElementId SelectedOutsideFaceElementId = ElementId.InvalidElementId;
            public string SelectedOutsideFaceStableRepresentation;
            public Reference SelectedInsideFaceReference;
            public ElementId SelectedInsideFaceElementId = ElementId.InvalidElementId;
            public string SelectedInsideFaceStableRepresentation;
            public Reference CorrectedV2MarkerReference;
            public ElementId CorrectedV2MarkerElementId = ElementId.InvalidElementId;
            public bool MarkerInsideTerminalWallThickness;
            public bool CorrectionRequired;
            public bool CorrectionApplied;
            public double CorrectionDistance;
            public bool ResolutionSucceeded;
            public bool PhysicalReferenceValid;
            public bool CorrectedV2MarkerCreationAttempted;
            public string TerminalReferenceAuthority;
            public Reference TerminalReferenceUsed;
            public ElementId TerminalReferenceUsedElementId = ElementId.InvalidElementId;
            public string TerminalReferenceUsedStableRepresentation;
            public double TerminalReferenceUsedStation;
            /// <summary>
            /// The list is created here, so callers can add to it without first checking for null.
            /// </summary>
            public List<long> CandidateTerminalWallIds = new List<long>();
            public string FailureReason;
        }

        /// <summary>
        /// Holds the outcome for one side and block. The success flags start false and the
        /// dimension ids start invalid, but StationCoveragePassed starts true and stays true unless
        /// something sets it false.
        /// </summary>
        public class V2SideWallOverallResult
        {
            public string SideName;
            public int BlockIndex;
            public List<long> InputWallIds = new List<long>();
            public bool WallChainCreated;
            public bool OverallCreated;
            /// <summary>
            /// This defaults to passed, so a side that is never checked still reports that coverage
            /// passed.
            /// </summary>
            public bool StationCoveragePassed = true;
            public ElementId WallChainDimensionId = ElementId.InvalidElementId;
            public ElementId OverallDimensionId = ElementId.InvalidElementId;
            public string FailureReason;
            public int FinalChainReferenceCount;
            public int OverallReferenceCount;
            public bool WallParityRecoveryAttempted;
            public bool WallParityRecoverySucceeded;

            /// <summary>
            /// True when this is the result for the named side; sides are compared ignoring case,
            /// as the engine compares them.
            /// </summary>
            public bool Matches(string sideName)
            {
                return string.Equals(SideName, sideName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The two counters and the Sides list are filled in by the delegated command method. Sides
        /// starts as an empty list, never null.
        /// </summary>
        public class V2WallOverallRunResult
        {
            public int WallChainDimensionsCreated;
            public int OverallDimensionsCreated;
            public List<V2SideWallOverallResult> Sides = new List<V2SideWallOverallResult>();
            public string FailureReason;
        }

        /// <summary>
        /// The shortest overload passes null for the masks and terminals by side. The next overload
        /// then passes null for the boundary wall ids and curtains, and the one after that passes
        /// null for the side placements. The command method therefore has to accept null for all
        /// five optional dictionaries and collections.
        /// </summary>
        public static V2WallOverallRunResult CreateAutomaticWallAndOverallV2(
            Document doc,
            ViewPlan plan,
            V2WallOverallLogger logger)
        {
            return CreateAutomaticWallAndOverallV2(doc, plan, logger, null, null);
        }

        public static V2WallOverallRunResult CreateAutomaticWallAndOverallV2(
            Document doc,
            ViewPlan plan,
            V2WallOverallLogger logger,
            IDictionary<string, V5FacadeVisibilityMaskForV2> visibilityMasksBySide,
            IDictionary<string, V5TerminalHandoffForV2> terminalsBySide)
        {
            return CreateAutomaticWallAndOverallV2(doc, plan, logger, visibilityMasksBySide, terminalsBySide, null, null);
        }

        public static V2WallOverallRunResult CreateAutomaticWallAndOverallV2(
            Document doc,
            ViewPlan plan,
            V2WallOverallLogger logger,
            IDictionary<string, V5FacadeVisibilityMaskForV2> visibilityMasksBySide,
            IDictionary<string, V5TerminalHandoffForV2> terminalsBySide,
            ICollection<long> endpointContactBoundaryWallIds,
            IDictionary<string, List<long>> endpointContactCurtainsBySide)
        {
            return CreateAutomaticWallAndOverallV2(doc, plan, logger, visibilityMasksBySide, terminalsBySide, endpointContactBoundaryWallIds, endpointContactCurtainsBySide, null);
        }

        public static V2WallOverallRunResult CreateAutomaticWallAndOverallV2(
            Document doc,
            ViewPlan plan,
            V2WallOverallLogger logger,
            IDictionary<string, V5FacadeVisibilityMaskForV2> visibilityMasksBySide,
            IDictionary<string, V5TerminalHandoffForV2> terminalsBySide,
            ICollection<long> endpointContactBoundaryWallIds,
            IDictionary<string, List<long>> endpointContactCurtainsBySide,
            IDictionary<string, FullStackSidePlacementContext> sidePlacements)
        {
            // If no logger is given, log text goes into a new builder that the caller cannot
            // reach, so those lines are lost.
            StringBuilder sb = logger != null ? logger.Builder : new StringBuilder();
            // All eight arguments are passed in the order received. The result returned is exactly
            // the one the command method produces.
            return FullStackDimensionCommandV2.CreateAutomaticWallAndOverallOnlyV2(
                doc,
                plan,
                sb,
                visibilityMasksBySide,
                terminalsBySide,
                endpointContactBoundaryWallIds,
                endpointContactCurtainsBySide,
                sidePlacements);
        }

    }
}
