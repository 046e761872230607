/*
 * Plays local audio files through NAudio outputs and keeps each playing sound in a shared list
 * under a random alias. Play validates the file and opens a playback stream, wrapping it for
 * looping on request. It then initializes an output, retrying with 44.1 kHz resampling on a
 * bad-format error, evicts the oldest sounds when the cap is reached and starts playback. Stop,
 * SetVolume and each output's PlaybackStopped event find entries by alias. Entries are removed
 * under _gate in Close, eviction or Dispose, and their streams are disposed only after the lock is
 * released.
 */
using NAudio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.IO;

namespace BelbeFen;

// Plays local audio files for trigger previews, one-shot or looping, with a cap on
// concurrently active sounds. Failures return a null alias and emit one warning
// with diagnostic data instead of throwing.
internal sealed class LocalTriggerAudioService : IDisposable {
    /// <summary>
    /// Once 16 sounds are tracked, each new Play evicts the oldest entry first, so the list never
    /// grows past 16.
    /// </summary>
    private const int MaxActiveAudio = 16;

    /// <summary>
    /// Output factory, which defaults to WaveOutEvent and is called a second time when the first
    /// output rejects the format.
    /// </summary>
    private readonly Func<IWavePlayer> _createOutput;
    private readonly object _gate = new();
    private readonly List<ActiveLocalAudio> _activeAudio = new();
    private bool _disposed;

    internal LocalTriggerAudioService(Func<IWavePlayer>? createOutput = null) {
        _createOutput = createOutput ?? (() => new WaveOutEvent());
    }

    public string? Play(
        string audioPath,
        int volumePercent = 100,
        Action<string>? warn = null,
        Action<string>? completed = null,
        Action<string, object>? warnWithData = null,
        bool loop = false) {
        // Early exit after disposal. The flag is checked again before registering, because Dispose
        // may run while the file is being opened.
        lock(_gate) {
            if(_disposed) return null;
        }
        if(string.IsNullOrWhiteSpace(audioPath)) return null;
        string path = audioPath.Trim();
        if(!File.Exists(path)) {
            EmitWarning(warn, warnWithData, "Local audio file not found.",
                SafeAudioDiagnostic(path, "validate", "file_missing"));
            return null;
        }
        // A non-empty message from ValidateAudioFile is handed to the caller as the warning text.
        string validationError = LocalAudioFileSupport.ValidateAudioFile(path);
        if(!string.IsNullOrWhiteSpace(validationError)) {
            EmitWarning(warn, warnWithData, validationError, SafeAudioDiagnostic(path, "validate", "unsupported_file"));
            return null;
        }
        // Each alias is "bgAudio" followed by 32 hex digits and is unique per call; lookups
        // compare aliases ignoring case.
        string alias = "bgAudio" + Guid.NewGuid().ToString("N");
        WaveStream? source = null;
        WaveStream? reader = null;
        IWavePlayer? output = null;
        try {
            source = LocalAudioFileSupport.OpenPlaybackStream(path, volumePercent);
            // When the looping wrapper reopens the file, it opens it at 100 percent and then
            // applies its own stored volume to the new stream.
            reader = loop
                ? new LoopingWaveStream(
                    source,
                    () => LocalAudioFileSupport.OpenPlaybackStream(path, 100),
                    volumePercent)
                : source;
        } catch(Exception ex) {
            // output is still null here. If reader is set, disposing it also disposes source
            // through the wrapper; otherwise only source is disposed.
            DisposeQuietly(output, reader ?? source);
            EmitWarning(warn, warnWithData, "Local audio decode failed. Select a supported audio file or export it again.",
                SafeAudioDiagnostic(path, "open", "decoder_error", ex));
            return null;
        }
        try {
            output = _createOutput();
            try {
                output.Init(reader);
            } catch(MmException ex) when(ex.Result == MmResult.WaveBadFormat) {
                output.Dispose();
                output = _createOutput();
                // On WaveBadFormat the rejected output is discarded, and a fresh one plays the
                // same reader resampled to 44,100 Hz and converted to 16-bit samples.
                var resampling = new WdlResamplingSampleProvider(reader.ToSampleProvider(), 44_100);
                output.Init(new SampleToWaveProvider16(resampling));
            }
        } catch(Exception ex) {
            // The format is read before disposal so the diagnostic can still report it.
            WaveFormat? failureFormat = reader?.WaveFormat;
            DisposeQuietly(output, reader);
            EmitWarning(warn, warnWithData, "Local audio output failed. Check the Windows playback device and reconnect or enable it, then retry.",
                SafeAudioDiagnostic(path, "device_init", "audio_device_error", ex, failureFormat));
            return null;
        }
        // VolumeReader keeps the unwrapped stream. For looping sounds that stream can later be
        // replaced, which is why SetVolume goes through the wrapper instead.
        var active = new ActiveLocalAudio(alias, reader, output, source);
        // Captured now because the reader is already disposed when a stopped event reports it;
        // this is the decoded format, not the resampled one.
        WaveFormat playbackFormat = reader.WaveFormat;
        output.PlaybackStopped += (_, args) => {
            // Close returns false when Stop, eviction or Dispose has already removed the entry. So
            // the warning and the completed callback fire only when playback ends on its own or
            // fails.
            if(!Close(alias))
                return;
            if(args.Exception != null)
                EmitWarning(warn, warnWithData, "Local audio stopped unexpectedly. Check the audio file and output device.",
                    SafeAudioDiagnostic(path, "playback_stopped", "audio_stream_failed", args.Exception, playbackFormat));
            completed?.Invoke(alias);
        };
        List<ActiveLocalAudio> superseded;
        lock(_gate) {
            if(_disposed) { DisposeQuietly(output, reader); return null; }
            // Eviction happens under the lock, but evicted outputs are stopped and disposed after
            // the lock is released. They leave the list first, so their stopped events do nothing.
            superseded = PruneActiveAudio_NoLock();
            _activeAudio.Add(active);
        }
        foreach(ActiveLocalAudio old in superseded)
            DisposeQuietly(old.Output, old.Reader);
        try {
            output.Play();
        } catch(Exception ex) {
            // Close removes and disposes the entry registered above.
            Close(alias);
            EmitWarning(warn, warnWithData, "Local audio play failed: this audio device could not start playback.",
                SafeAudioDiagnostic(path, "play", "playback_error", ex));
            return null;
        }
        return alias;
    }

