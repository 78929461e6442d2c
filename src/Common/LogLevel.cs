namespace Common
{
    /// <summary>
    /// Level of a message reported through a log, from the least to the most severe.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Order matters: BP_LOG_LEVEL follows these values position for position.
        /// </summary>
        Debug,
        Info,
        Warning,
        Error
    }
}
