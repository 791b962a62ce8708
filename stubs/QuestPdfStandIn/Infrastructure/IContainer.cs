// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

namespace QuestPDF.Infrastructure;

/// <summary>
/// A slot that takes exactly one piece of content. The fluent extension methods in
/// <c>QuestPDF.Fluent</c> fill it and mostly return the slot of the element they created.
/// </summary>
public interface IContainer
{
}

/// <summary>The receiver of <c>Document.Create</c>'s callback; pages are added with <c>Page(...)</c>.</summary>
public interface IDocumentContainer
{
}
