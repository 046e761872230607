using System.Collections.Generic;

namespace BelbeFen;

/// <summary>
/// A game package ready to start: its launch config, and either its files in memory or the folder
/// it was extracted to.
/// </summary>
internal sealed record PreparedGamePackage(
    LaunchConfig Config,
    Dictionary<string, byte[]>? Files,
    string? ContentRoot,
    string Slug,
    string Version);
