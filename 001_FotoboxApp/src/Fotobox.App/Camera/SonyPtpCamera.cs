/*
 * Controls a Sony camera over PTP remote control. ConnectAsync opens a transport and runs the
 * handshake in the background. Every later command goes through Run, which serialises access on
 * the session's Gate lock with timeouts and turns transport failures into a closed session plus a
 * CameraException. A capture half-presses and fires the shutter, then polls the camera's property
 * list until files are offered and downloads them: the first JPEG goes to the target path, RAW
 * files go next to it, and everything else goes into the hidden incoming folder. Exposure changes
 * record each property's value from before the first change in the session, so RestoreExposure,
 * which also runs on disconnect, can set them back. The current Session is shared state that a
 * connect publishes and Close clears, and Close acts at most once per session.
 */
using Fotobox.Core;

namespace Fotobox.App.Camera;

/// <summary>
/// Steuert Sony-Kameras über die PTP-Fernsteuerung („PC-Fernsteuerung“).
/// Aufnahmen kommen als JPEG an den Zielpfad, RAW-Dateien daneben, alles andere
/// in einen versteckten Eingangsordner.
/// </summary>
public sealed class SonyPtpCamera : ICamera
{
    /// <summary>
    /// Replaced by the model name once a handshake succeeds.
    /// </summary>
    public string DisplayName { get; private set; } = "Sony über PC-Fernsteuerung";

    /// <summary>
    /// Appended to most connection and timeout error messages so the user sees which camera
    /// settings are needed.
    /// </summary>
    public const string ModeHint =
        "An der Kamera „USB-Verbindung“ auf „PC-Fernsteuerung“ stellen "
        + "(bei manchen Modellen zusätzlich „USB-LUN-Einstellung: Einzeln“), "
        + "Moduswahlrad auf M, A, S oder P. Dann Kamera aus- und wieder einschalten. "
        + "Am besten mit Netzteil bzw. Akku-Dummy.";

    /// <summary>Hinweis für die Adminseite.</summary>
    public const string AdminHint =
        "Ältere Sony wie Alpha 6000, 6300, 6400 oder 7 III laufen ohne Sony-Treiber "
        + "über „PC-Fernsteuerung“: an der Kamera „USB-Verbindung“ auf „PC-Fernsteuerung“ "
        + "stellen (manche Modelle zusätzlich „USB-LUN-Einstellung: Einzeln“), "
        + "Moduswahlrad auf M, A, S oder P. Netzteil bzw. Akku-Dummy empfohlen.";

    /// <summary>
    /// Created below the folder of the capture target by SaveIncoming.
    /// </summary>
    public const string IncomingFolder = ".sony-eingang";

    private const ushort OperationGetObject = SonyPtpCodes.GetObject;
    private const ushort OperationConnect = SonyPtpCodes.SdioConnect;
    private const ushort PropCompression = SonyPtpCodes.ImageQuality;
    private const ushort PropExposureMode = SonyPtpCodes.ExposureProgramMode;
    private const ushort FormatSonyRaw = SonyPtpCodes.FormatArw;
    /// <summary>
    /// SetExposure treats any other current exposure-mode value as "not in M" and then puts a mode
    /// warning in front of its failures.
    /// </summary>
    private const ulong ExposureModeManual = 1;

    /// <summary>
    /// When this is null, ConnectCore falls back to the Windows WPD device list, and on other
    /// systems it throws.
    /// </summary>
    private readonly Func<ISonyPtpDevices> _devicesFactory;
    private readonly Func<bool> _noticeAccepted;
    /// <summary>
    /// Created on the first connect attempt and reused for every later reconnect.
    /// </summary>
    private ISonyPtpDevices? _devices;
    /// <summary>
    /// Null before the first successful handshake and after Close. It is read by UI-facing calls
    /// and written from background tasks.
    /// </summary>
    private volatile Session? _session;
    /// <summary>
    /// Records the path and UTC time of the last saved JPEG, so that DrainLeftovers can place a
    /// late-arriving RAW next to it within RawGrace.
    /// </summary>
    private (string Path, DateTime At)? _lastPhoto;

    /// <param name="noticeAccepted">Sagt, ob der Hinweistext schon bestätigt wurde.</param>
    public SonyPtpCamera(Func<ISonyPtpDevices>? devices = null, Func<bool>? noticeAccepted = null)
    {
        _devicesFactory = devices;
        // ohne eine Abfrage (Tests) gilt der Hinweis als bestätigt
        _noticeAccepted = noticeAccepted ?? (() => true);
    }

    /// <summary>Wahr, wenn die Kamera erkannt ist, der Hinweistext aber noch nicht bestätigt wurde.</summary>
    public bool NoticePending { get; private set; }

    /// <summary>Wahr, solange die Verbindung zur Kamera steht.</summary>
    public bool IsConnected => _session is { Lost: false };

    /// <summary>
    /// These three settings are static, so they apply to every instance. TakePictureAsync adds them
    /// into its overall limit: with the defaults, 10 + 1.2 + 30 + 30 gives 71.2 s.
    /// </summary>
    public static TimeSpan FocusWait { get; set; } = TimeSpan.FromMilliseconds(1200);
    public static TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// ConnectTimeout bounds only the wait for ConnectCore, and the connect attempt itself is not
    /// stopped when it expires.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The short live-view limit keeps a busy camera from stalling the preview loop.
    /// </summary>
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// A RAW that arrives before the next capture counts as belonging to the last photo only within
    /// this time after that photo was saved.
    /// </summary>
    private static readonly TimeSpan RawGrace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// RestoreExposure maps a stored property code back to its ExposureProperty through this array,
    /// and First throws if no entry matches.
    /// </summary>
    private static readonly ExposureProperty[] ExposureProperties =
    [
        ExposureProperty.Iso, ExposureProperty.Shutter, ExposureProperty.Aperture, ExposureProperty.Compensation,
    ];

    /// <summary>
    /// Raised by Close only when a session that was not already lost ends without the quiet flag.
    /// </summary>
    public event Action? Disconnected;

    /// <summary>
    /// Returns at once when a live session exists. Otherwise it waits at most ConnectTimeout or
    /// until cancellation for the background connect.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (IsConnected)
        {
            return;
        }

