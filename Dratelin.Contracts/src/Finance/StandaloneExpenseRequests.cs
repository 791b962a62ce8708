/*
 * Defines immutable request records for recording a standalone expense and for reversing one.
 */
namespace Dratelin.Contracts.Finance;

/// <summary>
/// AmountMinor is a long count of minor currency units; omitted arguments default to CASH, WEB and
/// null.
/// </summary>
public sealed record RecordStandaloneExpenseRequest(
    string CategoryOrPayeeAr,
    string ReasonAr,
    long AmountMinor,
    string PaymentMethodCode = "CASH",
    string? ExternalReference = null,
    Guid? CashBoxId = null,
    DateTimeOffset? OccurredAtUtc = null,
    string SourceChannel = "WEB");

/// <summary>
/// Holds no expense identifier or amount, only a reason, an offline flag and the channel.
/// </summary>
public sealed record ReverseStandaloneExpenseRequest(
    string ReasonAr,
    bool IsOfflineExecution = false,
    string SourceChannel = "WEB");
