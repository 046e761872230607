/*
 * Speaks queued text through Windows SAPI on a dedicated STA thread, calling the COM voice only by
 * late binding. Callers on any thread change settings or queue text under _gate and then set an
 * auto-reset signal. The worker drains the queue, drops entries that are too old, starts each
 * utterance asynchronously, and then polls for completion, so volume, rate and cancellation take
 * effect mid-speech. Clear, SkipCurrent, SelectVoice and Dispose bump a generation counter, which
 * tells the worker to cut off the current utterance. Because FeatureEnabled is false, the default
 * constructor creates no voice and Enabled stays false.
 */
using System.Globalization;

namespace BelbeFen;

/// <summary>
/// Returning Label lets controls that display items through ToString show the readable name.
/// </summary>
internal sealed record SpeechVoiceOption(string Id, string Label)
{
    public override string ToString() => Label;
}

internal sealed class LauncherTextToSpeechService : IDisposable
{
    internal static bool FeatureEnabled => false;
    /// <summary>
    /// Completed once, either with the loaded voices or with an empty array if the worker exits
    /// first. Asynchronous continuations keep awaiters off the worker thread.
    /// </summary>
    private readonly TaskCompletionSource<SpeechVoiceOption[]> _voicesReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Maps voice id to its COM token, ignoring case. It is filled on the worker and read there
    /// when a voice is applied.
    /// </summary>
    private readonly Dictionary<string, object> _voiceTokens = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedVoice = "";
    private object? _defaultVoiceToken;

    public Task<SpeechVoiceOption[]> GetVoicesAsync() => _voicesReady.Task;

    /// <summary>
    /// Choosing the current id again does nothing. Otherwise queued text is dropped, current speech
    /// is cut off, and the worker applies the voice before the next utterance.
    /// </summary>
    public void SelectVoice(string id)
    {
        lock (_gate)
        {
            if (_disposed || _selectedVoice == id) return;
            _selectedVoice = id;
            _voiceChangeRequested = true;
            _queue.Clear();
            _generation++;
            _purgeRequested = true;
        }
        // Set is called outside the lock. After Dispose has disposed the signal, the resulting
        // exception is ignored.
        try { _signal.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Runs once on the worker. Whatever voices were read before a failure are still published,
    /// because the finally block completes _voicesReady.
    /// </summary>
    private void LoadVoicesOnWorker()
    {
        var voices = new List<SpeechVoiceOption>();
        object? voiceList = null;
        try
        {
            // The voice active at startup is kept so it can be restored when the selected id is
            // unknown.
            _defaultVoiceToken = _voiceType!.InvokeMember("Voice", System.Reflection.BindingFlags.GetProperty, null, _voice, null);
            voiceList = _voiceType.InvokeMember("GetVoices", System.Reflection.BindingFlags.InvokeMethod, null, _voice, ["", ""]);
            if (voiceList is not null)
            {
                var listType = voiceList.GetType();
                var count = Convert.ToInt32(listType.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, voiceList, null));
                for (var i = 0; i < count; i++)
                {
                    var item = listType.InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, voiceList, [i])!;
                    var itemType = item.GetType();
                    var id = Convert.ToString(itemType.InvokeMember("Id", System.Reflection.BindingFlags.GetProperty, null, item, null)) ?? "";
                    var label = Convert.ToString(itemType.InvokeMember("GetDescription", System.Reflection.BindingFlags.InvokeMethod, null, item, [0])) ?? id;
                    try
                    {
                        var languageText = Convert.ToString(itemType.InvokeMember("GetAttribute", System.Reflection.BindingFlags.InvokeMethod, null, item, ["Language"])) ?? "";
                        // The Language attribute is parsed as hex up to the first ';'. For
                        // example, "409;9" gives 0x409 = 1033, and the label becomes "<culture
                        // native name> — <description>". A parse failure keeps the plain
                        // description.
                        var languageId = Convert.ToInt32(languageText.Split(';', StringSplitOptions.None)[0], 16);
                        var culture = CultureInfo.GetCultureInfo(languageId);
                        label = $"{culture.NativeName} — {label}";
                    }
                    catch { }
                    // Tokens are kept alive for later Voice assignment and released in
                    // WorkerLoop's finally. A duplicate id replaces the dictionary entry but adds
                    // a second list entry.
                    _voiceTokens[id] = item;
                    voices.Add(new SpeechVoiceOption(id, label));
                }
            }
        }
        catch { }
        finally { if (voiceList is not null && System.Runtime.InteropServices.Marshal.IsComObject(voiceList)) System.Runtime.InteropServices.Marshal.ReleaseComObject(voiceList); _voicesReady.TrySetResult(voices.ToArray()); }
    }

