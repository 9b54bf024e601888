namespace Privalix.Client;

/// <summary><see cref="IDesktopShell.ChooseAsync"/>'in dönüş değeri.</summary>
public enum ChoiceAnswer
{
    /// <summary>Baskın düğme.</summary>
    Yes,

    /// <summary>Baskın olmayan düğme.</summary>
    No,

    /// <summary>Diyalog kapatıldı.</summary>
    Cancel,
}
