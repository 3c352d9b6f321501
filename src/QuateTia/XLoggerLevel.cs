namespace QuateTia;

/// <summary>
/// Logging levels
/// </summary>
public enum XLoggerLevel
{
    None = 0,
    Error = 1,
    Warning = 2,
    Info = 3,
    Debug = 4,
    Verbose = 5,
}
