/*
 * Keeps one active camera for the current settings and hands it out, wrapped in a rotation layer
 * when a rotation is set. Get resolves the effective kind and reuses the current camera while that
 * kind stays the same. When the kind changes, it releases the old camera and builds or reuses a
 * per-type device. The per-type fields survive these switches, so the auto chain and the
 * single-type choices share the same Canon, Sony and Nikon objects. All camera state is read and
 * changed under one lock, and Dispose empties it.
 */
using Fotobox.Core;

namespace Fotobox.App.Camera;

/// <summary>Hält genau eine Kamera am Leben und tauscht sie aus, wenn der Fotograf umstellt.</summary>
public sealed class CameraService : IDisposable
{
    private readonly Func<string, ICamera?>? _factory;
    private ICamera? _camera;
    private string? _kind;
    private RotatedCamera? _rotated;
    private string? _lastExposureNotes;
    private CanonCamera? _canon;
    private SonyCamera? _sony;
    private SonyPtpCamera? _sonyPtp;
    private NikonPtpCamera? _nikon;
    private AutoCamera? _auto;
    private AutoCamera? _sonyChain;
    private readonly Func<bool> _sonyNoticeAccepted;
    private readonly Func<ISonySdk>? _sonySdk;
    private readonly Func<ISonyPtpDevices>? _sonyPtpDevices;
    private readonly Func<ISonyPtpDevices>? _nikonDevices;

    /// <summary>
    /// Guards _camera, _kind, _rotated and the per-type device fields; GetUnrotated and Get take it
    /// one after the other, not nested.
    /// </summary>
    private readonly object _lock = new();

    /// <param name="factory">Nur für Tests. Liefert die Kamera zu einem Typnamen, <c>null</c> baut den Standardsatz.</param>
    public CameraService(Func<string, ICamera?>? factory = null, Func<bool>? sonyNoticeAccepted = null,
        Func<ISonySdk>? sonySdk = null, Func<ISonyPtpDevices>? sonyPtp = null, Func<ISonyPtpDevices>? nikon = null)
    {
        _nikonDevices = nikon;
        _factory = factory;
        // Without a callback the Sony notice counts as not accepted.
        _sonyNoticeAccepted = sonyNoticeAccepted ?? (() => false);
        _sonySdk = sonySdk;
        _sonyPtpDevices = sonyPtp;
    }

    /// <summary>
    /// Ein Sony-Hinweis steht aus, solange eine der beiden Sony-Anbindungen ihn meldet
    /// und er noch nicht bestätigt wurde.
    /// </summary>
    public bool SonyNoticePending =>
        (_sony?.NoticePending == true || _sonyPtp?.NoticePending == true) && !_sonyNoticeAccepted();

    public ICamera Get(AppSettings settings)
    {
        var camera = GetUnrotated(settings);
        var degrees = CameraRotation.Normalize(settings.CameraRotation);
        // With no rotation the bare camera is returned and the cached wrapper is left untouched.
        if (degrees == 0)
            return camera;
        lock (_lock)
        {
            // The wrapper is rebuilt only when the underlying camera was swapped or the angle
            // changed; otherwise callers keep getting the same wrapper object.
            if (_rotated is null || !ReferenceEquals(_rotated.Inner, camera) || _rotated.Degrees != degrees)
                _rotated = new RotatedCamera(camera, degrees);
            return _rotated;
        }
    }

    public string? CurrentName
    {
        get
        {
            // Yields null before the first Get, otherwise the display name followed by its current
            // connection state.
            lock (_lock)
                return _camera is null ? null
                    : _camera.DisplayName + (_camera.IsConnected ? ", verbunden" : ", nicht verbunden");
        }
    }

    /// <summary>Was am letzten Foto von einer Automatik eingestellt wurde, zum Nachlesen, wenn es geraten hat.</summary>
    public string? ExposureNotice { get; private set; }

    public void ReportExposure(IReadOnlyList<string> notes)
    {
        if (notes.Count == 0)
            return;
        var text = string.Join(" ", notes);
        // The notice is refreshed on every call, even when the text repeats, so its time always
        // belongs to the latest photo.
        ExposureNotice = $"{DateTime.Now:HH:mm} Uhr: {text}";
        // Identical notes in a row are logged once; only a changed text reaches the error log
        // again.
        if (text == _lastExposureNotes)
            return;
        _lastExposureNotes = text;
        App.LogError(new CameraException("Belichtung: " + text), FehlerBereich.Kamera, FehlerSchwere.Hinweis,
            "Belichtung aus der Software: " + text);
    }

