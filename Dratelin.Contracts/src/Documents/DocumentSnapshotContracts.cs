/*
 * Immutable records for document snapshots: one summary per issued document, covering its
 * identity, tenant and branch, source, template, total amount, sync state and reprint history, and
 * a list response that wraps those summaries.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Documents;

public sealed record DocumentSnapshotSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string DocumentKind,
    string DocumentKindLabelAr,
    string DocumentNumber,
    string SourceType,
    Guid SourceId,
    string TemplateCode,
    int TemplateVersionNumber,
    string CurrencyCode,
    int MinorUnitScale,
    long TotalAmountMinor,
    string SyncStateCode,
    string SyncStateLabelAr,
    bool HasPendingLocalWarning,
    string PendingLocalWarningAr,
    Guid IssuedByUserId,
    DateTimeOffset IssuedAtUtc,
    int ReprintCount,
    DateTimeOffset? LastReprintedAtUtc);

/// <summary>
/// TotalCount is stored separately from Items, so it can differ from Items.Count; nothing in this
/// record ties the two together.
/// </summary>
public sealed record DocumentSnapshotListResponseContract(
    IReadOnlyList<DocumentSnapshotSummaryContract> Items,
    int TotalCount);
