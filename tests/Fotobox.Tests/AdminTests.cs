using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fotobox.App;
using Fotobox.App.ViewModels;
using Fotobox.App.Views;
using Fotobox.Core;
using Fotobox.Core.Licensing;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Die Oberfläche ohne Bildschirm, mit den Stilen, Ressourcen und dem ViewLocator der App.</summary>
public static class HeadlessFotobox
{
    /// <summary>
    /// HeadlessUnitTestSession.StartNew(typeof(HeadlessFotobox)) looks up this static
    /// BuildAvaloniaApp. With UseHeadlessDrawing off, Skia really renders, so views get laid out
    /// with real text.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Fotobox.App.App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// One headless session is shared by every test in the run. Run dispatches each test onto its
    /// UI thread.
    /// </summary>
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessFotobox));

    /// <summary>Ein Test auf dem UI-Thread, mit eigener Datenbank und eigenem Fotoordner.</summary>
    public static Task Run(Func<AppServices, Task> test, Func<FotoboxDatabase, TrialPeriod>? trial = null) =>
        Session.Dispatch(async () =>
        {
            // Each test gets a fresh temporary folder, so no database, settings or photos carry
            // over between tests.
            var folder = Directory.CreateTempSubdirectory("fotobox-").FullName;
            var services = new AppServices(Path.Combine(folder, "fotobox.db"), Path.Combine(folder, "Fotos"), trial: trial);
            try
            {
                await test(services);
                return true; // so wartet Dispatch auf das Ende des Tests
            }
            finally
            {
                // Dispose comes before removing the folder, so whatever the services hold open in
                // it is released before deletion.
                services.Dispose();
                TestDataFolder.Remove(folder);
            }
        }, CancellationToken.None);
}

/// <summary>Einrichtungs-Assistent, PIN vor den Einstellungen und die Bereiche des Bedienfelds.</summary>
public sealed class AdminTests
{
    /// <summary>Das Hauptfenster des Programms zeigt die aktuelle Seite.</summary>
    private static Window Show(MainViewModel main)
    {
        // A fixed window size keeps the layout, and so every hit position, the same on each run.
        var window = new MainWindow { Width = 1400, Height = 900, DataContext = main };
        window.Show();
        Settle(window);
        return window;
    }

    /// <summary>
    /// Runs queued UI jobs and then layout, so views created by a property change exist before the
    /// test looks at the visual tree.
    /// </summary>
    private static void Settle(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }

    /// <summary>
    /// Completed setup and the current EULA version make MainViewModel open on the start page
    /// instead of the setup wizard.
    /// </summary>
    private static MainViewModel StartPage(AppServices services)
    {
        services.Settings.Update(s =>
        {
            s.SetupCompleted = true;
            s.AcceptedEula = LegalTexts.EulaVersion;
        });
        return new MainViewModel(services);
    }

    /// <summary>Die PIN-Abfrage der Startseite: die eine PIN bleibt draußen, die andere öffnet die Einstellungen.</summary>
    private static async Task AssertGateOpensOnlyWith(MainViewModel main, string refused, string accepted)
    {
        var start = Assert.IsType<StartViewModel>(main.Current);
        start.OpenAdminCommand.Execute(null);
        var prompt = Assert.IsType<PasswordPromptViewModel>(start.Prompt);
        prompt.Input = refused;
        await prompt.ConfirmCommand.ExecuteAsync(null);
        Assert.Same(start, main.Current);
        prompt.Input = accepted;
        await prompt.ConfirmCommand.ExecuteAsync(null);
        Assert.IsType<AdminViewModel>(main.Current);
    }

