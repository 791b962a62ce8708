namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>Read model of one custom attribute definition.</summary>
public sealed record CustomAttributeDefinitionContract(
    Guid DefinitionId,
    Guid? CategoryId,
    string AttributeKey,
    string LabelAr,
    string ValueKind,
    bool IsRequired,
    int SortOrder,
    IReadOnlyList<string>? AllowedOptions,
    string? ValidationRegex,
    decimal? MinNumericValue,
    decimal? MaxNumericValue,
    int ActiveVersionNumber,
    bool IsArchived,
    long Version);