    /// <summary>
    /// Called from the worker under _gate. An empty or unknown id falls back to the default token.
    /// The request flag is cleared even if the assignment fails.
    /// </summary>
    private void ApplyVoiceOnWorker()
    {
        if (!_voiceChangeRequested) return;
        var token = _voiceTokens.GetValueOrDefault(_selectedVoice) ?? _defaultVoiceToken;
        try { if (token is not null) _voiceType!.InvokeMember("Voice", System.Reflection.BindingFlags.SetProperty, null, _voice, [token]); }
        catch (Exception e) { LastError = e.Message; }
        _voiceChangeRequested = false;
    }
    private const int SpeakAsync = 1;
    /// <summary>
    /// Speaking an empty string with this flag is how the worker cuts off speech in progress.
    /// </summary>
    private const int SpeakAsyncPurge = 3;
    private readonly object _gate = new();
    /// <summary>
    /// EnqueuedTick is Environment.TickCount64 in milliseconds and is compared against
    /// _queueAgeSeconds when an item is dequeued.
    /// </summary>
    private readonly Queue<(string Text, long EnqueuedTick)> _queue = new();
    /// <summary>
    /// Invoked on the worker thread, so the COM voice is created in that STA apartment.
    /// </summary>
    private readonly Func<(Type? Type, object? Voice)> _createVoice;
    private readonly AutoResetEvent _signal = new(false);
    private readonly Thread _worker;
    private object? _voice;
    private Type? _voiceType;
    private bool _enabled;
    private bool _disposed;
    private bool _available;
    private int _rate;
    private int _volumePercent = 100;
    /// <summary>
    /// Incremented on every cancellation. The worker compares it to the value it captured before
    /// speaking.
    /// </summary>
    private int _generation;
    private int _queueLimit = 20;
    private int _queueAgeSeconds = 30;
    private bool _purgeRequested;
    private bool _voiceChangeRequested;
    private SpeechEvents _events = SpeechEvents.Chat;

    /// <summary>
    /// Example: ConfigurePlayback(9, 0, 200) stores rate 5, limit 1 and age 120 s, then trims the
    /// queue to its newest item. The rate is applied before each utterance and at every 50 ms poll.
    /// </summary>
    public void ConfigurePlayback(int rate, int limit, int age)
    {
        lock (_gate)
        {
            _rate = Math.Clamp(rate, -5, 5);
            _queueLimit = Math.Clamp(limit, 1, 100);
            _queueAgeSeconds = Math.Clamp(age, 5, 120);
            while (_queue.Count > _queueLimit) _queue.Dequeue();
        }
    }

    /// <summary>
    /// Leaves the queue intact. The worker purges the current utterance and moves on to the next
    /// queued item.
    /// </summary>
    public void SkipCurrent() { lock (_gate) { _generation++; _purgeRequested = true; } try { _signal.Set(); } catch (ObjectDisposedException) { } }

    public bool IsEventEnabled(SpeechEvents kind)
    {
        lock (_gate) return Enabled && kind != SpeechEvents.None && _events.HasFlag(kind);
    }

    /// <summary>
    /// With FeatureEnabled false, the factory returns no type. The worker then records an error and
    /// exits, and the voice list completes empty.
    /// </summary>
    public LauncherTextToSpeechService() : this(() =>
    {
        if (!FeatureEnabled)
            return (null, null);
        var type = Type.GetTypeFromProgID("SAPI.SpVoice");
        return (type, type is null ? null : Activator.CreateInstance(type));
    })
    {
    }

