/*
 * Runs this Revit external command against a plan view chosen by the caller instead of one picked
 * up from the UI. ExecuteForTargetPlan puts the plan in a static field, calls Execute on a new
 * instance, and clears the field in a finally block, so the plan lasts for exactly one call. A
 * null plan fails at once with the message "NoTargetPlan". Manual transaction mode means Revit
 * opens no transaction for the command.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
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
        /// Target plan handed in explicitly by ExecuteForTargetPlan for the duration of one run.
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
        /// These boolean switches are compile-time constants, so changing one needs a rebuild.
        /// </summary>
        private const bool UseLaunchSafe410Terminals = true;
        private const bool UseStable410WallChain = true;
        private const bool UseExperimentalFacadeCornerTerminals = false;
        private const bool UseExperimentalVisibilityWallChain = false;
        private const string Stable410SourceLabel = "Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs";
        private const double StableWallFacadeVisibilityMinFraction = 0.25;
        private const string StableWallInputSourceLabel = "CollectAutomaticReferenceWalls+FilterReferenceWallsByVisibleFacadeConnectivity";
        private const string StableWallInputSourceFile = "FullStackDimensionCommandV2.cs";
        private const string StableWallInputBackupFolder = "Backups/V5_AUTO_PRE_SOUTH_LOCAL_TERMINAL_AND_STABLE_WALL_INPUT_RESTORE";
        private const bool UseCompleteFacadeRunAuthority = true;
        private const bool UseExperimentalWallChain = false;
        private const bool CreateWallChainInLaunchMode = false;
        private const bool UseExactStableWallToWallChain = false;

        /// <summary>
        /// Only this class can assign it because the setter is private; callers can only read it.
        /// </summary>
        public static FullStackOneClickContextAudit LastContextAudit { get; private set; }

        public static Result ExecuteForTargetPlan(ExternalCommandData commandData, ViewPlan targetPlan, ref string message, ElementSet elements)
        {
            // The check comes before any static state is touched, so a rejected call leaves
            // s_explicitTargetPlan as it was.
            if (targetPlan == null)
            {
                message = "NoTargetPlan";
                return Result.Failed;
            }

            // The field is static, so the new instance created below can read the plan even though
            // Execute's fixed IExternalCommand signature has no parameter for it.
            s_explicitTargetPlan = targetPlan;
            try
            {
                return new FullStackDimensionCommandV5Auto().Execute(commandData, ref message, elements);
            }
            finally
            {
                // Runs even when Execute throws, so a later plain Execute call never sees a stale
                // plan.
                s_explicitTargetPlan = null;
            }
        }
    }
}
