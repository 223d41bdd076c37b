/*
 * Controls a Nikon camera over a PTP transport: connecting, live view, capture into the camera's
 * buffer with download to a file, and exposure settings. ConnectAsync runs the device search, open
 * and handshake on a worker thread and stores a Session only after the handshake succeeds. Every
 * later camera command goes through Run, which serializes work on the session's Gate lock under a
 * time limit and closes the session after a transport error or a hang inside the lock. Exposure
 * changes record the camera's first values in the session, so RestoreExposureAsync or
 * DisconnectAsync can write them back. Close marks the session lost, detaches it and disposes the
 * transport in the background.
 */
using Fotobox.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Fotobox.App.Camera;

/// <summary>
/// Nikon-Spiegelreflexkameras über USB (PTP/MTP).
///
/// Die Klasse steuert die Kamera selbst mit den Nikon-Befehlen und greift nur auf die gemeinsamen
/// PTP-Bausteine (<see cref="ISonyPtpTransport"/>, <see cref="SonyPtpData"/>) zurück.
///
/// Fotos werden in den Zwischenspeicher der Kamera (SDRAM) ausgelöst und von dort abgeholt. Dateien, die
/// vor der Auslösung noch in der Kamera warten oder nicht zum Foto gehören, landen in einem versteckten
/// Eingangsordner neben dem Ziel.
/// </summary>
public sealed class NikonPtpCamera : ICamera, IDisposable
{
    /// <summary>
    /// Appended to the connection and timeout messages below, so each of those failures ends with
    /// the same setup instructions.
    /// </summary>
    public const string ModeHint =
        "Nikon mit dem USB-Kabel direkt am Rechner anschließen und einschalten. Nikon Transfer, NX Studio " +
        "und die Windows-App „Fotos“ schließen, falls sie die Kamera beim Anstecken geöffnet haben. Moduswahlrad " +
        "auf M, A, S oder P. Dann Kamera aus- und wieder einschalten.";

    public const string AdminHint =
        "Nikon-Spiegelreflexkameras wie D3300, D5300, D5600 oder D7200 laufen ohne Treiber direkt über USB. " +
        "An der Kamera: Moduswahlrad auf M (oder A, S, P), Bildqualität JPEG (oder RAW+JPEG), Ausschaltzeit " +
        "(„Standby-Vorlaufzeit“) möglichst lang. Am besten einmal scharfstellen und das Objektiv auf M " +
        "(manueller Fokus) stellen. Netzteil bzw. Akku-Dummy empfohlen. Programme wie Nikon Transfer oder " +
        "NX Studio vorher schließen.";

    /// <summary>Versteckter Ordner neben dem Ziel für Dateien, die nicht zum aktuellen Foto gehören.</summary>
    public const string IncomingFolder = ".nikon-eingang";

    /// <summary>
    /// Optional source for the device enumerator; when null, ConnectCore uses
    /// SonyWpdDevices.Nikon() on Windows and refuses on every other system.
    /// </summary>
    private readonly Func<ISonyPtpDevices>? _devicesFactory;
    /// <summary>
    /// Created on the first ConnectCore call and then kept, so later reconnects reuse the same
    /// enumerator.
    /// </summary>
    private ISonyPtpDevices? _devices;
    /// <summary>
    /// Volatile because callers on any thread read it while the connect worker and Close write it;
    /// null or a session with Lost set both count as not connected.
    /// </summary>
    private volatile Session? _session;

    /// <summary>
    /// Replaced with the model name from the handshake once a connection succeeds.
    /// </summary>
    public string DisplayName { get; private set; } = "Nikon über USB";
    public bool IsConnected => _session is { Lost: false };

