/*
 * Builds, in code, the item visuals that MainWindow's lists use: scope rows, note cards,
 * attachment buttons and breadcrumb crumbs. Each builder binds its text and visibility to the item
 * in its DataContext. Command bindings instead go through WindowCommand, which climbs the logical
 * tree to the Window and reads the command off the Window's DataContext. The item itself is passed
 * as the command parameter. The static templates build a fresh control for every item and ignore
 * their arguments, since the bindings pick up the item once it becomes the DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Privalix.Client.ViewModels;
using Markdown.Avalonia;

namespace Privalix.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both lambda arguments are discarded because BuildAttachmentButton binds everything relative
    /// to the DataContext it receives later.
    /// </summary>
    private static readonly FuncDataTemplate<object> AttachmentItemTemplate =
        new((_, _) => BuildAttachmentButton());

    /// <summary>
    /// Template for an items host panel that lays items left to right instead of stacking them.
    /// </summary>
    private static readonly FuncTemplate<Panel?> HorizontalItemsPanel =
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    private static readonly FuncDataTemplate<object> CrumbItemTemplate =
        new((_, _) => BuildCrumb());

    /// <summary>Attachment buttons wrap onto further lines when the strip is full.</summary>
    private static Panel BuildAttachmentsPanel() => new WrapPanel();

    /// <summary>Scope row: [glyph] [title (rest)] [count].</summary>
    private static Control BuildScopeItem()
    {
        // Column widths: the glyph gets a fixed 24, the title takes the remaining space, and the
        // count is sized to its own text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("24,*,Auto") };
        grid.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Glyph") });
        grid.Children.Add(new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Binding("Title") });
        var count = new TextBlock { [Grid.ColumnProperty] = 2, [!TextBlock.TextProperty] = new Binding("Count") };
        count.Classes.Add("muted");
        grid.Children.Add(count);
        return grid;
    }

    /// <summary>Note card: pin and title with the time, the preview, then tags and the attachment count.</summary>
    private static Control BuildNoteCard()
    {
        // The pin is bound to IsPinned, so unpinned notes hide it and its Auto column shrinks to
        // nothing.
        var pin = new TextBlock { Text = "📌 ", [!Visual.IsVisibleProperty] = new Binding("IsPinned") };
        var title = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Binding("Title"),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The title sits in the star column and trims with an ellipsis, so the time in the Auto
        // column stays whole; the left margin keeps an 8-unit gap.
        var time = new TextBlock { [Grid.ColumnProperty] = 2, [!TextBlock.TextProperty] = new Binding("TimeLine"), Margin = new Thickness(8, 0, 0, 0) };
        time.Classes.Add("muted");

        // Limited to two wrapped lines, and anything longer ends in an ellipsis.
        var preview = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Preview"),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2
        };
        preview.Classes.Add("muted");

        // A DynamicResource foreground follows later changes to AccentBrush, for example on a
        // theme switch.
        var tags = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TagLine"),
            [!Visual.IsVisibleProperty] = new Binding("HasTags"),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentBrush"),
            FontSize = 12,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // With AttachmentBadge set to 3, this shows "📎 3". It is hidden when HasAttachments is
        // false.
        var attachments = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("AttachmentBadge") { StringFormat = "📎 {0}" },
            [!Visual.IsVisibleProperty] = new Binding("HasAttachments"),
            FontSize = 12
        };
        attachments.Classes.Add("muted");

        return new StackPanel
        {
            Margin = new Thickness(4, 6, 4, 6),
            Spacing = 3,
            Children =
            {
                new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Children = { pin, title, time } },
                preview,
                new StackPanel { Orientation = Orientation.Horizontal, Children = { tags, attachments } }
            }
        };
    }

    /// <summary>
    /// Inside a template the DataContext is the item, so the path is prefixed with DataContext and
    /// resolved on the nearest Window ancestor. For example, "OpenAttachmentCommand" becomes
    /// Window.DataContext.OpenAttachmentCommand.
    /// </summary>
    private static Binding WindowCommand(string command) =>
        new($"DataContext.{command}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window), Tree = TreeType.Logical }
        };

    private static Control BuildAttachmentButton()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 8, 6),
            Padding = new Thickness(10, 5, 10, 5)
        };
        button.Classes.Add("outline");
        button.Bind(Button.CommandProperty, WindowCommand(nameof(MainViewModel.OpenAttachmentCommand)));
        // A path-less Binding yields the DataContext itself, so the command receives the
        // attachment item.
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, "Aç");

        // The right-click menu routes three more window commands, each by the view-model property
        // name.
        var menu = new ContextMenu();
        menu.Items.Add(BuildMenuItem("Farklı kaydet…", nameof(MainViewModel.SaveAttachmentAsCommand)));
        menu.Items.Add(BuildMenuItem("Nota bağlantı ekle", nameof(MainViewModel.InsertAttachmentLinkCommand)));
        menu.Items.Add(BuildMenuItem("Sil", nameof(MainViewModel.RemoveAttachmentCommand)));
        button.ContextMenu = menu;

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("FileName") { StringFormat = "📎 {0}" });
        button.Content = text;
        return button;
    }

    private static Control BuildCrumb()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var button = new Button();
        button.Classes.Add("crumb");
        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // Clicking a crumb passes its own item to GoToNotebookCommand.
        button.Bind(Button.CommandProperty, WindowCommand(nameof(MainViewModel.GoToNotebookCommand)));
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
        // The "!" negates IsLast, so every crumb except the final one shows a separator after it,
        // for example A › B › C.
        separator.Bind(Visual.IsVisibleProperty, new Binding("!IsLast"));
        panel.Children.Add(separator);

        return panel;
    }
}
