namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// How urgent a backend request is.
    /// </summary>
    public enum OperationPriority
    {
        BlockingLoad,
        HIGH,
        Medium
    }
}
