// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

namespace QuestPDF.Infrastructure;

/// <summary>
/// An immutable set of text properties; unset properties are inherited from the surrounding
/// default style. It is changed through the extension methods in <c>QuestPDF.Fluent</c>.
/// </summary>
public sealed class TextStyle
{
    internal static readonly TextStyle Empty = new();

    internal string? Family { get; init; }
    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal int? Weight { get; init; }

    internal TextStyle With(string? family = null, float? size = null, string? color = null, int? weight = null) => new()
    {
        Family = family ?? Family,
        Size = size ?? Size,
        Color = color ?? Color,
        Weight = weight ?? Weight,
    };

    /// <summary>This style's set values over <paramref name="parent"/>'s.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Family = Family ?? parent.Family,
        Size = Size ?? parent.Size,
        Color = Color ?? parent.Color,
        Weight = Weight ?? parent.Weight,
    };
}
