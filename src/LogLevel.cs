/*
 * Logging severities, numbered 0 to 2 in the order declared.
 */
namespace Fendavia
{
    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }
}
