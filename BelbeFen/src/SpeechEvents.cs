/*
 * Bit flags for event kinds: combine with OR; None is zero.
 */
using System;

namespace BelbeFen;

[Flags]
internal enum SpeechEvents
{
    None = 0,
    Chat = 1,
    Like = 2,
    Gift = 4,
    Follow = 8,
    Join = 16,
}
