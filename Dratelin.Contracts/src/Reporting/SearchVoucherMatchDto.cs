using System;

namespace Dratelin.Contracts.Reporting;

/// <summary>
/// A single voucher hit inside the unified search aggregate.
/// </summary>
public sealed record SearchVoucherMatchDto(
    Guid VoucherId,
    string VoucherNumber,
    string VoucherKind,
    string Direction,
    long AmountMinor,
    DateTimeOffset IssuedAtUtc);
