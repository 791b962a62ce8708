/*
 * Records for a customer merge preview: the request names source and target customers, and the
 * reply reports the source's devices, repair orders, sales and open debt.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record MergeCustomersPreviewRequest(
    Guid SourceCustomerId,
    Guid TargetCustomerId);

public sealed record MergeCustomersPreviewResponseContract(
    Guid SourceCustomerId,
    Guid TargetCustomerId,
    int SourceDeviceCount,
    int SourceRepairOrderCount,
    int SourcePosSaleCount,
    long SourceOpenDebtMinor,
    string SummaryAr,
    IReadOnlyList<string> WarningsAr);
