/*
 * Orders four severities by number, from Debug (0) to Error (3).
 */
namespace BelbeFen;

internal enum LogLevel
{
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3,
}
