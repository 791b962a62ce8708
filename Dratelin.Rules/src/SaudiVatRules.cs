/*
 * Result records for the VAT-number and national-address checks: validity flag, normalized values,
 * and an Arabic error that is null on success.
 */
namespace Dratelin.Rules;

public readonly record struct ZatcaVatValidationResult(bool IsValid, string NormalizedVatNumber, string? ValidationErrorAr);
public readonly record struct ZatcaNationalAddressValidationResult(bool IsValid, string NormalizedBuildingNumber, string NormalizedStreetName, string NormalizedDistrictName, string NormalizedCityName, string NormalizedPostalCode, string? ValidationErrorAr);
