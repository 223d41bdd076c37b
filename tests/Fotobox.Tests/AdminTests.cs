using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fotobox.App;
using Fotobox.App.ViewModels;
using Fotobox.App.Views;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Die Oberfläche ohne Bildschirm, mit den Stilen, Ressourcen und dem ViewLocator der App.</summary>
public static class HeadlessFotobox
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Fotobox.App.App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessFotobox));
}

/// <summary>Einrichtungs-Assistent, PIN vor den Einstellungen und die Bereiche des Bedienfelds.</summary>
public sealed class AdminTests
{
    /// <summary>Jeder Test bekommt eine eigene Datenbank und einen eigenen Fotoordner.</summary>
    private static Task Run(Func<AppServices, Task> test) => HeadlessFotobox.Session.Dispatch(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("fotobox-admin-").FullName;
        var services = new AppServices(Path.Combine(folder, "fotobox.db"), Path.Combine(folder, "Fotos"));
        try
        {
            await test(services);
            return true; // so wartet Dispatch auf das Ende des Tests
        }
        finally
        {
            services.Dispose();
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }, CancellationToken.None);

    /// <summary>Das Hauptfenster des Programms zeigt die aktuelle Seite.</summary>
    private static Window Show(MainViewModel main)
    {
        var window = new MainWindow { Width = 1400, Height = 900, DataContext = main };
        window.Show();
        Settle(window);
        return window;
    }

    private static void Settle(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }

    private static MainViewModel StartPage(AppServices services)
    {
        services.Settings.Update(s =>
        {
            s.SetupCompleted = true;
            s.AcceptedEula = LegalTexts.EulaVersion;
        });
        return new MainViewModel(services);
    }

    [Fact]
    public Task SetupWizardFinishMarksSetupCompletedAndOpensStartPage() => Run(async services =>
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
        await setup.ReadinessChecked;
        Settle(window);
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
    public Task WrongAdminPinIsRefusedAndTheDefaultPinOpensThePanel() => Run(async services =>
    {
        var main = StartPage(services);
        var start = Assert.IsType<StartViewModel>(main.Current);

        start.OpenAdminCommand.Execute(null);
        var prompt = Assert.IsType<PasswordPromptViewModel>(start.Prompt);
        prompt.Input = "0000";
        await prompt.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Die PIN stimmt nicht.", prompt.Error);
        Assert.Same(start, main.Current);

        prompt.Input = "1611";
        await prompt.ConfirmCommand.ExecuteAsync(null);
        Assert.IsType<AdminViewModel>(main.Current);
    });

    [Fact]
    public Task AdminPanelBuildsEverySection() => Run(services =>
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
        Assert.Equal(titles, admin.Sections.Select(s => s.Title));

        foreach (var section in admin.Sections.Append(admin.EventsSection))
        {
            admin.Selected = section;
            Settle(window);
            var shown = window.GetVisualDescendants().ToList();
            Assert.False(shown.OfType<TextBlock>().Any(t => t.Text?.StartsWith("Not Found", StringComparison.Ordinal) == true),
                section.Title + ": " + string.Join(" | ", shown.OfType<TextBlock>().Select(t => t.Text).Where(t => t?.StartsWith("Not Found") == true)));
            var view = section.Content.GetType().Name.Replace("ViewModel", "View", StringComparison.Ordinal);
            Assert.Contains(shown, v => v.GetType().Name == view);
        }
        Assert.Contains(window.GetVisualDescendants(), v => v.GetType().Name == "HandoverView");
        window.Close();
        return Task.CompletedTask;
    });
}
