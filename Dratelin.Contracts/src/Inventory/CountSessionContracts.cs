/*
 * Two immutable records carry a stock count session and its count lines, with each line holding
 * values captured at the start beside current live values.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Inventory;

/// <summary>
/// The approved quantities, AdjustmentMovementId and CountNotesAr are nullable, so consumers must
/// handle them being absent.
/// </summary>
public sealed record CountSessionLineContract(
    Guid LineId,
    Guid VariantId,
    string Sku,
    string ItemNameAr,
    int ExpectedOnHandAtStart,
    long BalanceRowVersionAtStart,
    int CountedQuantity,
    int CurrentLiveOnHandQuantity,
    long CurrentBalanceRowVersion,
    int PostStartMovementDelta,
    bool HasPostStartMovementsOrVersionShift,
    int LiveVarianceQuantity,
    int? ApprovedSystemOnHandQuantity,
    int? ApprovedVarianceQuantity,
    Guid? AdjustmentMovementId,
    string? CountNotesAr,
    DateTimeOffset CountedAtUtc);

/// <summary>
/// HasAnyPostStartMovementConflict is stored as given and is not derived from Lines by this record.
/// </summary>
public sealed record CountSessionContract(
    Guid SessionId,
    Guid BranchId,
    Guid LocationId,
    string SessionNumber,
    string StatusCode,
    string StatusLabelAr,
    string TitleAr,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? ApprovedAtUtc,
    string? ApprovalNotesAr,
    bool HasAnyPostStartMovementConflict,
    IReadOnlyList<CountSessionLineContract> Lines,
    long RowVersion);
