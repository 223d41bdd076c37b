/*
 * Keeps the guest-card layout and the QR-related work of this view in step with layout and
 * view-model changes. On load it hooks button class changes, repeater property changes and panel
 * size changes, then queues a card-width refit. The constructor listens to the view model: a
 * change to the output file name runs only Byte64fromImage, and any other property also reruns
 * ApplyQrSizeForCurrentImage.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class UserView : UserControl
{
    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Guests picker: match the cards to the real canvas width so the
        // grid can spread them across however many columns actually fit.
        if (ExtrasButton is not null)
            ExtrasButton.Classes.CollectionChanged += OnExtrasModeChanged;
        AvalableCardsRepeater.PropertyChanged += OnAvalableCardsRepeaterPropertyChanged;
        AvalableCardsRepeater.BalancedRowsPanel.SizeChanged += AvalableHeightChanged;
        // Background priority defers the refit until pending layout has run, so it sees measured
        // widths.
        Dispatcher.UIThread.Post(() => RecomputeGuestCardAvailableWidth(refit: true),
            Avalonia.Threading.DispatcherPriority.Background);
        _ = ApplyQrSizeForCurrentImage();
        Byte64fromImage();
    }
    private void OnAvalableCardsRepeaterPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Other property notifications cannot change card width, so they return early.
        if (e.Property != Border.BoundsProperty
            && e.Property != Base.FormatChangedProperty)
            return;

        RecomputeGuestCardAvailableWidth();
    }
    public UserView()
    {
        InitializeComponent();


        // Any ViewModel property change → re-run the qr.
        if (DataContext is UserViewModel vm)
        {
            vm.PropertyChanged += (_, e) =>
            {
                if (string.Equals(e.PropertyName, nameof(UserViewModel.PhotoboxFileNameOutput),
                        StringComparison.Ordinal) == true)
                {
                    Byte64fromImage();
                }
                else
                {
                    // The returned task is discarded, so Byte64fromImage runs without waiting for
                    // it.
                    _ = ApplyQrSizeForCurrentImage();
                    Byte64fromImage();
                }
            };
        }
    }
}
