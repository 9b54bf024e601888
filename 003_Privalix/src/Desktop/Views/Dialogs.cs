/*
 * Builds modal Avalonia dialogs entirely in code and hands back the user's answer as a task. Each
 * public method gets a window from NewDialog and wires button handlers that store the answer in a
 * captured local and close the window. It then awaits ShowDialog on the owner and returns that
 * local. The info, error, confirm and choice prompts share one button-row builder, ShowAsync,
 * while the text, secret and duplicate prompts lay out their own content. Closing a window without
 * pressing a button leaves each local at its initial value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Privalix.Client;
using Privalix.Core.Import;

namespace Privalix.Desktop.Views;

/// <summary>
/// Uygulamanın tüm geri bildirim/soru diyalogları. Her biri modal bir pencere —
/// onu açan parçanın dönüşü bu cevabı beklediği için akış doğrusal kalır.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// With its single button, the underlying answer is Yes when pressed and Cancel when the window
    /// is closed any other way; callers only get a plain Task, so they can await the close but not
    /// read that answer.
    /// </summary>
    public static Task InfoAsync(Window owner, string message, string title = "Privalix")
        => ShowAsync(owner, title, message, Kind.Info,
            ("Tamam", ChoiceAnswer.Yes, true));

    public static Task ErrorAsync(Window owner, string message, string title = "Privalix")
        => ShowAsync(owner, title, message, Kind.Error,
            ("Tamam", ChoiceAnswer.Yes, true));

    /// <summary>true: kullanıcı evet dedi.</summary>
    public static async Task<bool> ConfirmAsync(Window owner, string message, string title = "Onay")
        => await ShowAsync(owner, title, message, Kind.Question,
               ("Hayır", ChoiceAnswer.No, false),
               ("Evet", ChoiceAnswer.Yes, true)) == ChoiceAnswer.Yes;

    /// <summary>Sıfırlama gibi geri alınmaz işlerin yıkıcı onayı, kasıtlı kırmızı.</summary>
    public static async Task<bool> ConfirmDangerAsync(Window owner, string message, string title = "Dikkat")
        => await ShowAsync(owner, title, message, Kind.Danger,
               ("Hayır", ChoiceAnswer.No, true),
               ("Evet", ChoiceAnswer.Yes, false)) == ChoiceAnswer.Yes;

    /// <summary>
    /// Three-way prompt in which closing the window without a button also yields Cancel, the same
    /// answer the "İptal" button gives.
    /// </summary>
    public static Task<ChoiceAnswer> ChooseAsync(Window owner, string message, string title)
        => ShowAsync(owner, title, message, Kind.Question,
            ("İptal", ChoiceAnswer.Cancel, false),
            ("Hayır", ChoiceAnswer.No, false),
            ("Evet", ChoiceAnswer.Yes, true));

    /// <summary>
    /// Kind only affects styling. Danger changes both the button classes and the title brush, Error
    /// changes only the title brush, and Info and Question use the accent brush.
    /// </summary>
    private enum Kind
    {
        Info,
        Error,
        Question,
        Danger,
    }

    /// <summary>
    /// Tuples are added in array order, so the first tuple is the leftmost button of the
    /// right-aligned row.
    /// </summary>
    private static async Task<ChoiceAnswer> ShowAsync(Window owner, string title, string message,
        Kind kind, params (string Label, ChoiceAnswer Answer, bool IsDefault)[] buttons)
    {
        // Cancel is what survives a close without any button click, so ConfirmAsync and
        // ConfirmDangerAsync treat it as not-yes.
        var result = ChoiceAnswer.Cancel;
        var window = NewDialog(title);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        // Each iteration deconstructs its own answer, so every click handler reports the answer of
        // its own button.
        foreach (var (label, answer, isDefault) in buttons)
        {
            var button = new Button
            {
                Content = label,
                MinWidth = 90,
                IsDefault = isDefault,
            };
            // The default button normally gets "primary", but under Danger it gets "outline". In
            // ConfirmDangerAsync, the default "Hayır" is therefore outline, and "Evet" is outline
            // plus "danger", so Enter lands on the non-destructive answer.
            button.Classes.Add(isDefault
                ? (kind == Kind.Danger ? "outline" : "primary")
                : "outline");
            if (kind == Kind.Danger && answer == ChoiceAnswer.Yes)
                button.Classes.Add("danger");
            button.Click += (_, _) =>
            {
                result = answer;
                window.Close();
            };
            buttonRow.Children.Add(button);
        }

        // Başlık rengi durumun rengi: hata kırmızı, tehlikeli işlem yine kırmızı,
        // geri kalanı vurgu rengi.
        var titleBrush = kind is Kind.Error or Kind.Danger
            ? "DangerBrush"
            : "AccentBrush";

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        // The indexer with ! creates a binding to a dynamic resource, so the title colour is
        // looked up by key from the resources in scope rather than fixed here.
        titleText[!TextBlock.ForegroundProperty] =
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(titleBrush);

        window.Content = new StackPanel
        {
            Margin = new Thickness(24, 22, 24, 18),
            Spacing = 10,
            Children =
            {
                titleText,
                new SelectableTextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460,
                },
                // Mesajla tuşlar arasında küçük bir boşluk.
                new Border { Height = 6 },
                buttonRow,
            },
        };

        // ShowDialog completes only when the window closes, so result already holds the clicked
        // answer or the Cancel default.
        await window.ShowDialog(owner);
        return result;
    }

    /// <summary>Tek alanlı metin penceresi; Enter ya da Tamam girilen metni
    /// kırpılmış olarak döndürür, boşsa null.</summary>
    public static async Task<string?> AskTextAsync(Window owner, string title, string prompt,
        string? initialValue = "")
    {
        // Stays null when "Vazgeç" is pressed or the window is closed.
        string? result = null;
        var window = NewDialog(title);
        var input = new TextBox { Text = initialValue, MinWidth = 380 };
        var ok = new Button { Content = "Tamam", MinWidth = 90, IsDefault = true };
        ok.Classes.Add("primary");
        var cancel = new Button { Content = "Vazgeç", MinWidth = 90, IsCancel = true };
        cancel.Classes.Add("outline");
        ok.Click += (_, _) =>
        {
            // Trimming means "  abc " comes back as "abc", and whitespace-only input becomes ""
            // and then null at the return.
            result = input.Text?.Trim();
            window.Close();
        };
        cancel.Click += (_, _) => window.Close();
        // Enter in the box is handled directly as well as through the ok button's IsDefault, and
        // both paths store the same trimmed text.
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                result = input.Text?.Trim();
                window.Close();
            }
        };
        window.Content = new StackPanel
        {
            Margin = new Thickness(24, 22, 24, 18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
                input,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { cancel, ok },
                },
            },
        };
        // Focus and selection wait for Opened so the box is in a shown window; selecting all lets
        // typing replace initialValue at once.
        window.Opened += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };
        await window.ShowDialog(owner);
        return string.IsNullOrEmpty(result) ? null : result;
    }

    /// <summary>Parola penceresi: gizli yazılan tek alan.</summary>
    public static async Task<string?> AskSecretAsync(Window owner, string title, string prompt)
    {
        string? result = null;
        var window = NewDialog(title);
        // PasswordChar only masks what is drawn; Text still holds the real characters.
        var input = new TextBox { PasswordChar = '•', MinWidth = 320 };
        var ok = new Button { Content = "Tamam", MinWidth = 90, IsDefault = true };
        ok.Classes.Add("primary");
        var cancel = new Button { Content = "Vazgeç", MinWidth = 90, IsCancel = true };
        cancel.Classes.Add("outline");
        ok.Click += (_, _) =>
        {
            // Unlike AskTextAsync, the text is not trimmed, so leading and trailing spaces are
            // kept; an empty entry returns null, just like cancelling.
            result = input.Text;
            window.Close();
        };
        cancel.Click += (_, _) => window.Close();
        window.Content = new StackPanel
        {
            Margin = new Thickness(24, 22, 24, 18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
                input,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { cancel, ok },
                },
            },
        };
        // Only the ok button submits here; there is no Enter handler on the box.
        window.Opened += (_, _) => input.Focus();
        await window.ShowDialog(owner);
        return string.IsNullOrEmpty(result) ? null : result;
    }

    public static async Task<DuplicateDecision> AskDuplicateAsync(Window owner, DuplicateQuestion question)
    {
        // Skip without apply-to-all is the answer when the window is closed without a button.
        var result = new DuplicateDecision(DuplicateChoice.Skip, false);
        var window = NewDialog("Aynı başlıklı not var");

        // Hidden when nothing remains, for example on the last file; a hidden box stays unchecked,
        // so the decision then carries false.
        var applyAll = new CheckBox
        {
            Content = $"Tümüne uygula (kalan {question.Remaining} dosya)",
            IsVisible = question.Remaining > 0,
        };

        // Only the Skip option is IsCancel, so Escape resolves the dialog as Skip.
        Button Option(string label, DuplicateChoice choice, string style, bool isDefault = false)
        {
            var button = new Button
            {
                Content = label,
                MinWidth = 110,
                IsDefault = isDefault,
                IsCancel = choice == DuplicateChoice.Skip,
            };
            button.Classes.Add(style);
            button.Click += (_, _) =>
            {
                // IsChecked is nullable, and comparing with true maps both null and false to
                // false.
                result = new DuplicateDecision(choice, applyAll.IsChecked == true);
                window.Close();
            };
            return button;
        }

        var titleText = new TextBlock
        {
            Text = "Aynı başlıklı not var",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
        };
        titleText[!TextBlock.ForegroundProperty] =
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentBrush");

        // Path.GetFileName keeps only the file name of question.FilePath in the message.
        window.Content = new StackPanel
        {
            Margin = new Thickness(24, 22, 24, 18),
            Spacing = 10,
            Children =
            {
                titleText,
                new TextBlock
                {
                    Text = $"Privalix'te \"{question.Title}\" başlıklı bir not zaten var.\n" +
                           $"İçe aktarılan dosya: {Path.GetFileName(question.FilePath)}\n\n" +
                           "Üzerine yazarsan notun eski hâli Geçmiş'te kalır.",
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460,
                },
                applyAll,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        Option("Atla", DuplicateChoice.Skip, "outline"),
                        Option("Üzerine yaz", DuplicateChoice.Overwrite, "outline"),
                        Option("Kopya oluştur", DuplicateChoice.Copy, "primary", isDefault: true),
                    },
                },
            },
        };

        await window.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Shared window settings: the window sizes itself to its content but never narrower than 380,
    /// cannot be resized, and is centred on the owner passed to ShowDialog.
    /// </summary>
    private static Window NewDialog(string title) => new()
    {
        Title = title,
        SizeToContent = SizeToContent.WidthAndHeight,
        CanResize = false,
        ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        MinWidth = 380,
    };
}
