/*
 * Shows a code with an optional title and explanation, and keeps the dialog open until the user
 * ticks a box confirming they saved the code. The same checkbox enables the confirm button and
 * controls the Closing handler. Because of that, neither the button nor the window's own close
 * control can dismiss the dialog while the box is unticked. A copy button puts the code on the
 * clipboard when one is available.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace Privalix.Desktop.Views;

public sealed class RecoveryCodeWindow : Window
{
    public RecoveryCodeWindow(string code, string? title = null, string? explanation = null)
    {
        // When title is null, the window title and the heading use two different default texts.
        // When a title is given, both show it.
        Title = title ?? "Kurtarma kodu";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var saved = new CheckBox
        {
            Content = "Kodu güvenli bir yere kaydettim",
            Margin = new Thickness(0, 6, 0, 0),
        };

        var done = new Button
        {
            Content = "Kaydettim",
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        done.Classes.Add("primary");
        // IsChecked is a nullable bool, so comparing it with true treats the indeterminate state
        // as unchecked.
        saved.IsCheckedChanged += (_, _) => done.IsEnabled = saved.IsChecked == true;
        done.Click += (_, _) => Close();

        var copy = new Button
        {
            Content = "Panoya kopyala",
        };
        copy.Classes.Add("outline");
        copy.Click += async (_, _) =>
        {
            // The clipboard can be null for this top level, and then the click does nothing.
            if (Clipboard is not null)
            {
                await Clipboard.SetTextAsync(code);
            }
        };

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = title ?? "Kurtarma kodunu sakla",
                    FontSize = 18,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                },
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = explanation ?? "PIN'ini unutursan defteri açmanın tek yolu bu koddur. Bir kâğıda yaz ya da parola yöneticine kaydet. Bu ekran bir daha gösterilmeyecek.",
                },
                new Border
                {
                    Classes = { "card" },
                    Child = new SelectableTextBlock
                    {
                        Text = code,
                        FontSize = 20,
                        TextAlignment = Avalonia.Media.TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        FontFamily = (Avalonia.Media.FontFamily)Application.Current!.FindResource("MonoFont")!,
                    },
                },
                copy,
                saved,
                done,
            },
        };

        // Every close request comes through here, including done's Close() and the title bar.
        // Cancelling while the box is unticked is what makes saving the code the only way out.
        Closing += (_, e) =>
        {
            if (saved.IsChecked != true)
            {
                e.Cancel = true;
            }
        };
    }
}
