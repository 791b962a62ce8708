/*
 * Immutable record describing one printer profile option; only its dot width and height may be
 * null.
 */
namespace Dratelin.Contracts.Documents;

public sealed record PrinterProfileOptionContract(
    string Code,
    string DisplayNameAr,
    string ContentType,
    int? DotsWidth,
    int? DotsHeight,
    int Dpi,
    bool IsThermalEscPos,
    bool IsLabel);
