/*
 * Validates local audio files by extension, size and leading bytes, then opens them as decoded
 * sample streams wrapped in NAudio's WaveChannel32 so their volume can change during playback.
 * ValidateAudioFile checks three things in turn: the extension must be one of the three supported,
 * the size must be above zero and within the cap, and the container that DetectContainer sniffs
 * must equal the extension without its dot. OpenPlaybackStream chooses its decoder from the
 * sniffed bytes, not the file name: WaveFileReader for WAV, and the nested NLayer and NVorbis
 * adapters for MP3 and Ogg. SetVolume only acts on the WaveChannel32 streams that
 * OpenPlaybackStream returns.
 */
using NAudio.Wave;
using NLayer;
using NVorbis;
using System.IO;

namespace BelbeFen;

/// <summary>
/// The local audio files the launcher plays (WAV, MP3, Ogg Vorbis): checks, the open-file filter,
/// and playback streams whose volume can be changed while they play.
/// </summary>
internal static class LocalAudioFileSupport
{
    /// <summary>
    /// 50 MiB is 52,428,800 bytes; a file of exactly that size still passes.
    /// </summary>
    private const long MaxFileBytes = 50L * 1024 * 1024;
    private static readonly string[] Extensions = [".wav", ".mp3", ".ogg"];

    /// <summary>
    /// Builds the description|pattern pairs that WinForms file dialogs expect. Only the two
    /// descriptions go through translate; the patterns stay fixed.
    /// </summary>
    public static string LocalizedOpenFileDialogFilter(Func<string, string> translate) =>
        translate("Audio files") + " (*.wav;*.mp3;*.ogg)|*.wav;*.mp3;*.ogg|" + translate("All files") + " (*.*)|*.*";

    public static bool IsSupportedAudioFile(string path) =>
        File.Exists(path) && string.IsNullOrEmpty(ValidateAudioFile(path));

    /// <summary>"" for a playable file, else the reason in English.</summary>
    public static string ValidateAudioFile(string path)
    {
        // GetExtension keeps the leading dot, and lowercasing lets "Song.MP3" match ".mp3".
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (!Extensions.Contains(extension))
            return "Unsupported audio format. Use WAV, MP3 or OGG.";
        var info = new FileInfo(path);
        if (!info.Exists || info.Length == 0)
            return "Local audio file is empty.";
        if (info.Length > MaxFileBytes)
            return "Local audio file is too large (50 MB max).";
        // For example, "a.mp3" whose bytes start with "ID3" sniffs as "mp3", which equals "mp3",
        // so the result is "". A WAV file renamed to .ogg sniffs as "wav" and is rejected. An
        // unreadable file sniffs as "unknown" and also fails here.
        return DetectContainer(path) == extension.TrimStart('.') ? "" : "Audio file content does not match its extension.";
    }