    public void Stop(string alias) {
        if(string.IsNullOrWhiteSpace(alias))
            return;
        // A blank or unknown alias does nothing.
        Close(alias.Trim());
    }

    public void SetVolume(string alias, int volumePercent) {
        if(string.IsNullOrWhiteSpace(alias))
            return;
        string normalizedAlias = alias.Trim();
        lock(_gate) {
            if(_disposed) return;
            // This runs under _gate, so an entry found here has not yet been removed by Close, and
            // its streams are not disposed while the volume changes.
            ActiveLocalAudio? active = _activeAudio.Find(audio =>
                string.Equals(audio.Alias, normalizedAlias, StringComparison.OrdinalIgnoreCase));
            if(active?.Reader is LoopingWaveStream looping) {
                looping.SetVolume(volumePercent);
                return;
            }
            if(active is not null)
                LocalAudioFileSupport.SetVolume(active.VolumeReader, volumePercent);
        }
    }

    /// <summary>
    /// Either callback, both or neither may be supplied, and both receive the same message.
    /// </summary>
    private static void EmitWarning(
        Action<string>? warn,
        Action<string, object>? warnWithData,
        string message,
        object diagnostics) {
        warn?.Invoke(message);
        warnWithData?.Invoke(message, diagnostics);
    }

    /// <summary>
    /// Builds an anonymous object of file, format and device details for warnWithData. The format
    /// fields are null when no format is passed, and result carries the MmResult only for an
    /// MmException.
    /// </summary>
    private static object SafeAudioDiagnostic(
            string path, string stage, string errorType = "", Exception? exception = null, WaveFormat? format = null) {
        bool fileExists = false;
        long? fileSize = null;
        string extension = "";
        try {
            extension = (Path.GetExtension(path) ?? "").Trim().ToLowerInvariant();
            var file = new FileInfo(path);
            fileExists = file.Exists;
            if(fileExists)
                fileSize = file.Length;
        } catch {
            // Diagnostics are best-effort and must not mask the original audio warning.
        }
        var mmError = exception as MmException;
        return new {
            stage = stage,
            error_type = $"local_audio_{errorType}",
            file_id = DiagnosticContext.FileId(path),
            output_backend = "naudio-waveout",
            container = LocalAudioFileSupport.DetectContainer(path),
            sample_rate = format?.SampleRate,
            channels = format?.Channels,
            bits = format?.BitsPerSample,
            format_encoding = format?.Encoding.ToString(),
            device_count = SafeDeviceCount(),
            result = mmError == null ? null : mmError.Result.ToString(),
            exception = DiagnosticContext.ExceptionDetails(exception),
            file_extension = extension,
            file_exists = fileExists,
            file_size = fileSize,
            @error = errorType,
            exception_type = exception?.GetType().Name
        };
    }

