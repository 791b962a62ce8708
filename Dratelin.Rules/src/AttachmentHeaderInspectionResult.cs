/*
 * Immutable value record for an attachment check outcome; ErrorCode and ErrorMessageAr default to
 * null when omitted.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Dratelin.Rules;

public sealed record AttachmentHeaderInspectionResult(bool IsAllowed, string DetectedFormat, string SanitizedFileName, string? ErrorCode = null, string? ErrorMessageAr = null);