        // Starts with CancellationToken.None, so a timeout or cancellation only stops the waiting.
        // The attempt keeps running and may still publish a session later.
        var connect = Task.Run(ConnectCore, CancellationToken.None);
        try
        {
            // A cancellation surfaces here as OperationCanceledException and is not converted.
            await connect.WaitAsync(ConnectTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            // Fehler des weiterlaufenden Versuchs beobachten, damit er nicht unbemerkt bleibt.
            _ = connect.ContinueWith(
                static t => t.Exception,
                TaskScheduler.Default);
            throw new CameraException("Die Sony-Kamera antwortet nicht. " + ModeHint);
        }
    }

    /// <summary>
    /// Does nothing when no session is published. Otherwise it restores the exposure and closes the
    /// session on a pool thread.
    /// </summary>
    public Task DisconnectAsync()
    {
        var session = _session;
        if (session is null)
        {
            return Task.CompletedTask;
        }

        // Restoring happens only if the gate can be taken within CommandTimeout. Camera and
        // transport errors are swallowed, so Close always follows.
        return Task.Run(() =>
        {
            // noch einmal im Originalzustand, die Werte gehören der Kamera
            if (Monitor.TryEnter(session.Gate, CommandTimeout))
            {
                try
                {
                    if (!session.Lost)
                    {
                        RestoreExposure(session);
                    }
                }
                catch (CameraException)
                {
                }
                catch (PtpTransportException)
                {
                }
                finally
                {
                    Monitor.Exit(session.Gate);
                }
            }

            // The quiet flag suppresses Disconnected, because this end of the session was
            // requested.
            Close(session, quiet: true);
        });
    }

    /// <summary>Live-Anzeige zuschalten.</summary>
    public Task StartLiveViewAsync(CancellationToken cancellationToken = default)
    {
        // Throws CameraException without a live session. It only sets a flag, and frames are
        // pulled by GetLiveViewFrameAsync.
        RequireSession().LiveView = true;
        return Task.CompletedTask;
    }

    public Task StopLiveViewAsync(CancellationToken cancellationToken = default)
    {
        // Tolerates a missing session, so stopping after a lost connection is harmless.
        if (_session is { } session)
        {
            session.LiveView = false;
        }
        return Task.CompletedTask;
    }

    /// <summary>Nächstes Vorschauframe; null, solange die Kamera keines liefert oder beschäftigt ist.</summary>
    public async Task<byte[]?> GetLiveViewFrameAsync(CancellationToken cancellationToken = default)
    {
        // The session is copied to a local once, so the checks and the command act on the same
        // session even if Close runs meanwhile.
        var session = _session;
        if (session is null || session.Lost || !session.LiveView)
        {
            return null;
        }

        try
        {
            // With busyIsNormal, a gate held by a capture or exposure change gives a null frame
            // instead of an error. A non-OK read also gives null.
            return await Run(session, FrameTimeout, cancellationToken, session =>
            {
                // Reads the live-view object handle; ExtractJpeg takes the preview JPEG out of the
                // returned data.
                var response = session.Transport.Read(OperationGetObject, [PtpCodes.HandleLiveView], out var data);
                return response.IsOk ? SonyPtpData.ExtractJpeg(data) : null;
            }, busyIsNormal: true);
        }
        catch (GateBusyException)
        {
            // Run rethrows GateBusyException only because busyIsNormal is true here.
            return null;
        }
    }

    public async Task TakePictureAsync(string targetPath, CancellationToken cancellationToken = default)
    {
        // The session is checked before anything else, so calling without a connection throws at
        // once.
        var session = RequireSession();
        cancellationToken.ThrowIfCancellationRequested();
        // The same limit applies first to waiting for the gate and then to waiting for the result.
        var limit = CommandTimeout + FocusWait + DownloadTimeout + TimeSpan.FromSeconds(30);

        // Cancellation is checked only before the start. Once queued, a capture is not abandoned,
        // so the shutter and download sequence are not cut in half.
        await Run(session, limit, CancellationToken.None, session =>
        {
            Capture(session, targetPath);
            return true;
        });
    }

    public Task<IReadOnlyList<string>> SetExposureAsync(CameraExposure exposure, CancellationToken cancellationToken = default)
    {
        var session = _session;
        // Without a connection, it returns a one-message failure list instead of throwing.
        return session is { Lost: false }
            ? Run(session, CommandTimeout * 3, cancellationToken, session => SetExposure(session, exposure))
            : Task.FromResult<IReadOnlyList<string>>(["Keine Verbindung zur Kamera."]);
    }

