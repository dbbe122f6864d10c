namespace AlarmDiskShared {
    /// <summary>
    /// Where a process was seen: running and in the baseline, running only, or in the baseline only.
    /// </summary>
    public enum ProcessType {
        Unknown,
        ActiveBaseline,
        ActiveOnly,
        BaselineOnly
    }

    /// <summary>
    /// What a ProcessInfoWrapper_t asks the UI to do with its process list.
    /// </summary>
    public enum ProcessListAction {
        Initialize,
        AddItem,
        RemoveItem
    }
}
