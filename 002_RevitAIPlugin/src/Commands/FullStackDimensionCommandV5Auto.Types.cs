using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    // The nested data types the FullStackDimensionCommandV5Auto pieces use and no piece defines. Where
    // pieces spell one concept differently, the other spellings are pointed at one type here.
    public partial class FullStackDimensionCommandV5Auto
    {
        private class b
        {
        }

        private class ChainWallVisibilityDecision
        {
        }

        private class CompleteFacadeRunAudit
        {
        }

        private class DetectedOpening
        {
        }

        private class DimensionEdgeCandidateV5
        {
        }

        private class EdgeRefAuto
        {
        }

        private class ExplicitSideVisibility
        {
        }

        private class ExtentBundle
        {
        }

        private class ExteriorBoundaryDecision
        {
        }

        private class ExteriorWallFaceCandidateRecord
        {
        }

        private class FacadeCandidateAuto
        {
        }

        private class FacadeExtentAutoV3
        {
        }

        private class FacadeFaceCandidate
        {
        }

        private class FacadeIntervalV5
        {
        }

        private class FacadeTerminalResolutionAuto
        {
        }

        private class FacadeTerminalTraceV5Auto
        {
        }

        private class FacadeVisibilityAnalysisV5
        {
        }

        private class FacadeVisibilityCategoryAuto
        {
        }

        private class FacadeVisibilitySegmentAuto
        {
        }

        private class FacadeWallEndFaceAuto
        {
        }

        private class ForemostWallCorner
        {
        }

        private class HostFacadeExteriorV5Auto
        {
        }

        private class HostVisibleInterval
        {
        }

        private class HostWallVisibilityAuditAuto
        {
        }

        private class JunctionBranch
        {
        }

        private class L4236RawSideOpeningIndexEntryAuto
        {
        }

        private class OpeningBearingRunAuto
        {
        }

        private class OpeningBearingRunRecord
        {
        }

        private class OpeningCandidateV5
        {
        }

        private class OpeningChainEdge
        {
        }

        private class OpeningPairAuto
        {
        }

        private class OpeningPipelineTraceAuto
        {
        }

        private class OpeningRunV5Auto
        {
        }

        private class OpeningStationIntervalV5Auto
        {
        }

        private class OpeningStationV5
        {
        }

        private class OpeningVisibility
        {
        }

        private class OpeningVisibilityKind
        {
        }

        private class OpeningVisibilityPipelineResult
        {
        }

        private class OpeningVisibilityRecord
        {
        }

        private class OpeningVisibilityRecordV5
        {
        }

        private class OpeningVisibilityResultV5Auto
        {
        }

        private class OpeningWidthAuthorityRecord
        {
        }

        private class PerimeterCornerEdgeV5
        {
        }

        private class PerimeterVisibilityResultV5
        {
        }

        private class PlanarWallVisibilityResultAuto
        {
        }

        private class PlannedDimensionReferenceV53
        {
        }

        private class PlannedDimRef
        {
        }

        private class PlannedExteriorEdgeAuto
        {
        }

        private class RecessedExteriorOpeningAudit
        {
        }

        private class ReturnFaceCandidate
        {
        }

        private class ReturnFaceExteriorContinuity
        {
        }

        private class SideDefinitionAuto
        {
        }

        private class SideWallStationAuto
        {
        }

        private class StationedReferenceAuto
        {
        }

        private class V5FacadeEdge
        {
        }

        private class VerticalStationCandidateAuto
        {
        }

        private class VirtualExteriorInterval
        {
        }

        private class VisibilityRunRecord
        {
        }

        private class WallVisibility
        {
        }

        private class WallVisibilityKind
        {
        }

        private class WallWallProjectedInterval
        {
        }

        private class WestFacadeExtensionAuto
        {
        }

        private class WestIntervalInfo
        {
        }

        private class WestOwnershipEvidence
        {
        }

    }
}
