/*
 * Immutable records carrying desktop order commands and allocated stock lines. Each of the three
 * command records starts with an operation id, an order id and a base version, and money fields
 * are whole long values rather than decimals.
 */
using System;

namespace Dratelin.Contracts.Desktop;

public sealed record DesktopUpdateOrderRequestContract(
    Guid OperationId,
    Guid OrderId,
    long BaseVersion,
    string? ProblemDescription = null,
    string? DiagnosticNotesAr = null,
    string? VisibleConditionNotesAr = null,
    long? ExpectedCostMinor = null);

public sealed record DesktopTransitionOrderStatusRequestContract(
    Guid OperationId,
    Guid OrderId,
    long BaseVersion,
    string TargetStatusCode,
    string? NotesAr = null);

/// <summary>
/// Omitting the last three arguments means proof was presented, zero balance was collected and
/// there are no notes.
/// </summary>
public sealed record DesktopDeliverOrderRequestContract(
    Guid OperationId,
    Guid OrderId,
    long BaseVersion,
    bool CustomerProofPresented = true,
    long CollectedBalanceMinor = 0L,
    string? NotesAr = null);

public sealed record DesktopAllocatedStockItemContract(
    Guid PartId,
    string PartCode,
    string PartNameAr,
    decimal AllocatedQuantity,
    decimal ConsumedQuantity,
    decimal AvailableQuantity,
    long UnitPriceMinor,
    long FloorPriceMinor);