    [Fact]
    public Task SetupWizardFinishMarksSetupCompletedAndOpensStartPage() => HeadlessFotobox.Run(async services =>
    {
        var main = new MainViewModel(services);
        var setup = Assert.IsType<SetupViewModel>(main.Current);
        var window = Show(main);

        Assert.False(setup.NextCommand.CanExecute(null)); // ohne Zustimmung zur EULA geht es nicht weiter
        setup.ShowEulaCommand.Execute(null);
        setup.AcceptAndCloseEulaCommand.Execute(null);
        setup.NextCommand.Execute(null);
        Assert.Equal("Lizenz", setup.Step.Title);
        setup.NextCommand.Execute(null);
        var camera = Assert.IsType<CameraSettingsViewModel>(setup.Step.Content);
        // The camera is picked by its option value; "demo" is later read back from the saved
        // settings.
        camera.SelectedCamera = camera.CameraOptions.Single(o => o.Value == "demo");
        Settle(window);
        setup.NextCommand.Execute(null);
        Assert.Equal("Drucker", setup.Step.Title);
        Settle(window);
        setup.NextCommand.Execute(null);
        Assert.Equal("Speicherort", setup.Step.Title);
        setup.NextCommand.Execute(null);
        Assert.Equal("PIN", setup.Step.Title);
        Settle(window);
        setup.NextCommand.Execute(null);
        Assert.True(setup.AskKeepDefaultPin); // die Werks-PIN gilt noch
        setup.KeepDefaultPinCommand.Execute(null);
        Assert.Equal("Auftritt", setup.Step.Title);
        Settle(window);
        setup.NextCommand.Execute(null);
        Assert.True(setup.IsDone);
        // The readiness check runs asynchronously after the last step, so it is awaited before
        // reading Readiness.
        await setup.ReadinessChecked;
        Settle(window);
        // Even with the demo camera and the kept default PIN, both items are flagged for
        // attention, yet the wizard can still finish.
        Assert.Contains(setup.Readiness, i => i.Title == "Kamera" && i.IsAttention);
        Assert.Contains(setup.Readiness, i => i.Title == "Admin-PIN" && i.IsAttention);

        setup.FinishCommand.Execute(null);
        Settle(window);

        Assert.IsType<StartViewModel>(main.Current);
        var settings = services.Settings.Load();
        Assert.True(settings.SetupCompleted);
        Assert.Equal(LegalTexts.EulaVersion, settings.AcceptedEula);
        Assert.Equal("demo", settings.Camera);
        Assert.IsType<StartViewModel>(new MainViewModel(services).Current); // beim nächsten Start kein Assistent mehr
        window.Close();
    });

    [Fact]
    public Task WrongAdminPinIsRefusedAndTheDefaultPinOpensThePanel() => HeadlessFotobox.Run(async services =>
    {
        var main = StartPage(services);
        var start = Assert.IsType<StartViewModel>(main.Current);

        start.OpenAdminCommand.Execute(null);
        var prompt = Assert.IsType<PasswordPromptViewModel>(start.Prompt);
        // "1611" is the PIN that opens the panel without any being set, as this test name states.
        prompt.Input = "0000";
        await prompt.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Die PIN stimmt nicht.", prompt.Error);
        Assert.Same(start, main.Current);

        prompt.Input = "1611";
        await prompt.ConfirmCommand.ExecuteAsync(null);
        Assert.IsType<AdminViewModel>(main.Current);
    });

