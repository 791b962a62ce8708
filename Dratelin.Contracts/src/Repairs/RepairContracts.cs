/*
 * Defines the request for saving a repair intake draft, keyed by DraftKey with a JSON payload and
 * optional previews and lifetime, and the stored draft returned with its tenant, branch, owner,
 * version and expiry.
 */
namespace Dratelin.Contracts.Repairs;

public sealed record SaveRepairIntakeDraftRequest(
    string DraftKey,
    string? CustomerNamePreview,
    string? DeviceSummaryPreview,
    string PayloadJson,
    int? TimeToLiveMinutes = null);

public sealed record RepairIntakeDraftContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid OwnerUserId,
    string DraftKey,
    string? CustomerNamePreview,
    string? DeviceSummaryPreview,
    string PayloadJson,
    long Version,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset UpdatedAtUtc);
