/*
 * Finds a config file: the runtime folder copy wins; otherwise the first package candidate that
 * exists and lies inside the package root; else null.
 */
namespace BelbeFen;

static class GameConfigFileResolver
{
	internal static string FindExisting(string runtimeFolder, string packageRoot, string fileName, IEnumerable<string> packageCandidates)
	{
		if (!string.IsNullOrWhiteSpace(runtimeFolder))
		{
			var runtimeCandidate = Path.Combine(runtimeFolder, fileName);
			if (File.Exists(runtimeCandidate)) return runtimeCandidate;
		}
		if (string.IsNullOrWhiteSpace(packageRoot)) return null;
		var fullPackageRoot = Path.GetFullPath(packageRoot);
		// The trailing separator keeps root "pkg" from matching "pkg2", and a candidate using ".."
		// to leave the root fails this prefix test once GetFullPath resolves it.
		var rootWithSeparator = Path.TrimEndingDirectorySeparator(fullPackageRoot)
			+ Path.DirectorySeparatorChar;
		foreach (var packageCandidateText in packageCandidates)
		{
			var packageCandidate = Path.GetFullPath(Path.Combine(
				fullPackageRoot, packageCandidateText.Replace('/', Path.DirectorySeparatorChar)));
			if (packageCandidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
				&& File.Exists(packageCandidate)) return packageCandidate;
		}
		return null;
	}
}
