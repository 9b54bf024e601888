/*
 * Supplies preview and list plumbing for the main window: a row template for notebook entries, an
 * image resolver for the Markdown preview, and a command for links clicked in the preview. Image
 * paths and clicked links that parse as attachment links are served from the vault's attachment
 * store or opened through the model. Other image paths go to the library's default resolver. Other
 * links open externally only when they are absolute http, https or mailto URIs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Privalix.Core.Markdown;
using Privalix.Desktop.Services;
using Markdown.Avalonia.Utils;

namespace Privalix.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both lambda arguments are ignored, so each Build creates a fresh grid whose bindings
        /// resolve against whatever DataContext the row inherits.
        /// </summary>
        public static readonly FuncDataTemplate<object> NameKindRowTemplate = new((_, _) =>
        {
            // Column 1 is as wide as the Kind text; the name takes the rest.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("1*,Auto") };
            // The menu sits on the grid, so right-clicking anywhere in the row opens it.
            grid.ContextMenu = new ContextMenu
            {
                Items = { BuildMenuItem("Yeniden adlandır", "RenameNotebookCommand"), BuildMenuItem("Sil", "DeleteNotebookCommand") }
            };

            grid.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") });

            var kind = new TextBlock { [!TextBlock.TextProperty] = new Binding("NoteCount") };
            Grid.SetColumn(kind, 1);
            kind.Classes.Add("muted");
            grid.Children.Add(kind);

            return grid;
        });

        /// <summary>
        /// Passing null is harmless because the template never reads its data argument and always
        /// returns a grid.
        /// </summary>
        private static Control BuildNotebookNode() => NameKindRowTemplate.Build(null)!;

        private sealed class AttachmentImageResolver(MainWindow window) : IPathResolver
        {
            private readonly DefaultPathResolver _fallback = new();

            public string AssetPathRoot
            {
                // Forwarded so that non-attachment paths resolve against the same root the
                // renderer configured.
                set => _fallback.AssetPathRoot = value;
            }

            public IEnumerable<string> CallerAssemblyNames
            {
                set => _fallback.CallerAssemblyNames = value;
            }

            public async Task<Stream?> ResolveImageResource(string relativeOrAbsolutePath)
            {
                if (!AttachmentLink.TryParse(relativeOrAbsolutePath, out var attachmentId))
                {
                    var fallback = _fallback.ResolveImageResource(relativeOrAbsolutePath);
                    // The fallback's task is awaited only when it is not null.
                    return fallback is null ? null : await fallback;
                }

                // Any store failure is swallowed, so a broken attachment renders as a missing
                // image instead of failing the preview.
                try
                {
                    var store = window.Model.Vault.Attachments;
                    var attachment = store.Get(attachmentId);
                    if (attachment is not null && attachment.IsImage && store.HasBlob(attachment.Sha256))
                    {
                        // The whole blob is read into memory before it is handed to the renderer.
                        return new MemoryStream(store.ReadContent(attachment));
                    }
                }
                catch
                {
                }

                return null;
            }
        }

        private sealed class PreviewLinkCommand(MainWindow window) : ICommand
        {
            /// <summary>
            /// Nothing is ever raised, because the answer from CanExecute depends only on the
            /// parameter's type.
            /// </summary>
            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object? parameter) => parameter is string;

            public void Execute(object? parameter)
            {
                if (parameter is not string link)
                {
                    return;
                }

                if (AttachmentLink.TryParse(link, out var attachmentId))
                {
                    window.Model.OpenAttachmentById(attachmentId);
                    return;
                }

                if (Uri.TryCreate(link, UriKind.Absolute, out var uri)
                    && uri.Scheme is "http" or "https" or "mailto")
                {
                    AvaloniaShell.OpenUrl(uri.AbsoluteUri);
                }
            }
        }
    }
}
