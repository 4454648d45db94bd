namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Central branding rules for sheets, title blocks, and legends.
    /// Kept in Shared/ (not Sheets/) so the Entitlements project — which links only
    /// Shared/ files — can safely reference the interfaces below without pulling in
    /// any Revit-specific or command code.
    /// </summary>
    public static class GalroLiaBrandingPolicy
    {
        public enum BrandingEntitlement
        {
            /// <summary>No validated paid entitlement — branding is mandatory (GALROLIA demo).</summary>
            Standard,

            /// <summary>Validated paid entitlement; preference may remove branding where authorized.</summary>
            Exclusive,
        }

        /// <summary>
        /// Current paid/demo state. Exclusive when an entitlement provider reports a valid paid
        /// subscriber — there is no marketing brand to remove until that provider is bound.
        /// </summary>
        public static BrandingEntitlement CurrentEntitlement = BrandingEntitlement.Standard;

        /// <summary>
        /// Static state shared by every document in the session; this class itself sets no
        /// provider.
        /// </summary>
        private static IGalroLiaEntitlementProvider _entitlementProvider;

        public static IGalroLiaEntitlementProvider EntitlementProvider
        {
            get { return _entitlementProvider; }
            set { _entitlementProvider = value; }
        }

        public static bool IsPaidSubscriber
        {
            get
            {
                // Both the static flag and the provider must agree; Standard mode wins even when a
                // provider reports a paid subscriber.
                if (CurrentEntitlement != BrandingEntitlement.Exclusive) return false;
                IGalroLiaEntitlementProvider p = EntitlementProvider;
                return p != null && p.IsPaidSubscriber;
            }
        }

        /// <summary>True only when a validated paid entitlement explicitly allows suppressing free-tool branding.</summary>
        public static bool CanRemoveBranding
        {
            get
            {
                if (CurrentEntitlement != BrandingEntitlement.Exclusive) return false;
                if (!IsPaidSubscriber) return false;
                IGalroLiaEntitlementProvider p = EntitlementProvider;
                return p != null && p.CanRemoveBranding;
            }
        }

        /// <summary>User preference. Always true in Standard; applies only after CanRemoveBranding is satisfied in Exclusive.</summary>
        public static bool UserPrefersBranding
        {
            get
            {
                IGalroLiaEntitlementProvider p = EntitlementProvider;
                // Without a provider the preference reads as true, so branding stays on by
                // default.
                return p == null || p.UserPrefersBranding;
            }
            set
            {
                IGalroLiaEntitlementProvider p = EntitlementProvider;
                // Writes are silently dropped unless removal is allowed, so the setter cannot
                // disable branding in Standard mode.
                if (p != null && CanRemoveBranding)
                    p.UserPrefersBranding = value;
            }
        }

        /// <summary>Legacy flag solely for call sites that only need a yes/no branding decision.</summary>
        public static bool ShowBranding
        {
            get
            {
                // Branding shows whenever removal is not allowed, no matter the stored preference.
                if (!CanRemoveBranding) return true;
                return UserPrefersBranding;
            }
        }

        /// <summary>The logo is single-source marketing and may NEVER be suppressed in Standard mode.</summary>
        public static bool LogoMandatory
        {
            // Exactly the inverse of CanRemoveBranding, so the logo is mandatory whenever removal
            // is not allowed.
            get { return !CanRemoveBranding; }
        }
    }

    /// <summary>
    /// Paid-entitlement answers for the branding policy. Bound by the separate entitlements project;
    /// with no provider the policy answers unpaid.
    /// </summary>
    public interface IGalroLiaEntitlementProvider
    {
        bool IsPaidSubscriber { get; }
        bool CanRemoveBranding { get; }
        bool UserPrefersBranding { get; set; }
    }
}
