namespace Dratelin.Rules;

/// <summary>نتيجة تحقق قواعد الاسترداد وتثبيت التكلفة وتغيير الحالات الحساسة.</summary>
public sealed record FinanceRuleValidationResult(bool IsValid, string? ErrorCode = null, string? MessageAr = null)
{
    /// <summary>
    /// Success carries no error code or message; both stay null.
    /// </summary>
    public static FinanceRuleValidationResult Ok() => new(true);
    /// <summary>
    /// Failure always sets both the error code and the Arabic message.
    /// </summary>
    public static FinanceRuleValidationResult Fail(string code, string messageAr) => new(false, code, messageAr);
}
