namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Marks the start of a guarded run on a view: the ground slab resolver begins one per section.
    /// </summary>
    public static class GalroLiaRunGuard
    {
        private static long s_viewId;

        public static void Begin(long viewId)
        {
            s_viewId = viewId;
        }
    }
}
