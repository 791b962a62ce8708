/*
 * Update request that carries ExpectedVersion with the editable fields; unlike the create request
 * it has no category, key or value kind, and SortOrder has no default.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record UpdateCustomAttributeDefinitionRequest(
    Guid OperationId,
    long ExpectedVersion,
    string LabelAr,
    bool IsRequired,
    int SortOrder,
    IReadOnlyList<string>? AllowedOptions = null,
    string? ValidationRegex = null,
    decimal? MinNumericValue = null,
    decimal? MaxNumericValue = null);