    /// <summary>
    /// The apartment state has to be set before Start. The worker builds the voice itself so every
    /// COM call stays on one thread.
    /// </summary>
    internal LauncherTextToSpeechService(Func<(Type? Type, object? Voice)> createVoice)
    {
        _createVoice = createVoice;
        _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "DrameVik-TTS" };
        _worker.SetApartmentState(ApartmentState.STA);
        _worker.Start();
    }
    public bool Enabled
    {
        // Both accessors combine with FeatureEnabled, so the value reads false whenever the
        // feature is off.
        get => FeatureEnabled && _enabled;
        set => _enabled = FeatureEnabled && value;
    }

    public int VolumePercent { get { lock (_gate) return _volumePercent; } }

    public void SetVolumePercent(int value)
    {
        // The new volume reaches the voice at the next poll or the next utterance.
        var clamped = Math.Clamp(value, 0, 100);
        lock (_gate) _volumePercent = clamped;
    }
    public bool Available { get { lock (_gate) return _available; } }
    /// <summary>
    /// Holds the last COM error message or the reason initialization failed.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Changing the event set clears the queue and stops current speech. Clear takes _gate again,
    /// which is allowed because Monitor is reentrant.
    /// </summary>
    public void SetEvents(SpeechEvents events)
    {
        lock (_gate)
        {
            if (_events == events) return;
            _events = events;
            Clear();
        }
    }

    public void EnqueueEvent(SpeechEvents kind, string text)
    {
        lock (_gate)
        {
            if (kind == SpeechEvents.None || !_events.HasFlag(kind)) return;
            Enqueue(text);
        }
    }

    /// <summary>
    /// Example: "  hello\n\tworld " becomes "hello world". When the queue is full, the oldest items
    /// are dropped first; with limit 20 and 20 queued, the first is removed.
    /// </summary>
    public void Enqueue(string text)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(text)) return;
        var cleaned = CollapseWhitespace(text);
        if (cleaned.Length == 0) return;

        lock (_gate)
        {
            if (_disposed) return;
            while (_queue.Count >= _queueLimit)
                _queue.Dequeue();
            _queue.Enqueue((cleaned, Environment.TickCount64));
        }

        try { _signal.Set(); } catch (ObjectDisposedException) { }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _queue.Clear();
            _generation++;
            _purgeRequested = true;
        }
        try { _signal.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// A second call returns early. The worker gets 1.5 s to finish before the signal is disposed.
    /// If it is still waiting at that point, WaitOne throws ObjectDisposedException and the worker
    /// returns.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _queue.Clear();
            _generation++;
            _purgeRequested = true;
        }
        try { _signal.Set(); } catch (ObjectDisposedException) { }
        try { _worker.Join(1500); } catch { }
        try { _signal.Dispose(); } catch { }
    }

    private void WorkerLoop()
    {
        try
        {
            var (voiceType, voice) = _createVoice();
            _voiceType = voiceType;
            _voice = voice;
            // On a missing type or voice, the worker stops here. Its finally block still completes
            // the voice list with an empty array.
            if (_voiceType is null)
            {
                LastError = "Windows SAPI voice is not available.";
                return;
            }
            if (_voice is null)
            {
                LastError = "Could not initialize Windows voice.";
                return;
            }

            LoadVoicesOnWorker();
            // Available turns true only after the voice list has been published.
            lock (_gate) _available = true;

            while (true)
            {
                // Several Set calls made while busy collapse into one wake, so the inner loop
                // drains everything queued.
                try { _signal.WaitOne(); }
                catch (ObjectDisposedException) { return; }

                while (true)
                {
                    string? text = null;
                    int generation;
                    lock (_gate)
                    {
                        // Captured before dequeuing, so any cancellation after this point shows up
                        // as a mismatch.
                        generation = _generation;
                        if (_purgeRequested)
                        {
                            TrySpeak(_voiceType, _voice, "", SpeakAsyncPurge);
                            _purgeRequested = false;
                        }
                        if (_disposed) return;
                        ApplyVoiceOnWorker();
                        // Disabling discards the queued text rather than keeping it for later.
                        if (!Enabled)
                        {
                            _queue.Clear();
                            break;
                        }
                        while (_queue.Count > 0)
                        {
                            var item = _queue.Dequeue();
                            // Example with a 30 s limit: an item enqueued at tick 1000 and checked
                            // at 32000 is 31000 ms old, so it is dropped and the next item is
                            // tried.
                            if (Environment.TickCount64 - item.EnqueuedTick <= _queueAgeSeconds * 1000L)
                            {
                                text = item.Text;
                                break;
                            }
                        }
                    }

                    // An empty queue, or one holding only stale items, returns the worker to
                    // waiting.
                    if (text is null) break;

                    lock (_gate)
                    {
                        if (_disposed) return;
                        // The continue restarts the dequeue loop, skipping text whose request was
                        // cancelled while the lock was released.
                        if (generation != _generation || !Enabled) continue;
                        TrySetVolume(_voiceType, _voice, _volumePercent);
                        TrySetRate(_voiceType, _voice, _rate);
                        TrySpeak(_voiceType, _voice, text, SpeakAsync);
                    }

                    // Polls in 50 ms steps and reapplies volume and rate between polls. A
                    // generation change purges the current utterance and goes back to the queue.
                    while (true)
                    {
                        lock (_gate)
                        {
                            if (_disposed) return;
                            if (generation != _generation)
                            {
                                TrySpeak(_voiceType, _voice, "", SpeakAsyncPurge);
                                _purgeRequested = false;
                                break;
                            }
                            TrySetVolume(_voiceType, _voice, _volumePercent);
                            TrySetRate(_voiceType, _voice, _rate);
                        }
                        try
                        {
                            // A true result means the utterance finished. Any COM error also ends
                            // the polling.
                            if (Convert.ToBoolean(_voiceType.InvokeMember("WaitUntilDone", System.Reflection.BindingFlags.InvokeMethod, null, _voice, [50])))
                                break;
                        }
                        catch { break; }
                    }
                }
            }
        }
        catch (Exception e)
        {
            LastError = e.Message;
            lock (_gate) _available = false;
        }
        finally
        {
            // Stops any speech, releases the voice and every token, and completes the voice list
            // if it was never completed.
            if (_voice is not null && _voiceType is not null)
                TrySpeak(_voiceType, _voice, "", SpeakAsyncPurge);
            ReleaseVoice();
            foreach (var token in _voiceTokens.Values)
            {
                try { if (System.Runtime.InteropServices.Marshal.IsComObject(token)) System.Runtime.InteropServices.Marshal.ReleaseComObject(token); }
                catch { }
            }
            try { if (_defaultVoiceToken is not null && System.Runtime.InteropServices.Marshal.IsComObject(_defaultVoiceToken)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_defaultVoiceToken); }
            catch { }
            _voicesReady.TrySetResult([]);
        }
    }

    /// <summary>
    /// Fields are cleared under the lock so Available reads false. The COM release happens outside
    /// the lock.
    /// </summary>
    private void ReleaseVoice()
    {
        object? voice;
        lock (_gate)
        {
            voice = _voice;
            _voice = null;
            _voiceType = null;
            _available = false;
        }

        if (voice is null) return;
        try { if (System.Runtime.InteropServices.Marshal.IsComObject(voice)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(voice); }
        catch { }
    }

    /// <summary>
    /// Speak errors are swallowed so that one failed utterance does not end the worker.
    /// </summary>
    private static void TrySpeak(Type voiceType, object voice, string text, int flags)
    {
        try { voiceType.InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, voice, [text, flags]); }
        catch { }
    }

    private static void TrySetVolume(Type voiceType, object voice, int volumePercent)
    {
        try { voiceType.InvokeMember("Volume", System.Reflection.BindingFlags.SetProperty, null, voice, [Math.Clamp(volumePercent, 0, 100)]); }
        catch { }
    }

    private static void TrySetRate(Type type, object voice, int rate)
    {
        try { type.InvokeMember("Rate", System.Reflection.BindingFlags.SetProperty, null, voice, [rate]); }
        catch { }
    }

    private static string CollapseWhitespace(string text)
    {
        // A null separator array splits on every whitespace character, and empty entries are
        // removed.
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts);
    }
}
