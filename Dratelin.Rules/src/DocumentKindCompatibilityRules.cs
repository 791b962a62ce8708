namespace Dratelin.Rules;

/// <summary>
/// Normalizes historical POS aliases so viewers, print seams, and verification routing agree
/// on one canonical document-kind taxonomy.
/// </summary>
public static class DocumentKindCompatibilityRules
{
    /// <summary>
    /// Canonical POS invoice kind after alias normalization.
    /// </summary>
    private const string PosInvoiceKind = "POS_INVOICE";

    /// <summary>
    /// Historical POS invoice / sale alias.
    /// </summary>
    private const string PosSaleInvoiceAlias = "POS_SALE_INVOICE";

    /// <summary>
    /// Canonical POS invoice print template code.
    /// </summary>
    private const string PosInvoiceTemplateCode = "TPL_POS_INVOICE";

    /// <summary>
    /// Historical POS invoice print template alias.
    /// </summary>
    private const string PosSaleInvoiceTemplateAlias = "TPL_POS_SALE_INVOICE";

    /// <summary>
    /// Kinds that emit a verification QR.
    /// </summary>
    private static readonly HashSet<string> VerificationQrKinds = new(StringComparer.Ordinal)
    {
        "INTAKE_RECEIPT",
        "DELIVERY_RECEIPT",
        "ALTERNATIVE_PROOF_DELIVERY_RECEIPT",
        "REPAIR_QUOTE_SUMMARY",
        "SUBSCRIPTION_INVOICE",
        "SUPPLIER_CREDIT_MEMO",
        "POS_INVOICE",
        "POS_RETURN_VOUCHER",
        "CUSTOMER_RECEIPT_VOUCHER",
        "SUPPLIER_PAYMENT_VOUCHER",
        "CUSTOMER_REFUND_VOUCHER",
        "SUPPLIER_RETURN_VOUCHER",
        "DISBURSEMENT_EXPENSE_VOUCHER",
        "ADJUSTMENT_REVERSAL_VOUCHER",
        "SERVICE_INVOICE",
        "SUPPLIER_PURCHASE_VOUCHER",
    };

    /// <summary>
    /// Normalizes one raw document kind token using case-insensitive alias folding.
    /// </summary>
    public static string NormalizeDocumentKind(string? rawDocumentKind)
    {
        if (string.IsNullOrWhiteSpace(rawDocumentKind))
        {
            return string.Empty;
        }

        // Case and hyphens are folded before matching, so "pos-sale-invoice" also becomes
        // POS_INVOICE.
        var trimmed = rawDocumentKind.Trim().ToUpperInvariant().Replace('-', '_');
        return trimmed switch
        {
            PosSaleInvoiceAlias => PosInvoiceKind,
            _ => trimmed,
        };
    }

    /// <summary>
    /// Normalizes one print template code to the canonical POS alias when applicable.
    /// </summary>
    public static string NormalizeTemplateCode(string? rawTemplateCode)
    {
        if (string.IsNullOrWhiteSpace(rawTemplateCode))
        {
            return string.Empty;
        }

        var trimmed = rawTemplateCode.Trim().ToUpperInvariant().Replace('-', '_');
        return trimmed switch
        {
            PosSaleInvoiceTemplateAlias => PosInvoiceTemplateCode,
            _ => trimmed,
        };
    }

    /// <summary>
    /// True when the normalized kind should emit a verification QR.
    /// </summary>
    public static bool ShouldEmitVerificationQr(string? rawDocumentKind)
    {
        // The set uses ordinal comparison, which works because normalization always returns
        // uppercase with underscores; null or blank input yields an empty string, which is never
        // in the set.
        return VerificationQrKinds.Contains(NormalizeDocumentKind(rawDocumentKind));
    }
}
