/*
 * Data shapes for feedback uploads: progress (confirmed of total bytes, completion, retry count),
 * a chosen file's id, name and size, and a quota with usage counts, remaining bytes and timestamps
 * kept as strings.
 */
#nullable disable
using System.Text.Json;

namespace BelbeFen;

sealed record FeedbackUploadProgress(
	long ConfirmedBytes,
	long TotalBytes,
	bool Complete = false,
	int RetryAttempt = 0);

sealed record FeedbackFileSelection(string Id, string Filename, long Size);

sealed class FeedbackQuota
{
	public int Used { get; set; }
	public int Remaining { get; set; }
	public int Limit { get; set; }
	/// <summary>
	/// Only these three properties have explicit JSON names; the rest follow whatever
	/// JsonSerializerOptions the caller supplies.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("bytes_remaining")]
	public long BytesRemaining { get; set; }
	[System.Text.Json.Serialization.JsonPropertyName("next_restore_at")]
	public string NextRestoreAt { get; set; }
	[System.Text.Json.Serialization.JsonPropertyName("ready_at")]
	public string ReadyAt { get; set; }
	public bool Allowed { get; set; }
}
