using System;

namespace Dratelin.Contracts.Repairs;

/// <summary>
/// عقد تسجيل قناة ونتيجة متابعة ما بعد التسليم في الطلب.
/// يتضمن المدخلات المكتوبة المطلوبة لتسجيل سجل متابعة ما بعد تسليم الجهاز المصلح.
/// </summary>
public sealed record RepairFollowUpEventContract(
    Guid Id,
    string ChannelCode,
    string OutcomeCode,
    string SummaryAr,
    bool RecordedCustomerContactAttempt,
    DateTimeOffset? NextFollowUpAtUtc,
    Guid ActorUserId,
    DateTimeOffset OccurredAtUtc);
