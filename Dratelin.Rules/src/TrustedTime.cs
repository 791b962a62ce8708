using System;
using System.Security.Cryptography;

namespace Dratelin.Rules;

/// <summary>
/// نسخة الحالة المخزنة محلياً لدعم تحليل التلاعب بالوقت دون الاعتماد الكلي على ساعة النظام.
/// تمثل هذه الحالة الناتجة الدائمة (Persisted State Sample) التي يتم اعتمادها في دورة التشغيل القادمة.
/// </summary>
public sealed record TrustedTimeState(
    long SequenceNumber,
    Guid BootSessionId,
    DateTimeOffset LastTrustedServerUtc,
    DateTimeOffset LastObservedSystemUtc,
    long LastMonotonicElapsedTicks,
    string DisplayTimeZoneId,
    string PreviousEntryHash,
    string EntryHash,
    string HmacSignature);

/// <summary>
/// لقطة الملاحظة الحالية (Observation Sample) الخارجية التي يستقبلها المحرك قبل التقييم.
/// تمثل عينة القياس غير الدائمة المبنية على ساعة النظام والعداد الرتيب ووقت الخادم الموثق إن وجد.
/// </summary>
public sealed record TrustedTimeObservation(
    Guid CurrentBootSessionId,
    DateTimeOffset ObservedSystemUtc,
    long CurrentMonotonicElapsedTicks,
    DateTimeOffset? VerifiedServerUtc = null,
    string? DisplayTimeZoneId = null);

/// <summary>
/// النتيجة النهائية لمحرك تحليل الوقت وتقييمه لحالة المحطة وسلامة البيانات.
/// </summary>
public sealed record TrustedTimeEvaluationResult(
    TrustedTimeStatus Status,
    DateTimeOffset EffectiveUtcNow,
    TrustedTimeState? NextState,
    string? DiagnosticReasonAr = null);
