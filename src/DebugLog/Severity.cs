/*
 * Log severity levels, from off through Emergency down to debug.
 */
namespace DebugLog
{
    public enum Severity
    {
        off,
        Emergency,
        Alert,
        Critical,
        Error,
        Warning,
        Notice,
        Informational,
        debug
    }
}
