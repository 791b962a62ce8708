/*
 * Request record for creating a custom attribute definition; CategoryId may be null, SortOrder
 * defaults to 100, and the options, regex and numeric bounds default to null.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record CreateCustomAttributeDefinitionRequest(
    Guid OperationId,
    Guid? CategoryId,
    string AttributeKey,
    string LabelAr,
    string ValueKind,
    bool IsRequired,
    int SortOrder = 100,
    IReadOnlyList<string>? AllowedOptions = null,
    string? ValidationRegex = null,
    decimal? MinNumericValue = null,
    decimal? MaxNumericValue = null);
