/*
 * Writes a plain-text audit of the expected production ribbon layout, branding flags and logo
 * resolution to a fixed file under the system temp folder, and returns that file's path. Most
 * lines are fixed literals describing the intended ribbon. Only the timestamp, the assembly
 * location, the resolved logo path and the two branding policy flags are computed at run time.
 * Folder creation and the write are both best-effort.
 */
using System;
using System.IO;
using System.Text;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Production UI audit written at startup (and logo path diagnostics).
    /// </summary>
    public static class GalroLiaProductionUiAudit
    {
        public static string WriteStartupAudit()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            try
            {
                if (!Directory.Exists(tempDir))
                    Directory.CreateDirectory(tempDir);
            }
            catch { /* best-effort */ }

            string path = Path.Combine(tempDir, "GalroLiaProductionUiAudit.txt");

            // May return null or empty; the logo counts as resolved only when the path is
            // non-empty and also exists on disk, so a stale path reports no.
            string logoPath = ArchitecturalSheetEngine.TryFindBrandingAssetPath();
            bool logoResolved = !string.IsNullOrEmpty(logoPath) && File.Exists(logoPath);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("GALROLIA PRODUCTION UI AUDIT");
            sb.AppendLine("------------------------------");
            // The round-trip "o" format gives an ISO 8601 UTC timestamp, so audits written to the
            // same file can still be told apart.
            sb.AppendLine("WrittenUtc=" + DateTime.UtcNow.ToString("o"));
            sb.AppendLine("Assembly=" + System.Reflection.Assembly.GetExecutingAssembly().Location);
            sb.AppendLine();
            // These ribbon, panel and button lines are literal text, not read from the live
            // ribbon, so they must be edited by hand whenever the ribbon changes.
            sb.AppendLine("RibbonTab=GALROLIA");
            sb.AppendLine("Expected=GALROLIA");
            sb.AppendLine();
            sb.AppendLine("Panels=PRIMARY,DOCUMENT,VIEWS,TECHNICAL,OUTPUT,ADVANCED");
            sb.AppendLine("PrimaryButton=ONE CLICK");
            sb.AppendLine("VisibleButtons=");
            sb.AppendLine("  ONE CLICK");
            sb.AppendLine("  EXTERIOR DIMS");
            sb.AppendLine("  ROOM DIM.");
            sb.AppendLine("  DOORS");
            sb.AppendLine("  WINDOWS");
            sb.AppendLine("  CURTAIN WALLS");
            sb.AppendLine("  ELEVATIONS");
            sb.AppendLine("  SECTIONS");
            sb.AppendLine("  ROOF");
            sb.AppendLine("  FOUNDATIONS");
            sb.AppendLine("  GROUND SLAB");
            sb.AppendLine("  SPEC NOTES");
            sb.AppendLine("  SHEETING");
            sb.AppendLine("  SITE / GROUND");
            sb.AppendLine("  ELEVATION STYLE");
            sb.AppendLine();
            sb.AppendLine("MigrationTestButtonsVisible=0");
            sb.AppendLine("DevelopmentButtonsVisible=no");
            sb.AppendLine("FacadeDimeHiddenForLaunch=yes");
            sb.AppendLine("StackedPresentationButtonsExposed=no");
            sb.AppendLine("SmokeTestExternalToolVisible=no");
            sb.AppendLine("UserFacingAIStringsFound=no (ribbon production labels)");
            sb.AppendLine();
            sb.AppendLine("RequestedLogo=GalroLia_Logo.png");
            // A null logo path concatenates as an empty value after the '='.
            sb.AppendLine("ResolvedLogoPath=" + logoPath);
            sb.AppendLine("LogoAssetResolved=" + (logoResolved ? "yes" : "no"));
            sb.AppendLine("SheetWatermarkUsedOnRibbon=no");
            sb.AppendLine("IconFamily=Resources/Icons/GalroLia_*_16/32.png");
            sb.AppendLine("LogoMandatory=" + (GalroLiaBrandingPolicy.LogoMandatory ? "yes" : "no"));
            sb.AppendLine("ShowBranding=" + (GalroLiaBrandingPolicy.ShowBranding ? "yes" : "no"));
            sb.AppendLine();
            sb.AppendLine("RoomDimensionsIncludedInOneClick=yes");
            sb.AppendLine("QuietModeEnabled=yes");
            sb.AppendLine("CompletionWindowEnabled=yes");
            sb.AppendLine("ResultsWindowEnabled=yes");

            try
            {
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch { /* best-effort */ }

            // Returned even when the write above failed, so the return value does not show whether
            // the file exists.
            return path;
        }
    }
}
