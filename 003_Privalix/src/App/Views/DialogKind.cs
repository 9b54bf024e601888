/*
 * Names the four kinds a dialog can be, from plain information and questions to warnings and
 * errors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaBrushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;

namespace Privalix.App.Views;

public enum DialogKind
{
    Info,
    Question,
    Warning,
    Error
}
