using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Accounting;

/// <summary>
/// A posting batch with its totals, optional source metadata and ledger lines.
/// </summary>
public sealed record PostingBatchDto(
    Guid Id,
    Guid BranchId,
    string BatchNumber,
    string FiscalPeriod,
    string? SourceEntityType,
    Guid SourceEntityId,
    string? SourceReferenceNumber,
    long TotalDebitMinor,
    long TotalCreditMinor,
    string Status,
    Guid? ReversedBatchId,
    string? NotesAr,
    string PostedAtUtc,
    IReadOnlyList<LedgerLineDto> Lines);

/// <summary>
/// A single leg of a posting batch sent by the caller.
/// </summary>
public sealed record CreateLedgerLineInput(
    Guid AccountId,
    long DebitMinor,
    long CreditMinor,
    string DescriptionAr);

/// <summary>
/// Request DTO for creating a posting batch.
/// <para><c>SourceEntityType</c> and <c>SourceReferenceNumber</c> are optional.</para>
/// </summary>
public sealed record CreatePostingBatchRequest(
    Guid BranchId,
    string FiscalPeriod,
    string? SourceEntityType,
    Guid SourceEntityId,
    string? SourceReferenceNumber,
    string? NotesAr,
    IReadOnlyList<CreateLedgerLineInput> Lines);

/// <summary>
/// Request DTO for reversing a posting batch.
/// </summary>
public sealed record ReversePostingBatchRequest(string ReversalReasonAr);
