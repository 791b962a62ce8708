/*
 * Two positional records carry repair data: one holds yes/no access flags for a repair order, the
 * other describes a single correction event.
 */
using System;

namespace Dratelin.Contracts.Repairs;

public sealed record RepairOrderFieldAccessContract(
    bool CanReadCustomerContact,
    bool CanReadInternalNotes,
    bool CanWriteInternalNotes,
    bool CanEditQuote,
    bool CanAssignWorker,
    bool CanTransitionWork,
    bool CanMoveExternalCustody,
    bool CanDeliver,
    bool CanDeliverWithDue,
    bool CanDeliverWithAlternativeProof,
    bool CanReopenLockedOrder,
    bool CanReadInventoryCost);

/// <summary>
/// The before and after states are kept as JSON text in strings, and nothing here parses or checks
/// them.
/// </summary>
public sealed record RepairCorrectionEventContract(
    Guid Id,
    string CorrectionKindCode,
    string ReasonAr,
    string BeforeSummaryJson,
    string AfterSummaryJson,
    string SourceChannel,
    Guid ActorUserId,
    DateTimeOffset OccurredAtUtc);
