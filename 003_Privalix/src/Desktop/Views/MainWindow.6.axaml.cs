using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Privalix.Client.ViewModels;
using Privalix.Core.VaultFs;
using Markdown.Avalonia;

namespace Privalix.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The templates are shared by every instance, but each call builds fresh controls.
    /// </summary>
    private static readonly FuncDataTemplate<object> AttachmentItemTemplate =
        new((_, _) => BuildAttachmentButton());

    private static readonly FuncTemplate<Panel?> HorizontalItemsPanel =
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    private static readonly FuncDataTemplate<object> CrumbItemTemplate =
        new((_, _) => BuildCrumb());

    public MainWindow()
    {
        InitializeComponent();
        // The view model may be assigned after construction, so the picker is attached whenever
        // the DataContext changes rather than once here.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm) vm.VaultPicker = PickFolderAsync;
        };
    }

    private async Task<string?> PickFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Privalix kasası klasörünü seç", AllowMultiple = false
        });
        // A cancelled picker yields an empty list, so null is returned.
        var folder = folders.FirstOrDefault();
        // Path is a URI; LocalPath turns it into a file-system path.
        return folder?.Path.LocalPath;
    }

    /// <summary>
    /// Rows built from templates take the item as their DataContext, so commands are looked up on
    /// the enclosing Window's DataContext instead.
    /// </summary>
    private static Binding WindowCommand(string command) =>
        new($"DataContext.{command}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };

    private static MenuItem BuildMenuItem(string header, string command)
    {
        var item = new MenuItem { Header = header };
        item.Bind(MenuItem.CommandProperty, WindowCommand(command));
        // An empty-path binding passes the row's own item as the command parameter.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    private static Control BuildAttachmentButton()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 8, 6),
            Padding = new Thickness(10, 5, 10, 5)
        };
        button.Classes.Add("outline");
        button.Bind(Button.CommandProperty, WindowCommand(nameof(MainViewModel.OpenAttachmentCommand)));
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, "Aç");

        var menu = new ContextMenu();
        menu.Items.Add(BuildMenuItem("Farklı kaydet…", nameof(MainViewModel.SaveAttachmentAsCommand)));
        menu.Items.Add(BuildMenuItem("Nota bağlantı ekle", nameof(MainViewModel.LinkAttachmentToNoteCommand)));
        menu.Items.Add(BuildMenuItem("Sil", nameof(MainViewModel.DeleteAttachmentCommand)));
        button.ContextMenu = menu;

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name") { StringFormat = "📎 {0}" });
        button.Content = text;
        return button;
    }

    private static Control BuildCrumb()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var button = new Button();
        button.Classes.Add("crumb");
        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        button.Bind(Button.CommandProperty, WindowCommand(nameof(MainViewModel.OpenNotebookCommand)));
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, "Bu defteri aç");
        panel.Children.Add(button);

        var separator = new TextBlock
        {
            Text = "›",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 3, 0)
        };
        separator.Classes.Add("muted");
        // The leading "!" negates IsLast, so no separator follows the final crumb.
        separator.Bind(Visual.IsVisibleProperty, new Binding("!IsLast"));
        panel.Children.Add(separator);

        return panel;
    }
}
