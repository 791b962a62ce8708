/*
 * Immutable records that carry merchant payment attempts and item unit conversions across the
 * contract boundary, holding amounts as long integers beside a currency string and timestamps as
 * strings.
 */
using System;

namespace Dratelin.Contracts.Accounting;

public sealed record MerchantPaymentAttemptDto(
    Guid Id,
    Guid BranchId,
    Guid MerchantAccountId,
    string SourceEntityType,
    Guid SourceEntityId,
    string SourceReferenceNumber,
    string AttemptNumber,
    long AmountMinor,
    string Currency,
    string? ProviderTransactionRef,
    string Status,
    string? FailureReasonAr,
    string CreatedAtUtc,
    string? CompletedAtUtc);

public sealed record InitiateMerchantPaymentRequest(
    Guid BranchId,
    Guid MerchantAccountId,
    string SourceEntityType,
    Guid SourceEntityId,
    string SourceReferenceNumber,
    long AmountMinor,
    string Currency);

/// <summary>
/// The provider reference and failure reason are both nullable, so neither is required whichever
/// way IsSuccess is set.
/// </summary>
public sealed record ConfirmMerchantPaymentRequest(
    string? ProviderTransactionRef,
    bool IsSuccess,
    string? FailureReasonAr);

/// <summary>
/// SalePriceMinor is nullable, so a conversion may carry no price of its own.
/// </summary>
public sealed record UnitConversionDto(
    Guid Id,
    Guid ItemId,
    string UnitNameAr,
    string BaseUnitNameAr,
    decimal Multiplier,
    long? SalePriceMinor,
    bool IsActive);
