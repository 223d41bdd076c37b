/*
 * Runs a USB camera through an ISonySdk instance, with every SDK call made on one background
 * thread that drains a BlockingCollection of actions; public async methods queue work through
 * Invoke and bound each wait with WithTimeout. Connecting takes two queued steps: StartConnect
 * enumerates cameras and calls Connect, a connect callback completes the awaited task, and
 * FinishConnect then opens the session and makes the camera save to the PC. A shot stores a
 * PendingPhoto, half-presses, fires and releases; the download callback posts OnDownloaded, which
 * moves the JPEG to the requested path and completes the shot's task, or files a companion file
 * beside it. Exposure changes record each property's first original value so DisconnectAsync and
 * Dispose can restore them. Disconnect and error callbacks clear the session, fail any pending
 * shot and raise Disconnected.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Fotobox.App.Camera;

/// <summary>
/// Sony mirrorless camera over USB, via the Sony Camera Remote SDK (Cr_Core, Windows only).
/// Same thread discipline as the Canon driver: every SDK call and every callback happens on one
/// dedicated thread; the rest of the app talks to it through queued tasks. Unlike Canon's
/// "download the file" model, Sony leaves a finished JPEG (or HEIF) on the PC: the camera's save
/// target is pointed at a hidden folder inside the photo folder, each download is moved to the
/// configured file path the moment it arrives (so the camera's own file names can never overwrite
/// an earlier picture), and in RAW+JPEG mode the RAW companion is kept next to the JPEG.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SonyCamera : Core.ICamera, IDisposable, ISonyEvents
{
    /// <summary>Sub-folder of the photo folder that the SDK writes into.</summary>
    public const string IncomingFolder = ".sony-eingang";

    internal const string NoticeRequired =
        "Sony-Kamera erkannt. Vor der ersten Nutzung bitte einmal unter Einstellungen › Kamera " +
        "den Hinweis von Sony lesen und mit „Verstanden“ bestätigen.";

    public const string WarrantyNotice =
        "Hinweis von Sony: Die Steuerung der Kamera über diese Software kann die Herstellergarantie " +
        "von Sony für die Kamera beeinträchtigen. Die Software stammt nicht von Sony und wird von " +
        "Sony weder empfohlen noch unterstützt; Support: support@fotokabine-hilfe.example.";

    public const string SetupHint =
        "Sony-Kamera: Menü › Netzwerk › PC-Fernbedienung (bei manchen Modellen: Einrichtung › USB › " +
        "USB-Verbindungsmodus) auf „Fernaufnahme“/„PC-Fernbedienung“ über USB stellen, " +
        "Speicherziel „Nur PC“ oder „PC+Speicherkarte“, Dateiformat JPEG (oder RAW+JPEG), " +
        "Energiesparen/Automatische Abschaltung aus, Netzteil statt Akku. Imaging Edge muss geschlossen sein.";

    // Sony Camera Remote SDK codes used by this driver.
    private const uint SettingLiveView = SonyCodes.SettingEnableLiveView;
    private const uint LiveViewOn = SonyCodes.SettingEnable;
    private const uint LiveViewOff = SonyCodes.SettingDisable;
    /// <summary>
    /// Half-press property: set to locked before the release command and back to unlocked
    /// afterwards, but only when locking succeeded.
    /// </summary>
    private const uint PropHalfPress = SonyCodes.S1;
    private const ulong HalfPressLocked = SonyCodes.Locked;
    private const ulong HalfPressUnlocked = SonyCodes.Unlocked;
    private const uint HalfPressType = SonyCodes.TypeUInt16;
    private const uint PropShootingMode = SonyCodes.ExposureProgramMode;
    private const ulong ShootingModeManual = SonyCodes.ExposureManual;
    /// <summary>
    /// Save destination: FinishConnect accepts PC-only or PC-and-card and otherwise writes PC-only.
    /// </summary>
    private const uint PropSaveDestination = SonyCodes.StillImageStoreDestination;
    private const ulong SaveDestinationPc = SonyCodes.StoreHostPc;
    private const ulong SaveDestinationBoth = SonyCodes.StoreHostPcAndMemoryCard;
    private const uint SaveDestinationType = SonyCodes.TypeUInt16Array;
    private const uint PropFocusIndication = SonyCodes.FocusIndication;
    /// <summary>
    /// The release command is sent twice per shot, first with the down parameter, then with the up
    /// parameter.
    /// </summary>
    private const uint CommandRelease = SonyCodes.CommandRelease;
    private const int ShutterDown = SonyCodes.ParamDown;
    private const int ShutterUp = SonyCodes.ParamUp;
    /// <summary>
    /// The busy code is the only result that RetryBusy repeats a call for.
    /// </summary>
    private const int ErrorBusy = SonyCodes.ErrorAdaptorDeviceBusy;
    /// <summary>
    /// These two codes, when they arrive after the connect has completed, make OnError treat the
    /// camera as lost rather than just logging.
    /// </summary>
    private const int ErrorDisconnected = SonyCodes.ErrorConnectDisconnected;
    private const int ErrorConnectionLost = SonyCodes.ErrorReconnectTimeOut;

    /// <summary>
    /// Used twice per connect: once for the StartConnect job and once for the connect callback, so
    /// together with FinishConnect's CommandTimeout a connect can take up to 20 + 20 + 10 = 50
    /// seconds before failing.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bounds one live-view frame, including the time the request waits in the job queue.
    /// </summary>
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan EnumTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// How long after a JPEG was stored a later non-JPEG download without a pending shot is still
    /// filed next to that JPEG.
    /// </summary>
    private static readonly TimeSpan RawGrace = TimeSpan.FromSeconds(30);

    /// <summary>How long the shutter waits for the lens to report "focused" before firing anyway.</summary>
    public static TimeSpan FocusWait { get; set; } = TimeSpan.FromMilliseconds(1200);

    /// <summary>How long a shot waits for the camera's picture before failing.</summary>
    public static TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Asked on every StartConnect, only after a camera was found; false stops the connect with
    /// NoticeRequired.
    /// </summary>
    private readonly Func<bool> _noticeAccepted;

    /// <summary>
    /// When set, it replaces the native SDK and ConnectAsync skips the installation check.
    /// </summary>
    private readonly Func<ISonySdk>? _sdkFactory;
    /// <summary>
    /// Guards thread creation so concurrent first calls start only one worker thread.
    /// </summary>
    private readonly object _startLock = new();
    /// <summary>
    /// Signalled while no disconnect callback is outstanding: reset before Connect, set by
    /// OnDisconnected, waited on for up to 3 s by ReleaseCamera. Starting signalled keeps that wait
    /// from blocking if no connect ever reset it.
    /// </summary>
    private readonly ManualResetEventSlim _disconnected = new(initialState: true);
    /// <summary>
    /// Property code to the value the camera had before this class first changed it; TryAdd keeps
    /// the earliest value across repeated SetExposure calls.
    /// </summary>
    private readonly Dictionary<uint, ulong> _exposureOriginal = [];

    /// <summary>
    /// Created once in EnsureThread and consumed only by the worker thread.
    /// </summary>
    private BlockingCollection<Action>? _jobs;
    private Thread? _thread;
    /// <summary>
    /// Loop condition of the worker; Post drops actions once it is false.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Volatile because IsConnected and ConnectCoreAsync read it off the worker thread and
    /// LostConnection clears it from a callback.
    /// </summary>
    private volatile bool _sessionOpen;

    // SDK-thread state.
    private ISonySdk? _sdk;
    /// <summary>
    /// Init runs once per SDK instance; Dispose calls Release only when this is true.
    /// </summary>
    private bool _sdkInitialized;
    /// <summary>
    /// Zero means no device; non-zero from Connect onward, before the session counts as open.
    /// </summary>
    private long _handle;
    /// <summary>
    /// True while this class itself tears the connection down, so OnDisconnected does not report it
    /// as a loss.
    /// </summary>
    private volatile bool _closing;
    private bool _liveView;
    /// <summary>
    /// Last folder sent with SetSaveInfo; cleared whenever the handle is dropped, so a new
    /// connection is told again.
    /// </summary>
    private string? _saveFolder;
    /// <summary>
    /// At most one shot is awaited; a newer Release overwrites this field.
    /// </summary>
    private PendingPhoto? _pendingPhoto;
    /// <summary>
    /// Target and UTC time of the last stored JPEG, used to file a companion file that arrives
    /// after the JPEG already completed the shot.
    /// </summary>
    private (string Target, DateTime At)? _lastPhoto;

    // Job-thread state.
    private volatile TaskCompletionSource? _connecting;

    /// <summary>
    /// The delegate is kept and asked on each connect; a null factory means the native SDK from the
    /// program folder is loaded.
    /// </summary>
    public SonyCamera(Func<bool> noticeAccepted, Func<ISonySdk>? sdkFactory = null)
    {
        _noticeAccepted = noticeAccepted;
        _sdkFactory = sdkFactory;
    }

    /// <summary>
    /// Replaced by "Sony " plus the model name once StartConnect has picked a camera.
    /// </summary>
    public string DisplayName { get; private set; } = "Sony Alpha über USB";

    /// <summary>True while the one-time notice is waiting to be confirmed; the UI offers it then.</summary>
    public bool NoticePending { get; private set; }

    /// <summary>
    /// Reflects the session, not the handle: it stays false between Connect and FinishConnect.
    /// </summary>
    public bool IsConnected => _sessionOpen;

    /// <summary>
    /// Raised by LostConnection only when a session was open, so several loss signals for one
    /// session raise it once; ReleaseCamera's own disconnects do not raise it.
    /// </summary>
    public event Action? Disconnected;

    /// <summary>Null when the Sony part is installed, otherwise a German sentence saying what is
    /// missing.</summary>
    public static string? MissingPart()
    {
        // Checks run in order platform, SDK folder, runtime; only the first missing piece is
        // reported.
        if (!OperatingSystem.IsWindows()) return "Die Sony-Steuerung gibt es nur unter Windows.";
        if (SonyNative.FindSdkFolder() == null)
            return "Die Sony-Dateien (Cr_Core.dll und Ordner CrAdapter) fehlen im Programmordner. " +
                "Diese Fassung der Fotobox wurde ohne Sony-Unterstützung gebaut; bitte die aktuelle " +
                "Fassung installieren.";
        // A non-null result names the missing runtime piece and is inserted into the message.
        if (SonyNative.MissingVisualCppRuntime() is { } fehlt)
            return "Für Sony fehlt die Microsoft Visual C++ Laufzeit (" + fehlt + "). Bitte " +
                "„Visual C++ Redistributable 2015–2022 (x64)“ von Microsoft installieren: " +
                "https://aka.ms/vs/17/release/vc_redist.x64.exe (Windows fragt einmal nach Administratorrechten).";
        return null;
    }

    /// <summary>
    /// Not async, so the missing-part exception is thrown to the caller directly rather than
    /// through the returned task.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Fail cheaply when the part is missing.
        if (_sdkFactory == null && MissingPart() is { } missing)
            throw new Core.CameraException(missing) { NoCameraFound = true };
        // Must precede ConnectCoreAsync because Invoke adds to the queue that EnsureThread
        // creates.
        EnsureThread();
        return ConnectCoreAsync(cancellationToken);
    }

    private async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        // Cheap exit without queuing; StartConnect repeats the check on the worker thread.
        if (_sessionOpen) return;
        // The job returns the connect task, or null when the worker found the session already
        // open.
        var pending = await WithTimeout(Invoke(StartConnect), ConnectTimeout, cancellationToken);
        if (pending == null) return; // already open
        try
        {
            // Completed by OnConnected, or failed by OnError or OnDisconnected with a translated
            // message.
            await pending.WaitAsync(ConnectTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            // Queued without waiting so the timeout is reported at once; the release runs on the
            // worker afterwards.
            Invoke(ReleaseCamera);
            throw NotResponding();
        }
        catch (Core.CameraException)
        {
            Invoke(ReleaseCamera);
            throw;
        }
        catch (OperationCanceledException)
        {
            // The session may have opened just before the cancel; never leave it half-open.
            Invoke(ReleaseCamera);
            throw;
        }
        // FinishConnect releases the camera itself on failure, so no cleanup is needed here.
        await WithTimeout(Invoke(FinishConnect), CommandTimeout, cancellationToken);
    }

    /// <summary>
    /// Order matters: live view off and exposure restored while the session is still open, since
    /// RestoreExposureOnSdkThread writes nothing without it, then release. Without a worker thread
    /// nothing was ever connected.
    /// </summary>
    public Task DisconnectAsync()
    {
        if (_thread != null)
            return Invoke(() =>
            {
                StopLiveViewOnSdkThread();
                RestoreExposureOnSdkThread();
                ReleaseCamera();
            });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws through RequireSession when no session is open; the flag it sets is what lets
    /// GetLiveViewFrameAsync fetch frames.
    /// </summary>
    public Task StartLiveViewAsync(CancellationToken cancellationToken = default) =>
        WithTimeout(Invoke(() =>
        {
            RequireSession();
            // Starting the stream is its own command on Sony: until it runs there is nothing to fetch.
            _sdk!.SetDeviceSetting(_handle, SettingLiveView, LiveViewOn);
            _liveView = true;
        }), CommandTimeout, cancellationToken);

    public Task StopLiveViewAsync(CancellationToken cancellationToken = default)
    {
        if (_thread != null)
            return WithTimeout(Invoke(StopLiveViewOnSdkThread), CommandTimeout, cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null instead of throwing when no thread exists, live view is off, the session is
    /// closed or the SDK reports any non-zero result.
    /// </summary>
    public Task<byte[]?> GetLiveViewFrameAsync(CancellationToken cancellationToken = default)
    {
        if (_thread == null) return Task.FromResult<byte[]?>(null);
        return WithTimeout(Invoke(() =>
        {
            if (!_liveView || !_sessionOpen) return null;
            return _sdk!.GetLiveViewImage(_handle, out var jpeg) == 0 ? jpeg : null;
        }), FrameTimeout, cancellationToken);
    }

    /// <summary>
    /// The first wait covers focus wait plus busy retries (default 10 s + 1.2 s = 11.2 s); the
    /// second waits up to DownloadTimeout for the download callback to complete the shot.
    /// </summary>
    public async Task TakePictureAsync(string targetPath, CancellationToken cancellationToken = default)
    {
        var pending = new PendingPhoto(targetPath);
        // Arm the picture and fire on the same thread: nothing else can be issued in between.
        await WithTimeout(Invoke(() => Release(pending)), CommandTimeout + FocusWait, cancellationToken);
        try
        {
            await pending.Saved.Task.WaitAsync(DownloadTimeout, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cleared only if it is still this shot, so a newer shot's pending entry survives;
            // queued and not awaited.
            Invoke(() => { if (ReferenceEquals(_pendingPhoto, pending)) _pendingPhoto = null; });
            throw;
        }
        catch (TimeoutException)
        {
            // The camera took the picture but never sent it, so nothing will ever clear the
            // pending job — drop it or every later shot is reported for the earlier one.
            Invoke(() =>
            {
                if (ReferenceEquals(_pendingPhoto, pending)) _pendingPhoto = null;
                // A camera that cannot hand pictures over is dead for the session.
                StopLiveViewOnSdkThread();
                // After this the session is closed, so the next shot needs a new ConnectAsync.
                ReleaseCamera();
            });
            throw new Core.CameraException(
                "Die Sony-Kamera hat ausgelöst, aber kein Bild an den PC geschickt. " +
                "Ist das Speicherziel „PC“ (oder „PC+Speicherkarte“) und das Dateiformat JPEG " +
                "(oder RAW+JPEG)?");
        }
    }

    /// <summary>
    /// Without a worker thread the caller gets a warning list rather than an exception.
    /// </summary>
    public Task<IReadOnlyList<string>> SetExposureAsync(Core.CameraExposure exposure, CancellationToken cancellationToken = default)
    {
        if (_thread == null)
            return Task.FromResult<IReadOnlyList<string>>(["Keine Verbindung zur Kamera."]);
        return WithTimeout(Invoke(() => SetExposureOnSdkThread(exposure)), CommandTimeout, cancellationToken);
    }

    public Task RestoreExposureAsync(CancellationToken cancellationToken = default)
    {
        if (_thread != null)
            return WithTimeout(Invoke(RestoreExposureOnSdkThread), CommandTimeout, cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>The values this camera offers with its current lens; the standard steps where the
    /// camera names none.</summary>
    public Task<Core.ExposureChoices?> GetExposureChoicesAsync(CancellationToken cancellationToken = default)
    {
        // Null signals that nothing was ever connected; with a thread but no session
        // RequireSession throws.
        if (_thread == null) return Task.FromResult<Core.ExposureChoices?>(null);
        return WithTimeout(Invoke(() =>
        {
            RequireSession();
            return Choices();
        }), CommandTimeout, cancellationToken);
    }

    public Task<Core.CameraExposureState?> GetExposureStateAsync(CancellationToken cancellationToken = default)
    {
        if (_thread == null) return Task.FromResult<Core.CameraExposureState?>(null);
        return WithTimeout(Invoke(() =>
        {
            RequireSession();
            // When the mode property cannot be read the state reports "Automatik".
            var mode = Property(PropShootingMode);
            return new Core.CameraExposureState(
                mode != null ? SonyExposure.Mode(mode.Current) : "Automatik",
                Read(ExposureProperty.Iso), Read(ExposureProperty.Shutter),
                Read(ExposureProperty.Aperture), Read(ExposureProperty.Compensation), Choices());
        }), CommandTimeout, cancellationToken);
    }

    /// <summary>
    /// Only acts if the worker was started; the shutdown job gets 5 s, and a faulted job surfaces
    /// as AggregateException from Wait, which is swallowed.
    /// </summary>
    public void Dispose()
    {
        if (!_running) return;
        try
        {
            Invoke(() =>
            {
                StopLiveViewOnSdkThread();
                RestoreExposureOnSdkThread();
                ReleaseCamera();
                if (_sdkInitialized)
                {
                    // The SDK is released only after the camera handle, inside the same job.
                    _sdk!.Release();
                    _sdkInitialized = false;
                }
            }).Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException) { /* best effort on shutdown */ }
        finally
        {
            // Clearing this ends the loop after the current job; the thread is a background
            // thread, and Join gives it 2 s.
            _running = false;
            _thread?.Join(TimeSpan.FromSeconds(2));
        }
    }

    // --- Translations -------------------------------------------------------

    /// <summary>The SDK's error code as a German sentence; unknown codes name the step and the code.</summary>
    public static Core.CameraException Translate(int error, string step)
    {
        // Several codes share one message; any other code names the step and the code in hex, e.g.
        // step "Auslösen" with 255 gives "Auslösen fehlgeschlagen (Sony-Fehler 0xFF).".
        var message = error switch
        {
            SonyCodes.ErrorConnectConnect or SonyCodes.ErrorConnectFailRejected =>
                "Verbindung zur Sony-Kamera abgelehnt. Kamera nicht im PC-Fernsteuerungsmodus: Menü › Netzwerk › " +
                "PC-Fernbedienung › USB (bzw. beim Einstecken „Fernaufnahme (PC-Fernbedienung)“ wählen).",
            SonyCodes.ErrorConnectFailBusy or SonyCodes.ErrorConnectSessionAlreadyOpened =>
                "Die Sony-Kamera wird von einem anderen Programm benutzt (z. B. Imaging Edge Desktop/Remote). " +
                "Bitte dieses Programm schließen und die Kamera einmal aus- und einschalten.",
            SonyCodes.ErrorConnectTimeOut or SonyCodes.ErrorConnectFailUnspecified =>
                "Die Sony-Kamera antwortet nicht. Ist sie eingeschaltet? Kamera nicht im PC-Fernsteuerungsmodus: " +
                "Menü › Netzwerk › PC-Fernbedienung › USB (bzw. beim Einstecken „Fernaufnahme (PC-Fernbedienung)“ wählen).",
            SonyCodes.ErrorConnectHandlePlugin or SonyCodes.ErrorAdaptorHandlePlugin =>
                "Die Sony-Dateien sind unvollständig (Ordner CrAdapter neben Fotobox.exe). Bitte die Fotobox neu installieren.",
            SonyCodes.ErrorApiOutOfModelList or SonyCodes.ErrorApiNotSupportModelOfUsb =>
                "Dieses Sony-Modell lässt sich über USB nicht fernsteuern (nicht vom Sony Camera Remote SDK " +
                "unterstützt). Liste der Modelle: README bzw. Shop.",
            SonyCodes.ErrorConnectRelease or SonyCodes.ErrorConnectDisconnected or SonyCodes.ErrorReconnectTimeOut =>
                "Die Sony-Kamera wurde getrennt oder ausgeschaltet. Kabel prüfen; beim nächsten Foto verbindet die Fotobox neu.",
            SonyCodes.ErrorAdaptorDeviceBusy => "Die Kamera ist beschäftigt. Bitte gleich noch einmal versuchen.",
            SonyCodes.ErrorAdaptorTemporaryStorageFull or SonyCodes.ErrorAdaptorStoreFull or SonyCodes.WarningFileStorageFull =>
                "Der Speicher der Kamera ist voll (Speicherkarte oder Puffer). Speicherziel „Nur PC“ wählen oder Karte leeren.",
            SonyCodes.ErrorFileStorageFull => "Auf dem PC ist kein Platz mehr für das Foto.",
            SonyCodes.ErrorFilePermissionDenied =>
                "Die Sony-Software darf in den Fotoordner nicht schreiben (Virenscanner, „Überwachter Ordnerzugriff“?).",
            SonyCodes.ErrorAdaptorCameraStatusError => "Die Kamera ist gerade nicht bereit (Menü offen, Wiedergabe oder Videomodus?).",
            SonyCodes.ErrorInit => "Das Sony-SDK ist nicht gestartet. Bitte die Fotobox neu starten.",
            SonyCodes.WarningSetFileNameFailed or SonyCodes.WarningGetImageFailed => "Das Foto kam nicht vollständig von der Kamera. Bitte noch einmal versuchen.",
            _ => $"{step} fehlgeschlagen (Sony-Fehler 0x{error:X}).",
        };
        // Returned rather than thrown, so callers can throw it or set it on a task.
        return new Core.CameraException(message);
    }

    /// <summary>
    /// Used for every timeout turned into an exception by WithTimeout and by the connect wait.
    /// </summary>
    private static Core.CameraException NotResponding() => new(
        "Die Sony-Kamera antwortet nicht. Bitte Kamera aus- und wieder einschalten und dann noch einmal versuchen.");

    /// <summary>
    /// NoCameraFound lets callers tell an absent camera from other failures.
    /// </summary>
    private static Core.CameraException NoCamera() => new(
        "Keine Sony-Kamera gefunden. Ist sie eingeschaltet, per USB direkt am Rechner (ohne Hub) und " +
        "auf PC-Fernbedienung gestellt (Menü › Netzwerk › PC-Fernbedienung › USB)? Unter Windows " +
        "braucht sie außerdem einmalig den Sony-USB-Treiber (siehe Admin › Kamera).")
    { NoCameraFound = true };

    // --- Thread and job queue ------------------------------------------------

    private void EnsureThread()
    {
        // One worker thread and one queue per instance; later calls return at once.
        lock (_startLock)
        {
            if (_thread != null) return;
            _jobs = new BlockingCollection<Action>();
            _running = true;
            _thread = new Thread(ThreadLoop) { IsBackground = true, Name = "Sony Camera Remote SDK" };
            _thread.Start();
        }
    }

    private void ThreadLoop()
    {
        while (_running)
        {
            // Messages are pumped on every pass of the loop, between jobs.
            CanonCamera.PumpWindowsMessages();
            // The 10 ms take timeout lets the loop re-check _running and pump messages when the
            // queue is empty.
            if (_jobs!.TryTake(out var job, millisecondsTimeout: 10)) job();
        }
    }

    /// <summary>
    /// Turns a timeout into NotResponding; cancellation passes through as
    /// OperationCanceledException. The job itself keeps running on the worker after the caller
    /// stops waiting.
    /// </summary>
    private static async Task<T> WithTimeout<T>(Task<T> task, TimeSpan limit, CancellationToken cancellationToken)
    {
        try { return await task.WaitAsync(limit, cancellationToken); }
        catch (TimeoutException) { throw NotResponding(); }
    }

    private static async Task WithTimeout(Task task, TimeSpan limit, CancellationToken cancellationToken)
    {
        try { await task.WaitAsync(limit, cancellationToken); }
        catch (TimeoutException) { throw NotResponding(); }
    }

    /// <summary>
    /// Wraps an Action as a function returning null so both overloads share one path.
    /// </summary>
    private Task Invoke(Action action) => Invoke(() => { action(); return (object?)null; });

    private Task<T> Invoke<T>(Func<T> function)
    {
        // Continuations run asynchronously so code awaiting the result does not resume inline on
        // the worker thread.
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run()
        {
            try { result.SetResult(function()); }
            catch (Core.CameraException ex) { result.SetException(ex); }
            // A missing/wrong-bitness adapter DLL reads as "camera absent".
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
            { result.SetException(new Core.CameraException(
                "Das Sony-SDK lässt sich nicht laden (" + ex.Message + "). Gebraucht werden Cr_Core.dll und " +
                "der Ordner CrAdapter (64 Bit) sowie die Microsoft Visual C++ Laufzeit 2015–2022 (x64).", ex) { NoCameraFound = true }); }
            catch (Exception ex) { result.SetException(new Core.CameraException("Kamerafehler: " + ex.Message, ex)); }
        }
        // A call made on the worker runs at once instead of being queued behind the job that is
        // making it.
        if (ReferenceEquals(Thread.CurrentThread, _thread))
            Run();
        else
            _jobs!.Add(Run);
        return result.Task;
    }

    // --- SDK-thread bodies ---------------------------------------------------

    /// <summary>The connection itself happens asynchronously (SCRSDK::Connect returns at once);
    /// the caller awaits the task the connect callback completes. Returns that task, or null
    /// when a session is already open.</summary>
    private Task? StartConnect()
    {
        // Repeats the caller's check on the worker, where the flag cannot change mid-job.
        if (_sessionOpen) return null;
        if (_sdk == null)
        {
            var folder = SonyNative.FindSdkFolder();
            // A factory always wins; otherwise a missing SDK folder reports NoCamera.
            _sdk = _sdkFactory?.Invoke() ?? new SonyNative(folder ?? throw NoCamera());
        }
        if (!_sdkInitialized)
        {
            // Init is attempted again on a later connect if it failed, because the flag stays
            // false.
            if (!_sdk.Init()) throw new Core.CameraException(
                "Das Sony-SDK ließ sich nicht starten. Bitte die Fotobox neu starten.");
            _sdkInitialized = true;
        }
        // Drops a handle from an earlier connection before enumerating again.
        if (_handle != 0) ReleaseCamera(); // a camera that vanished leaves a stale handle

        // The camera list is released in the finally block on every path below, including the
        // failures.
        var result = _sdk.EnumCameras(EnumTimeout, out var cameras);
        try
        {
            // A failed enumeration and an empty list both report NoCamera.
            if (result != 0 || cameras.Count == 0) throw NoCamera();
            // Prefers a USB entry; with none, the first camera in the list is taken.
            var info = cameras.FirstOrDefault(c => c.ConnectionType.Equals("USB", StringComparison.OrdinalIgnoreCase))
                ?? cameras[0];
            // Checked after enumeration, so NoticePending is set only when a camera is actually
            // present.
            if (!_noticeAccepted())
            {
                NoticePending = true;
                throw new Core.CameraException(NoticeRequired);
            }
            NoticePending = false;
            DisplayName = "Sony " + info.Model;

            // Clears the own-close flag so a later unexpected disconnect counts as a loss, and
            // arms the event ReleaseCamera waits on.
            _closing = false;
            _disconnected.Reset();
            var pending = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored before Connect so any callback for this attempt finds the task.
            _connecting = pending;
            result = _sdk.Connect(info, this, out _handle);
            // On failure the state set above is undone: no task, event signalled, handle zero.
            if (result != 0)
            {
                _connecting = null;
                _disconnected.Set();
                _handle = 0;
                throw Translate(result, "Verbinden");
            }
            // The caller awaits this off the worker thread; the worker stays free to pump messages
            // meanwhile.
            return pending.Task;
        }
        finally
        {
            _sdk.ReleaseCameraList();
        }
    }

    /// <summary>Runs right after a successful connect, on the SDK thread: opens the session and
    /// makes sure the camera saves to the PC.</summary>
    private void FinishConnect()
    {
        // A zero handle means the connection was released between the callback and this job.
        if (_handle == 0) throw new Core.CameraException("Die Verbindung zur Sony-Kamera ist gleich wieder abgebrochen.");
        // Marked open before reading properties; any failure below closes it again via
        // ReleaseCamera.
        _sessionOpen = true;
        _saveFolder = null;
        try
        {
            var target = Property(PropSaveDestination);
            // An unreadable destination (null) is also written, as PC-only.
            if (target == null || target.Current is not (SaveDestinationPc or SaveDestinationBoth))
            {
                var result = RetryBusy(() => _sdk!.SetProperty(
                    _handle, PropSaveDestination, SaveDestinationPc, SaveDestinationType));
                if (result != 0) throw new Core.CameraException(
                    "Das Speicherziel „PC“ ließ sich nicht setzen. Bitte an der Kamera unter Menü › Netzwerk › " +
                    $"PC-Fernbedienung › Speicherziel „Nur PC“ wählen (Sony-Fehler 0x{result:X}).");
            }
        }
        catch
        {
            // Releases on any failure so no session remains half set up.
            ReleaseCamera();
            throw;
        }
    }

    /// <summary>Point the camera at the hidden folder, arm the picture and fire — always on the
    /// SDK thread, back to back.</summary>
    private void Release(PendingPhoto pending)
    {
        RequireSession();
        // The hidden folder sits in the folder of the target file, so each photo folder gets its
        // own.
        var folder = Path.GetDirectoryName(Path.GetFullPath(pending.TargetPath))!;
        var incoming = Path.Combine(folder, IncomingFolder);
        if (!Directory.Exists(incoming))
        {
            var dir = Directory.CreateDirectory(incoming);
            // The hidden attribute is set only when the folder is created.
            if (OperatingSystem.IsWindows()) dir.Attributes |= FileAttributes.Hidden;
        }
        // The folder is sent to the camera only when it differs from the one last sent on this
        // handle.
        if (_saveFolder != incoming)
        {
            var result = _sdk!.SetSaveInfo(_handle, incoming, "", -1);
            if (result != 0) throw Translate(result, "Fotoordner an die Kamera melden");
            _saveFolder = incoming;
        }
        // Stored before firing so a download arriving right after the release is matched to this
        // shot.
        _pendingPhoto = pending;
        // Half-press first so focus is held during the exposure; released afterwards.
        var locked = _sdk!.SetProperty(_handle, PropHalfPress, HalfPressLocked, HalfPressType);
        if (locked == 0) WaitForFocus();
        try
        {
            // Press the shutter, then let it go again.
            var result = RetryBusy(() => _sdk.SendCommand(
                _handle, CommandRelease, ShutterDown));
            // A 35 ms pause separates the two release commands; the up command is sent whatever
            // the down command returned.
            Thread.Sleep(35);
            _sdk.SendCommand(_handle, CommandRelease, ShutterUp);
            if (result != 0)
            {
                // A failed release leaves nothing to wait for, so the pending shot is dropped
                // before throwing.
                _pendingPhoto = null;
                throw Translate(result, "Auslösen");
            }
        }
        finally
        {
            // Runs even when the release throws, so the half-press is never left locked.
            if (locked == 0)
                _sdk.SetProperty(_handle, PropHalfPress, HalfPressUnlocked, HalfPressType);
        }
    }

    /// <summary>Wait for the lens to report focus, up to <see cref="FocusWait"/>; after that the
    /// shot goes ahead unlocked.</summary>
    private void WaitForFocus()
    {
        // Polls every 50 ms until the deadline; with the default 1200 ms that is about 24 reads,
        // and the shot proceeds either way.
        var until = DateTime.UtcNow + FocusWait;
        while (DateTime.UtcNow < until)
        {
            var state = Property(PropFocusIndication)?.Current;
            // The focus indicator's "focused" states.
            if (state is SonyCodes.FocusedAfS or SonyCodes.FocusedAfC or SonyCodes.NotFocusedAfS or SonyCodes.NotFocusedAfC)
                return;
            Thread.Sleep(50);
        }
    }

    /// <summary>A busy camera almost always clears within a second; retry a fixed number of times.</summary>
    private static int RetryBusy(Func<int> call)
    {
        // Up to 16 calls with 200 ms pauses, about 3 s extra at most; the last result is returned
        // whatever it is.
        var result = call();
        for (var tries = 0; tries < 15 && result == ErrorBusy; tries++)
        {
            Thread.Sleep(200);
            result = call();
        }
        return result;
    }

    /// <summary>
    /// Any non-zero SDK result yields null.
    /// </summary>
    private SonyProperty? Property(uint code) =>
        _sdk!.GetProperty(_handle, code, out var property) == 0 ? property : null;

    private string? Read(ExposureProperty property)
    {
        var value = Property(SonyExposure.PropertyCode(property));
        // Null when the property is missing or marked unreadable.
        return value is { Readable: true } ? SonyExposure.Label(property, value.Current) : null;
    }

    private Core.ExposureChoices Choices()
    {
        // Uses the camera's own value list; when it is empty or none of its values get a label,
        // the standard labels are used instead.
        IReadOnlyList<string> Labels(ExposureProperty property)
        {
            var value = Property(SonyExposure.PropertyCode(property));
            IReadOnlyList<string>? values = null;
            if (value is { } current && current.Values is { Count: > 0 })
                values = SonyExposure.LabelsFor(property, current.Values);
            return values is { Count: > 0 } labeled ? labeled : SonyExposure.StandardLabels(property);
        }
        return new Core.ExposureChoices(
            Labels(ExposureProperty.Iso), Labels(ExposureProperty.Shutter),
            Labels(ExposureProperty.Aperture), Labels(ExposureProperty.Compensation));
    }

    /// <summary>Set the requested exposure values; a property left empty goes back to the value the
    /// camera had before. Originals are remembered only for properties that were actually changed.
    /// Returns the warnings for values that could not be set.</summary>
    private IReadOnlyList<string> SetExposureOnSdkThread(Core.CameraExposure exposure)
    {
        RequireSession();
        var warnings = new List<string>();
        var unchangeable = false;
        // Properties are handled in the order ISO, shutter, aperture, compensation, each
        // independently.
        foreach (var (property, label) in new[]
                 {
                     (ExposureProperty.Iso, exposure.Iso),
                     (ExposureProperty.Shutter, exposure.Shutter),
                     (ExposureProperty.Aperture, exposure.Aperture),
                     (ExposureProperty.Compensation, exposure.Compensation),
                 })
        {
            var code = SonyExposure.PropertyCode(property);
            var name = CanonExposure.Name(property);
            // An empty value for a property never changed is skipped; an empty value for a changed
            // one means restore its original.
            if (label == null && !_exposureOriginal.ContainsKey(code)) continue;
            var value = Property(code);
            // Unreadable properties only warn and mark the mode hint as needed.
            if (value is not { Readable: true })
            {
                warnings.Add(name + " lässt sich an dieser Kamera nicht lesen.");
                unchangeable = true;
                continue;
            }
            ulong target;
            if (label == null)
                target = _exposureOriginal[code]; // go back to what the camera had
            else if (SonyExposure.CodeFor(property, label, value.Values) is { } chosen)
                target = chosen;
            else
            {
                warnings.Add(name + " " + label + " bietet die Kamera gerade nicht an; es bleibt beim Wert der Kamera.");
                continue;
            }
            // Compared by label, so codes with the same label count as already set.
            if (SonyExposure.Label(property, value.Current) == SonyExposure.Label(property, target))
                continue;
            // Recorded before the write is attempted, so even a failed change is restored later.
            _exposureOriginal.TryAdd(code, value.Current);
            // A non-writable property warns and marks the mode hint as needed.
            if (!value.Writable)
            {
                warnings.Add(name + " " + (label ?? "wie vorher") + " lässt sich gerade nicht setzen.");
                unchangeable = true;
                continue;
            }
            var result = RetryBusy(() => _sdk!.SetProperty(_handle, code, target, SonyExposure.DataType(property)));
            if (result != 0)
            {
                warnings.Add($"{name} {label ?? "wie vorher"} ließ sich nicht setzen (Sony-Fehler 0x{result:X}).");
                unchangeable = true;
            }
            else
            {
                // Waits until the camera reports the new value before moving on to the next
                // property.
                WaitForValue(code, property, target);
            }
        }
        // The mode hint is added once, first in the list, and only when the mode can be read and
        // is not manual.
        if (unchangeable)
        {
            // Say once that the camera is not in M.
            var mode = Property(PropShootingMode);
            if (mode != null && mode.Current != ShootingModeManual)
                warnings.Insert(0, "Die Kamera steht nicht im Modus M. Für die Belichtung aus der " +
                                   "Software das Moduswahlrad auf M stellen.");
        }
        return warnings;
    }

    /// <summary>Wait up to one and a half seconds until the camera reports the value just set.</summary>
    private void WaitForValue(uint code, ExposureProperty property, ulong target)
    {
        // Polls every 50 ms for up to 1.5 s, about 30 reads, and returns silently if the value
        // never appears.
        var wanted = SonyExposure.Label(property, target);
        var until = DateTime.UtcNow + TimeSpan.FromMilliseconds(1500);
        while (DateTime.UtcNow < until)
        {
            var value = Property(code);
            if (value != null && SonyExposure.Label(property, value.Current) == wanted)
                return;
            Thread.Sleep(50);
        }
    }

    private void RestoreExposureOnSdkThread()
    {
        // Writes back only while a session is open; the originals are forgotten in every case.
        if (_sessionOpen)
            foreach (var (code, original) in _exposureOriginal)
            {
                // Maps the stored code back to its property to get the data type; every key was
                // added from one of these four properties.
                var property = new[] { ExposureProperty.Iso, ExposureProperty.Shutter,
                    ExposureProperty.Aperture, ExposureProperty.Compensation }
                    .First(p => SonyExposure.PropertyCode(p) == code);
                // Results are not checked; restoring is done as far as the camera allows.
                RetryBusy(() => _sdk!.SetProperty(_handle, code, original, SonyExposure.DataType(property)));
            }
        _exposureOriginal.Clear();
    }

    private void StopLiveViewOnSdkThread()
    {
        // The flag is cleared even without a session, and only an open session gets the stop
        // command.
        if (!_liveView) return;
        _liveView = false;
        if (_sessionOpen)
            _sdk!.SetDeviceSetting(_handle, SettingLiveView, LiveViewOff);
    }

    /// <summary>A download arrived: move the JPEG to the configured path for the pending shot,
    /// put a RAW companion next to the JPEG; HEIF fails the pending shot.</summary>
    private void OnDownloaded(string path)
    {
        // Read once at the start; the branches below work on this shot even if the field is
        // replaced meanwhile.
        var pending = _pendingPhoto;
        var extension = Path.GetExtension(path);
        var jpeg = extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                   || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        var heif = extension.Equals(".hif", StringComparison.OrdinalIgnoreCase)
                   || extension.Equals(".heif", StringComparison.OrdinalIgnoreCase)
                   || extension.Equals(".heic", StringComparison.OrdinalIgnoreCase);
        try
        {
            // File.Move does not overwrite, so an existing file at the target path ends in the IO
            // catch and fails the shot.
            if (jpeg && pending != null)
            {
                Core.SaveRetry.Run("Foto von der Kamera speichern", pending.TargetPath,
                    () => File.Move(path, pending.TargetPath));
                _pendingPhoto = null;
                _lastPhoto = (pending.TargetPath, DateTime.UtcNow);
                pending.Saved.TrySetResult();
                return;
            }
            if (heif && pending != null)
            {
                // Only JPEG is handled; tell the photographer instead of failing later.
                _pendingPhoto = null;
                pending.Saved.TrySetException(new Core.CameraException(
                    "Die Sony-Kamera speichert im Format HEIF. Bitte an der Kamera als Dateiformat " +
                    "JPEG (oder RAW+JPEG) einstellen."));
                return;
            }
            // Example: the last JPEG went to bild_7.jpg 5 s ago and a file with another extension
            // arrives with no shot pending; it is moved to bild_7 with that extension. After 30 s
            // it has no target.
            var target = pending?.TargetPath ?? (_lastPhoto is { } last && DateTime.UtcNow - last.At < RawGrace
                ? last.Target : null);
            // A JPEG with no pending shot, or any file with no target, stays in the incoming
            // folder.
            if (target == null || jpeg) return; // a file that never ought to be here
            var raw = FreeName(Path.ChangeExtension(target, extension));
            Core.SaveRetry.Run("RAW-Datei speichern", raw, () => File.Move(path, raw));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only a pending JPEG's failure reaches the caller; other move failures are logged.
            if (pending != null && jpeg)
            {
                _pendingPhoto = null;
                pending.Saved.TrySetException(new Core.CameraException(
                    "Foto konnte nicht gespeichert werden: " + Core.SaveRetry.Reason(ex), ex));
            }
            else App.LogToFile(ex);
        }
    }

    /// <summary>
    /// Appends _2, _3 and so on until a free name is found: with a.raw and a_2.raw present, a_3.raw
    /// is returned.
    /// </summary>
    private static string FreeName(string path)
    {
        if (!File.Exists(path)) return path;
        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(folder, $"{stem}_{n}{extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Sets _closing so the disconnect callback is not reported as a loss, disconnects only an open
    /// session and waits up to 3 s for the callback, then always releases the device.
    /// </summary>
    private void ReleaseCamera()
    {
        if (_handle == 0)
        {
            _sessionOpen = false;
            return;
        }
        _closing = true;
        var wasOpen = _sessionOpen;
        _sessionOpen = false;
        _liveView = false;
        // Originals are dropped without restoring; callers wanting them restored call
        // RestoreExposureOnSdkThread first, as DisconnectAsync and Dispose do.
        _exposureOriginal.Clear();
        if (wasOpen)
        {
            _sdk!.Disconnect(_handle);
            _disconnected.Wait(TimeSpan.FromSeconds(3));
        }
        // Cleared so no later callback can complete or fail an old connect task.
        _connecting = null;
        _sdk!.ReleaseDevice(_handle);
        _handle = 0;
        _saveFolder = null;
    }

    private void RequireSession()
    {
        if (!_sessionOpen) throw new Core.CameraException("Keine Verbindung zur Kamera.");
    }

    /// <summary>
    /// Unlike Invoke this always queues, even from the worker; exceptions are logged so they cannot
    /// end the worker loop.
    /// </summary>
    private void Post(Action action)
    {
        if (!_running) return;
        _jobs?.Add(() =>
        {
            try { action(); }
            catch (Exception ex) { App.LogToFile(ex); }
        });
    }

    // --- SDK callbacks (SDK thread) -------------------------------------------

    void ISonyEvents.OnConnected()
    {
        // A no-op when no connect is in progress or its task is already complete.
        _connecting?.TrySetResult();
    }

    void ISonyEvents.OnError(uint error)
    {
        // Reinterpreted as signed to match the int code constants.
        var code = unchecked((int)error);
        // Only an unfinished open belongs to the connect caller; an error the camera sends
        // afterwards must never complete an old, already delivered connect task.
        if (_connecting is { Task.IsCompleted: false } unfinished)
        {
            unfinished.TrySetException(Translate(code, "Verbinden"));
            return;
        }
        // After the connect, only the two disconnect codes end the session; other errors are
        // logged.
        if (code is ErrorDisconnected or ErrorConnectionLost)
            LostConnection();
        else
            App.LogToFile(Translate(code, "Kamera"));
    }

    void ISonyEvents.OnDisconnected(uint error)
    {
        // Signalled before the own-close check so ReleaseCamera's wait ends in both cases.
        _disconnected.Set();
        if (_closing) return;
        // Zero is reported as a plain disconnect; if the connect task is already complete this
        // does nothing.
        _connecting?.TrySetException(Translate(error == 0 ? ErrorDisconnected : unchecked((int)error), "Verbinden"));
        LostConnection();
    }

    void ISonyEvents.OnWarning(uint warning)
    {
        // Every code in the inclusive range between the two warnings fails the shot in flight; the
        // work is posted so the pending field is touched on the worker.
        var code = unchecked((int)warning);
        // Camera storage full or an incomplete download: the picture in flight is lost.
        if (code is >= SonyCodes.WarningFileStorageFull and <= SonyCodes.WarningGetImageFailed)
            Post(() =>
            {
                var shot = _pendingPhoto;
                if (shot != null)
                {
                    _pendingPhoto = null;
                    shot.Saved.TrySetException(Translate(code, "Foto übertragen"));
                }
            });
    }

    /// <summary>
    /// Property changes are ignored; focus and exposure values are polled instead.
    /// </summary>
    void ISonyEvents.OnPropertyChanged(IReadOnlyList<uint> codes)
    {
    }

    /// <summary>
    /// Posted to the worker so the download is handled in order with Release and the other jobs.
    /// </summary>
    void ISonyEvents.OnCompleteDownload(string path) => Post(() => OnDownloaded(path));

    private void LostConnection()
    {
        // The flag is cleared at once so IsConnected and new calls see the loss; handle cleanup is
        // posted to the worker.
        var wasOpen = _sessionOpen;
        _sessionOpen = false;
        Post(() =>
        {
            _liveView = false;
            var shot = _pendingPhoto;
            if (shot != null)
            {
                _pendingPhoto = null;
                shot.Saved.TrySetException(new Core.CameraException("Die Sony-Kamera wurde getrennt oder ausgeschaltet."));
            }
            if (_handle != 0)
            {
                // The device is released without a Disconnect call, and _closing makes further
                // disconnect callbacks for it a no-op.
                _closing = true;
                _sdk!.ReleaseDevice(_handle);
                _handle = 0;
                _saveFolder = null;
                _exposureOriginal.Clear();
            }
        });
        if (wasOpen) Disconnected?.Invoke();
    }

    /// <summary>One in-flight picture: the target path and the task the caller waits on.</summary>
    private sealed class PendingPhoto(string targetPath)
    {
        /// <summary>
        /// Full or relative; Release resolves it to find the folder for the incoming files.
        /// </summary>
        public string TargetPath { get; } = targetPath;
        /// <summary>
        /// Completed by OnDownloaded, or failed by warnings, lost connections or a HEIF or move
        /// error; continuations run asynchronously.
        /// </summary>
        public TaskCompletionSource Saved { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
