/*
 * Positional record that carries four long invoice counters, for a ZATCA dashboard.
 */
namespace Dratelin.Contracts.Accounting;

public sealed record ZatcaDashboardCountersDto(
    long TotalPhase1Invoices,
    long TotalPhase2ReportedOrCleared,
    long PendingReportingCount,
    long RejectedOrWarningCount);
