/*
 * Session lifecycle states; Unauthenticated is the default value, 0.
 */
namespace FenneRen.Middleware;

public enum SessionState
{
    Unauthenticated,
    Authenticated,
    Closed,
}
