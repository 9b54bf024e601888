/*
 * Theme choices accepted by IDesktopShell.ApplyTheme: follow the system, or force light or dark.
 */
namespace Privalix.Client;

/// <summary>Tema seçeneği.</summary>
public enum AppTheme
{
    System,
    Light,
    Dark,
}
