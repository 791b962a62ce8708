/*
 * Immutable result of a quote change. It pairs the quote with the order's financial summary, work
 * and custody status codes, work-status label and version.
 */
using Dratelin.Contracts.Repairs;

namespace Dratelin.Contracts.Finance;

public sealed record RepairQuoteMutationResponseContract(
    RepairQuoteContract Quote,
    RepairFinancialSummaryContract OrderFinancialSummary,
    string OrderWorkStatusCode,
    string OrderWorkStatusLabelAr,
    string OrderCustodyStatusCode,
    long OrderVersion);
