using Dratelin.Contracts.Desktop;

namespace Dratelin.Contracts.Sync;

/// <summary>
/// حمولة طلب حل التعارض لمزامنة غير متصلة.
/// </summary>
public sealed record ResolveSyncConflictRequestContract(
    string Action,
    string? ResolutionNotesAr = null);

/// <summary>
/// حمولة نتيجة حل التعارض.
/// </summary>
public sealed record ResolveSyncConflictResultContract(
    bool Succeeded,
    Guid ConflictId,
    string Status,
    string MessageAr);

/// <summary>
/// حمولة طلب إنشاء جلسة استرداد طارئة.
/// </summary>
public sealed record InitiateRecoverySessionRequestContract(
    Guid BranchId,
    Guid StationId,
    string ReasonAr);

/// <summary>
/// حمولة نتيجة إنشاء جلسة استرداد طارئة.
/// </summary>
public sealed record InitiateRecoverySessionResultContract(
    bool Succeeded,
    Guid SessionId,
    Guid StationId,
    int OldEpoch,
    int NewEpoch,
    string OldEpochString,
    string NewEpochString,
    DateTimeOffset CreatedAtUtc,
    string MessageAr);

/// <summary>
/// حمولة طلب تشغيل دفعة الاسترداد الطارئ.
/// </summary>
public sealed record ExecuteRecoverySessionRequestContract(
    Guid SessionId,
    IReadOnlyList<DesktopLocalOperationContract> Operations);
