/*
 * Main window whose constructor only builds the controls declared in its markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Privalix.Desktop.ViewModels;

namespace Privalix.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Controls declared in the markup exist only after this call.
        InitializeComponent();
    }
}
