/*
 * Runs the Revit external command against a plan view chosen by the caller instead of through the
 * normal command launch. ExecuteForTargetPlan rejects a null plan, stores the plan in a static
 * field, runs Execute on a new instance and clears the field in a finally block. The class also
 * holds tolerances in feet and boolean switches as constants.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        private const double ParallelDotMin = 0.98;
        private const double MinWallLengthFt = 0.49212598425196846;
        private const double SideDepthTolFt = 1.9685039370078738;
        private const double BaseClearanceFt = 0.25;
        private const string ReportFileName = "FullStackV5Auto.txt";
        /// <summary>
        /// Static so that the instance created in ExecuteForTargetPlan can read it; it is non-null
        /// only while that call's Execute runs.
        /// </summary>
        private static ViewPlan s_explicitTargetPlan;
        private const double NorthConnectTolFt = 0.9842519685039369;
        private const double NorthMinExtendFt = 0.49212598425196846;
        private const double NorthMinWallLengthFt = 0.49212598425196846;
        private const long SouthUnsupportedCurtainWallId = 3554546L;
        private const int WestTargetCurtainOpeningId = 3466756;
        private const long WestKnownGw11HostWallId = 3380164L;
        private static FacadeDimeGroupResult s_lastFacadeDimeGroupResult;
        private const double OpeningPairDedupTolFt = 0.016404199475065617;
        private const double OutsideTestDistanceFt = 0.24606299212598423;
        private const double V5OpeningTerminalHandoffTolFt = 0.006561679790026247;
        /// <summary>
        /// These switches are const, so changing one takes a rebuild rather than a runtime setting.
        /// </summary>
        private const bool UseLaunchSafe410Terminals = true;
        private const bool UseStable410WallChain = true;
        private const bool UseExperimentalFacadeCornerTerminals = false;
        private const bool UseExperimentalVisibilityWallChain = false;
        private const string Stable410SourceLabel = "Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs";
        private const bool UseCompleteFacadeRunAuthority = true;
        private const bool UseExperimentalWallChain = false;
        private const bool CreateWallChainInLaunchMode = false;
        private const bool UseExactStableWallToWallChain = false;
        private const double StableWallFacadeVisibilityMinFraction = 0.25;
        private const string StableWallInputSourceLabel = "CollectAutomaticReferenceWalls+FilterReferenceWallsByVisibleFacadeConnectivity";
        private const string StableWallInputSourceFile = "FullStackDimensionCommandV2.cs";
        private const string StableWallInputBackupFolder = "Backups/V5_AUTO_PRE_SOUTH_LOCAL_TERMINAL_AND_STABLE_WALL_INPUT_RESTORE";

        /// <summary>
        /// The private setter means only this class can assign it.
        /// </summary>
        public static FullStackOneClickContextAudit LastContextAudit { get; private set; }

        public static Result ExecuteForTargetPlan(ExternalCommandData commandData, ViewPlan targetPlan, ref string message, ElementSet elements)
        {
            if (targetPlan == null)
            {
                // A null plan fails here, before the static field is touched.
                message = "NoTargetPlan";
                return Result.Failed;
            }

            // Set before the try so the finally block always has something to reset.
            s_explicitTargetPlan = targetPlan;
            try
            {
                // A fresh instance per call, and its Result is passed straight back.
                return new FullStackDimensionCommandV5Auto().Execute(commandData, ref message, elements);
            }
            finally
            {
                // Runs even if Execute throws, so a later plain launch does not see a stale plan.
                s_explicitTargetPlan = null;
            }
        }
    }
}
