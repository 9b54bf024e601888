// Replacement of the QuestPDF members this project calls: settings, units, page sizes, colours, text style and the container interfaces.
namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType License { get; set; }

        /// <summary>Kept for the callers; this replacement never checks glyphs.</summary>
        public static bool CheckIfAllTextGlyphsAreAvailable { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Centimetre }

    /// <summary>A place in the layout that takes one element.</summary>
    public interface IContainer { }

    public interface IDocumentContainer { }

    /// <summary>A text style; unset values fall back to the enclosing default style.</summary>
    public sealed record TextStyle
    {
        internal static TextStyle Default { get; } = new();

        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal string? Family { get; init; }
        internal string? Background { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }
        internal bool? IsUnderline { get; init; }
        internal bool? IsStrike { get; init; }
        internal float? LineHeightFactor { get; init; }

        public TextStyle FontSize(float value) => this with { Size = value };
        public TextStyle FontColor(string color) => this with { Color = color };
        public TextStyle Bold() => this with { IsBold = true };
        public TextStyle LineHeight(float factor) => this with { LineHeightFactor = factor };

        /// <summary>This style with the values set in <paramref name="top"/> laid over it.</summary>
        internal TextStyle Over(TextStyle top) => new()
        {
            Size = top.Size ?? Size,
            Color = top.Color ?? Color,
            Family = top.Family ?? Family,
            Background = top.Background ?? Background,
            IsBold = top.IsBold ?? IsBold,
            IsItalic = top.IsItalic ?? IsItalic,
            IsUnderline = top.IsUnderline ?? IsUnderline,
            IsStrike = top.IsStrike ?? IsStrike,
            LineHeightFactor = top.LineHeightFactor ?? LineHeightFactor,
        };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>Page size in points.</summary>
    public sealed class PageSize
    {
        internal PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        internal float Width { get; }
        internal float Height { get; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
        public static PageSize A5 => new(419.53f, 595.28f);
        public static PageSize Letter => new(612f, 792f);
    }

    /// <summary>Colours as hex strings (Material Design palette values).</summary>
    public static class Colors
    {
        public const string White = "#FFFFFF";

        public static class Grey
        {
            public const string Lighten4 = "#F5F5F5";
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
            public const string Lighten1 = "#BDBDBD";
            public const string Medium = "#9E9E9E";
            public const string Darken1 = "#757575";
            public const string Darken2 = "#616161";
            public const string Darken4 = "#212121";
        }

        public static class Blue
        {
            public const string Darken2 = "#1976D2";
        }

        public static class Red
        {
            public const string Darken3 = "#C62828";
        }
    }
}
