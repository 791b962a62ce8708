/*
 * Immutable record of validity, pixel width and height, and chunk FourCCs; both error fields
 * default to null.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Dratelin.Rules;

public sealed record CleanWebpInspectionResult(bool IsValid, int WidthPx, int HeightPx, IReadOnlyList<string> ChunkFourCcs, string? ErrorCode = null, string? ErrorMessageAr = null);
