namespace Dratelin.Contracts.Billing;

/// <summary>مثيل قناة دفع للأدمن (E14).</summary>
public sealed record PaymentChannelConfigurationDto(
    Guid Id,
    string ChannelKind,
    string ProviderKind,
    string Environment,
    bool IsActive,
    string? IntegrationId,
    string? IframeId,
    long? MinAmountMinor,
    long? MaxAmountMinor,
    string? DisplayNameAr,
    string? InstructionsAr,
    int SortOrder,
    string SupportedCurrenciesCsv = "EGP");

/// <summary>تحديث مثيل قناة (لا يغيّر مفاتيح API هنا — تُحقن بيئياً).</summary>
public sealed record UpdatePaymentChannelConfigRequest(
    bool IsActive,
    string? IntegrationId,
    string? IframeId,
    long? MinAmountMinor,
    long? MaxAmountMinor,
    string? DisplayNameAr,
    string? InstructionsAr,
    string? SupportedCurrenciesCsv = null);
