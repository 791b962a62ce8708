namespace Dratelin.Contracts.Finance;

/// <summary>تحديث ميتاداتا خزانة قائمة.</summary>
public sealed record UpdateCashBoxRequest(
    Guid OperationId,
    string DisplayName,
    string CashBoxKindCode,
    Guid? AssignedEmployeeId = null,
    bool? IsActive = null);
