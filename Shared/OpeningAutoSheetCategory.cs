namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Which opening documentation OpeningAutoSheetService places on existing sheets.
    /// </summary>
    public enum OpeningAutoSheetCategory
    {
        Door,
        Window,
        CurtainWall
    }
}
