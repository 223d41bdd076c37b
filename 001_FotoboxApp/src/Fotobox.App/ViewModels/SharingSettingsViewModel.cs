/*
 * Loads the sharing settings into bound properties, and saves each later edit, hands the result to
 * the sharing service and refreshes the status line. The address list holds the machine's local
 * addresses behind an "Automatisch" entry whose value is null. CreateTest renders a placeholder
 * JPEG into the photo folder, shares it and shows a QR code for the returned URL.
 * OpenFirewallAsync asks for the port rule while IsBusy keeps its command disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Sharing;
using Fotobox.Core;
using SkiaSharp;

namespace Fotobox.App.ViewModels;

/// <summary>Settings → Teilen vom Smartphone: the WiFi, the port, and a test.</summary>
public partial class SharingSettingsViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly bool _loaded;

    public SharingSettingsViewModel(AppServices services)
    {
        _services = services;
        var settings = services.Settings.Load();
        Enabled = settings.SharingEnabled;
        WifiName = settings.ShareWifiName;
        WifiPassword = settings.ShareWifiPassword;
        Port = settings.SharePort.ToString();

        // This null entry is the fallback when the stored address is no longer among the local
        // ones.
        var addresses = new List<Choice<string?>> { new(null, "Automatisch") };
        addresses.AddRange(ShareService.LocalAddresses().Select(a => new Choice<string?>(a, a)));
        Addresses = [.. addresses];
        SelectedAddress = Addresses.FirstOrDefault(a => a.Value == settings.ShareAddress) ?? Addresses[0];

        // Set only after every property is assigned, so the Save calls raised by those assignments
        // return early.
        _loaded = true;
        // Needed because no Save, and with it no UpdateStatus, ran during construction.
        UpdateStatus();
    }

    public bool IsWindows => OperatingSystem.IsWindows();
    public IReadOnlyList<Choice<string?>> Addresses { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenFirewallCommand))]
    private bool _isBusy;

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _wifiName = "";
    [ObservableProperty] private string _wifiPassword = "";
    [ObservableProperty] private string _port = "8080";
    [ObservableProperty] private Choice<string?>? _selectedAddress;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private Bitmap? _testQr;
    [ObservableProperty] private string? _testUrl;
    [ObservableProperty] private string? _firewallStatus;

    partial void OnEnabledChanged(bool value) => Save();
    partial void OnWifiNameChanged(string value) => Save();
    partial void OnWifiPasswordChanged(string value) => Save();
    partial void OnPortChanged(string value) => Save();
    partial void OnSelectedAddressChanged(Choice<string?>? value) => Save();

    [RelayCommand]
    private void CreateTest()
    {
        var settings = _services.Settings.Load();
        var path = Path.Combine(_services.EnsurePhotoFolder(), "Teilen-Test.jpg");
        WriteTestImage(path);
        TestUrl = _services.Sharing.Share(path, settings);
        var oldQr = TestQr;
        // A null URL means the share failed, so the QR code is cleared rather than built.
        TestQr = TestUrl is null ? null : new Bitmap(new MemoryStream(ShareService.QrPng(TestUrl)));
        // The old bitmap is disposed only after TestQr points to its replacement.
        oldQr?.Dispose();
        // On failure the status line shows why: sharing off, a service error or no network.
        if (TestUrl is null) UpdateStatus();
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task OpenFirewallAsync()
    {
        IsBusy = true;
        FirewallStatus = "Bitte die Windows-Abfrage bestätigen …";
        // The finally block resets IsBusy even if the call throws, which re-enables the command.
        try { FirewallStatus = await ShareService.OpenFirewallAsync(_services.Settings.Load().SharePort); }
        finally { IsBusy = false; }
    }

    private bool CanRun() => !IsBusy;

    /// <summary>Writes the settings and hands them to the sharing service.</summary>
    private void Save()
    {
        if (!_loaded || SelectedAddress is null) return;
        var settings = _services.Settings.Update(s =>
        {
            s.SharingEnabled = Enabled;
            s.ShareWifiName = WifiName?.Trim() ?? "";
            s.ShareWifiPassword = WifiPassword ?? "";
            // Non-numeric or out-of-range text, e.g. "80" or "abc", keeps the stored port, so the
            // other fields still save while a port is half typed.
            if (int.TryParse(Port, out var port) && port is >= 1024 and <= 65535)
                s.SharePort = port;
            s.ShareAddress = SelectedAddress.Value;
        });
        // Passes the updated settings that Update returns.
        _services.Sharing.Apply(settings);
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var settings = _services.Settings.Load();
        var url = ShareService.Address(settings);

        // Checks run in this order, so a disabled share hides any service error, and an error
        // hides a missing address.
        if (!settings.SharingEnabled) { Show("Aus. Gäste sehen keinen QR-Code.", false); return; }
        if (_services.Sharing.Error is { } error) { Show(error, true); return; }
        if (url is null) { Show("Kein Netzwerk gefunden. Windows-Hotspot einschalten oder den Reiserouter verbinden.", true); return; }
        // The port comes from the running server, not from the Port text.
        Show($"Läuft: Gäste erreichen die Box unter http://{url}:{_services.Sharing.Server.Port}", false);
    }

    private void Show(string message, bool isError)
    {
        Status = message;
        IsError = isError;
    }

    /// <summary>A sand-coloured placeholder for the trial transfer. Never a black image.</summary>
    private static void WriteTestImage(string path)
    {
        // At 1200 by 800 pixels, x 600 is the centre, so both centred lines of text sit in the
        // middle of the image.
        using var surface = SKSurface.Create(new SKImageInfo(1200, 800));
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(0xe3, 0xc0, 0x8f));
        using var font = new SKFont(SKTypeface.Default, 90);
        using var paint = new SKPaint { Color = new SKColor(0x1b, 0x1c, 0x20), IsAntialias = true };
        canvas.DrawText("Teilen klappt!", 600, 380, SKTextAlign.Center, font, paint);
        using var small = new SKFont(SKTypeface.Default, 44);
        canvas.DrawText("Fotobox von Muster-Werkstatt", 600, 470, SKTextAlign.Center, small, paint);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        File.WriteAllBytes(path, data.ToArray());
    }
}
