/*
 * Builds the main window's whole interface in code: window size and icon, keyboard shortcuts, and
 * a DockPanel holding a top bar, a status bar and a three-pane workspace of sidebar, note list and
 * editor. Nearly every control binds by path to the view model in the window's DataContext, so
 * commands, lists and visibility all come from that object, and theme colours come from dynamic
 * resources such as "Surface" and "BorderBrushSoft". The Build methods assign the named control
 * fields as a side effect and return their subtrees. InitializeComponent calls them first and only
 * then registers those fields in a NameScope, so the fields must already be set when registration
 * runs. Format buttons, the tags box and the note list's selection are wired to handlers on this
 * class rather than to bindings.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Privalix.Client.ViewModels;
using Privalix.Core.Model;
using Markdown.Avalonia;

namespace Privalix.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// These fields stay null until the Build methods assign them during InitializeComponent, so
    /// any code that reads them must run after that call.
    /// </summary>
    private TextBox SearchBox = null!;
    private TreeView NotebookTree = null!;
    private ListBox NoteList = null!;
    private TextBox TagsBox = null!;
    private StackPanel NotebookPathBar = null!;
    private TextBox TitleBox = null!;
    private TextBox BodyBox = null!;
    private MarkdownScrollViewer Preview = null!;

    /// <summary>
    /// Builds the content before filling the NameScope, because registering a field that is still
    /// null would register nothing usable. SetNameScope followed by Complete makes the eight
    /// controls findable by name on this window.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Privalix";
        Width = 1280;
        Height = 780;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Privalix/Assets/privalix.ico")));

        // Kısayollar: Ctrl (Windows/Linux) ve Cmd (macOS).
        AddShortcut("Ctrl+N", "NewNoteCommand");
        AddShortcut("Cmd+N", "NewNoteCommand");
        AddShortcut("Ctrl+F", "FocusSearchCommand");
        AddShortcut("Cmd+F", "FocusSearchCommand");
        AddShortcut("Ctrl+L", "LockCommand");
        AddShortcut("Cmd+L", "LockCommand");
        AddShortcut("Ctrl+E", "ExportPdfCommand");
        AddShortcut("Cmd+E", "ExportPdfCommand");
        AddShortcut("Ctrl+H", "ShowHistoryCommand");
        AddShortcut("Cmd+Shift+H", "ShowHistoryCommand");
        AddShortcut("Ctrl+P", "TogglePreviewCommand");
        AddShortcut("Cmd+Shift+P", "TogglePreviewCommand");

        Content = new DockPanel
        {
            Children = { BuildTopBar(), BuildStatusBar(), BuildWorkspace() }
        };

        var names = new NameScope();
        names.Register("SearchBox", SearchBox);
        names.Register("NotebookTree", NotebookTree);
        names.Register("NoteList", NoteList);
        names.Register("TagsBox", TagsBox);
        names.Register("NotebookPathBar", NotebookPathBar);
        names.Register("TitleBox", TitleBox);
        names.Register("BodyBox", BodyBox);
        names.Register("Preview", Preview);
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// KeyBinding is not a control and inherits no DataContext, so the binding uses the window
    /// itself as its source and walks "DataContext." plus the path. For example, ("Ctrl+N",
    /// "NewNoteCommand") resolves to DataContext.NewNoteCommand and follows the window if its
    /// DataContext is later replaced.
    /// </summary>
    private void AddShortcut(string gesture, string commandPath)
    {
        var binding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
        binding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = this });
        KeyBindings.Add(binding);
    }

    /// <summary>
    /// The command path is resolved against the DataContext the button inherits once it is placed
    /// in the tree, so the button only works inside a subtree whose DataContext exposes that
    /// command.
    /// </summary>
    private static Button FlatButton(string content, string commandPath) => new Button
    {
        Classes = { "flat" },
        Content = content,
        [!Button.CommandProperty] = new Binding(commandPath)
    };

    /// <summary>
    /// Every format button shares Format_Click, and the handler tells them apart by Tag. For
    /// example, the bold button carries "bold" and the code block button carries "code".
    /// </summary>
    private Button FormatButton(string content, string tag, string tip)
    {
        var button = new Button
        {
            Classes = { "icon" },
            Content = content,
            Tag = tag,
            // Not focusable: taking focus from the body would clear the selection the button formats.
            Focusable = false,
            [ToolTip.TipProperty] = tip
        };
        // Attaching the handler here keeps one subscription per button, made at creation, so there
        // is no separate wiring step to forget.
        button.Click += Format_Click;
        return button;
    }

    /// <summary>
    /// Used only for workspace columns 1 and 3, the 4-pixel columns between the panes; dragging a
    /// splitter resizes the columns on either side of it.
    /// </summary>
    private static GridSplitter NewSplitter(int column) => new GridSplitter
    {
        [Grid.ColumnProperty] = column,
        [!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("BorderBrushSoft"),
        ResizeDirection = GridResizeDirection.Columns
    };

    /// <summary>
    /// Assigns the SearchBox field as it builds the bar. The "Auto,*,Auto" grid keeps the new-note
    /// button and the icon buttons at their natural widths and gives the search box all the space
    /// between them.
    /// </summary>
    private Control BuildTopBar()
    {
        // TextBox.Text binds two-way by default, so typing writes straight to SearchText. MaxWidth
        // 620 stops the box stretching across wide windows, and the tooltip lists the query syntax
        // the search accepts.
        SearchBox = new TextBox
        {
            Name = "SearchBox",
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(14, 0, 14, 0),
            MaxWidth = 620,
            [!TextBox.TextProperty] = new Binding("SearchText"),
            Watermark = "Tüm notlarda ara — içerik, etiket ve ek dosyalar",
            [ToolTip.TipProperty] = "kelime kelime · \"birebir ifade\" · -hariç · etiket:acil · defter:İş"
        };

        // The 1-pixel bottom border separates the bar from the workspace, and its brush comes from
        // the theme so it changes with the theme toggle.
        return new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("Surface"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderBrushSoft"),
            Padding = new Thickness(12, 8, 12, 8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Button
                    {
                        // The tooltip shows the macOS key, while the shortcut list registers both
                        // Ctrl+N and Cmd+N for the same command.
                        [Grid.ColumnProperty] = 0,
                        Content = "+ Yeni not",
                        Classes = { "primary" },
                        [!Button.CommandProperty] = new Binding("NewNoteCommand"),
                        [ToolTip.TipProperty] = "Yeni not (⌘N)"
                    },
                    SearchBox,
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 2,
                        Children =
                        {
                            new Button
                            {
                                // These two tooltips are bindings rather than fixed text, so the
                                // view model can change them to show the current sync and theme
                                // state.
                                Classes = { "icon" },
                                Content = "⟳",
                                [!Button.CommandProperty] = new Binding("SyncNowCommand"),
                                [!ToolTip.TipProperty] = new Binding("SyncToolTip")
                            },
                            new Button
                            {
                                Classes = { "icon" },
                                Content = "◐",
                                [!Button.CommandProperty] = new Binding("ToggleThemeCommand"),
                                [!ToolTip.TipProperty] = new Binding("ThemeToolTip")
                            },
                            new Button
                            {
                                Classes = { "icon" },
                                Content = "⤒",
                                [ToolTip.TipProperty] = "İçe aktar — Markdown (.md) dosyaları ya da klasör",
                                Flyout = new MenuFlyout
                                {
                                    Items =
                                    {
                                        new MenuItem
                                        {
                                            // The import button has no command of its own;
                                            // clicking it opens this flyout, and each menu item
                                            // carries its own view-model command.
                                            Header = "Markdown dosyalarını içe aktar…",
                                            [!MenuItem.CommandProperty] = new Binding("ImportMarkdownFilesCommand")
                                        },
                                        new MenuItem
                                        {
                                            Header = "Markdown klasörünü içe aktar…",
                                            [!MenuItem.CommandProperty] = new Binding("ImportMarkdownFolderCommand")
                                        }
                                    }
                                }
                            },
                            new Button
                            {
                                Classes = { "icon" },
                                Content = "⤓",
                                [!Button.CommandProperty] = new Binding("ExportPdfCommand"),
                                [ToolTip.TipProperty] = "Dışa aktar — PDF / arşiv / yedek"
                            },
                            new Button
                            {
                                Classes = { "icon" },
                                Content = "⚙",
                                [!Button.CommandProperty] = new Binding("OpenSettingsCommand"),
                                [ToolTip.TipProperty] = "Ayarlar"
                            },
                            new Button
                            {
                                Classes = { "icon" },
                                Content = "🔒",
                                [!Button.CommandProperty] = new Binding("LockCommand"),
                                [ToolTip.TipProperty] = "Kilitle (⌘L)"
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Docked at the bottom. StatusText takes the stretching column, and NoteMetaText sits on the
    /// right, capped at 620 pixels; both cut off long text with an ellipsis instead of wrapping.
    /// </summary>
    private Control BuildStatusBar() => new Border
    {
        [DockPanel.DockProperty] = Dock.Bottom,
        [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAlt"),
        BorderThickness = new Thickness(0, 1, 0, 0),
        [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderBrushSoft"),
        Padding = new Thickness(12, 4, 12, 4),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new TextBlock
                {
                    // Column 0 is the "*" column, so status text fills whatever width the note
                    // metadata leaves.
                    [Grid.ColumnProperty] = 0,
                    [!TextBlock.TextProperty] = new Binding("StatusText"),
                    Classes = { "muted" },
                    TextTrimming = TextTrimming.CharacterEllipsis
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("NoteMetaText"),
                    Classes = { "muted" },
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 620
                }
            }
        }
    };

    /// <summary>
    /// Column widths 220, 4, 320, 4 and * give the sidebar and note list fixed starting widths, and
    /// the editor takes the rest. This grid is added last to the window's DockPanel, and a
    /// DockPanel's last child fills the space left between the top and bottom bars.
    /// </summary>
    private Control BuildWorkspace() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("220,4,320,4,*"),
        Children =
        {
            BuildSidebar(),
            NewSplitter(1),
            BuildNoteListPane(),
            NewSplitter(3),
            BuildEditorPane()
        }
    };

    /// <summary>
    /// Assigns the NotebookTree field. The sidebar stacks, top to bottom, the scope list, a
    /// notebooks header with an add button, the notebook tree and the tag list, all inside one
    /// ScrollViewer so they scroll together.
    /// </summary>
    private Control BuildSidebar()
    {
        // FuncTreeDataTemplate takes each NotebookNode's Children as its child items, so the tree
        // is as deep as the nodes are nested. SelectedItem binds to SelectedNotebook, so picking a
        // notebook reaches the view model.
        NotebookTree = new TreeView
        {
            Name = "NotebookTree",
            [!ItemsControl.ItemsSourceProperty] = new Binding("NotebookTree"),
            [!TreeView.SelectedItemProperty] = new Binding("SelectedNotebook"),
            Background = Brushes.Transparent,
            Styles =
            {
                new Style(x => x.OfType<TreeViewItem>())
                {
                    // The style sets every TreeViewItem's IsExpanded from its node's IsExpanded,
                    // so expansion state is read from the NotebookNode objects and not only from
                    // the item containers.
                    Setters = { new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded")) }
                }
            },
            ItemTemplate = new FuncTreeDataTemplate<NotebookNode>((_, _) => BuildNotebookNode(), node => node.Children)
        };

        // The sidebar background comes from the "SidebarBg" resource, while the tree and lists are
        // transparent so that colour shows through them.
        return new Border
        {
            [Grid.ColumnProperty] = 0,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("SidebarBg"),
            Child = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(8, 10, 8, 10),
                    Spacing = 4,
                    Children =
                    {
                        new ListBox
                        {
                            // Scopes and tags use the same pattern: an items source plus a bound
                            // selected item, so each list's selection is held in the view model.
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Scopes"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedScope"),
                            Background = Brushes.Transparent,
                            ItemTemplate = new FuncDataTemplate<ScopeItem>((_, _) => BuildScopeItem())
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Margin = new Thickness(6, 14, 0, 2),
                            Children =
                            {
                                new TextBlock
                                {
                                    // Static section headings, styled small and muted.
                                    Text = "DEFTERLER",
                                    Classes = { "muted" },
                                    FontSize = 11,
                                    FontWeight = FontWeight.SemiBold,
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "flat" },
                                    Content = "+",
                                    [!Button.CommandProperty] = new Binding("NewNotebookCommand"),
                                    [ToolTip.TipProperty] = "Yeni defter (seçili defterin altına)"
                                }
                            }
                        },
                        NotebookTree,
                        new TextBlock
                        {
                            Text = "ETİKETLER",
                            Classes = { "muted" },
                            FontSize = 11,
                            FontWeight = FontWeight.SemiBold,
                            Margin = new Thickness(6, 14, 0, 2)
                        },
                        new ListBox
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Tags"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTag"),
                            Background = Brushes.Transparent,
                            ItemTemplate = new FuncDataTemplate<TagItem>((_, _) => BuildTagItem())
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Assigns the NoteList field. Returns the middle pane: a header with the list title, the count
    /// and a trash-only button, above the note list, which fills the rest.
    /// </summary>
    private Control BuildNoteListPane()
    {
        // Multiple selection lets Ctrl- and Shift-click pick several cards. SelectedNote is still
        // bound through SelectedItem, so the single-note editor keeps receiving a selection.
        NoteList = new ListBox
        {
            Name = "NoteList",
            [!ItemsControl.ItemsSourceProperty] = new Binding("Notes"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedNote"),
            Background = Brushes.Transparent,
            SelectionMode = SelectionMode.Multiple,
            ItemTemplate = new FuncDataTemplate<NoteCard>((_, _) => BuildNoteCard())
        };
        // Ctrl- and Shift-clicked notes are the ones the export offers as "Seçili N not".
        NoteList.SelectionChanged += (_, _) =>
        {
            // The list is cleared and refilled on every change, so it always mirrors the current
            // selection exactly; for example, deselecting one of three cards leaves two ids.
            // OfType skips any selected item that is not a NoteCard.
            Model.MultiSelectedIds.Clear();
            Model.MultiSelectedIds.AddRange(NoteList.SelectedItems!.OfType<NoteCard>().Select(card => card.Id));
        };

        // The note list is the last child of this DockPanel, so it fills the space below the
        // top-docked header.
        return new DockPanel
        {
            [Grid.ColumnProperty] = 2,
            [!Panel.BackgroundProperty] = new DynamicResourceExtension("WindowBg"),
            Children =
            {
                new Grid
                {
                    // Header grid: the title and count on the left, and the empty-trash button
                    // pushed to the right by the "*,Auto" columns.
                    [DockPanel.DockProperty] = Dock.Top,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(14, 10, 10, 6),
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    // ListHeader and ListCount are bound separately, so the title
                                    // and the count update independently.
                                    [!TextBlock.TextProperty] = new Binding("ListHeader"),
                                    FontWeight = FontWeight.SemiBold,
                                    FontSize = 15
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("ListCount"),
                                    Classes = { "muted" },
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "flat", "danger" },
                            Content = "Çöpü boşalt",
                            FontSize = 12,
                            [!Button.CommandProperty] = new Binding("EmptyTrashCommand"),
                            [!Visual.IsVisibleProperty] = new Binding("IsTrashView")
                        }
                    }
                },
                NoteList
            }
        };
    }

    /// <summary>
    /// Builds the editor column. The action bar and the warning strip dock at the top, the
    /// attachments strip and the tags row dock at the bottom, and the grid added last fills the
    /// middle with the notebook path, title, format bar and the body beside its preview.
    /// </summary>
    private Control BuildEditorPane()
    {
        // Each menu item gets a container theme based on the MenuItem theme found in resources, so
        // items keep the standard look. Its header comes from the option's Name, its command is
        // looked up on the Window reached through the logical tree, and the empty Binding passes
        // the option itself as the command parameter.
        var moveFlyout = new MenuFlyout
        {
            ItemContainerTheme = new ControlTheme(typeof(MenuItem))
            {
                BasedOn = this.FindResource(typeof(MenuItem)) as ControlTheme,
                Setters =
                {
                    new Setter(MenuItem.HeaderProperty, new Binding("Name")),
                    new Setter(MenuItem.CommandProperty, new Binding("DataContext.MoveToNotebookCommand")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(Window),
                            Tree = TreeType.Logical
                        }
                    }),
                    new Setter(MenuItem.CommandParameterProperty, new Binding())
                }
            }
        };
        // The button opens moveFlyout when clicked; the flyout's items source is bound just below,
        // using this button as the binding source.
        var moveButton = new Button
        {
            Classes = { "flat" },
            Content = "Deftere taşı ▾",
            Flyout = moveFlyout
        };
        // The flyout is not part of the window's visual tree, so its items source cannot inherit a
        // DataContext. Binding it with moveButton as the anchor makes "NotebookOptions" resolve
        // against the button's DataContext, which is the window's view model.
        moveFlyout.Bind(MenuFlyout.ItemsSourceProperty, new Binding("DataContext.NotebookOptions") { Source = moveButton });
        // Moving rebuilds NotebookOptions, which detaches the clicked item before it can close its
        // menu; the flyout closes itself when its list changes while open.
        NotifyCollectionChangedEventHandler closeOnChange = (_, _) => moveFlyout.Hide();
        // The handler is attached on Opened and removed on Closed, so it only listens while the
        // menu is showing. Both casts require ItemsSource to be set and to raise collection-change
        // notifications.
        moveFlyout.Opened += (_, _) => ((INotifyCollectionChanged)moveFlyout.ItemsSource!).CollectionChanged += closeOnChange;
        moveFlyout.Closed += (_, _) => ((INotifyCollectionChanged)moveFlyout.ItemsSource!).CollectionChanged -= closeOnChange;

        // Restore is shown only in the trash view, bound to the same IsTrashView flag as the
        // empty-trash button.
        var restoreButton = FlatButton("Geri yükle", "RestoreNoteCommand");
        restoreButton[!Visual.IsVisibleProperty] = new Binding("IsTrashView");

        // The extra "danger" class styles delete apart from the other flat buttons while keeping
        // the flat look.
        var deleteButton = FlatButton("Sil", "DeleteNoteCommand");
        deleteButton.Classes.Add("danger");

        // Assigns the TagsBox field. The text is comma-separated tags bound to EditorTags, and the
        // box is disabled whenever IsEditorEnabled is false.
        TagsBox = new TextBox
        {
            Name = "TagsBox",
            [Grid.ColumnProperty] = 1,
            [!TextBox.TextProperty] = new Binding("EditorTags"),
            Watermark = "virgülle ayır: iş, acil",
            [!InputElement.IsEnabledProperty] = new Binding("IsEditorEnabled")
        };
        // Key presses go to TagsBox_KeyDown, while the Apply button next to the box runs
        // ApplyTagsCommand.
        TagsBox.KeyDown += TagsBox_KeyDown;

        // Assigns the NotebookPathBar field and places it in editor row 0. The tooltip shows
        // NotebookPathText, and the bar hides whenever the editor is disabled.
        NotebookPathBar = new StackPanel
        {
            Name = "NotebookPathBar",
            [Grid.RowProperty] = 0,
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(4, 0, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsEditorEnabled"),
            [!ToolTip.TipProperty] = new Binding("NotebookPathText"),
            Children =
            {
                new ItemsControl
                {
                    // Crumbs are laid out by HorizontalItemsPanel, and each NotebookCrumb is
                    // rendered by BuildCrumb.
                    [!ItemsControl.ItemsSourceProperty] = new Binding("NotebookCrumbs"),
                    ItemsPanel = HorizontalItemsPanel,
                    ItemTemplate = new FuncDataTemplate<NotebookCrumb>((_, _) => BuildCrumb())
                },
                new TextBlock
                {
                    Text = "Deftersiz",
                    Classes = { "muted" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 1, 4, 1),
                    [!Visual.IsVisibleProperty] = new Binding("!NotebookCrumbs.Count")
                }
            }
        };

        // Assigns the TitleBox field in row 1, drawn borderless and transparent so it reads as a
        // heading rather than an input box.
        TitleBox = new TextBox
        {
            Name = "TitleBox",
            [Grid.RowProperty] = 1,
            [!TextBox.TextProperty] = new Binding("EditorTitle"),
            Watermark = "Başlık",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            [!InputElement.IsEnabledProperty] = new Binding("IsEditorEnabled")
        };

        // Bold and italic labels are drawn in their own style so they show the effect they apply.
        var boldButton = FormatButton("B", "bold", "Kalın (⌘B)");
        boldButton.FontWeight = FontWeight.Bold;
        var italicButton = FormatButton("I", "italic", "Eğik (⌘I)");
        italicButton.FontStyle = FontStyle.Italic;

        // Row 2 of the editor grid. Disabling the panel disables every button in it. The Border of
        // width 12 is only a spacer, and the preview toggle shares IsPreviewVisible with the
        // preview pane and its divider line.
        var formatBar = new StackPanel
        {
            [Grid.RowProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(0, 4, 0, 2),
            [!InputElement.IsEnabledProperty] = new Binding("IsEditorEnabled"),
            Children =
            {
                boldButton,
                italicButton,
                FormatButton("S", "strike", "Üstü çizili"),
                FormatButton("H1", "h1", "Başlık"),
                FormatButton("H2", "h2", "Alt başlık"),
                FormatButton("•", "bullet", "Madde listesi"),
                FormatButton("1.", "number", "Numaralı liste"),
                FormatButton("☐", "task", "Yapılacak"),
                FormatButton("</>", "code", "Kod"),
                new Border { Width = 12 },
                new ToggleButton
                {
                    Classes = { "icon" },
                    Content = "Önizleme",
                    [!ToggleButton.IsCheckedProperty] = new Binding("IsPreviewVisible"),
                    [ToolTip.TipProperty] = "Biçimlenmiş görünüm (⌘⇧P)"
                }
            }
        };

        // Assigns the BodyBox field in column 0 of the "*,Auto,*" grid. AcceptsReturn and
        // AcceptsTab make Enter and Tab insert text instead of confirming or moving focus, and the
        // font size follows EditorFontSize.
        BodyBox = new TextBox
        {
            Name = "BodyBox",
            [Grid.ColumnProperty] = 0,
            [!TextBox.TextProperty] = new Binding("EditorBody"),
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            [!TemplatedControl.FontSizeProperty] = new Binding("EditorFontSize"),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Watermark = "Yazmaya başla… (Markdown: **kalın**, - liste, - [ ] görev)",
            [!InputElement.IsEnabledProperty] = new Binding("IsEditorEnabled"),
            Margin = new Thickness(0, 6, 0, 0),
            [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto
        };

        // Assigns the Preview field in column 2, shown only while IsPreviewVisible is true.
        Preview = new MarkdownScrollViewer
        {
            Name = "Preview",
            [Grid.ColumnProperty] = 2,
            Margin = new Thickness(0, 6, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsPreviewVisible")
        };

        // DockPanel order matters here: top-docked children stack downward in the order added, and
        // bottom-docked ones stack upward, so the attachments strip ends up below the tags row.
        // The last child fills the space that remains.
        return new DockPanel
        {
            [Grid.ColumnProperty] = 4,
            [!Panel.BackgroundProperty] = new DynamicResourceExtension("Surface"),
            Children =
            {
                new Border
                {
                    // Note action bar. Every button binds its command by path except moveButton,
                    // which opens the move flyout.
                    [DockPanel.DockProperty] = Dock.Top,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderBrushSoft"),
                    Padding = new Thickness(12, 6, 12, 6),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 2,
                        Children =
                        {
                            FlatButton("Sabitle", "TogglePinCommand"),
                            FlatButton("Arşivle", "ToggleArchiveCommand"),
                            FlatButton("Kopyala", "DuplicateNoteCommand"),
                            FlatButton("Ek ekle", "AddAttachmentCommand"),
                            FlatButton("Geçmiş", "ShowHistoryCommand"),
                            moveButton,
                            restoreButton,
                            deleteButton
                        }
                    }
                },
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentSoftBrush"),
                    Padding = new Thickness(14, 8, 14, 8),
                    [!Visual.IsVisibleProperty] = new Binding("HasWarning"),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("WarningText"),
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningBrush")
                    }
                },
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderBrushSoft"),
                    Padding = new Thickness(14, 8, 14, 8),
                    [!Visual.IsVisibleProperty] = new Binding("!!CurrentAttachments.Count"),
                    Child = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("CurrentAttachments"),
                        ItemsPanel = new FuncTemplate<Panel?>(BuildAttachmentsPanel),
                        ItemTemplate = new FuncDataTemplate<Attachment>((_, _) => BuildAttachmentButton())
                    }
                },
                new Grid
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(14, 6, 14, 8),
                    Children =
                    {
                        new TextBlock
                        {
                            // Label in the Auto column 0; TagsBox takes the stretching column 1
                            // and the Apply button sits in column 2.
                            Text = "Etiketler",
                            Classes = { "muted" },
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 10, 0)
                        },
                        TagsBox,
                        new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "flat" },
                            Content = "Uygula",
                            [!Button.CommandProperty] = new Binding("ApplyTagsCommand"),
                            Margin = new Thickness(6, 0, 0, 0)
                        }
                    }
                },
                new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                    Margin = new Thickness(14, 8, 14, 4),
                    Children =
                    {
                        NotebookPathBar,
                        TitleBox,
                        formatBar,
                        new Grid
                        {
                            [Grid.RowProperty] = 3,
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                            Children =
                            {
                                BodyBox,
                                new Border
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Width = 1,
                                    [!Border.BackgroundProperty] = new DynamicResourceExtension("BorderBrushSoft"),
                                    Margin = new Thickness(10, 6, 10, 6),
                                    [!Visual.IsVisibleProperty] = new Binding("IsPreviewVisible")
                                },
                                Preview
                            }
                        }
                    }
                }
            }
        };
    }
}
