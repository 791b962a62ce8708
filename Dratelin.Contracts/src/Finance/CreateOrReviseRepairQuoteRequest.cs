/*
 * Immutable input for creating or revising a repair quote. Amounts are long integers, while the
 * tax percent and discount input are decimals.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Finance;

/// <summary>
/// Only the order version and labor amount are required. Omitted arguments default to no discount
/// and an approved in-branch decision from the web channel.
/// </summary>
public sealed record CreateOrReviseRepairQuoteRequest(
    long ExpectedOrderVersion,
    long LaborAmountMinor,
    long PartsSaleAmountMinor = 0,
    long? PartsCostSnapshotMinor = null,
    IReadOnlyList<QuotedPartPricingLineInputContract>? PartLines = null,
    long? AgreedDiagnosticFeeMinor = null,
    string DiscountKindCode = "NONE",
    decimal DiscountInputValue = 0m,
    string? DiscountApprovalReasonAr = null,
    decimal? OptionalTaxPercent = null,
    string CustomerDecisionCode = "APPROVED",
    string CustomerApprovalSource = "IN_BRANCH",
    DateTimeOffset? CustomerDecidedAtUtc = null,
    int? ConfiguredWarrantyDays = null,
    string? RevisionReasonAr = null,
    string? NotesAr = null,
    string SourceChannel = "WEB");
