/*
 * Code-behind for an Avalonia user control whose content is defined in markup.
 */
using Avalonia.Controls;

namespace Fotobox.App.Views;

public partial class CrashProtectionView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired markup; without it the control renders empty.
    /// </summary>
    public CrashProtectionView() => InitializeComponent();
}
