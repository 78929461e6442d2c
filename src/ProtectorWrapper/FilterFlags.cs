namespace ProtectorWrapper
{
    /// <summary>
    /// What a filter lets the processes on its whitelist do; without AllowReadOnly, all access is allowed.
    /// </summary>
    public enum FilterFlags : uint
    {
        /// <summary>
        /// Sent to the back end as a uint bit. 0 allows all access.
        /// </summary>
        AllowReadOnly = 1
    }
}
