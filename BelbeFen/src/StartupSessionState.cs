/*
 * Lists four startup session states, numbered 0 to 3, not flags.
 */
namespace BelbeFen;

internal enum StartupSessionState
{
    Authenticated = 0,
    SignInRequired = 1,
    RetryRequired = 2,
    Superseded = 3,
}
