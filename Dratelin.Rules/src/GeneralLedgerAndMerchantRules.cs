/*
 * Rules for ledger and merchant operations: validating a double-entry journal, building its
 * reversal, summing lines into a trial balance, screening merchant payment attempts, checking and
 * applying unit conversions, and pricing a unit under an optional rule. Amounts are long minor
 * units. The validators return the first failure as an Arabic message plus a stable error code,
 * while ledger sums use checked arithmetic and throw on overflow. Reversal lines pass
 * ValidateDoubleEntryBalance whenever their input does, and CalculateTrialBalance reads the same
 * line type by account id.
 */
namespace Dratelin.Rules;

/// <summary>
/// One journal line; the validator accepts it only with exactly one positive side and the other
/// side zero.
/// </summary>
public readonly record struct BalancedLedgerLineInput(Guid AccountId, long DebitMinor, long CreditMinor, string DescriptionAr);

/// <summary>
/// On failure the totals hold the running sums of the lines before the failing one; on success they
/// hold the full sums.
/// </summary>
public readonly record struct DoubleEntryValidationResult(bool IsValid, string? ErrorMessageAr, string? ErrorCode, long TotalDebitMinor, long TotalCreditMinor);

public readonly record struct TrialBalanceAccountSource(Guid Id, string AccountCode, string AccountNameAr, string AccountType);

public static class GeneralLedgerAndMerchantRules
{
    public static DoubleEntryValidationResult ValidateDoubleEntryBalance(IReadOnlyList<BalancedLedgerLineInput> lines)
    {
        // Null or fewer than two lines fails before any line is read, with zero totals.
        if (lines == null || lines.Count < 2)
        {
            return new DoubleEntryValidationResult(false, "يجب أن يتكون القيد المحاسبي من طرفين على الأقل (مدين ودائن).", "LEDGER_LINES_MINIMUM_REQUIRED", 0L, 0L);
        }

        long totalDebit = 0L;
        long totalCredit = 0L;

        // Checks run per line in this order and stop at the first failure, whose 1-based index
        // goes into the message.
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.AccountId == Guid.Empty)
            {
                return new DoubleEntryValidationResult(false, $"طرف القيد رقم {i + 1} لا يحتوي على حساب صالح.", "LEDGER_ACCOUNT_INVALID", totalDebit, totalCredit);
            }

            if (line.DebitMinor < 0L || line.CreditMinor < 0L)
            {
                return new DoubleEntryValidationResult(false, $"مبالغ طرف القيد رقم {i + 1} لا يمكن أن تكون سالبة.", "LEDGER_AMOUNT_NEGATIVE", totalDebit, totalCredit);
            }

            if (line.DebitMinor == 0L && line.CreditMinor == 0L)
            {
                return new DoubleEntryValidationResult(false, $"يجب تحديد مبلغ مدين أو دائن لطرف القيد رقم {i + 1}.", "LEDGER_AMOUNT_ZERO", totalDebit, totalCredit);
            }

            if (line.DebitMinor > 0L && line.CreditMinor > 0L)
            {
                return new DoubleEntryValidationResult(false, $"لا يمكن لطرف القيد رقم {i + 1} أن يكون مديناً ودائناً في آن واحد.", "LEDGER_LINE_AMBIGUOUS", totalDebit, totalCredit);
            }