    /// <summary>
    /// Returns null when the device count query throws, so gathering diagnostics does not raise a
    /// second error.
    /// </summary>
    private static int? SafeDeviceCount() {
        try {
            return WaveOut.DeviceCount;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// The caller must hold _gate. Index 0 is the oldest entry because Play appends; with 16
    /// entries, one is removed to make room for the new sound.
    /// </summary>
    private List<ActiveLocalAudio> PruneActiveAudio_NoLock() {
        var superseded = new List<ActiveLocalAudio>();
        while(_activeAudio.Count >= MaxActiveAudio) {
            superseded.Add(_activeAudio[0]);
            _activeAudio.RemoveAt(0);
        }
        return superseded;
    }

    /// <summary>
    /// Removes the entry under the lock and disposes it outside the lock. The return value says
    /// whether this call did the removal, which the PlaybackStopped handler relies on.
    /// </summary>
    private bool Close(string alias) {
        ActiveLocalAudio? audio = null;
        lock(_gate) {
            int index = _activeAudio.FindIndex(candidate =>
                string.Equals(candidate.Alias, alias, StringComparison.OrdinalIgnoreCase));
            if(index >= 0) {
                audio = _activeAudio[index];
                _activeAudio.RemoveAt(index);
            }
        }
        if(audio != null)
            DisposeQuietly(audio.Output, audio.Reader);
        return audio != null;
    }

    /// <summary>
    /// Snapshots and clears the list under the lock, then disposes the entries outside it. Later
    /// Play calls return null and SetVolume does nothing, and a second Dispose finds an empty list.
    /// </summary>
    public void Dispose() {
        List<ActiveLocalAudio> active;
        lock(_gate) {
            _disposed = true;
            active = new List<ActiveLocalAudio>(_activeAudio);
            _activeAudio.Clear();
        }
        foreach(ActiveLocalAudio audio in active)
            DisposeQuietly(audio.Output, audio.Reader);
    }

    /// <summary>
    /// Stops the output before disposing it and the reader. Each step has its own try, so one
    /// failure does not skip the rest. For looping sounds the wrapper disposes its current source.
    /// </summary>
    private static void DisposeQuietly(IWavePlayer? output, WaveStream? reader) {
        try { output?.Stop(); } catch { }
        try { output?.Dispose(); } catch { }
        try { reader?.Dispose(); } catch { }
    }

    private sealed class ActiveLocalAudio {
        public ActiveLocalAudio(string alias, WaveStream reader, IWavePlayer output, WaveStream volumeReader) {
            Alias = alias;
            Reader = reader;
            Output = output;
            VolumeReader = volumeReader;
        }

        public string Alias { get; }
        public WaveStream Reader { get; }
        public IWavePlayer Output { get; }
        public WaveStream VolumeReader { get; }
    }

    // Repeats the source: when it runs out of bytes, rewind to zero, or reopen it
    // when it cannot seek, and keep reading.
    private sealed class LoopingWaveStream : WaveStream {
        private WaveStream _source;
        private readonly Func<WaveStream> _reopen;
        /// <summary>
        /// The last requested volume, reapplied to each reopened source.
        /// </summary>
        private int _volume;

        public LoopingWaveStream(WaveStream source, Func<WaveStream> reopen, int volume) {
            _source = source;
            _reopen = reopen;
            _volume = volume;
        }

        // Lock is held by the caller that owns the shared service.
        public void SetVolume(int volume) {
            _volume = volume;
            LocalAudioFileSupport.SetVolume(_source, volume);
        }

        /// <summary>
        /// Format, length and position follow the current source, which changes after a reopen.
        /// </summary>
        public override WaveFormat WaveFormat => _source.WaveFormat;
        public override long Length => _source.Length;
        public override long Position { get => _source.Position; set => _source.Position = value; }

        /// <summary>
        /// Fills the buffer across the end of the source. For example, with count 4096 and 1000
        /// bytes left, it reads 1000, gets 0, rewinds, then reads 3096 from the start. Two empty
        /// reads with only a rollback between them end the loop, so an empty source returns a short
        /// or zero count instead of looping forever.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            int read = 0;
            bool sawRollback = false;
            while(read < count) {
                int chunk = _source.Read(buffer, offset + read, count - read);
                if(chunk == 0) {
                    if(sawRollback)
                        break;
                    try {
                        if(!_source.CanSeek)
                            throw new NotSupportedException();  // Force the reopen path for non-seekable sources.
                        _source.Position = 0;
                    } catch(NotSupportedException) {
                        // Also reached when setting Position throws NotSupportedException. The old
                        // source is disposed before its replacement is opened.
                        _source.Dispose();
                        _source = _reopen();
                        LocalAudioFileSupport.SetVolume(_source, _volume);
                    }
                    sawRollback = true;
                } else {
                    // Any data read after a rollback resets the flag, so each end of the source
                    // can trigger one rewind.
                    sawRollback = false;
                    read += chunk;
                }
            }
            return read;
        }

        protected override void Dispose(bool disposing) {
            // Disposes the current source; earlier sources were disposed when they were replaced.
            if(disposing) _source.Dispose();
            base.Dispose(disposing);
        }
    }
}