    private ICamera GetUnrotated(AppSettings settings)
    {
        var wanted = CameraKinds.Effective(settings);
        lock (_lock)
        {
            // Same kind as last time, so there is no release and no new device.
            if (_camera is not null && _kind == wanted)
                return _camera;

            Release(_camera);
            // A test factory that returns null falls through to the standard set. An unknown kind
            // gets a fresh DemoCamera each time, which is not kept in a per-type field.
            _camera = _factory?.Invoke(wanted) ?? wanted switch
            {
                // Ein Gerät je Typ, nie zwei, die sich um dieselbe Kamera streiten.
                "canon" => _canon ??= CreateCanon(),
                // Sony erst über das SDK, dann über PTP.
                "sony" => _sonyChain ??= new AutoCamera(null, _sony ??= CreateSony(), _sonyPtp ??= CreateSonyPtp(), null),
                "nikon" => _nikon ??= CreateNikon(),
                "auto" => _auto ??= new AutoCamera(_canon ??= CreateCanon(), _sony ??= CreateSony(), _sonyPtp ??= CreateSonyPtp(), _nikon ??= CreateNikon()),
                _ => new DemoCamera()
            };
            _kind = wanted;
            return _camera;
        }
    }

    private static void Release(ICamera? camera)
    {
        // Device cameras are only disconnected, not disposed, because their fields keep them for
        // reuse when the kind switches back. Anything else, such as a demo or factory camera, is
        // disposed.
        switch (camera)
        {
            case CanonCamera c:
                c.DisconnectAsync();
                break;
            case SonyCamera s:
                s.DisconnectAsync();
                break;
            case SonyPtpCamera s:
                s.DisconnectAsync();
                break;
            case NikonPtpCamera n:
                n.DisconnectAsync();
                break;
            // An auto chain disconnects each of its members that is one of the known device types.
            case AutoCamera a:
                (a.Canon as CanonCamera)?.DisconnectAsync();
                (a.Sony as SonyCamera)?.DisconnectAsync();
                (a.SonyPtp as SonyPtpCamera)?.DisconnectAsync();
                (a.Nikon as NikonPtpCamera)?.DisconnectAsync();
                break;
            case not null:
                camera.Dispose();
                break;
        }
    }

    private SonyCamera CreateSony()
    {
        var sony = new SonyCamera(_sonyNoticeAccepted, _sonySdk);
        // The message carries the shared connection key, so it joins the same collective entry
        // that CameraRetry.EnsureConnectedAsync resolves after a successful connect.
        sony.Disconnected += () => App.Report(new FehlerMeldung(FehlerBereich.Kamera, FehlerSchwere.Warnung,
            "Verbindung zur Sony-Kamera verloren (Kabel, ausgeschaltet, Akku- oder Kartenfach offen)") { Schluessel = CameraRetry.ConnectionKey });
        return sony;
    }

    private SonyPtpCamera CreateSonyPtp()
    {
        var ptp = new SonyPtpCamera(_sonyPtpDevices, _sonyNoticeAccepted);
        ptp.Disconnected += () => App.Report(new FehlerMeldung(FehlerBereich.Kamera, FehlerSchwere.Warnung,
            "Verbindung zur Sony-Kamera (PC-Fernsteuerung) verloren (Kabel, ausgeschaltet, eingeschlafen, Akku- oder Kartenfach offen)") { Schluessel = CameraRetry.ConnectionKey });
        return ptp;
    }

    private NikonPtpCamera CreateNikon()
    {
        var nik = new NikonPtpCamera(_nikonDevices);
        nik.Disconnected += () => App.Report(new FehlerMeldung(FehlerBereich.Kamera, FehlerSchwere.Warnung,
            "Verbindung zur Nikon verloren (Kabel, ausgeschaltet, eingeschlafen, Akku- oder Kartenfach offen)") { Schluessel = CameraRetry.ConnectionKey });
        return nik;
    }

    private CanonCamera CreateCanon()
    {
        var canon = new CanonCamera();
        // Abziehen mitten im Event muss im Fehlerspeicher stehen, nicht nur die Schaltfläche wackeln lassen.
        canon.Disconnected += () => App.Report(new FehlerMeldung(FehlerBereich.Kamera, FehlerSchwere.Warnung,
            "Verbindung zur Kamera verloren (Kabel, ausgeschaltet, Akku- oder Kartenfach offen)") { Schluessel = CameraRetry.ConnectionKey });
        return canon;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Device cameras are disposed below through their own fields, so only other cameras
            // are disposed here, avoiding a double dispose. The AutoCamera wrappers themselves are
            // simply dropped.
            if (_camera is not (CanonCamera or SonyCamera or SonyPtpCamera or NikonPtpCamera or AutoCamera))
                _camera?.Dispose();
            _canon?.Dispose();
            _sony?.Dispose();
            _sonyPtp?.Dispose();
            _nikon?.Dispose();
            // With every field cleared, a Get after Dispose builds new devices instead of handing
            // out disposed ones.
            _camera = null;
            _nikon = null;
            _canon = null;
            _sony = null;
            _sonyPtp = null;
            _auto = null;
            _sonyChain = null;
        }
    }
}