    /// <summary>The container that the file's first bytes name: wav, mp3, ogg, flac, mp4 or unknown.</summary>
    public static string DetectContainer(string path)
    {
        // Twelve bytes cover the furthest check, "WAVE" at offsets 8 to 11.
        var head = new byte[12];
        int read;
        try
        {
            using var file = File.OpenRead(path);
            // A short file fills only part of head, so read records how many bytes are valid.
            read = file.Read(head, 0, head.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "unknown";
        }
        // The bounds test against read stops a short file from matching on the zeroes left in the
        // unused part of head.
        bool Is(int offset, string magic) => read >= offset + magic.Length &&
            magic.Select((c, i) => head[offset + i] == (byte)c).All(x => x);
        if (Is(0, "RIFF") && Is(8, "WAVE")) return "wav";
        if (Is(0, "OggS")) return "ogg";
        if (Is(0, "fLaC")) return "flac";
        if (Is(4, "ftyp")) return "mp4";
        // MP3 is recognised by an ID3 tag or a bare frame header whose 11 sync bits are set. For
        // example, FF FB passes because 0xFB & 0xE0 is 0xE0. This check runs last, so the earlier
        // signatures win.
        if (Is(0, "ID3") || (read >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0)) return "mp3";
        return "unknown";
    }

    /// <summary>A decoded stream of the file at volumePercent; SetVolume changes it later.</summary>
    public static WaveStream OpenPlaybackStream(string path, int volumePercent)
    {
        // FLAC, MP4 and "unknown" all throw here. The decoder constructors may also throw, before
        // the try below is reached.
        WaveStream reader = DetectContainer(path) switch
        {
            "wav" => new WaveFileReader(path),
            "mp3" => new MpegWaveStream(path),
            "ogg" => new VorbisWaveStream(path),
            _ => throw new InvalidDataException("Unsupported audio container."),
        };
        // If building the wrapper fails, the decoder is disposed so its open file is not left
        // behind; on success the returned channel holds it.
        try
        {
            // Pan 0 keeps the sound centred. With PadWithZeroes off, Read returns 0 at the end of
            // the source instead of endless silence, so playback can finish.
            return new WaveChannel32(reader, Volume(volumePercent), 0f) { PadWithZeroes = false };
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    public static void SetVolume(WaveStream stream, int volumePercent)
    {
        // Any other stream type is left unchanged without an error.
        if (stream is WaveChannel32 channel)
            channel.Volume = Volume(volumePercent);
    }

    /// <summary>
    /// The percent is clamped to 0–100 and then scaled, so 40 gives 0.4, 150 gives 1.0 and -5 gives
    /// 0.
    /// </summary>
    private static float Volume(int percent) => Math.Max(0, Math.Min(100, percent)) / 100f;

    /// <summary>
    /// MP3 decoded by NLayer as 32-bit float samples (NAudio's Mp3FileReader needs the Windows ACM
    /// codec, msacm32.dll).
    /// </summary>
    private sealed class MpegWaveStream : WaveStream
    {
        private readonly MpegFile _file;

        public MpegWaveStream(string path)
        {
            _file = new MpegFile(path);
            // The output format is IEEE float at the MP3's own sample rate and channel count, and
            // Read passes the byte buffer straight to NLayer.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_file.SampleRate, _file.Channels);
        }

        public override WaveFormat WaveFormat { get; }
        public override long Length => _file.Length;
        public override long Position { get => _file.Position; set => _file.Position = value; }
        public override int Read(byte[] buffer, int offset, int count) => _file.ReadSamples(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing) _file.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Ogg Vorbis decoded by NVorbis as 32-bit float samples.</summary>
    private sealed class VorbisWaveStream : WaveStream
    {
        private readonly VorbisReader _reader;
        private float[] _samples = [];

        public VorbisWaveStream(string path)
        {
            _reader = new VorbisReader(path);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
        }

        public override WaveFormat WaveFormat { get; }
        /// <summary>
        /// The length is in bytes: TotalSamples × channels × 4. For example, 44,100 samples in
        /// stereo give 44,100 × 2 × 4 = 352,800 bytes.
        /// </summary>
        public override long Length => _reader.TotalSamples * _reader.Channels * sizeof(float);
        public override long Position
        {
            get => _reader.SamplePosition * _reader.Channels * sizeof(float);
            // Integer division drops any partial frame. In stereo a frame is 8 bytes, so setting
            // 100 gives SamplePosition 12.
            set => _reader.SamplePosition = value / (_reader.Channels * sizeof(float));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Any bytes beyond a whole float are not filled; a count of 10 asks for 2 floats and
            // returns at most 8 bytes.
            var wanted = count / sizeof(float);
            // The float buffer only grows, and it is reused on later calls.
            if (_samples.Length < wanted) _samples = new float[wanted];
            var got = _reader.ReadSamples(_samples, 0, wanted);
            Buffer.BlockCopy(_samples, 0, buffer, offset, got * sizeof(float));
            // The result is the number of bytes copied, which is 0 once NVorbis has no samples
            // left.
            return got * sizeof(float);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
