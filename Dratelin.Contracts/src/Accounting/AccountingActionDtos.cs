using System;

namespace Dratelin.Contracts.Accounting
{
    /// <summary>
    /// طلب حفظ إعدادات ربط الهوية بهيئة الزكاة والضريبة والجمارك (المرحلة 1)
    /// </summary>
    public sealed record SaveZatcaPhase1SetupRequest(
        Guid OperationId,
        bool IsEnabled,
        string LegalRegistrationNameAr,
        string VatRegistrationNumber,
        string CommercialRegistrationNumber,
        string BuildingNumber,
        string StreetNameAr,
        string DistrictNameAr,
        string CityNameAr,
        string PostalCode,
        string? AdditionalNumber = null,
        string EnvironmentMode = "Simulation",
        bool AutoReportSimplifiedInvoices = true);

    /// <summary>
    /// طلب الربط الرقمي مع هيئة الزكاة والضريبة والجمارك باستخدام رمز OTP (المرحلة 2)
    /// </summary>
    public sealed record OnboardZatcaPhase2WithOtpRequest(
        Guid OperationId,
        string FatooraOtp,
        string EnvironmentMode = "Simulation",
        Guid? BranchId = null,
        string? CommonNameOverride = null);

    /// <summary>
    /// نتيجة الربط الرقمي مع ZATCA (المرحلة 2)
    /// </summary>
    public sealed record ZatcaPhase2OnboardingResultDto(
        Guid EgsUnitId,
        string CommonName,
        string EgsSerialNumber,
        string EnvironmentMode,
        string OnboardingStatus,
        int ComplianceChecksPassedCount,
        long CurrentIcv,
        DateTimeOffset OnboardedAtUtc,
        string SummaryAr);

    /// <summary>
    /// طلب إرسال الفاتورة إلى هيئة الزكاة والضريبة والجمارك
    /// </summary>
    public sealed record SubmitZatcaInvoiceActionRequest(
        Guid OperationId);
}
