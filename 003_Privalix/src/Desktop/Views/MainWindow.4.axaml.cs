/*
 * Builds in code the row control for a tag list: a two-column grid showing each tag's text and
 * note count. Its context menu runs rename and remove commands on the window's view model, with
 * the row's tag as parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Privalix.Client;
using Privalix.Client.ViewModels;
using Markdown.Avalonia;
using QRCoder;

namespace Privalix.Desktop.Views;

public partial class MainWindow : Window
{
    // Sayfa satırı: [başlık (kalan alan)] [ikincil metin]
    private static Grid BuildTagItem()
    {
        // The second column is as wide as the muted detail text, and the title takes the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            }
        };

        // Arka plan sayfası context menü — yeniden adlandır + tüm notlardan kaldır
        var menu = new ContextMenu();
        // The command names must match properties on the window's DataContext, or the binding
        // fails and the item gets no command.
        menu.Items.Add(BuildMenuItem("Yeniden adlandır", "RenameTagCommand"));
        menu.Items.Add(BuildMenuItem("Tüm notlardan kaldır", "DeleteTagCommand"));
        grid.ContextMenu = menu;

        var title = new TextBlock();
        // Path-only bindings resolve against the row's DataContext, the tag item.
        title.Bind(TextBlock.TextProperty, new Binding("Display"));
        grid.Children.Add(title);

        var detail = new TextBlock();
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("NoteCount"));
        detail.Classes.Add("muted");
        grid.Children.Add(detail);

        return grid;
    }

    private static MenuItem BuildMenuItem(string header, string commandName)
    {
        var item = new MenuItem { Header = header };
        // A context menu opens in a popup outside the row's visual tree, so the search walks the
        // logical tree to reach the Window.
        item.Bind(MenuItem.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
                Tree = TreeType.Logical,
            }
        });
        // An empty Binding passes the menu item's inherited DataContext, telling the command which
        // tag was clicked.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }
}
