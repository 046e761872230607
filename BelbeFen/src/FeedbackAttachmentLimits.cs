/*
 * Limits feedback attachments to 500 MiB for .mp4 or .webm files of any case and 100 MiB for
 * others; zero-byte files fail.
 */
namespace BelbeFen {
	internal static class FeedbackAttachmentLimits {
		internal const long VideoBytes=500L*1024*1024,OtherBytes=100L*1024*1024;
		internal static long MaximumBytes(string path)=>Path.GetExtension(path).ToLowerInvariant() is ".mp4" or ".webm" ? VideoBytes:OtherBytes;
		internal static bool IsValidSize(string path,long bytes)=>bytes>0&&bytes<=MaximumBytes(path);
	}
}