    [Fact]
    public Task AdminPanelBuildsEverySection() => HeadlessFotobox.Run(services =>
    {
        var main = StartPage(services);
        main.ShowAdmin();
        var admin = Assert.IsType<AdminViewModel>(main.Current);
        var window = Show(main);

        string[] titles =
        [
            "Benutzerseite", "Fotoaufgaben", "Diashow", "Kamera", "Drucker", "Speicherort", "Filter, Grading & Schärfe",
            "Layouts", "GIF & Boomerang", "Green Screen", "Requisiten", "Teilen", "Admin-PIN", "Fehlerbericht", "Lizenz & Updates",
        ];
        // The exact order is asserted, so adding, renaming or moving a section needs this list
        // changed too.
        Assert.Equal(titles, admin.Sections.Select(s => s.Title));

        // EventsSection is not part of Sections and is checked separately.
        foreach (var section in admin.Sections.Append(admin.EventsSection))
        {
            admin.Selected = section;
            Settle(window);
            var shown = window.GetVisualDescendants().ToList();
            // A text starting with "Not Found" counts as a section whose content got no view. The
            // message names the section and lists those texts.
            Assert.False(shown.OfType<TextBlock>().Any(t => t.Text?.StartsWith("Not Found", StringComparison.Ordinal) == true),
                section.Title + ": " + string.Join(" | ", shown.OfType<TextBlock>().Select(t => t.Text).Where(t => t?.StartsWith("Not Found") == true)));
            // Views are matched by name, e.g. SecurityViewModel must show a SecurityView.
            var view = section.Content.GetType().Name.Replace("ViewModel", "View", StringComparison.Ordinal);
            Assert.Contains(shown, v => v.GetType().Name == view);
        }
        // After visiting every section, a HandoverView is still in the window.
        Assert.Contains(window.GetVisualDescendants(), v => v.GetType().Name == "HandoverView");
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public Task PinPageRefusesAnEasyPinAndTheNewPinOpensThePanel() => HeadlessFotobox.Run(async services =>
    {
        var main = StartPage(services);
        main.ShowAdmin();
        var admin = Assert.IsType<AdminViewModel>(main.Current);
        var security = Assert.IsType<SecurityViewModel>(admin.Sections.Single(s => s.Title == "Admin-PIN").Content);

        // "1234" is refused as too easy: an error shows, and no repeat step begins.
        foreach (var digit in "1234") security.DigitCommand.Execute(digit.ToString());
        security.ConfirmEntryCommand.Execute(null);
        Assert.True(security.IsError);
        Assert.False(security.IsRepeat);

        foreach (var digit in "9847") security.DigitCommand.Execute(digit.ToString());
        security.ConfirmEntryCommand.Execute(null);
        foreach (var digit in "9847") security.DigitCommand.Execute(digit.ToString()); // Wiederholung speichert
        // Saving a new PIN needs the current PIN confirmed in a prompt on the admin page.
        var confirm = Assert.IsType<PasswordPromptViewModel>(admin.Prompt); // die bisherige PIN bestätigt
        confirm.Input = "1611";
        await confirm.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("PIN gespeichert.", security.Message);

        main.ShowStart();
        await AssertGateOpensOnlyWith(main, refused: "1611", accepted: "9847");
    });

    [Fact]
    public Task PinResetAtStartOpensTheGateWithTheDefaultPinAgain() => HeadlessFotobox.Run(async services =>
    {
        // main is built before the stored PIN changes. The gate still follows the change, so it
        // reads the PIN when asked.
        var main = StartPage(services);
        services.Settings.Update(s => s.AdminPasswordHash = PasswordHasher.Hash("9847"));
        services.ResetPin(); // was der Start mit --pin-zuruecksetzen tut

        await AssertGateOpensOnlyWith(main, refused: "9847", accepted: "1611");
    });

    [Fact]
    public Task UpdateCheckOfAFotoboxNotSetUpByTheInstallerPointsToTheInstaller() => HeadlessFotobox.Run(async services =>
    {
        // A fresh test folder is not set up by the installer, so the check offers nothing and
        // explains why.
        var check = await services.Updates.CheckAsync();
        Assert.Equal("Updates gibt es nur für die mit dem Installer eingerichtete Fotobox.", check.Message);
        Assert.Null(check.Available);
    });

    [Fact]
    public Task ExpiredTrialKeepsTheGuestPageShutButNotThePanel() => HeadlessFotobox.Run(services =>
    {
        var main = StartPage(services);
        var start = Assert.IsType<StartViewModel>(main.Current);
        // With the trial expired, the start page is locked for guests.
        Assert.True(start.IsLocked);

        // Neither the start page command nor ShowUser gets past the lock, while ShowAdmin below
        // still opens the panel.
        start.OpenUserCommand.Execute(null);
        Assert.Same(start, main.Current);
        main.ShowUser();
        Assert.IsType<StartViewModel>(main.Current);

        main.ShowAdmin();
        Assert.IsType<AdminViewModel>(main.Current);
        Assert.Equal("abgelaufen", services.TrialStatus!.DaysLeftText);
        return Task.CompletedTask;
    }, trial: database =>
    {
        // Die Testzeit begann vor 20 Tagen, so wie die Markierung eines Rechners nach Ablauf dasteht.
        var store = new DatabaseTrialMarkerStore(database);
        // The round-trip "O" format with the invariant culture keeps the stored time independent
        // of the machine's culture. Both halves of the marker hold the same time.
        var begun = DateTimeOffset.UtcNow.AddDays(-20).ToString("O", CultureInfo.InvariantCulture);
        store.Write(begun + "|" + begun);
        // The trial reads only this test's database store.
        return new TrialPeriod([store], TrialPeriod.ThisComputer());
    });
}
