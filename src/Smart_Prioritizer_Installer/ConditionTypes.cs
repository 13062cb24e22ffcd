namespace Smart_Prioritizer_Installer {
    /// <summary>
    /// Explicit values fix each condition's integer, so reordering members keeps numeric casts
    /// unchanged.
    /// </summary>
    public enum ConditionTypes {
        TotalProcessorUsage = 0,
        ThisProcessesUsage = 1,
        AnotherProcessesUsage = 2,
        ProcessOpen = 3,
        ProcessNotOpen = 4
    }
}
