namespace Plant3DQuickIso
{
    /// <summary>The host dialog whose line list is preselected: Quick Iso or Production Iso.</summary>
    internal enum NativeIsoDialog
    {
        QuickIso,
        ProductionIso
    }
}
