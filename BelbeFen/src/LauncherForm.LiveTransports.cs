/*
 * Starts the live transports for a room: a direct socket monitor and a relay monitor. Each start
 * method first disposes the monitor it replaces, then builds a new one wired to this form's
 * handlers and awaits its start. After every await it checks that the room run and the transport
 * attempt are still current, and gives up quietly if not. A new monitor is kept only by storing it
 * in its field. Every other path disposes it, through the finally block if not earlier.
 * LiveMembershipRequiredException is never caught here, so it reaches the caller.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using global::FenneRen.Middleware;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.Wave;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    private enum AuthMode
    {
        Login = 0,
        Register = 1,
        ResetPassword = 2
    }

    /// <summary>
    /// The start methods here set Connected on success and Waiting when the room is not live. The
    /// socket path also sets Connecting when it falls back to the relay.
    /// </summary>
    private enum LiveConnectionState
    {
        Idle = 0,
        Waiting = 1,
        Connecting = 2,
        Connected = 3,
        LiveReady = 4,
        Reconnecting = 5,
        Failed = 6
    }

    /// <summary>Replaces the relay monitor with a new one for the current room and reports how its start went.</summary>
    private async Task<TikTokRelayMonitor.StartResult> StartRelayMonitorAsync(string handle, int runVersion, CancellationToken cancellationToken)
    {
        // Captured before any await. If _transportAttemptVersion changes while this method waits,
        // the comparisons below treat this attempt as stale.
        var attemptVersion = _transportAttemptVersion;
        TikTokRelayMonitor monitor = null;
        try
        {
            try
            {
                var previous = _relayMonitor;
                // The field is cleared before the dispose is awaited, so it never points at a
                // monitor that is being torn down.
                _relayMonitor = null;
                if (previous != null)
                    await previous.DisposeAsync();

                // Disposal is awaited, so the room run or the attempt may have changed in the
                // meantime.
                if (!IsCurrentRoom(runVersion, cancellationToken) || attemptVersion != _transportAttemptVersion)
                    return TikTokRelayMonitor.StartResult.Failed;

                // While the relay is suspended, no monitor is built and the caller sees Failed.
                if (_relaySuspended)
                {
                    Logger.Debug("[Live] live server is serving an ended session; using the backup connection.", null);
                    return TikTokRelayMonitor.StartResult.Failed;
                }

                _relayViewerCount = 0;
                // The event callback captures the monitor variable and attemptVersion so
                // OnRelayEvent can tell which monitor and attempt an event came from. The variable
                // is assigned before StartAsync runs.
                monitor = new TikTokRelayMonitor(
                    _resolveRoom,
                    (room, token) => GetRelayCredentialsAsync(room, runVersion, token),
                    ev => OnRelayEvent(ev, monitor, attemptVersion),
                    LogLiveTransportDiagnostic,
                    (name, data) => OnLiveTransportEvent(name, data, runVersion, cancellationToken));

                var result = await monitor.StartAsync(handle, cancellationToken);
                // A monitor that connects after the attempt went stale is never stored, so the
                // finally block disposes it.
                if (!IsCurrentRoom(runVersion, cancellationToken) || attemptVersion != _transportAttemptVersion)
                    return TikTokRelayMonitor.StartResult.Failed;

                if (result == TikTokRelayMonitor.StartResult.Connected)
                {
                    // Storing the monitor in the field is what stops the finally block from
                    // disposing it.
                    _relayMonitor = monitor;
                    _lastWsFrameAt = DateTime.UtcNow;
                    SetLiveConnectionStatus(LiveConnectionState.Connected);
                    return result;
                }

                await monitor.DisposeAsync();
                // Nulled after disposal so the finally block does not dispose it a second time.
                monitor = null;
                if (!IsCurrentRoom(runVersion, cancellationToken) || attemptVersion != _transportAttemptVersion)
                    return TikTokRelayMonitor.StartResult.Failed;

                // Only NotLive changes the status. Other results are passed back unchanged.
                if (result == TikTokRelayMonitor.StartResult.NotLive)
                    SetLiveConnectionStatus(LiveConnectionState.Waiting);
                return result;
            }
            catch (Exception ex) when (ex is not LiveMembershipRequiredException)
            {
                // A stale attempt reports Failed without logging the error.
                if (!IsCurrentRoom(runVersion, cancellationToken) || attemptVersion != _transportAttemptVersion)
                    return TikTokRelayMonitor.StartResult.Failed;

                Logger.Debug("[Live] Live connection could not start: " + ex.Message + "; trying another connection.", null);
                return TikTokRelayMonitor.StartResult.Failed;
            }
        }
        finally
        {
            // Runs after every return and after an escaping LiveMembershipRequiredException. It
            // disposes any monitor that was built but not kept in _relayMonitor.
            if (monitor != null && !ReferenceEquals(_relayMonitor, monitor))
            {
                try
                {
                    await monitor.DisposeAsync();
                }
                catch (Exception ex) when (ex is not LiveMembershipRequiredException)
                {
                    Logger.Debug("[Live] Relay cleanup failed: " + ex.Message, null);
                }
            }
        }
    }

    /// <summary>Replaces the direct socket monitor for the current room; returns false when the relay should be tried next.</summary>
    private async Task<bool> TryStartSocketMonitorAsync(string handle, int runVersion, CancellationToken cancellationToken)
    {
        var attemptVersion = _transportAttemptVersion;
        TikTokSocketMonitor monitor = null;
        try
        {
            try
            {
                var previous = _socketMonitor;
                _socketMonitor = null;
                if (previous != null)
                    await previous.DisposeAsync();

                // A stale attempt returns true, which the summary says means the relay is not
                // tried next.
                if (!IsCurrentRoom(runVersion, cancellationToken) || attemptVersion != _transportAttemptVersion)
                    return true;

                monitor = new TikTokSocketMonitor(
                    _resolveRoom,
                    (room, token) => GetSignedSocketConnectAsync(handle, room, token),
                    frame => OnSocketFrame(frame, monitor, attemptVersion),
                    LogLiveTransportDiagnostic,
                    (name, data) => OnLiveTransportEvent(name, data, runVersion, cancellationToken));

                var result = await monitor.StartAsync(handle, cancellationToken);
                if (!IsCurrentRoom(runVersion, cancellationToken) || attemptVersion != _transportAttemptVersion)
                    return true;

                if (result == TikTokSocketMonitor.StartResult.Connected)
                {
                    _socketMonitor = monitor;
                    _lastWsFrameAt = DateTime.UtcNow;
                    // Only the socket path sets _monitorConnected.
                    _monitorConnected = true;
                    SetLiveConnectionStatus(LiveConnectionState.Connected);
                    ApplyMonitorRightOnlyLayout();
                    return true;
                }

                await monitor.DisposeAsync();
                monitor = null;
                if (!IsCurrentRoom(runVersion, cancellationToken) || attemptVersion != _transportAttemptVersion)
                    return true;

                // A room that is not live also returns true, so no relay attempt follows.
                if (result == TikTokSocketMonitor.StartResult.NotLive)
                {
                    SetLiveConnectionStatus(LiveConnectionState.Waiting);
                    ApplyMonitorRightOnlyLayout();
                    return true;
                }

                // Any result other than Connected or NotLive reaches this point and returns false,
                // so the caller moves on to the relay.
                Logger.Debug("[Socket] Direct connection failed; trying the relay.", null);
                SetLiveConnectionStatus(LiveConnectionState.Connecting);
                return false;
            }
            catch (Exception ex) when (ex is not LiveMembershipRequiredException)
            {
                // A stale attempt returns true even on an exception, so an outdated attempt does
                // not fall through to the relay.
                if (!IsCurrentRoom(runVersion, cancellationToken) || attemptVersion != _transportAttemptVersion)
                    return true;

                Logger.Debug("[Socket] Could not start: " + ex.Message, null);
                SetLiveConnectionStatus(LiveConnectionState.Connecting);
                return false;
            }
        }
        finally
        {
            // Same cleanup rule as the relay path: a monitor not held by _socketMonitor is
            // disposed, and a cleanup error is only logged.
            if (monitor != null && !ReferenceEquals(_socketMonitor, monitor))
            {
                try
                {
                    await monitor.DisposeAsync();
                }
                catch (Exception ex) when (ex is not LiveMembershipRequiredException)
                {
                    Logger.Debug("[Live] Socket cleanup failed: " + ex.Message, null);
                }
            }
        }
    }
}
