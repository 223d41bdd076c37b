/*
 * Handles the grading view's code-behind events: double-tapping a slider resets that slider's
 * value, and the export button opens a save dialog for a .cube file. The chosen local path is
 * handed to the view model's ExportCube; otherwise the export is cancelled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views
{
    /// <summary>
    /// Die Detailansicht des Gradings: Eigenes Grading aus Licht-, Farb- und Look-Reglern mit
    /// Vorher/Nachher-Vergleich, wahlweise zum Anlegen neuer Looks, Speichern bestehender oder Export als .cube.
    /// </summary>
    public partial class GradingView : UserControl
    {
        public GradingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only sliders bound to a GradingSliderItem react; marking the event handled keeps it from
        /// bubbling to parent controls.
        /// </summary>
        private void OnSliderDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (sender is Slider { DataContext: GradingSliderItem item })
            {
                item.ResetCommand.Execute(null);
                e.Handled = true;
            }
        }

        private async void OnExport(object? sender, RoutedEventArgs e)
        {
            // Returns silently when the view has no GradingViewModel or is not attached to a top
            // level with a storage provider.
            if (DataContext is not GradingViewModel viewModel || TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider) return;
            // The path stays null when the dialog is dismissed or the picked file has no local
            // path, and both cases run CancelExportCommand.
            string? path = (await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Als .cube exportieren (nur Licht, Farbe und Matt)", SuggestedFileName = viewModel.ExportFileName,
                DefaultExtension = "cube", FileTypeChoices = new[] { Looks }, ShowOverwritePrompt = true
            })) is { } file ? file.TryGetLocalPath() : null;
            if (path is not null) viewModel.ExportCube(path);
            else viewModel.CancelExportCommand.Execute(null);
        }

        /// <summary>
        /// Static so every export dialog reuses the same file-type filter.
        /// </summary>
        private static readonly FilePickerFileType Looks = new("Look (3D-LUT, .cube)") { Patterns = new[] { "*.cube" } };
    }
}
