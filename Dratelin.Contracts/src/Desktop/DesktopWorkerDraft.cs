/*
 * Records for a worker's saved draft, tagged with tenant, branch and worker, with its data held as
 * JSON text.
 */
namespace Dratelin.Contracts.Desktop;

public sealed record DesktopWorkerDraftContract(
    Guid TenantId,
    Guid BranchId,
    Guid WorkerId,
    string DraftKind,
    string DataJson,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopSaveWorkerDraftRequestContract(
    string DraftKind,
    string DataJson);
