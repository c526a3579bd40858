namespace TWLogging
{
    /// <summary>
    /// Log levels in rising order; a line is written when its level is not below the configured
    /// one (ZalvaTra compares them with &lt;).
    /// </summary>
    public enum LogLevel
    {
        UNKNOWN,
        INFO,
        MEDIUM,
        ERROR
    }
}