    /// <summary>Wie lange nach dem Scharfstellen auf die Kamera gewartet wird.</summary>
    public static TimeSpan FocusWait { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>Wie lange nach einer Auslösung auf das Foto gewartet wird.</summary>
    public static TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>Wie oft nach einem frischen Foto gefragt wird.</summary>
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Covers the whole ConnectCore run: device search, opening the transport and the handshake
    /// together.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Limit for one Run call for live view start and stop and for exposure reads; exposure writes
    /// and restores get three times this, and capture adds it to its own larger limit.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Kept short so a frame request that finds the gate held by a photo gives up quickly and
    /// returns no frame.
    /// </summary>
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Minimum spacing between automatic live view restarts in Frame, measured from the session's
    /// LastLiveStart.
    /// </summary>
    private static readonly TimeSpan LiveViewRestartPause = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Lets RestoreExposure map a stored property code back to its ExposureProperty. First finds a
    /// match only because SetExposure stores codes obtained from these same four properties.
    /// </summary>
    private static readonly ExposureProperty[] ExposureProperties =
    {
        ExposureProperty.Iso, ExposureProperty.Shutter, ExposureProperty.Aperture,
        ExposureProperty.Compensation
    };

    /// <summary>
    /// Caps how many leftover files are moved aside before a new photo, so the pre-capture loop
    /// always ends.
    /// </summary>
    private const int MaxCaptureFiles = 8;

    private const ushort ResponseNotSupported = NikonPtpCodes.OperationNotSupported;
    private const ushort ResponseDeviceBusy = NikonPtpCodes.DeviceBusy;
    /// <summary>
    /// Fixed object handle for the camera's buffer. Fetch always queries it, and DrainEvents
    /// substitutes it when a buffer event carries parameter 0.
    /// </summary>
    private const uint SdramHandle = NikonPtpCodes.SdramObject;

    /// <summary>
    /// Raised by Close only when a session that was still alive is lost without quiet set, never by
    /// a deliberate disconnect.
    /// </summary>
    public event Action? Disconnected;

    public NikonPtpCamera(Func<ISonyPtpDevices>? devices = null)
    {
        // Only stored; no device is touched until ConnectCore runs.
        _devicesFactory = devices;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A live session makes the call a no-op; a lost session falls through and builds a new
        // connection.
        if (IsConnected) return;

        // Hält ein anderes Programm die Kamera, antwortet das Gerät gar nicht. Deshalb läuft die Verbindung
        // auf einem eigenen Thread und wird nach zwanzig Sekunden mit einer Meldung aufgegeben.
        Task attempt = Task.Run(ConnectCore, CancellationToken.None);
        // The worker keeps running after a timeout or a cancellation. If it finishes later it
        // still stores its session, and the next ConnectAsync then sees IsConnected.
        try
        {
            // Cancellation surfaces as OperationCanceledException and is not caught here; only the
            // timeout is turned into a message.
            await attempt.WaitAsync(ConnectTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            // Der hängende Thread wird nicht abgewartet; was er am Ende noch wirft, darf niemandem auffallen.
            _ = attempt.ContinueWith(t => t.Exception, TaskScheduler.Default);
            // The continuation reads the worker's exception so that a late failure does not stay
            // unobserved.
            throw new CameraException("Die Nikon antwortet nicht. " + ModeHint);
        }
    }

    /// <summary>
    /// NoCameraFound lets callers tell "no device at all" apart from a device that was found but
    /// failed.
    /// </summary>
    private static CameraException NoCamera()
        => new("Keine Nikon am USB gefunden.") { NoCameraFound = true };

    private static CameraException NotAnswering(string detail)
        => new("Nikon per USB erkannt, sie antwortet aber nicht (" + detail + "). " + ModeHint);

    /// <summary>
    /// Turns a failed capture response into a message for the operator. Only the focus failure also
    /// carries a short GuestMessage; any other code falls to a generic text that includes
    /// NikonPtpCodes.Describe(code).
    /// </summary>
    private static CameraException CaptureFailed(ushort code)
    {
        switch (code)
        {
            case NikonPtpCodes.OutOfFocus:
                return new CameraException(
                    "Die Nikon hat nicht ausgelöst, weil sie nicht scharfstellen konnte. Tipp: einmal auf die Stelle " +
                    "scharfstellen, an der die Gäste stehen, und das Objektiv auf M (manueller Fokus) stellen.")
                {
                    GuestMessage = "Kurz nicht scharf. Bitte noch einmal!"
                };
            case NikonPtpCodes.StoreFull:
                return new CameraException("Der Zwischenspeicher der Nikon ist voll. Kamera aus- und wieder einschalten.");
            case NikonPtpCodes.ShutterSpeedBulb:
                return new CameraException("An der Nikon ist Langzeitbelichtung (Bulb oder Time) eingestellt. Bitte eine Verschlusszeit wählen.");
            case NikonPtpCodes.MirrorUpSequence:
                return new CameraException("An der Nikon ist Spiegelvorauslösung eingestellt. Bitte im Aufnahmemenü ausschalten.");
            default:
                return new CameraException(
                    "Auslösen fehlgeschlagen (Nikon meldet: " + NikonPtpCodes.Describe(code) + "). Steht das Moduswahlrad " +
                    "auf M, A, S oder P, ist kein Menü offen und steckt eine Speicherkarte (manche Modelle lösen ohne Karte nicht aus)?");
        }
    }

    /// <summary>
    /// Runs on a pool thread under ConnectAsync's timeout. It checks IsConnected again because an
    /// earlier attempt that timed out may have finished in the meantime.
    /// </summary>
    private void ConnectCore()
    {
        if (IsConnected) return;
        // The enumerator is chosen once: the injected factory first, then the Windows device
        // source, otherwise the connect fails with NoCameraFound set.
        if (_devices == null)
        {
            if (_devicesFactory != null)
                _devices = _devicesFactory();
            else if (OperatingSystem.IsWindows())
                _devices = SonyWpdDevices.Nikon();
            else
                throw new CameraException("Nikon über USB gibt es nur unter Windows.") { NoCameraFound = true };
        }

        // Takes the first PTP entry. If no PTP entry exists but other entries were found, the
        // camera is attached as a drive, which gets its own message instead of NoCamera.
        var all = _devices.Find();
        var ptp = all.FirstOrDefault(d => d.Kind == SonyUsbKind.Ptp);
        if (ptp == null)
        {
            // Als Speichergerät angemeldet – das ist der Laufwerksmodus, nicht „Kamera verbinden".
            if (all.Count > 0)
                throw new CameraException(
                    "Die Nikon ist als USB-Laufwerk angeschlossen, so lässt sie sich nicht steuern. " +
                    ModeHint);
            throw NoCamera();
        }

        // Opening is the step where another program holding the camera shows up, so
        // PtpTransportException here gets a message that names that case and keeps the original
        // message.
        ISonyPtpTransport transport;
        try
        {
            transport = _devices.Open(ptp);
        }
        catch (PtpTransportException ex)
        {
            // Das ist der häufigste Fehlschlag: ein anderes Programm öffnet die Kamera beim Anstecken und gibt
            // sie nicht wieder her.
            throw new CameraException(
                "Die Nikon lässt sich nicht öffnen. Läuft ein anderes Programm mit der Kamera (z. B. Nikon Transfer, NX Studio oder die Windows-App „Fotos“)? " +
                "Dann dieses schließen und die Kamera aus- und wieder einschalten (" + ex.Message + ").", ex);
        }

        // The session is published to _session only after the handshake returns, so IsConnected
        // stays false during the handshake and after a failed one.
        var session = new Session(transport);
        try
        {
            // Handshake may replace the USB model name with the one from the device info, which
            // then becomes DisplayName.
            var model = Handshake(session, ptp.Model);
            DisplayName = NikonModels.DisplayName(model);
            _session = session;
        }
        catch (PtpTransportException ex)
        {
            // No session holds this transport yet, so it must be disposed here. Transport errors
            // become NotAnswering, and any other exception, such as the "cannot capture"
            // CameraException, is rethrown unchanged.
            transport.Dispose();
            throw NotAnswering(ex.Message);
        }
        catch
        {
            transport.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Liest die Geräteinfo (Modellname, unterstützte Befehle), prüft, ob die Kamera auslösen kann, wartet,
    /// bis sie bereit ist, und liest die Belichtungseinstellungen.
    /// </summary>
    private static string Handshake(Session s, string model)
    {
        // 0x1001: Geräteinfo holen.
        var info = Array.Empty<byte>();
        // Once RetryBusy returns, info holds the data from the last attempt, because the lambda
        // writes into the captured variable.
        PtpResponse response;
        try
        {
            // A busy camera gets up to 15 more tries, 200 ms apart, before the reply counts.
            response = RetryBusy(() => s.Transport.Read(NikonPtpCodes.GetDeviceInfo, Array.Empty<uint>(), out info));
        }
        catch (PtpTransportException ex)
        {
            // A transport error while reading device info is logged and treated like "not
            // supported". The handshake then goes on with the USB model name and an empty
            // Operations set, so Supports later lets every command through.
            App.LogToFile(ex);
            response = new PtpResponse(ResponseNotSupported, Array.Empty<uint>());
        }

        // Device info that cannot be parsed leaves the USB model name and an empty Operations set,
        // the same state as an unreadable reply.
        if (response.IsOk)
        {
            try
            {
                var d = SonyPtpData.ParseDeviceInfo(info);
                // An empty model string in the device info does not replace the name already
                // known.
                if (d.Model.Length > 0) model = d.Model;
                s.Operations = new HashSet<ushort>(d.Operations);
            }
            catch (EndOfStreamException) { /* ohne lesbare Geräteinfo steht der Name schon */ }
        }

        // 0x90C0: Auslösen in den Zwischenspeicher.
        if (s.Operations.Count > 0 && !s.Operations.Contains(NikonPtpCodes.InitiateCaptureRecInSdram))
            throw new CameraException("Die " + NikonModels.DisplayName(model) + " lässt sich über USB nicht auslösen. Die Fotobox steuert Nikon-Spiegelreflexkameras wie D3300, D5300, D5600 oder D7200.");

        // 0x90C8: warten, bis die Kamera bereit ist, dann die Einstellungen lesen.
        WaitReady(s, TimeSpan.FromSeconds(3));
        // Fills Properties for the codes in Session.Needed, so exposure state and the image
        // quality check have values from the start.
        Refresh(s);
        // The caller turns this into DisplayName.
        return model;
    }

    /// <summary>
    /// Used by the methods that must fail loudly when not connected; the other public methods check
    /// _session themselves and return quietly.
    /// </summary>
    private Session RequireSession()
    {
        var s = _session;
        if (s is null || s.Lost) throw new CameraException("Keine Verbindung zur Kamera.");
        return s;
    }

    /// <summary>
    /// Führt eine Kommandokette in Reihenfolge aus (je <see cref="Session.Gate"/>). Eine stumme Kamera kostet
    /// höchstens <paramref name="limit"/>, ein abgerissener Draht wird beim nächsten Foto neu aufgebaut.
    /// </summary>
    private async Task<T> Run<T>(Session session, TimeSpan limit, CancellationToken cancellationToken,
        Func<Session, T> work, bool busyIsNormal = false)
    {
        // Set by the worker as soon as it holds the gate. The timeout handler reads it to tell
        // "never got the lock" apart from "stuck talking to the camera".
        var entered = 0;
        // Continuations run asynchronously, so the awaiting code never runs inline on the worker
        // thread while that thread holds the gate.
        var entrySignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = Task.Run(() =>
        {
            // Waits up to the whole limit for a command that is already running; failing to get
            // the lock throws the private marker instead of a CameraException.
            if (!Monitor.TryEnter(session.Gate, limit))
                throw new GateBusyException();
            Volatile.Write(ref entered, 1);
            entrySignal.TrySetResult();
            try
            {
                // Checked after taking the lock because Close may have marked the session lost
                // while this worker was waiting.
                if (session.Lost) throw new CameraException("Keine Verbindung zur Kamera.");
                return work(session);
            }
            catch (PtpTransportException ex)
            {
                // A transport error inside work ends the session. Close's background disposal
                // waits on the gate, so it starts only after the finally below releases it.
                Close(session, quiet: false);
                throw new CameraException(
                    "Die Verbindung zur Nikon ist abgerissen (Kabel, ausgeschaltet oder eingeschlafen). " +
                    "Beim nächsten Foto verbindet die Fotobox neu. (" + ex.Message + ")", ex);
            }
            catch (Exception ex) when (ex is not CameraException and not GateBusyException and not OperationCanceledException)
            {
                // Other unexpected exceptions are wrapped but leave the session open; camera
                // errors, the busy marker and cancellations pass through unchanged.
                throw new CameraException("Kamerafehler: " + ex.Message, ex);
            }
            finally
            {
                // Reached on every path once the lock was taken, including the transport error
                // path above.
                Monitor.Exit(session.Gate);
            }
        }, CancellationToken.None);

        // Nach Ablauf der Grenze wird nicht weiter gewartet. Hing der Vorgang schon am Port, bleibt die
        // Verbindung unbrauchbar und wird geschlossen; kam er gar nicht erst dran, war die Kamera nur beschäftigt.
        try
        {
            // The first wait ends when the gate is entered or the worker finishes, and WhenAny
            // itself never faults. The second wait then gives the work its own budget. With a 10 s
            // limit that is up to 11 s to get the lock plus 11 s for the work.
            await Task.WhenAny(entrySignal.Task, worker).WaitAsync(limit + TimeSpan.FromSeconds(1), cancellationToken);
            // A cancelled token ends the wait with OperationCanceledException, but the worker
            // keeps the gate until its work returns, and the session stays open.
            return await worker.WaitAsync(limit + TimeSpan.FromSeconds(1), cancellationToken);
        }
        catch (GateBusyException) when (!busyIsNormal)
        {
            // Without busyIsNormal, a lock that could not be taken becomes an operator message.
            // With it, the marker reaches the caller, and GetLiveViewFrameAsync turns it into a
            // missing frame.
            throw new CameraException("Die Nikon ist gerade beschäftigt. Bitte gleich noch einmal versuchen.");
        }
        catch (TimeoutException)
        {
            // The abandoned worker's exception is read so that it does not stay unobserved.
            _ = worker.ContinueWith(t => t.Exception, TaskScheduler.Default);
            // Never entering the lock means another command was still running, so the session is
            // left intact. Entering and then running over the limit means the camera is stuck, and
            // the session is closed so the next photo reconnects.
            if (Volatile.Read(ref entered) == 0)
            {
                if (busyIsNormal) throw new GateBusyException();
                throw new CameraException("Die Nikon ist gerade beschäftigt. Bitte gleich noch einmal versuchen.");
            }
            Close(session, quiet: false);
            throw new CameraException("Die Nikon antwortet nicht. Bitte Kamera aus- und wieder einschalten und dann noch einmal versuchen.");
        }
    }

    /// <summary>
    /// Private marker for "the gate could not be taken in time", so that this case can be filtered
    /// out of the exception wrapping in Run.
    /// </summary>
    private sealed class GateBusyException : Exception
    {
        public GateBusyException() : base("beschäftigt") { }
    }

    /// <summary>
    /// Trennt endgültig. Die Belichtung der Kamera wird zurückgesetzt, das Live-Bild beendet und das
    /// Aufnahmeziel zurückgestellt; danach wird die Verbindung geschlossen.
    /// <para>
    /// Wird die Kamera beim Aufräumen nicht mehr angetroffen, ist sie schon aus.
    /// </para>
    /// </summary>
    public Task DisconnectAsync()
    {
        // Works on a snapshot; a session that is null or already closed leaves nothing to clean
        // up.
        var session = _session;
        if (session is null)
            return Task.CompletedTask;

        return Task.Run(() =>
        {
            // Waits up to CommandTimeout for a running command. If the lock is not free by then,
            // the camera settings are left as they are and only the connection is closed.
            if (Monitor.TryEnter(session.Gate, CommandTimeout))
            {
                try
                {
                    if (!session.Lost)
                    {
                        // The cleanup order is fixed: exposure values first, then live view ends,
                        // then the recording target is set back to the value saved by UseSdram.
                        RestoreExposure(session);
                        EndLive(session);
                        RestoreRecordingMedia(session);
                    }
                }
                catch (Exception ex) when (ex is CameraException or PtpTransportException)
                {
                    // Die Kamera ist schon weg; der Draht räumt sich zu.
                }
                finally
                {
                    Monitor.Exit(session.Gate);
                }
            }
            // Quiet, so a deliberate disconnect never raises Disconnected.
            Close(session, quiet: true);
        });
    }

    /// <summary>
    /// Idempotent: the Interlocked.Exchange on Closed lets only the first caller go on, so the
    /// transport is disposed once and the event fires at most once.
    /// </summary>
    private void Close(Session session, bool quiet)
    {
        if (Interlocked.Exchange(ref session.Closed, 1) == 1) return;

        var wasAlive = !session.Lost;
        session.Lost = true;
        // Clears _session only if it still refers to this session, so a newer session from a
        // reconnect is never removed.
        Interlocked.CompareExchange(ref _session, null, session);

        // Ein noch laufender Befehl darf zuerst fertig werden; danach wird der Draht im Hintergrund geschlossen.
        Task.Run(() =>
        {
            // Waits up to 30 s for a running command to release the gate, and disposes the
            // transport even if the lock never comes free.
            var locked = Monitor.TryEnter(session.Gate, TimeSpan.FromSeconds(30));
            try
            {
                session.Transport.Dispose();
            }
            catch (Exception ex)
            {
                App.LogToFile(ex);
            }
            finally
            {
                if (locked) Monitor.Exit(session.Gate);
            }
        });

        // The event fires only for a session that was alive before this call and only for
        // non-quiet closes, such as a broken wire in Run.
        if (wasAlive && !quiet)
            Disconnected?.Invoke();
    }

    /// <summary>Wiederholt einen Befehl, solange die Kamera „beschäftigt“ meldet (höchstens 15-mal).</summary>
    private static PtpResponse RetryBusy(Func<PtpResponse> call)
    {
        // One first call plus at most 15 retries. A camera that stays busy costs 16 calls and 3 s
        // of sleep, and the last busy response is returned to the caller.
        var response = call();
        for (var attempt = 0; attempt < 15 && response.Code == ResponseDeviceBusy; attempt++)
        {
            Thread.Sleep(200);
            response = call();
        }
        return response;
    }

    /// <summary>Ohne gelesene Befehlsliste wird jeder Befehl versucht.</summary>
    private static bool Supports(Session s, ushort operation)
        => s.Operations.Count == 0 || s.Operations.Contains(operation);

    /// <summary>0x90C8: fragt, bis die Kamera nicht mehr „beschäftigt“ meldet oder die Zeit um ist.</summary>
    private static PtpResponse WaitReady(Session s, TimeSpan timeout)
    {
        // A camera without the ready command counts as ready at once.
        if (!Supports(s, NikonPtpCodes.DeviceReady)) return PtpResponse.Ok;

        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var response = s.Transport.Execute(NikonPtpCodes.DeviceReady, Array.Empty<uint>());
            // A "not supported" reply also counts as ready, so models that reject the command do
            // not stall.
            if (response.Code == ResponseNotSupported) return PtpResponse.Ok;
            // Any code other than busy, including errors, returns at once. Busy is polled every
            // PollInterval until the deadline, and with a zero timeout there is exactly one call.
            if (response.Code != ResponseDeviceBusy || DateTime.UtcNow >= deadline) return response;
            Thread.Sleep(PollInterval);
        }
    }

    /// <summary>Liest die benötigten Einstellungen neu; was nicht lesbar ist, behält den letzten Stand.</summary>
    private static void Refresh(Session s)
    {
        // A new dictionary is built each time. A code that fails now keeps its earlier value, and
        // a code that was never readable stays absent, so Property returns null for it.
        var fresh = new Dictionary<ushort, NikonPtpProperty>();
        foreach (var code in Session.Needed)
        {
            if (s.Transport.Read(NikonPtpCodes.GetDevicePropDesc, new uint[] { code }, out var data).IsOk
                && NikonPtpData.ParseProperty(data) is { } property)
            {
                fresh[code] = property;
                continue;
            }
            if (s.Properties.TryGetValue(code, out var old))
                fresh[code] = old;
        }
        // Replaced as a whole, so readers always see one complete refresh.
        s.Properties = fresh;
    }

    // ----- Live-Bild: 0x9201 beginnen, 0x9203 Bild holen, 0x9202 beenden -------------------------

    public async Task StartLiveViewAsync(CancellationToken cancellationToken = default)
    {
        // Throws when not connected. LiveViewWanted is set before Run, so Frame can start live
        // view later even if this start fails.
        var session = RequireSession();
        session.LiveViewWanted = true;   // auch wenn StartLive selber noch scheitert
        // busyIsNormal is not set, so a held gate becomes a "camera busy" message for the caller.
        await Run(session, CommandTimeout, cancellationToken, s =>
        {
            StartLive(s);
            return true;
        });
    }

    public async Task StopLiveViewAsync(CancellationToken cancellationToken = default)
    {
        // Stopping without a connection is a no-op.
        var session = _session;
        if (session is null || session.Lost) return;
        // Cleared before Run, so GetLiveViewFrameAsync stops asking for frames at once, even while
        // the gate is still held.
        session.LiveViewWanted = false;
        try
        {
            await Run(session, CommandTimeout, cancellationToken, s =>
            {
                EndLive(s);
                return true;
            });
        }
        catch (CameraException)
        {
            // Das Live-Bild muss nicht mehr beendet werden; ein späteres Foto baut den Draht neu auf.
        }
    }

    public async Task<byte[]?> GetLiveViewFrameAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        // No camera command at all while live view is not wanted.
        if (session is null || session.Lost || !session.LiveViewWanted) return null;
        try
        {
            // With busyIsNormal, a gate held by a photo gives null within about the frame timeout.
            // A camera that hangs after the lock was taken still closes the session and throws.
            return await Run(session, FrameTimeout, cancellationToken, Frame, busyIsNormal: true);
        }
        catch (GateBusyException)
        {
            return null;
        }
    }

    /// <summary>
    /// Both the start and the frame command must be allowed; otherwise a single warning is reported
    /// and photos go on without live view.
    /// </summary>
    private static void StartLive(Session s)
    {
        if (!Supports(s, NikonPtpCodes.StartLiveView) || !Supports(s, NikonPtpCodes.GetLiveViewImage))
        {
            ReportLiveView(s, "Diese Nikon liefert über USB kein Live-Bild. Fotos klappen trotzdem.");
            return;
        }

        // Stamped before the attempt, so a failed start also delays Frame's next restart by
        // LiveViewRestartPause.
        s.LastLiveStart = DateTime.UtcNow;
        // The recording target is switched to the buffer before live view starts.
        UseSdram(s);
        var response = RetryBusy(() => s.Transport.Execute(NikonPtpCodes.StartLiveView, Array.Empty<uint>()));
        if (response.IsOk)
        {
            // The ready wait's result is ignored; a successful start command is enough to mark
            // live view as running.
            WaitReady(s, TimeSpan.FromSeconds(5));
            s.LiveViewRunning = true;
            return;
        }

        // On failure, the prohibit condition is read once and, when it has at least 4 bytes, added
        // to the message as a 32-bit hex value.
        s.LiveViewRunning = false;
        var reason = "";
        // 0xD1A4: warum die Kamera das Live-Bild sperrt.
        if (s.Transport.Read(NikonPtpCodes.GetDevicePropValue, new uint[] { NikonPtpCodes.LiveViewProhibitCondition }, out var data).IsOk && data.Length >= 4)
            reason = $", Sperrgrund 0x{BitConverter.ToUInt32(data, 0):X8}";
        // Reported at most once per session through ReportLiveView.
        ReportLiveView(s, "Das Live-Bild der Nikon startet nicht (" + NikonPtpCodes.Describe(response.Code) + reason +
            "). Ist ein Menü offen, der Akku schwach oder die Kamera zu warm? Fotos klappen trotzdem.");
    }

    /// <summary>0xD10B: Aufnahmeziel auf den Zwischenspeicher stellen; der alte Wert wird gemerkt.</summary>
    private static void UseSdram(Session s)
    {
        // Runs once per session. The flag is set first, so a failed read or write is not tried
        // again.
        if (s.RecordingMediaSet) return;
        s.RecordingMediaSet = true;

        if (s.Transport.Read(NikonPtpCodes.GetDevicePropValue, new uint[] { NikonPtpCodes.RecordingMedia }, out var data).IsOk && data.Length >= 1)
        {
            // A camera already set to 1, the value written below, leaves no original value, so
            // nothing is written back on disconnect.
            if (data[0] == 1) return;
            // Only a successful read records an original. If the read fails, 1 is still written,
            // but nothing is restored later.
            s.RecordingMediaOriginal = data[0];
        }
        s.Transport.Write(NikonPtpCodes.SetDevicePropValue, new uint[] { NikonPtpCodes.RecordingMedia }, new byte[] { 1 });
    }

    private static void RestoreRecordingMedia(Session s)
    {
        // Writes back only a value that UseSdram recorded, then clears it, so a second call writes
        // nothing.
        if (s.RecordingMediaOriginal is { } original)
            s.Transport.Write(NikonPtpCodes.SetDevicePropValue, new uint[] { NikonPtpCodes.RecordingMedia }, new[] { original });
        s.RecordingMediaOriginal = null;
    }

    private static void ReportLiveView(Session s, string text)
    {
        // The flag is never reset within a session, so each session shows at most one live view
        // warning.
        if (s.LiveViewReported) return;
        s.LiveViewReported = true;
        App.Report(new FehlerMeldung(FehlerBereich.Kamera, FehlerSchwere.Warnung, text));
    }

    private static void EndLive(Session s)
    {
        // A no-op when live view is not running. The flag is cleared before the command, so a
        // transport error still leaves it false.
        if (!s.LiveViewRunning) return;
        s.LiveViewRunning = false;
        // The reply is ignored; the ready wait gives the camera up to 3 s to leave live view.
        s.Transport.Execute(NikonPtpCodes.EndLiveView, Array.Empty<uint>());
        WaitReady(s, TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Restarts live view when it is not running, but not more often than LiveViewRestartPause.
    /// Example: a start fails at t = 0 s, requests up to t = 2 s return null, and the next request
    /// tries StartLive again.
    /// </summary>
    private static byte[]? Frame(Session s)
    {
        if (!s.LiveViewRunning)
        {
            if (DateTime.UtcNow - s.LastLiveStart < LiveViewRestartPause) return null;
            StartLive(s);
            if (!s.LiveViewRunning) return null;
        }

        var response = s.Transport.Read(NikonPtpCodes.GetLiveViewImage, Array.Empty<uint>(), out var data);
        // On success, the JPEG is taken out of the frame data; any other reply gives no frame.
        if (response.IsOk) return SonyPtpData.ExtractJpeg(data);
        // 0xA00B: das Live-Bild ist nicht mehr an.
        if (response.Code == NikonPtpCodes.NotLiveView) s.LiveViewRunning = false;
        return null;
    }

    // ----- Foto: auslösen, Bilder laden ----------------------------------------------------------

    public async Task TakePictureAsync(string targetPath, CancellationToken cancellationToken = default)
    {
        // Throws when not connected, before the token is checked.
        var session = RequireSession();
        cancellationToken.ThrowIfCancellationRequested();   // einmal abgebrochen, wird kein Foto mehr gemacht

        // Scharfstellen, Auslösung und Download zusammen – nicht abbrechbar, wie bei den anderen Treibern auch.
        var limit = CommandTimeout + FocusWait + DownloadTimeout + TimeSpan.FromSeconds(30);
        // With the defaults the limit is 10 + 3 + 30 + 30 = 73 s. CancellationToken.None means a
        // photo, once started, cannot be abandoned by the caller.
        await Run(session, limit, CancellationToken.None, s =>
        {
            Capture(s, targetPath);
            return true;
        });
    }

    private void Capture(Session s, string target)
    {
        // Files that do not belong to the photo are stored in the hidden folder next to the
        // target.
        var folder = Path.GetDirectoryName(Path.GetFullPath(target))!;
        // Refreshed so the image quality setting used for the RAW+JPEG check below is current.
        Refresh(s);
        // Passing null reads queued events and throws them away, so old "object added" events are
        // not taken for this photo.
        DrainEvents(s, null);

        // Was noch von früher in der Kamera wartet, gehört nicht zu diesem Foto.
        var seen = new HashSet<string>();
        // seen is shared with the download loop, so a leftover is never returned as the new photo.
        // Each Fetch with a zero timeout makes one pass, which empties the buffer one file at a
        // time, for up to eight files.
        for (var i = 0; i < MaxCaptureFiles; i++)
        {
            var leftover = Fetch(s, TimeSpan.Zero, seen);
            if (leftover is null) break;
            SaveIncoming(folder, leftover.Value);
        }

        // 0x90C1: Autofokus.
        if (Supports(s, NikonPtpCodes.AfDrive) && RetryBusy(() => s.Transport.Execute(NikonPtpCodes.AfDrive, Array.Empty<uint>())).IsOk)
            WaitReady(s, FocusWait);

        // If the first capture fails for a reason other than busy or focus while live view is
        // running, live view is ended and the capture is tried once more.
        var response = Shoot(s);
        if (!response.IsOk && response.Code != ResponseDeviceBusy && s.LiveViewRunning && response.Code != NikonPtpCodes.OutOfFocus)
        {
            EndLive(s);
            response = Shoot(s);
        }
        // A busy reply counts as "still working": the download loop below then waits for the file
        // instead of failing.
        if (!response.IsOk && response.Code != ResponseDeviceBusy)
            throw CaptureFailed(response.Code);

        // 0x5004: Bildqualität; 5 bis 8 sind RAW+JPEG.
        var rawPlusJpeg = s.Property(NikonPtpCodes.CompressionSetting)?.Current is >= 5ul and <= 8ul;
        string? saved = null;
        var rawSaved = false;
        // Timeouts per round: up to DownloadTimeout until a JPEG is saved, then 5 s more only in
        // RAW+JPEG mode while no RAW has come, otherwise stop. Example: the NEF comes first (30
        // s), then the JPEG (30 s), and the third round stops.
        for (var i = 0; i < 4; i++)
        {
            var timeout = saved == null ? DownloadTimeout
                : rawPlusJpeg && !rawSaved ? TimeSpan.FromSeconds(5)
                : TimeSpan.Zero;
            if (i > 0 && timeout == TimeSpan.Zero) break;

            var file = Fetch(s, timeout, seen);
            if (file is null) break;

            switch (file.Value.Kind)
            {
                case FileKind.Jpeg:
                    // Only the first JPEG goes to the target path; a later one leaves the switch
                    // and goes to the incoming folder.
                    if (saved == null)
                    {
                        SaveRetry.WriteAtomic("Foto von der Kamera speichern", target, file.Value.Bytes);
                        saved = target;
                        continue;
                    }
                    break;
                case FileKind.Raw:
                    // Each RAW file is saved next to the target with its own extension, and
                    // FreeName avoids overwriting.
                    var rawPath = FreeName(Path.ChangeExtension(target, file.Value.Extension));
                    SaveRetry.WriteAtomic("RAW-Datei speichern", rawPath, file.Value.Bytes);
                    rawSaved = true;
                    continue;
            }
            // Files of other kinds and extra JPEGs land in the hidden folder, so the photo's
            // folder holds only the JPEG and RAW.
            SaveIncoming(folder, file.Value);
        }

        if (saved != null) return;
        // A RAW without a JPEG means the quality setting is wrong, so the session stays open.
        if (rawSaved)
            throw new CameraException("Die Nikon hat nur eine RAW-Datei (NEF) geschickt. Bitte an der Kamera als Bildqualität JPEG oder RAW+JPEG einstellen.");

        // With nothing received, the session is closed quietly, so the next photo builds a new
        // connection.
        Close(s, quiet: true);
        throw new CameraException("Die Nikon hat kein Bild an den PC geschickt. Ist als Bildqualität JPEG (oder RAW+JPEG) eingestellt? Bitte Kamera aus- und wieder einschalten und noch einmal versuchen.");
    }

    /// <summary>0x90C0: Auslösen in den Zwischenspeicher, dann warten, bis die Kamera fertig ist.</summary>
    private static PtpResponse Shoot(Session s)
    {
        // The reply from the ready wait, up to DownloadTimeout, becomes the result, so a camera
        // that stays busy returns busy.
        var response = RetryBusy(() => s.Transport.Execute(NikonPtpCodes.InitiateCaptureRecInSdram, new[] { NikonPtpCodes.CaptureNormal }));
        if (!response.IsOk) return response;
        return WaitReady(s, DownloadTimeout);
    }

    /// <summary>
    /// 0x90C7: liest die wartenden Ereignisse. Neue Dateien (0xC101 im Zwischenspeicher, 0x4002 auf der Karte)
    /// kommen in <paramref name="added"/>.
    /// </summary>
    private static void DrainEvents(Session s, List<uint>? added = null)
    {
        // Reads at most five event batches and stops early on a failed read or an empty batch.
        if (!Supports(s, NikonPtpCodes.GetEvent)) return;

        for (var round = 0; round < 5; round++)
        {
            if (!s.Transport.Read(NikonPtpCodes.GetEvent, Array.Empty<uint>(), out var data).IsOk) return;
            var events = NikonPtpData.ParseEvents(data);
            if (events.Count == 0) return;

            foreach (var (code, parameter) in events)
            {
                // With no list, events are only consumed.
                if (added == null) continue;
                // Buffer events with parameter 0 map to the fixed buffer handle; card events with
                // parameter 0 are ignored.
                if (code == NikonPtpCodes.EventObjectAddedInSdram)
                    added.Add(parameter == 0 ? SdramHandle : parameter);
                else if (code == NikonPtpCodes.EventObjectAdded && parameter != 0)
                    added.Add(parameter);
            }
        }
    }

    /// <summary>
    /// Holt die nächste noch nicht gesehene Datei aus der Kamera. Der Zwischenspeicher wird immer mit
    /// abgefragt; eine von dort geholte Datei wird anschließend in der Kamera gelöscht.
    /// </summary>
    private static CameraFile? Fetch(Session s, TimeSpan timeout, HashSet<string> seen)
    {
        // A zero timeout makes exactly one pass over the handles.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var handles = new List<uint>();
            DrainEvents(s, handles);
            // The buffer handle is checked on every pass even without an event, since that is
            // where captures are written.
            if (!handles.Contains(SdramHandle)) handles.Add(SdramHandle);

            // Distinct drops handles reported more than once.
            foreach (var handle in handles.Distinct())
            {
                // A handle whose info cannot be read, for example an empty buffer, is skipped for
                // this pass.
                if (!s.Transport.Read(NikonPtpCodes.GetObjectInfo, new[] { handle }, out var infoData).IsOk) continue;

                PtpObjectInfo info;
                try
                {
                    info = SonyPtpData.ParseObjectInfo(infoData);
                }
                catch (EndOfStreamException)
                {
                    continue;
                }
                if (info.Size == 0) continue;
                // Name plus size forms the key, so the same file seen again, such as a buffer
                // object not deleted, is skipped.
                if (!seen.Add($"{info.FileName}|{info.Size}")) continue;

                var bytes = Array.Empty<byte>();
                if (!RetryBusy(() => s.Transport.Read(NikonPtpCodes.GetObject, new[] { handle }, out bytes)).IsOk || bytes.Length == 0)
                    continue;

                // The buffer object is deleted only if, after the download, it still has the same
                // name and size. A different file now in the buffer stays there.
                if (handle == SdramHandle && s.Transport.Read(NikonPtpCodes.GetObjectInfo, new[] { handle }, out var againData).IsOk)
                {
                    try
                    {
                        var again = SonyPtpData.ParseObjectInfo(againData);
                        if (again.Size == info.Size && again.FileName == info.FileName)
                            s.Transport.Execute(NikonPtpCodes.DeleteObject, new[] { handle });
                    }
                    catch (EndOfStreamException) { }
                }

                var fileName = Path.GetFileName(info.FileName);
                var extension = Path.GetExtension(fileName).ToUpperInvariant();
                // Content decides first: data starting with FF D8, the JPEG start marker, is a
                // JPEG whatever its name. Otherwise .NEF and .NRW count as RAW.
                var kind = bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? FileKind.Jpeg
                    : extension is ".NEF" or ".NRW" ? FileKind.Raw
                    : FileKind.Other;
                // A missing extension is derived from the kind.
                if (extension.Length == 0)
                {
                    extension = kind switch
                    {
                        FileKind.Jpeg => ".JPG",
                        FileKind.Raw => ".NEF",
                        _ => ".DAT"
                    };
                }
                // JPEG content with another extension gets .JPG. For example, a file named with
                // .TMP but starting with FF D8 is saved as .JPG, while FileName keeps its name.
                if (kind == FileKind.Jpeg && extension is not (".JPG" or ".JPEG"))
                    extension = ".JPG";

                return new CameraFile(bytes, fileName, extension, kind);
            }

            // The deadline is checked only after a full pass, so at least one pass always runs.
            if (DateTime.UtcNow >= deadline) return null;
            Thread.Sleep(PollInterval);
        }
    }

    private static void SaveIncoming(string folder, CameraFile file)
    {
        // The folder is created on first use and marked hidden only on Windows and only when it is
        // created.
        var incoming = Path.Combine(folder, IncomingFolder);
        if (!Directory.Exists(incoming))
        {
            var directory = Directory.CreateDirectory(incoming);
            if (OperatingSystem.IsWindows())
                directory.Attributes |= FileAttributes.Hidden;
        }

        // The camera's file name is kept when present; otherwise a local timestamp plus the
        // extension is used. FreeName then avoids overwriting.
        var name = file.FileName.Length > 0
            ? file.FileName
            : $"Nikon_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}{file.Extension}";
        SaveRetry.WriteAtomic("Bild der Kamera speichern", FreeName(Path.Combine(incoming, name)), file.Bytes);
    }

    private static string FreeName(string path)
    {
        // Example: when IMG.JPG exists, IMG_2.JPG is tried, then IMG_3.JPG, until a free name is
        // found.
        if (!File.Exists(path)) return path;

        var directory = Path.GetDirectoryName(path);
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var number = 2; ; number++)
        {
            var candidate = Path.Combine(directory ?? "", $"{stem}_{number}{extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    // ----- Belichtung ----------------------------------------------------------------------------

    public Task<IReadOnlyList<string>> SetExposureAsync(CameraExposure exposure,
        CancellationToken cancellationToken = default)
    {
        // Not connected returns a one-item problem list instead of throwing.
        var session = _session;
        if (session is null || session.Lost)
            return Task.FromResult<IReadOnlyList<string>>(new[] { "Keine Verbindung zur Kamera." });

        // Bei vielen Zielen lässt sich die Kamera gern ein paar Sekunden Zeit.
        return Run(session, CommandTimeout * 3, cancellationToken, s => SetExposure(s, exposure));
    }

    /// <summary>
    /// Nothing to restore without a live session.
    /// </summary>
    public Task RestoreExposureAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        if (session is null || session.Lost) return Task.CompletedTask;
        return Run(session, CommandTimeout * 3, cancellationToken, s =>
        {
            RestoreExposure(s);
            return true;
        });
    }

    public Task<ExposureChoices?> GetExposureChoicesAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        // A missing session gives null rather than an exception.
        if (session is null || session.Lost) return Task.FromResult<ExposureChoices?>(null);
        return Run<ExposureChoices?>(session, CommandTimeout, cancellationToken, s =>
        {
            // Reads the properties again, so the choices reflect the camera's current mode.
            Refresh(s);
            return Choices(s);
        });
    }

    public Task<CameraExposureState?> GetExposureStateAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        if (session is null || session.Lost) return Task.FromResult<CameraExposureState?>(null);
        return Run<CameraExposureState?>(session, CommandTimeout, cancellationToken, s =>
        {
            Refresh(s);
            // 0x500E: Belichtungsprogramm.
            var mode = s.Property(NikonPtpCodes.ExposureProgramMode);
            // A program mode that could not be read is shown as "Automatik".
            return new CameraExposureState(
                mode is null ? "Automatik" : NikonExposure.Mode(mode.Current),
                Display(ExposureProperty.Iso),
                Display(ExposureProperty.Shutter),
                Display(ExposureProperty.Aperture),
                Display(ExposureProperty.Compensation),
                Choices(s));

            // Null for a setting the camera did not report.
            string? Display(ExposureProperty property)
            {
                var p = s.Property(NikonPtpCodes.PropertyCode(property));
                return p is null ? null : NikonExposure.Label(property, p.Current);
            }
        });
    }

    /// <summary>
    /// For each setting, the camera's own value list is used when it gives labels; otherwise the
    /// standard list from CanonExposure.StandardLabels is used.
    /// </summary>
    private static ExposureChoices Choices(Session s)
    {
        return new ExposureChoices(
            Labels(ExposureProperty.Iso),
            Labels(ExposureProperty.Shutter),
            Labels(ExposureProperty.Aperture),
            Labels(ExposureProperty.Compensation));

        IReadOnlyList<string> Labels(ExposureProperty property)
        {
            var p = s.Property(NikonPtpCodes.PropertyCode(property));
            if (p?.Values is { Count: > 0 })
            {
                var labels = NikonExposure.LabelsFor(property, p.Values);
                if (labels is { Count: > 0 }) return labels;
            }
            return CanonExposure.StandardLabels(property);
        }
    }

    /// <summary>
    /// Returns problem texts instead of throwing. A null wanted value means "go back to the
    /// original", but only for settings this session changed earlier.
    /// </summary>
    private static IReadOnlyList<string> SetExposure(Session s, CameraExposure exposure)
    {
        Refresh(s);
        var problems = new List<string>();
        var failed = false;

        foreach (var (property, wanted) in new[]
                 {
                     (ExposureProperty.Iso, exposure.Iso),
                     (ExposureProperty.Shutter, exposure.Shutter),
                     (ExposureProperty.Aperture, exposure.Aperture),
                     (ExposureProperty.Compensation, exposure.Compensation)
                 })
        {
            var code = NikonPtpCodes.PropertyCode(property);
            var name = CanonExposure.Name(property);
            // A null value for a setting never changed needs no camera access.
            if (wanted == null && !s.ExposureOriginal.ContainsKey(code)) continue;

            var current = s.Property(code);
            // An unreadable setting counts as failed, which later adds the mode hint.
            if (current is null)
            {
                problems.Add(name + " lässt sich an dieser Kamera nicht lesen.");
                failed = true;
                continue;
            }

            ulong target;
            if (wanted == null)
            {
                target = s.ExposureOriginal[code];
            }
            else if (NikonExposure.CodeFor(property, wanted, current.Values) is { } found)
            {
                target = found;
            }
            else
            {
                // A value the camera does not offer is reported but not counted as failed, so no
                // mode hint follows.
                problems.Add(name + " " + wanted + " bietet die Kamera gerade nicht an; es bleibt beim Wert der Kamera.");
                continue;
            }

            // Values are compared by label, not by raw code, so two codes with the same label need
            // no write.
            if (NikonExposure.Label(property, current.Current) == NikonExposure.Label(property, target)) continue;

            // TryAdd keeps the value from before the first change, across any number of calls. It
            // is stored before the write, even if the write then fails.
            s.ExposureOriginal.TryAdd(code, current.Current);
            if (!current.Writable)
            {
                problems.Add(name + " " + (wanted ?? "wie vorher") + " lässt sich gerade nicht setzen.");
                failed = true;
            }
            else if (!SetValue(s, current, target))
            {
                problems.Add(name + " " + (wanted ?? "wie vorher") + " ließ sich nicht setzen.");
                failed = true;
            }
        }

        // The hint about mode M comes first in the list, and only when some write failed and the
        // mode is known and not 1.
        if (failed)
        {
            // 0x500E: Belichtungsprogramm; 1 ist M.
            var mode = s.Property(NikonPtpCodes.ExposureProgramMode);
            if (mode != null && mode.Current != 1)
                problems.Insert(0, "Die Kamera steht nicht im Modus M. Für die Belichtung aus der Software das Moduswahlrad auf M stellen.");
        }
        return problems;
    }

    /// <summary>
    /// Restores each stored original that differs by label; the result of SetValue is ignored, and
    /// the stored originals are always cleared afterwards.
    /// </summary>
    private static void RestoreExposure(Session s)
    {
        if (s.ExposureOriginal.Count > 0)
        {
            Refresh(s);
            foreach (var (code, original) in s.ExposureOriginal)
            {
                // Maps the stored code back to its ExposureProperty for label comparison.
                var property = ExposureProperties.First(p => NikonPtpCodes.PropertyCode(p) == code);
                var current = s.Property(code);
                if (current != null && NikonExposure.Label(property, current.Current) != NikonExposure.Label(property, original))
                    SetValue(s, current, original);
            }
        }
        s.ExposureOriginal.Clear();
    }

    /// <summary>
    /// Returns false when the value cannot be encoded for the property's data type or the write
    /// fails. When the property can be read back, the result is whether it now holds the target;
    /// otherwise a successful write counts as success.
    /// </summary>
    private static bool SetValue(Session s, NikonPtpProperty current, ulong target)
    {
        byte[] data;
        try
        {
            data = SonyPtpData.Encode(current.DataType, target);
        }
        catch (NotSupportedException)
        {
            return false;
        }

        if (!RetryBusy(() => s.Transport.Write(NikonPtpCodes.SetDevicePropValue, new uint[] { current.Code }, data)).IsOk)
            return false;

        if (s.Transport.Read(NikonPtpCodes.GetDevicePropDesc, new uint[] { current.Code }, out var read).IsOk
            && NikonPtpData.ParseProperty(read) is { } fresh)
        {
            // The read-back value replaces the cached one, so later label checks see the real
            // value.
            s.Properties[current.Code] = fresh;
            return fresh.Current == target;
        }
        return true;
    }

    /// <summary>
    /// Blocks for at most five seconds; the disconnect task may still be running when Dispose
    /// returns.
    /// </summary>
    public void Dispose()
    {
        // Wartet höchstens fünf Sekunden; die Verbindung selbst wird im Hintergrund beendet.
        try { DisconnectAsync().Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { /* beendet sich selbst */ }
    }

    /// <summary>
    /// One downloaded file: raw bytes, the camera's file name, the extension chosen in Fetch, and
    /// its kind.
    /// </summary>
    private readonly record struct CameraFile(byte[] Bytes, string FileName, string Extension, FileKind Kind);

    /// <summary>
    /// Decides where Capture saves a file: the target, next to it, or the incoming folder.
    /// </summary>
    private enum FileKind
    {
        Jpeg,
        Raw,
        Other
    }

    /// <summary>Geteilter Zustand der Verbindung; nur unter <see cref="Gate"/> benutzen.</summary>
    private sealed class Session
    {
        /// <summary>
        /// LastLiveStart starts at MinValue, so the first restart in Frame is not delayed. An empty
        /// Operations set means every command is allowed.
        /// </summary>
        public Session(ISonyPtpTransport transport)
        {
            Transport = transport;
            Gate = new object();
            LastLiveStart = DateTime.MinValue;
            Operations = new HashSet<ushort>();
            Properties = new Dictionary<ushort, NikonPtpProperty>();
            ExposureOriginal = new Dictionary<ushort, ulong>();
        }

        public ISonyPtpTransport Transport { get; }

        /// <summary>Alle PTP-Befehle dieser Sitzung laufen nacheinander; das verhindert verschachtelte Antwortpaare.</summary>
        public object Gate { get; }

        /// <summary>Die Verbindung ist beendet oder abgerissen.</summary>
        public volatile bool Lost;
        /// <summary>Die Fotobox möchte gerade ein Live-Bild.</summary>
        public volatile bool LiveViewWanted;
        /// <summary>
        /// Not volatile; these fields are only touched by code running under Gate.
        /// </summary>
        public bool LiveViewRunning;
        public bool LiveViewReported;
        public bool RecordingMediaSet;
        /// <summary>Das Aufnahmeziel vor dem Umstellen auf den Zwischenspeicher.</summary>
        public byte? RecordingMediaOriginal;
        /// <summary>
        /// Time of the last live view start attempt, whether it succeeded or not.
        /// </summary>
        public DateTime LastLiveStart;

        /// <summary>1, sobald die Sitzung geschlossen wurde.</summary>
        public int Closed;

        /// <summary>Die Befehle, die die Kamera laut Geräteinfo kennt.</summary>
        public HashSet<ushort> Operations;
        /// <summary>Der zuletzt gelesene Stand der Einstellungen, nach Code.</summary>
        public Dictionary<ushort, NikonPtpProperty> Properties;

        /// <summary>Die ursprünglichen Belichtungswerte, bevor die Fotobox sie geändert hat.</summary>
        public Dictionary<ushort, ulong> ExposureOriginal { get; }

        /// <summary>
        /// Null for a code that has never been read successfully.
        /// </summary>
        public NikonPtpProperty? Property(ushort code) => Properties.GetValueOrDefault(code);

        /// <summary>Bildqualität, Belichtungsprogramm, ISO, Verschlusszeit, Blende, Belichtungskorrektur.</summary>
        public static readonly ushort[] Needed = { NikonPtpCodes.CompressionSetting, NikonPtpCodes.ExposureProgramMode, NikonPtpCodes.ExposureIndex, NikonPtpCodes.ShutterSpeed, NikonPtpCodes.FNumber, NikonPtpCodes.ExposureBiasCompensation };
    }
}
