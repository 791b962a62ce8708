/*
 * Immutable positional record that carries one issued document snapshot; as a record, two
 * instances are equal when every member matches.
 */
using System;

namespace Dratelin.Contracts.Finance;

/// <summary>
/// Money is carried as a long count of minor units next to its scale, not as a decimal.
/// </summary>
public sealed record DocumentSnapshotContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string DocumentKind,
    string DocumentNumber,
    string SourceType,
    Guid SourceId,
    string TemplateCode,
    int TemplateVersion,
    string PrinterSizeHint,
    string CurrencyCode,
    int MinorUnitScale,
    long TotalAmountMinor,
    string BranchIdentityJson,
    string AllowedPayloadJson,
    string ContentHash,
    string SyncStateCode,
    int ReprintCount,
    Guid CreatedByUserId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset? LastReprintedAtUtc,
    long Version);
