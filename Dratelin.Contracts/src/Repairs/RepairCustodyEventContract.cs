using System;

namespace Dratelin.Contracts.Repairs;

/// <summary>
/// عقد تسجيل حدث عهدة وصيانة في الطلب.
/// يغلف المدخلات المكتوبة الآمنة المطلوبة لتسجيل حركة العهد وكشف الاستلام والتسليم.
/// </summary>
public sealed record RepairCustodyEventContract(
    Guid Id,
    string EventTypeCode,
    string FromCustodyCode,
    string ToCustodyCode,
    string ToCustodyLabelAr,
    Guid? ExternalVendorEmployeeId,
    string ExternalVendorDisplayName,
    DateTimeOffset? ExpectedReturnAtUtc,
    string ConditionNotesAr,
    bool HasDiscrepancy,
    string DiscrepancyNotesAr,
    string RecipientName,
    string VerificationMethod,
    string VerificationReference,
    string DueBalanceApprovalReasonAr,
    string SourceChannel,
    Guid ActorUserId,
    DateTimeOffset OccurredAtUtc);
