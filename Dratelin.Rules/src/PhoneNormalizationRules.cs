namespace Dratelin.Rules
{
    /// <summary>
    /// Country-specific operational phone profile specification definition.
    /// </summary>
    public sealed record PhoneValidationProfileSpec(
        string ProfileCode,
        string CountryCallingDigits,
        string NationalTrunkPrefix,
        int MinDigits,
        int MaxDigits);

    /// <summary>
    /// Strongly-typed, deterministic result object for phone normalization.
    /// Keeps both the raw and the normalized value.
    /// </summary>
    public sealed record PhoneNormalizationResult(
        bool IsValid,
        string RawDisplayValue,
        string NormalizedValue,
        string? ValidationErrorAr);
}
