namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Plan-driven rules for GALROLIA Standard sheet enforcement.
    /// </summary>
    public sealed class GalroLiaSheetEntitlementDesired
    {
        public bool RequiresGalroLiaStandardSheet;
        public bool CanUseCustomTitleBlock;
        public bool CanRemoveGalroLiaBranding;

        public GalroLiaSheetEntitlementDesired()
        {
        }
    }

    /// <summary>
    /// Sheet <see cref="ArchitecturalSheetEngine.TitleBlockSelection"/> enforcement layer.
    /// Enforcement is disabled, so custom title blocks remain the default product behaviour.
    /// </summary>
    public static class GalroLiaSheetEntitlementPolicy
    {
        /// <summary>
        /// Guard for Standard sheet enforcement; currently always off.
        /// </summary>
        public static bool StandardSheetEnforced
        {
            // Hard-coded off, so RequiresGalroLiaStandardSheet is always false and
            // CanUseCustomTitleBlock is always true.
            get { return false; }
        }

        /// <summary>
        /// True only when the dynamic provider reports <see cref="GalroLiaBrandingPolicy.BrandingEntitlement.Exclusive"/>.
        /// </summary>
        public static bool PolicyConnectedToRealLicense
        {
            get
            {
                // Requires both a provider and Exclusive entitlement; a provider alone does not
                // count as reliable.
                return GalroLiaBrandingPolicy.EntitlementProvider != null
                    && GalroLiaBrandingPolicy.CurrentEntitlement == GalroLiaBrandingPolicy.BrandingEntitlement.Exclusive;
            }
        }

        /// <summary>
        /// Alias for readers who prefer the shorter name; same rule as <see cref="PolicyConnectedToRealLicense"/>.
        /// </summary>
        public static bool HasReliableLicenseState
        {
            get { return PolicyConnectedToRealLicense; }
        }

        public static bool RequiresGalroLiaStandardSheet
        {
            get
            {
                if (!StandardSheetEnforced)
                    return false;

                GalroLiaSheetLicenseTier tier = ResolveCurrentTier();
                return EvaluateDesired(tier).RequiresGalroLiaStandardSheet;
            }
        }

        public static bool CanUseCustomTitleBlock
        {
            get
            {
                // When the license state is unreliable, custom title blocks are allowed rather
                // than blocked.
                if (!StandardSheetEnforced || !HasReliableLicenseState)
                    return true;

                GalroLiaSheetLicenseTier tier = ResolveCurrentTier();
                return EvaluateDesired(tier).CanUseCustomTitleBlock;
            }
        }

        public static bool CanRemoveGalroLiaBranding
        {
            get { return GalroLiaBrandingPolicy.CanRemoveBranding; }
        }

        public static GalroLiaSheetEntitlementDesired EvaluateDesired(GalroLiaSheetLicenseTier tier)
        {
            GalroLiaSheetEntitlementDesired desired = new GalroLiaSheetEntitlementDesired();

            switch (tier)
            {
                case GalroLiaSheetLicenseTier.PaidActive:
                    desired.RequiresGalroLiaStandardSheet = false;
                    desired.CanUseCustomTitleBlock = true;
                    desired.CanRemoveGalroLiaBranding = true;
                    break;

                case GalroLiaSheetLicenseTier.Free:
                case GalroLiaSheetLicenseTier.Trial:
                    desired.RequiresGalroLiaStandardSheet = true;
                    desired.CanUseCustomTitleBlock = false;
                    desired.CanRemoveGalroLiaBranding = false;
                    break;

                case GalroLiaSheetLicenseTier.Expired:
                    desired.RequiresGalroLiaStandardSheet = true;
                    desired.CanUseCustomTitleBlock = false;
                    desired.CanRemoveGalroLiaBranding = false;
                    break;

                // Unknown and any unlisted tier get permissive settings; branding removal follows
                // the branding policy.
                default:
                    desired.RequiresGalroLiaStandardSheet = false;
                    desired.CanUseCustomTitleBlock = true;
                    desired.CanRemoveGalroLiaBranding =
                        GalroLiaBrandingPolicy.CanRemoveBranding;
                    break;
            }

            return desired;
        }

        public static GalroLiaSheetLicenseTier ResolveCurrentTier()
        {
            // Without a reliable license state the tier is Unknown, which EvaluateDesired treats
            // permissively.
            if (!PolicyConnectedToRealLicense)
                return GalroLiaSheetLicenseTier.Unknown;

            if (GalroLiaBrandingPolicy.IsPaidSubscriber)
                return GalroLiaSheetLicenseTier.PaidActive;

            // Free vs Trial vs Expired are not distinguished — never guess.
            return GalroLiaSheetLicenseTier.Unknown;
        }

        /// <summary>
        /// True when the Standard RFA exists and the license state is reliable.
        /// </summary>
        public static bool IsSheetStyleUiReadyToActivate()
        {
            return GalroLiaStandardSheetService.StandardRfaExists() && HasReliableLicenseState;
        }

        /// <summary>Human-readable reason sheet-style UI stays off (for audit / dev diagnostics).</summary>
        public static string SheetStyleUiBlockingReason()
        {
            if (!GalroLiaStandardSheetService.StandardRfaExists())
                return "Standard RFA absent (Library\\TitleBlocks\\GalroLia_Standard_30x42.rfa).";
            if (!HasReliableLicenseState)
                return "License provider does not reliably distinguish Free/Trial/Paid.";
            // An empty string means nothing blocks the sheet-style UI.
            return "";
        }
    }

    public enum GalroLiaSheetLicenseTier
    {
        Unknown,
        Free,
        Trial,
        PaidActive,
        Expired
    }
}
