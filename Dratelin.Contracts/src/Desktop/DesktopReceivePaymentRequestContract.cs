using System;

namespace Dratelin.Contracts.Desktop;

/// <summary>
/// Request contract for receiving payment against an order locally from desktop client.
/// </summary>
public sealed record DesktopReceivePaymentRequestContract(
    Guid OperationId,
    Guid OrderId,
    Guid BranchId,
    long AmountMinor,
    Guid? DrawerId = null,
    Guid? ShiftId = null,
    string PaymentMethod = "Cash",
    string? NotesAr = null);