            // Checked addition throws OverflowException, rather than returning a result, if a
            // side's total passes long.MaxValue.
            totalDebit = checked(totalDebit + line.DebitMinor);
            totalCredit = checked(totalCredit + line.CreditMinor);
        }

        // Since every line is single-sided, a zero total means all lines sat on one side, e.g. two
        // debit lines of 100 each.
        if (totalDebit == 0L || totalCredit == 0L)
        {
            return new DoubleEntryValidationResult(false, "يجب أن يحتوي القيد على جانب مدين وجانب دائن بقيم أكبر من الصفر.", "LEDGER_EMPTY_SIDES", totalDebit, totalCredit);
        }

        // Example: a debit of 500 against credits of 300 and 200 gives 500 = 500 and passes;
        // credits of 300 and 100 fail with totals 500 and 400.
        if (totalDebit != totalCredit)
        {
            return new DoubleEntryValidationResult(false, $"القيد المحاسبي غير متزن (إجمالي المدين: {totalDebit} لا يساوي إجمالي الدائن: {totalCredit}).", "LEDGER_UNBALANCED", totalDebit, totalCredit);
        }

        return new DoubleEntryValidationResult(true, null, null, totalDebit, totalCredit);
    }

    public static IReadOnlyList<BalancedLedgerLineInput> CreateReversalLines(IReadOnlyList<BalancedLedgerLineInput> originalLines, string reversalReasonAr)
    {
        if (originalLines == null)
        {
            return Array.Empty<BalancedLedgerLineInput>();
        }

        var reversed = new List<BalancedLedgerLineInput>(originalLines.Count);
        // A blank reason falls back to a fixed Arabic default; each description becomes a marker
        // prefix, the original text and the reason.
        string cleanReason = string.IsNullOrWhiteSpace(reversalReasonAr) ? "عكس قيد محاسبي سابق" : reversalReasonAr.Trim();

        for (int i = 0; i < originalLines.Count; i++)
        {
            var original = originalLines[i];
            // Debit and credit are swapped per line, so a balanced entry reverses into a balanced
            // entry, and the two together net each account to zero.
            reversed.Add(new BalancedLedgerLineInput(
                original.AccountId,
                original.CreditMinor,
                original.DebitMinor,
                "[عكس] " + original.DescriptionAr + " — " + cleanReason));
        }

        return reversed;
    }

    public static CalculatedTrialBalance CalculateTrialBalance(IReadOnlyList<TrialBalanceAccountSource> accounts, IReadOnlyList<BalancedLedgerLineInput> lines)
    {
        // Movement is summed per account id with checked arithmetic; null lines give an empty map,
        // and lines whose ids are not among the accounts never reach the rows or the grand totals.
        var movementByAccount = lines != null
            ? lines.GroupBy(l => l.AccountId)
                   .ToDictionary(g => g.Key, g =>
                   {
                       long d = 0L, c = 0L;
                       foreach (var l in g)
                       {
                           d = checked(d + l.DebitMinor);
                           c = checked(c + l.CreditMinor);
                       }
                       return (d, c);
                   })
            : new Dictionary<Guid, (long, long)>();

        var rows = new List<CalculatedTrialBalanceRow>();
        long grandTotalDebit = 0L;
        long grandTotalCredit = 0L;

        if (accounts != null)
        {
            foreach (var acc in accounts)
            {
                // An account with no lines finds nothing here and keeps the default (0, 0) tuple.
                movementByAccount.TryGetValue(acc.Id, out var movement);
                long accountDebit = movement.Item1;
                long accountCredit = movement.Item2;

                // Grand totals add raw movement, not balances; an account listed twice gets two
                // rows and its movement counts twice.
                grandTotalDebit = checked(grandTotalDebit + accountDebit);
                grandTotalCredit = checked(grandTotalCredit + accountCredit);

                long debitBalance = 0L;
                long creditBalance = 0L;

                // Asset and Expense, matched case-sensitively, are debit-normal, and every other
                // type is credit-normal. The net is taken on the normal side, and a negative net
                // moves to the other column: an Asset with debit 700 and credit 1000 shows a
                // credit balance of 300; a Liability with debit 200 and credit 50 shows a debit
                // balance of 150.
                bool isDebitNormal = acc.AccountType is "Asset" or "Expense";
                if (isDebitNormal)
                {
                    long net = accountDebit - accountCredit;
                    if (net >= 0L)
                    {
                        debitBalance = net;
                    }
                    else
                    {
                        creditBalance = -net;
                    }
                }
                else
                {
                    long net = accountCredit - accountDebit;
                    if (net >= 0L)
                    {
                        creditBalance = net;
                    }
                    else
                    {
                        debitBalance = -net;
                    }
                }

                rows.Add(new CalculatedTrialBalanceRow(
                    acc.Id,
                    acc.AccountCode,
                    acc.AccountNameAr,
                    acc.AccountType,
                    accountDebit,
                    accountCredit,
                    debitBalance,
                    creditBalance));
            }
        }

        // The balance flag compares the movement totals, not the per-row balances.
        return new CalculatedTrialBalance(rows, grandTotalDebit, grandTotalCredit, grandTotalDebit == grandTotalCredit);
    }

    public static MerchantPaymentValidationResult ValidateMerchantPaymentAttempt(
        Guid merchantTenantId,
        Guid expectedTenantId,
        bool isMerchantActive,
        string environmentKind,
        long amountMinor,
        string currency,
        string sourceEntityType,
        Guid sourceEntityId)
    {
        // Checks run in this order and the first failure is returned, so tenant ownership is
        // tested before activity, amount, currency and source.
        if (merchantTenantId != expectedTenantId)
        {
            return new MerchantPaymentValidationResult(false, "حساب التاجر لا يتبع مركز الصيانة الحالي (محظور مشاركة حسابات التاجر بين المراكز).", "MERCHANT_ACCOUNT_TENANT_MISMATCH");
        }

        if (!isMerchantActive)
        {
            return new MerchantPaymentValidationResult(false, "حساب التاجر غير مفعل حالياً لإجراء عمليات الدفع.", "MERCHANT_ACCOUNT_INACTIVE");
        }

        if (amountMinor <= 0L)
        {
            return new MerchantPaymentValidationResult(false, "مبلغ الدفع يجب أن يكون أكبر من الصفر.", "PAYMENT_AMOUNT_INVALID");
        }

        if (string.IsNullOrWhiteSpace(currency))
        {
            return new MerchantPaymentValidationResult(false, "يجب تحديد عملة الدفع.", "CURRENCY_REQUIRED");
        }

        // Both the source id and the source type are required; a failure of either gives the same
        // code.
        if (sourceEntityId == Guid.Empty || string.IsNullOrWhiteSpace(sourceEntityType))
        {
            return new MerchantPaymentValidationResult(false, "مصدر المعاملة (فاتورة أو أمر صيانة) غير صالح.", "PAYMENT_SOURCE_INVALID");
        }

        return new MerchantPaymentValidationResult(true, null, null);
    }

    public static UnitConversionValidationResult ValidateUnitConversion(string unitNameAr, string baseUnitNameAr, decimal multiplier)
    {
        if (string.IsNullOrWhiteSpace(unitNameAr))
        {
            return new UnitConversionValidationResult(false, "اسم الوحدة البديلة مطلوب.", "UNIT_NAME_REQUIRED");
        }

        if (string.IsNullOrWhiteSpace(baseUnitNameAr))
        {
            return new UnitConversionValidationResult(false, "اسم الوحدة الأساسية مطلوب.", "BASE_UNIT_REQUIRED");
        }

        // Names are compared trimmed and case-insensitively, so " Box" and "box" count as
        // identical.
        if (string.Equals(unitNameAr.Trim(), baseUnitNameAr.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new UnitConversionValidationResult(false, "لا يمكن أن تكون الوحدة البديلة مطابقة للوحدة الأساسية.", "UNIT_NAMES_IDENTICAL");
        }

        if (multiplier <= 0m)
        {
            return new UnitConversionValidationResult(false, "معامل التحويل بين الوحدات يجب أن يكون أكبر من الصفر.", "UNIT_MULTIPLIER_INVALID");
        }

        return new UnitConversionValidationResult(true, null, null);
    }

    public static decimal ConvertQuantity(decimal quantity, decimal multiplier, bool toBaseUnit)
    {
        if (multiplier <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(multiplier), "Multiplier must be > 0.");
        }

        // The multiplier counts base units per alternate unit: with 12, 3 alternate units become
        // 36 base units, and 36 base units become 3.
        return toBaseUnit ? quantity * multiplier : quantity / multiplier;
    }

    public static CalculatedUnitPriceResult EvaluatePriceRule(
        long standardUnitPriceMinor,
        decimal quantity,
        long floorPriceMinor,
        PriceRuleEvaluationInput? activeRule)
    {
        // A missing or inactive rule returns the standard price untouched, with no rule id and no
        // floor check.
        if (activeRule == null || !activeRule.IsActive)
        {
            return new CalculatedUnitPriceResult(standardUnitPriceMinor, null, null, false);
        }

        long calculated = standardUnitPriceMinor;

        // RuleKind is matched case-sensitively; an unknown kind keeps the standard price but still
        // gets the floor check and reports the rule.
        switch (activeRule.RuleKind)
        {
            case "QuantityTier":
                // Below MinQuantity the tier leaves the standard price; at or above it, a positive
                // fixed price wins over a positive percentage.
                if (quantity >= activeRule.MinQuantity)
                {
                    if (activeRule.FixedPriceMinor.HasValue && activeRule.FixedPriceMinor.Value > 0L)
                    {
                        calculated = activeRule.FixedPriceMinor.Value;
                    }
                    else if (activeRule.DiscountPercentage.HasValue && activeRule.DiscountPercentage.Value > 0m)
                    {
                        decimal factor = 1m - (activeRule.DiscountPercentage.Value / 100m);
                        // Example: a standard price of 999 with 12.5% gives 999 × 0.875 = 874.125,
                        // rounded to 874; a midpoint such as 1001 × 0.5 = 500.5 rounds away from
                        // zero to 501.
                        calculated = (long)Math.Round(standardUnitPriceMinor * factor, MidpointRounding.AwayFromZero);
                    }
                }
                break;

            case "FixedPrice":
                if (activeRule.FixedPriceMinor.HasValue && activeRule.FixedPriceMinor.Value > 0L)
                {
                    calculated = activeRule.FixedPriceMinor.Value;
                }
                break;

            case "PercentageDiscount":
                if (activeRule.DiscountPercentage.HasValue && activeRule.DiscountPercentage.Value > 0m)
                {
                    decimal factor = 1m - (activeRule.DiscountPercentage.Value / 100m);
                    calculated = (long)Math.Round(standardUnitPriceMinor * factor, MidpointRounding.AwayFromZero);
                }
                break;
        }

        bool floorApplied = false;
        // The floor lifts any lower result, including the negative price that a discount above
        // 100% yields; a floor of 0 or less never changes a non-negative price.
        if (calculated < floorPriceMinor)
        {
            calculated = floorPriceMinor;
            floorApplied = true;
        }

        return new CalculatedUnitPriceResult(calculated, activeRule.RuleId, activeRule.RuleNameAr, floorApplied);
    }
}