    public Task RestoreExposureAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        // Without a connection, there is nothing to restore, and the original values recorded for
        // the lost session are not used again.
        return session is { Lost: false }
            ? Run(session, CommandTimeout * 3, cancellationToken, session =>
            {
                RestoreExposure(session);
                return true;
            })
            : Task.CompletedTask;
    }

    public Task<ExposureChoices?> GetExposureChoicesAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        // Refreshes the properties first, so the choices reflect the values the camera offers
        // right now.
        return session is { Lost: false }
            ? Run<ExposureChoices?>(session, CommandTimeout, cancellationToken, session =>
            {
                Refresh(session);
                return Choices(session);
            })
            : Task.FromResult<ExposureChoices?>(null);
    }

    public Task<CameraExposureState?> GetExposureStateAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        return session is { Lost: false }
            ? Run<CameraExposureState?>(session, CommandTimeout, cancellationToken, session =>
            {
                Refresh(session);
                // Gives null when the camera did not report the property, so the UI can show the
                // value as unknown.
                string? Label(ExposureProperty property)
                {
                    var value = session.Property(SonyPtpCodes.PropertyCode(property));
                    return value is null ? null : SonyExposure.Label(property, value.Current);
                }

                // When the camera reports no exposure mode, the mode is shown as "Automatik".
                var mode = session.Property(PropExposureMode);
                return new CameraExposureState(
                    mode is null ? "Automatik" : SonyExposure.Mode(mode.Current),
                    Label(ExposureProperty.Iso),
                    Label(ExposureProperty.Shutter),
                    Label(ExposureProperty.Aperture),
                    Label(ExposureProperty.Compensation),
                    Choices(session));
            })
            : Task.FromResult<CameraExposureState?>(null);
    }

    /// <summary>
    /// Blocks for at most 5 s. If Wait times out, the close continues in the background.
    /// </summary>
    public void Dispose()
    {
        try
        {
            DisconnectAsync().Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// The NoCameraFound flag marks this message apart from the other connection errors.
    /// </summary>
    private static CameraException NoCamera() =>
        new("Auch über PC-Fernsteuerung keine Sony gefunden.") { NoCameraFound = true };

    private static CameraException NotAnswering(string detail) =>
        new("Sony-Kamera per USB erkannt, sie antwortet aber nicht ("
            + detail + "). " + ModeHint);

    /// <summary>
    /// Runs on a pool thread. It chooses the device source, finds a PTP device, checks the notice,
    /// opens the transport, runs the handshake and only then publishes the session.
    /// </summary>
    private void ConnectCore()
    {
        if (IsConnected)
        {
            return;
        }

        // The device source is created once and then kept, even if this connect attempt fails
        // later.
        if (_devices is null)
        {
            if (_devicesFactory is not null)
            {
                _devices = _devicesFactory();
            }
            else if (OperatingSystem.IsWindows())
            {
                _devices = new SonyWpdDevices("vid_054c", "ven_sony", "Sony");
            }
            else
            {
                throw new CameraException("Die Sony-PC-Fernsteuerung gibt es nur unter Windows.") { NoCameraFound = true };
            }
        }

        var devices = _devices.Find();
        // Only the Ptp kind can be remote-controlled. If only other kinds are found, the camera is
        // attached in a storage mode, which gets its own message.
        var device = devices.FirstOrDefault(d => d.Kind == SonyUsbKind.Ptp);
        if (device is null)
        {
            // als Speicherstick an der Kamera bietet sie die Steuerung nicht an
            throw devices.Count > 0
                ? new CameraException("Die Sony-Kamera ist als USB-Laufwerk angeschlossen, so "
                    + "lässt sie sich nicht steuern. " + ModeHint)
                : NoCamera();
        }

        // Ohne bestätigten Hinweistext keine Verbindung.
        if (!_noticeAccepted())
        {
            // Stays true until a later attempt finds the notice accepted, and the transport is not
            // opened before that.
            NoticePending = true;
            throw new CameraException("Sony-Kamera erkannt. Vor der ersten Nutzung bitte einmal unter "
                + "Einstellungen › Kamera den Hinweis von Sony lesen und mit „Verstanden“ bestätigen.");
        }
        NoticePending = false;

        ISonyPtpTransport transport;
        try
        {
            // Opening fails while another program holds the camera, and the message points to
            // that.
            transport = _devices.Open(device);
        }
        catch (PtpTransportException error)
        {
            throw new CameraException(
                "Die Sony-Kamera lässt sich nicht öffnen. Läuft ein anderes Programm mit der Kamera (z. B. Imaging Edge)? "
                + "Dann dieses schließen und die Kamera aus- und wieder einschalten (" + error.Message + ").", error);
        }

        // The session is published only after the handshake, so IsConnected stays false during the
        // handshake and a failed handshake leaves no session behind.
        var session = new Session(transport);
        try
        {
            var model = Handshake(session, device.Model);
            DisplayName = "Sony " + SonyModels.DisplayName(model) + " · PC-Fernsteuerung";
            _session = session;
        }
        catch (PtpTransportException error)
        {
            // No Session has been published yet, so no Close will dispose this transport, and it
            // is disposed here on every failure.
            transport.Dispose();
            // Transport errors become NotAnswering with the mode hint. Camera errors such as the
            // wrong-USB-mode check are rethrown unchanged below.
            throw NotAnswering(error.Message);
        }
        catch
        {
            transport.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Anmeldung an der Kamera: Geräteinfo lesen, Verbindungsphasen 1 und 2,
    /// Erweiterungs-Geräteinfo, Verbindungsphase 3, dann kurz warten, bis die
    /// Kamera ihre Eigenschaften liefert. Gibt das Modell zurück.
    /// </summary>
    private static string Handshake(Session s, string model)
    {
        byte[] data = [];
        PtpResponse response;
        try
        {
            // A failing device-info read is logged and treated like "not supported", so the
            // handshake goes on with the model reported by USB.
            response = s.Transport.Read(PtpCodes.OperationGetDeviceInfo, [], out data);
        }
        catch (PtpTransportException ex)
        {
            App.LogToFile(ex);
            response = new PtpResponse(SonyPtpCodes.ResponseNotSupported, []);
        }
        if (response.IsOk)
        {
            try
            {
                var info = SonyPtpData.ParseDeviceInfo(data);
                // An empty model string keeps the name from USB enumeration.
                if (info.Model.Length > 0)
                {
                    model = info.Model;
                }
                // An empty operation list proves nothing and is accepted. Only a list that lacks
                // the connect operation is rejected as the wrong mode, and truncated device info
                // is ignored.
                if (info.Operations.Count > 0
                    && !info.Operations.Contains(OperationConnect))
                {
                    throw new CameraException(
                        "Die Sony-Kamera steht im falschen USB-Modus (z. B. „MTP“). " + ModeHint);
                }
            }
            catch (EndOfStreamException)
            {
            }
        }

        // Verbindungsphasen 1 und 2, dann die Erweiterungs-Geräteinfo in der ersten
        // Version, die die Kamera annimmt.
        Connect(s, 1);
        // The three connection phases must run in order 1, 2, extended info, 3, and a failure in
        // any phase ends the handshake with NotAnswering.
        Connect(s, 2);
        IReadOnlyCollection<ushort>? operations = null;
        // Tries each version in the order of SonyPtpCodes.SdioVersions with busy retries. The
        // first OK reply wins, and if no version answers, the handshake fails.
        foreach (var version in SonyPtpCodes.SdioVersions)
        {
            if (RetryBusy(() => s.Transport.Read(SonyPtpCodes.OperationGetExtDeviceInfo, [version], out data)).IsOk)
            {
                operations = SonyPtpData.ParseExtDeviceInfo(data);
                break;
            }
        }
        // The parsed operation list is not used further; it only serves to prove that the extended
        // info was received.
        _ = operations
            ?? throw NotAnswering("keine Erweiterungs-Geräteinfo");

        Connect(s, 3);

        // Bis zu drei Sekunden warten, bis die Kamera ihre Eigenschaften liefert.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        // Refreshes at least once. If the camera still reports no properties after 3 s, the
        // handshake succeeds anyway with an empty property list.
        while (true)
        {
            Refresh(s);
            if (s.Properties.Count > 0 || DateTime.UtcNow > deadline)
            {
                break;
            }
            Thread.Sleep(PollInterval);
        }
        return model;
    }

    /// <summary>
    /// Sends the connect operation with the phase and two zero parameters, and retries while the
    /// camera is busy. A non-OK reply throws with the described response code.
    /// </summary>
    private static void Connect(Session s, uint phase)
    {
        var response = RetryBusy(() => s.Transport.Read(OperationConnect, [phase, 0, 0], out _));
        if (!response.IsOk)
        {
            throw NotAnswering($"Verbindungsphase {phase}: {SonyPtpCodes.Describe(response.Code)}");
        }
    }

    /// <summary>
    /// Treats a session that is marked lost the same as no session.
    /// </summary>
    private Session RequireSession() =>
        _session is { Lost: false } session
            ? session
            : throw new CameraException("Keine Verbindung zur Kamera.");

    /// <summary>
    /// Signals that the gate could not be taken within the limit. It leaves Run only for callers
    /// that pass busyIsNormal.
    /// </summary>
    private sealed class GateBusyException : Exception
    {
        public GateBusyException() : base("beschäftigt")
        {
        }
    }

    /// <summary>
    /// Führt einen Kamerabefehl im Hintergrund unter der Sperre der Sitzung aus und
    /// wartet höchstens `limit` auf die Sperre und danach `limit` (plus eine Sekunde) auf das Ergebnis.
    /// </summary>
    private async Task<T> Run<T>(
        Session session,
        TimeSpan limit,
        CancellationToken cancellationToken,
        Func<Session, T> work,
        bool busyIsNormal = false)
    {
        // ein Zugriff darf die Oberfläche nicht dauerhaft einsperren
        var entered = 0;
        // Completed once the gate is held. Continuations run asynchronously, so the awaiting code
        // never runs inline on the worker thread that holds the lock.
        var entrySignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The work runs on a pool thread with CancellationToken.None, so a cancelled or timed-out
        // wait leaves it running until it releases the gate.
        var worker = Task.Run(() =>
        {
            if (!Monitor.TryEnter(session.Gate, limit))
            {
                throw new GateBusyException();
            }
            // Records that the gate was taken, so a timeout can be told apart: a busy gate leaves
            // the session open, while a hung command closes it.
            Volatile.Write(ref entered, 1);
            entrySignal.TrySetResult();
            try
            {
                // Checked after taking the lock, because Close may have marked the session lost
                // while this call was waiting.
                if (session.Lost)
                {
                    throw new CameraException("Keine Verbindung zur Kamera.");
                }
                return work(session);
            }
            catch (PtpTransportException error)
            {
                // Any transport error closes the session non-quietly, which raises Disconnected,
                // and clears it, so the next use needs a new ConnectAsync.
                Close(session, quiet: false);
                throw new CameraException("Die Verbindung zur Sony-Kamera ist abgerissen "
                    + "(Kabel, ausgeschaltet oder eingeschlafen). Beim nächsten Foto verbindet "
                    + "die Fotobox neu. (" + error.Message + ")", error);
            }
            catch (Exception error) when (error is not (CameraException or GateBusyException or OperationCanceledException))
            {
                throw new CameraException("Kamerafehler: " + error.Message, error);
            }
            finally
            {
                Monitor.Exit(session.Gate);
            }
        }, CancellationToken.None);

        try
        {
            // Waits in two stages, each bounded by limit plus 1 s: first until the gate is taken
            // or the worker ends, then for the result. With CommandTimeout, that is up to 11 s for
            // each stage.
            await Task.WhenAny(entrySignal.Task, worker).WaitAsync(limit + TimeSpan.FromSeconds(1), cancellationToken);
            return await worker.WaitAsync(limit + TimeSpan.FromSeconds(1), cancellationToken);
        }
        catch (GateBusyException) when (!busyIsNormal)
        {
            throw new CameraException("Die Sony-Kamera ist gerade beschäftigt. Bitte gleich noch einmal versuchen.");
        }
        catch (TimeoutException)
        {
            // Observes the abandoned worker, so its later exception is not left unobserved.
            _ = worker.ContinueWith(static t => t.Exception, TaskScheduler.Default);
            // war die Kamera zu beschäftigt, ist die Verbindung sonst heil: nur dieses
            // eine Vorhaben geht nicht, der nächste Zugriff probiert es erneut
            if (Volatile.Read(ref entered) == 0)
            {
                if (busyIsNormal)
                {
                    throw new GateBusyException();
                }
                throw new CameraException("Die Sony-Kamera ist gerade beschäftigt. Bitte gleich noch einmal versuchen.");
            }
            // The gate was taken but the command did not finish in time, so the camera is treated
            // as hung and the session is closed non-quietly.
            Close(session, quiet: false);
            throw new CameraException(
                "Die Sony-Kamera antwortet nicht. Bitte Kamera aus- und wieder einschalten und dann noch einmal versuchen.");
        }
    }

    /// <summary>
    /// Trennt die Sitzung genau einmal und meldet den Verlust, wenn er nicht gewollt war.
    /// </summary>
    private void Close(Session session, bool quiet)
    {
        // The atomic swap lets only the first caller go on, so Disconnected fires at most once and
        // the transport is disposed only once.
        if (Interlocked.Exchange(ref session.Closed, 1) == 1)
        {
            return;
        }
        // Read before Lost is set, so Disconnected fires only if this call is the one that ends a
        // working session.
        var wasConnected = !session.Lost;
        session.Lost = true;
        // Clears _session only if it still refers to this session, so a newer session from a
        // reconnect is left untouched.
        _ = Interlocked.CompareExchange(ref _session, null, session);

        // Schließen im Hintergrund, höchstens 30 s auf einen laufenden Befehl warten.
        _ = Task.Run(() =>
        {
            // Waits up to 30 s for a running command to release the gate, then disposes the
            // transport even without the lock. Errors are logged, not thrown.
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
                if (locked)
                {
                    Monitor.Exit(session.Gate);
                }
            }
        });

        if (wasConnected && !quiet)
        {
            Disconnected?.Invoke();
        }
    }

    /// <summary>Meldet die Kamera „belegt“, den Befehl bis zu 15-mal im Abstand von 200 ms wiederholen.</summary>
    private static PtpResponse RetryBusy(Func<PtpResponse> call)
    {
        // Makes at most 16 calls in total, sleeping 200 ms after each busy reply, which is about 3
        // s of waiting. Any non-busy code, including an error, is returned at once.
        var response = call();
        for (var attempt = 0; attempt < 15 && response.Code == SonyPtpCodes.ResponseDeviceBusy; attempt++)
        {
            Thread.Sleep(200);
            response = call();
        }
        return response;
    }

    /// <summary>Eigenschaften der Kamera neu holen: alle auf einmal oder, an den Kameras ohne diesen Befehl, einzeln.</summary>
    private static void Refresh(Session s)
    {
        // SingleProperties is sticky: after one "not supported" reply, every later refresh in this
        // session reads the properties one by one.
        if (!s.SingleProperties)
        {
            var all = s.Transport.Read(SonyPtpCodes.OperationGetAllProperties, [], out var data);
            if (all.IsOk)
            {
                // Replaces the whole dictionary, so properties missing from the new reply
                // disappear from the cache.
                s.Properties = SonyPtpData.ParseAllProperties(data);
                return;
            }
            else if (all.Code == SonyPtpCodes.ResponseNotSupported)
            {
                s.SingleProperties = true;
            }
            else
            {
                // Die Kamera ist gerade beschäftigt oder antwortet fehlerhaft;
                // der letzte bekannte Stand bleibt.
                return;
            }
        }

        // Reads only the codes in Session.Needed. Properties that fail to read or parse are left
        // out of the rebuilt dictionary.
        var collected = new Dictionary<ushort, SonyPtpProperty>();
        foreach (var code in Session.Needed)
        {
            if (s.Transport.Read(SonyPtpCodes.OperationGetProperty, [code], out var data).IsOk)
            {
                var property = SonyPtpData.ParseProperty(data);
                if (property is not null)
                {
                    collected[code] = property;
                }
            }
        }
        s.Properties = collected;
    }

    /// <summary>
    /// Writes the button state as the two bytes that BitConverter gives for a ushort.
    /// </summary>
    private static PtpResponse Button(Session s, ushort button, ushort state) =>
        s.Transport.Write(SonyPtpCodes.OperationButton, [button], BitConverter.GetBytes(state));

    private void Capture(Session s, string target)
    {
        // The folder of the full target path later receives the incoming folder for stray files.
        var folder = Path.GetDirectoryName(Path.GetFullPath(target))!;
        // The refresh must come first, because DrainLeftovers decides from the cached pending
        // count whether old files are waiting.
        Refresh(s);
        DrainLeftovers(s, folder);

        // Erst halb drücken und auf die Scharfstellung warten, dann auslösen.
        var focused = RetryBusy(() => Button(s, SonyPtpCodes.ButtonS1, SonyPtpCodes.ButtonDown)).IsOk;
        if (focused)
        {
            WaitForFocus(s);
        }

        try
        {
            var shutter = RetryBusy(() => Button(s, SonyPtpCodes.ButtonS2, SonyPtpCodes.ButtonDown));
            // Keeps a short press between shutter down and up.
            Thread.Sleep(50);
            // das Freigeben muss ankommen, sonst läuft eine Serie beim ersten Foto fest
            RetryBusy(() => Button(s, SonyPtpCodes.ButtonS2, SonyPtpCodes.ButtonUp));
            // The result is checked only after the release, so the release is sent even when the
            // press failed.
            if (!shutter.IsOk)
            {
                throw new CameraException("Auslösen fehlgeschlagen (Sony-Kamera meldet: "
                    + SonyPtpCodes.Describe(shutter.Code) + "). Steht das Moduswahlrad auf "
                    + "M, A, S oder P und ist kein Menü offen?");
            }
        }
        finally
        {
            // The half-press is released even if firing failed, and the reply to the release is
            // ignored.
            if (focused)
            {
                Button(s, SonyPtpCodes.ButtonS1, SonyPtpCodes.ButtonUp);
            }
        }

        var objects = WaitForObjects(s, DownloadTimeout);
        if (objects == 0)
        {
            // Closes quietly without raising Disconnected. The session is gone afterwards, so the
            // next capture needs a new ConnectAsync.
            Close(s, quiet: true);
            throw new CameraException("Die Sony-Kamera hat kein Bild an den PC geschickt. Ist das "
                + "Dateiformat JPEG (oder RAW+JPEG) und, falls die Kamera das kennt, das "
                + "Speicherziel „PC“ eingestellt?");
        }

        // Uses the cached image-quality property, and a missing property means no RAW is expected.
        var rawPossible = s.Property(PropCompression) is { } quality
            && (quality.Current & 16) != 0;   // Bit 4: RAW in der Bildqualität
        var saved = false;
        var rawSaved = false;
        string? heifName = null;
        // At most four files are downloaded per capture.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var file = Fetch(s);
            if (file is null)
            {
                break;
            }
            switch (file.Value.Kind)
            {
                // Only the first JPEG goes to the target path. Any later JPEG falls to the default
                // case and lands in the incoming folder.
                case FileKind.Jpeg when !saved:
                    SaveRetry.WriteAtomic("Foto von der Kamera speichern", target, file.Value.Bytes);
                    saved = true;
                    _lastPhoto = (target, DateTime.UtcNow);
                    break;
                case FileKind.Raw:
                    // RAW neben das Foto legen
                    var rawFile = FreeName(Path.ChangeExtension(target, file.Value.Extension));
                    SaveRetry.WriteAtomic("RAW-Datei speichern", rawFile, file.Value.Bytes);
                    rawSaved = true;
                    break;
                case FileKind.Heif:
                    // HEIF beiseitelegen und merken
                    heifName = SaveIncoming(folder, file.Value);
                    break;
                default:
                    SaveIncoming(folder, file.Value);
                    break;
            }

            // Fehlt das Foto noch oder steht das RAW aus, kurz auf die nächste Datei warten
            var rawFollows = rawPossible && !rawSaved;
            // Waits 5 s while the JPEG is missing, 3 s when the JPEG is saved but a RAW may still
            // come, and otherwise zero, which still checks once for a file already offered.
            var wait = !saved || rawFollows ? TimeSpan.FromSeconds(saved ? 3 : 5) : TimeSpan.Zero;
            if (WaitForObjects(s, wait) == 0)
            {
                break;
            }
        }
        if (saved)
        {
            return;
        }
        // HEIF is reported before the RAW-only case, because the HEIF format setting explains the
        // missing JPEG.
        if (heifName is not null)
        {
            throw new CameraException("Die Sony-Kamera speichert im Format HEIF. "
                + "Bitte an der Kamera als Dateiformat JPEG (oder RAW+JPEG) einstellen.");
        }
        throw new CameraException(rawSaved
            ? "Die Sony-Kamera hat nur eine RAW-Datei geschickt. Bitte an der Kamera als Dateiformat JPEG oder RAW+JPEG einstellen."
            : "Das Foto kam nicht vollständig von der Kamera. Bitte noch einmal versuchen.");
    }

    /// <summary>Wartet höchstens FocusWait, bis die Kamera eine Scharfstellung meldet.</summary>
    private static void WaitForFocus(Session s)
    {
        // Returns as soon as the focus indication reaches FocusLocked or higher. If the time runs
        // out, it returns silently and the shot still fires.
        var until = DateTime.UtcNow + FocusWait;
        while (DateTime.UtcNow < until)
        {
            Refresh(s);
            var status = s.Property(SonyPtpCodes.PropFocusIndication)?.Current;
            // A missing property gives null, and the comparison is then false, so polling
            // continues until the time is up.
            if (status >= SonyPtpCodes.FocusLocked)
            {
                return;
            }
            Thread.Sleep(PollInterval);
        }
    }

    /// <summary>
    /// Wartet darauf, dass die Kamera eine Datei zur Übertragung anbietet, und gibt
    /// die Zahl der wartenden Dateien zurück (höchstens 16, 0 bei Ablauf der Zeit).
    /// </summary>
    private static int WaitForObjects(Session s, TimeSpan timeout)
    {
        // Checks at least once even with a zero timeout, because the deadline test comes after the
        // first check.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            Refresh(s);
            if (s.Property(SonyPtpCodes.PropPendingChunkCount) is { } pending)
            {
                // Values at or below MoreFlag mean nothing is waiting. For example, MoreFlag + 3
                // returns 3, and the count is capped at 16.
                if (pending.Current > SonyPtpCodes.MoreFlag)
                {
                    return (int)Math.Min(pending.Current - SonyPtpCodes.MoreFlag, 16);
                }
            }
            else
            {
                // Ohne die Sony-eigene Zählung fragt die Fotobox die wartende Datei selbst.
                var response = s.Transport.Read(PtpCodes.OperationGetObjectInfo, [PtpCodes.HandleNewestCaptureSony], out var data);
                if (response.IsOk && SonyPtpData.ParseObjectInfo(data).Size > 0)
                {
                    return 1;
                }
            }
            if (DateTime.UtcNow >= deadline)
            {
                return 0;
            }
            Thread.Sleep(PollInterval);
        }
    }

    /// <summary>
    /// Always takes the camera's newest-capture handle. The object info supplies only the name and
    /// format, and a failed or truncated info read still lets the download go ahead.
    /// </summary>
    private static CameraFile? Fetch(Session s)
    {
        byte[] infoData = [];
        byte[] bytes = [];
        PtpObjectInfo? info = null;
        var infoResponse = RetryBusy(() => s.Transport.Read(
            PtpCodes.OperationGetObjectInfo, [PtpCodes.HandleNewestCaptureSony], out infoData));
        if (infoResponse.IsOk)
        {
            try
            {
                info = SonyPtpData.ParseObjectInfo(infoData);
            }
            catch (EndOfStreamException)
            {
            }
        }
        var response = RetryBusy(() => s.Transport.Read(
            OperationGetObject, [PtpCodes.HandleNewestCaptureSony], out bytes));
        // Returns null for a failed or empty download, which ends the fetch loops in Capture and
        // DrainLeftovers.
        if (!response.IsOk || bytes.Length == 0)
        {
            return null;
        }
        // GetFileName drops any directory part, so a camera-supplied name cannot place the file
        // outside the chosen folder.
        var name = info?.FileName is { Length: > 0 } n ? Path.GetFileName(n) : "";

        var extension = Path.GetExtension(name).ToUpperInvariant();
        // The JPEG start bytes FF D8 decide first, regardless of the name. RAW is recognised by
        // extension or object format, and HEIF by extension.
        var kind =
            bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? FileKind.Jpeg
            : extension is ".ARW" or ".SR2" or ".SRF" || info?.Format == FormatSonyRaw ? FileKind.Raw
            : extension is ".HIF" or ".HEIF" or ".HEIC" ? FileKind.Heif
            : FileKind.Other;
        // Without a usable name, the extension comes from the detected kind, and unknown data gets
        // .DAT.
        if (extension.Length == 0)
        {
            extension = kind switch
            {
                FileKind.Jpeg => ".JPG",
                FileKind.Raw => ".ARW",
                FileKind.Heif => ".HIF",
                _ => ".DAT",
            };
        }
        // Eine JPEG bleibt eine JPEG, auch wenn die Kamera eine abweichende Endung nennt.
        if (kind == FileKind.Jpeg && extension is not (".JPG" or ".JPEG"))
        {
            extension = ".JPG";
        }
        return new CameraFile(bytes, name, extension, kind);
    }

    private enum FileKind
    {
        Jpeg,
        Raw,
        Heif,
        Other,
    }

    /// <summary>
    /// FileName stays empty when the camera gave no name; SaveIncoming then builds a name from the
    /// time.
    /// </summary>
    private readonly record struct CameraFile(byte[] Bytes, string FileName, string Extension, FileKind Kind);

    /// <summary>
    /// One per opened transport. Properties, SingleProperties and ExposureOriginal are touched only
    /// during the handshake before publishing or by work that holds Gate.
    /// </summary>
    private sealed class Session(ISonyPtpTransport transport)
    {
        /// <summary>
        /// The codes read one by one when the camera rejects the all-properties request. They cover
        /// everything that capture, focus and exposure code looks up.
        /// </summary>
        public static readonly ushort[] Needed = [SonyPtpCodes.PropPendingChunkCount, SonyPtpCodes.PropFocusIndication, PropCompression, PropExposureMode, SonyPtpCodes.IsoSensitivity, SonyPtpCodes.ShutterSpeed, SonyPtpCodes.FNumber, SonyPtpCodes.ExposureBiasCompensation];

        public volatile bool Lost;
        public volatile bool LiveView;
        /// <summary>
        /// Set through Interlocked in Close, so it is an int rather than a bool.
        /// </summary>
        public int Closed;
        public bool SingleProperties;
        /// <summary>
        /// Refresh replaces this whole dictionary instead of updating it.
        /// </summary>
        public Dictionary<ushort, SonyPtpProperty> Properties = new();

        public ISonyPtpTransport Transport { get; } = transport;
        public object Gate { get; } = new();
        /// <summary>
        /// Maps a property code to its value before the first change in this session. TryAdd keeps
        /// that earliest value across repeated changes.
        /// </summary>
        public Dictionary<ushort, ulong> ExposureOriginal { get; } = new();

        public SonyPtpProperty? Property(ushort code) => Properties.GetValueOrDefault(code);
    }

    /// <summary>
    /// Holt Dateien, die vor der neuen Aufnahme noch in der Kamera warten. Ein RAW zu
    /// einem eben gespeicherten Foto kommt neben dieses, alles andere in den Eingangsordner.
    /// </summary>
    private void DrainLeftovers(Session s, string folder)
    {
        // Relies on the refresh just before it. Nothing is fetched unless the cached pending count
        // is above MoreFlag.
        if (s.Property(SonyPtpCodes.PropPendingChunkCount) is not { Current: > SonyPtpCodes.MoreFlag })
        {
            return;
        }
        // Fetches at most 16 files, and the count is refreshed after each one, so the loop stops
        // once the camera reports none left.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            var file = Fetch(s);
            if (file is null)
            {
                break;
            }
            // RAW-Datei einer eben gespeicherten Aufnahme
            if (file.Value.Kind == FileKind.Raw
                && _lastPhoto is { } recent && DateTime.UtcNow - recent.At < RawGrace)
            {
                var rawFile = FreeName(Path.ChangeExtension(recent.Path, file.Value.Extension));
                SaveRetry.WriteAtomic("RAW-Datei speichern", rawFile, file.Value.Bytes);
            }
            else
            {
                SaveIncoming(folder, file.Value);
            }
            Refresh(s);
            if (s.Property(SonyPtpCodes.PropPendingChunkCount) is not { Current: > SonyPtpCodes.MoreFlag })
            {
                break;
            }
        }
    }

    /// <summary>Legt eine Aufnahme im versteckten Ordner `.sony-eingang` des Auswahlordners ab.</summary>
    private static string SaveIncoming(string folder, CameraFile file)
    {
        var incoming = Path.Combine(folder, IncomingFolder);
        if (!Directory.Exists(incoming))
        {
            var info = Directory.CreateDirectory(incoming);
            if (OperatingSystem.IsWindows())
            {
                // The folder is marked hidden only on Windows and only when this call creates it.
                info.Attributes |= FileAttributes.Hidden;
            }
        }
        // Without a camera file name, the name comes from the local time to the second plus the
        // extension.
        var name = file.FileName.Length > 0
            ? file.FileName
            : "Sony_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + file.Extension;
        // FreeName keeps an earlier file of the same name from being overwritten.
        var path = FreeName(Path.Combine(incoming, name));
        SaveRetry.WriteAtomic("Bild der Kamera speichern", path, file.Bytes);
        return path;
    }

    private static string FreeName(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }
        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Counts from 2 upwards until a name is free: photo.jpg, then photo_2.jpg, then
        // photo_3.jpg.
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(folder, $"{stem}_{n}{ext}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    private static ExposureChoices Choices(Session s)
    {
        // Falls back to standard labels when the camera does not report the property, offers no
        // values, or none of its values translate to labels.
        IReadOnlyList<string> Labels(ExposureProperty property)
        {
            var camera = s.Property(SonyPtpCodes.PropertyCode(property));
            return camera is { Values.Count: > 0 }
                && SonyExposure.LabelsFor(property, camera.Values) is { Count: > 0 } offered
                    ? offered
                    : SonyExposure.StandardLabels(property);
        }

        return new ExposureChoices(
            Labels(ExposureProperty.Iso),
            Labels(ExposureProperty.Shutter),
            Labels(ExposureProperty.Aperture),
            Labels(ExposureProperty.Compensation));
    }

    /// <summary>
    /// Handles ISO, shutter, aperture and compensation in that order and returns readable failures
    /// instead of throwing. An empty list means every requested value now holds.
    /// </summary>
    private static IReadOnlyList<string> SetExposure(Session s, CameraExposure exposure)
    {
        Refresh(s);
        var failures = new List<string>();
        var stateProbeAdvised = false;
        foreach (var (property, value) in new (ExposureProperty Property, string? Wanted)[]
        {
            (ExposureProperty.Iso, exposure.Iso),
            (ExposureProperty.Shutter, exposure.Shutter),
            (ExposureProperty.Aperture, exposure.Aperture),
            (ExposureProperty.Compensation, exposure.Compensation),
        })
        {
            var code = SonyPtpCodes.PropertyCode(property);
            var title = CanonExposure.Name(property);
            // Ist keine Vorgabe da und war nie etwas zurückzustellen, gibt es nichts zu tun.
            if (value is null && !s.ExposureOriginal.ContainsKey(code))
            {
                continue;
            }
            var camera = s.Property(code);
            if (camera is null)
            {
                failures.Add(title + " lässt sich an dieser Kamera nicht lesen.");
                stateProbeAdvised = true;
                continue;
            }
            ulong target;
            if (value is null)
            {
                target = s.ExposureOriginal[code];
            }
            else if (SonyExposure.CodeFor(property, value, camera.Values) is { } wanted)
            {
                target = wanted;
            }
            else
            {
                failures.Add(title + " " + value + " bietet die Kamera gerade nicht an; es bleibt beim Wert der Kamera.");
                continue;
            }
            // Values are compared by label, not by raw code, so different codes that show the same
            // label count as already set.
            if (SonyExposure.Label(property, camera.Current) == SonyExposure.Label(property, target))
            {
                continue;
            }
            // Originalwert für das Zurückstellen merken.
            s.ExposureOriginal.TryAdd(code, camera.Current);
            if (!camera.Writable)
            {
                failures.Add(title + " " + (value ?? "wie vorher") + " lässt sich gerade nicht setzen.");
                stateProbeAdvised = true;
                continue;
            }
            if (!SetValue(s, property, camera, target))
            {
                failures.Add(title + " " + (value ?? "wie vorher") + " ließ sich nicht setzen.");
                stateProbeAdvised = true;
            }
        }
        // Ging etwas nicht und steht die Kamera nicht auf M, darauf zuerst hinweisen.
        if (stateProbeAdvised && s.Property(PropExposureMode) is { Current: not ExposureModeManual })
        {
            failures.Insert(0, "Die Kamera steht nicht im Modus M. Für die Belichtung aus "
                + "der Software das Moduswahlrad auf M stellen.");
        }
        return failures;
    }

    /// <summary>
    /// Verschobene Werte wieder auf das Original stellen.
    /// </summary>
    private static void RestoreExposure(Session s)
    {
        // The refresh happens only when something is to be restored. The list is cleared in every
        // case, so a value that fails to restore is not tried again.
        if (s.ExposureOriginal.Count > 0)
        {
            Refresh(s);
            foreach (var (code, original) in s.ExposureOriginal)
            {
                var property = ExposureProperties.First(p => SonyPtpCodes.PropertyCode(p) == code);
                var camera = s.Property(code);
                if (camera is not null && SonyExposure.Label(property, camera.Current) != SonyExposure.Label(property, original))
                {
                    // The result is ignored; restoring is best effort.
                    SetValue(s, property, camera, original);
                }
            }
        }
        s.ExposureOriginal.Clear();
    }

    /// <summary>
    /// Setzt einen Belichtungswert direkt und prüft, ob er angekommen ist; sonst
    /// wird er Stufe für Stufe angesteuert.
    /// </summary>
    private static bool SetValue(Session s, ExposureProperty property, SonyPtpProperty current, ulong target)
    {
        var targetLabel = SonyExposure.Label(property, target);
        if (RetryBusy(() => s.Transport.Write(SonyPtpCodes.OperationSetProperty, [current.Code],
                SonyPtpData.Encode(current.DataType, target))).IsOk)
        {
            // After an accepted write, it waits up to 1 s for any change. The value counts as set
            // only if the new label matches the target; otherwise it falls back to stepping.
            ulong? changed = WaitForChange(s, property, current.Code, current.Current, TimeSpan.FromMilliseconds(1000));
            if (changed is { } c && SonyExposure.Label(property, c) == targetLabel)
            {
                return true;
            }
        }
        // Stepping is also used when the direct write itself was refused.
        return Step(s, property, current.Code, target);
    }

    /// <summary>
    /// Dreht einen Belichtungswert Stufe für Stufe zum Ziel und wechselt dabei
    /// höchstens einmal die Richtung.
    /// </summary>
    private static bool Step(Session s, ExposureProperty property, ushort code, ulong target)
    {
        var targetLabel = SonyExposure.Label(property, target);
        // Without a numeric position for the target, such as an unknown label or Auto, no
        // direction can be chosen, so it fails.
        if (Position(property, target) is not { } wanted)
        {
            return false;
        }

        // Starts by stepping upward. The button write sends the property code with one signed
        // byte, so -1 goes out as 0xFF.
        sbyte direction = +1;
        var reversed = false;
        // At most 60 steps, and each step waits up to 700 ms for the camera to report a change.
        for (var i = 0; i < 60; i++)
        {
            var camera = s.Property(code);
            if (camera is null)
            {
                return false;
            }
            if (SonyExposure.Label(property, camera.Current) == targetLabel)
            {
                return true;
            }
            if (Position(property, camera.Current) is not { } here)
            {
                return false;
            }
            if (!RetryBusy(() => s.Transport.Write(SonyPtpCodes.OperationButton, [code], [(byte)direction])).IsOk)
            {
                return false;
            }
            if (WaitForChange(s, property, code, camera.Current, TimeSpan.FromMilliseconds(700)) is { } moved
                && Position(property, moved) is { } landed)
            {
                if (SonyExposure.Label(property, moved) == targetLabel)
                {
                    return true;
                }
                // Moving further away reverses the direction once, and a second move away fails.
                // For example, with ISO 800 wanted, a move from 400 to 320 grows the distance from
                // 400 to 480.
                if (Math.Abs(landed - wanted) > Math.Abs(here - wanted))
                {
                    if (reversed)
                    {
                        return false;
                    }
                    direction = (sbyte)-direction;
                    reversed = true;
                }
                else if (Math.Sign(landed - wanted) != Math.Sign(here - wanted))
                {
                    return false;
                }
            }
            else if (reversed)
            {
                return false;
            }
            else
            {
                // Keine Bewegung: einmal in die andere Richtung versuchen.
                direction = (sbyte)-direction;
                reversed = true;
            }
        }

        return false;
    }

    /// <summary>
    /// Wartet, bis die Kamera für die Eigenschaft einen anderen Wert meldet, und gibt ihn zurück.
    /// </summary>
    private static ulong? WaitForChange(Session s, ExposureProperty property, ushort code, ulong before, TimeSpan timeout)
    {
        // Compares labels, so a code change with the same label is not counted as a change. It
        // refreshes at least once and returns null when the time is up.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            Refresh(s);
            if (s.Property(code) is { } moved && SonyExposure.Label(property, moved.Current) != SonyExposure.Label(property, before))
            {
                return moved.Current;
            }
            if (DateTime.UtcNow >= deadline)
            {
                return null;
            }
            Thread.Sleep(PollInterval);
        }
    }

    /// <summary>Lage eines Belichtungswerts als Zahl, damit sich die Richtung zum Ziel bestimmen lässt.</summary>
    private static double? Position(ExposureProperty property, ulong code)
    {
        var label = SonyExposure.Label(property, code);
        // Auto and unknown values have no place on the scale, so Step cannot move toward or from
        // them.
        if (label is null or "Auto")
        {
            return null;
        }
        // ISO uses the low 24 bits. Shutter is the high 16 bits divided by the low 16 bits, for
        // example high 1 and low 250 gives 0.004, with the divisor at least 1. Compensation reads
        // the low 16 bits as signed, so 0xFFFD gives -3, and aperture uses the raw code.
        return property switch
        {
            ExposureProperty.Iso => (double)(code & 0xFFFFFF),
            ExposureProperty.Shutter => (double)((code >> 16) & 0xFFFF) / Math.Max(1UL, code & 0xFFFF),
            ExposureProperty.Compensation => (double)(short)(ushort)code,
            _ => (double)code,
        };
    }
}
