/*
 * Unit tests for the cash-shift, receivable, ledger, inventory-costing and CSV rules, each
 * checking exact result records or tuples against hand-traced minor-unit amounts. Drawer tests
 * feed one movement list into the expected-balance evaluation, then pass its physical-cash figure
 * into the delta check, so that pair must be called in that order. Several theories share fixed
 * receivable rows and per-run random account ids, and the trial-balance test builds on the same
 * sale entry as the reversal test. CSV tests cover both directions: parsing and header mapping on
 * import, and formula neutralising plus field dropping on export.
 */
using Dratelin.Rules;
using Xunit;

namespace Dratelin.Tests.Rules;

public sealed class CashLedgerInventoryTests
{
    /// <summary>
    /// Short aliases that keep the long movement tuples readable.
    /// </summary>
    private const CashMovementDirection In = CashMovementDirection.Inbound;
    private const CashMovementDirection Out = CashMovementDirection.Outbound;

    [Fact]
    public void ShiftExpectedCashCountsOnlyDrawerMovementsAndTheCountGivesTheDelta()
    {
        // Opening float 5000 plus cash in 12000 minus cash out 3000 gives 14000 expected in the
        // drawer. The zero and negative cash rows add nothing to the 12000. Card, transfer and
        // receivable rows never reach the drawer figure; card is netted to 4000 − 500 = 3500.
        var expected = CashShiftAndLedgerRules.EvaluateShiftExpectedBalance(5000,
        [
            (CollectionPaymentMethod.Cash, In, 12000), (CollectionPaymentMethod.Cash, Out, 3000),
            (CollectionPaymentMethod.Cash, In, 0), (CollectionPaymentMethod.Cash, In, -50),
            (CollectionPaymentMethod.ExternalCard, In, 4000), (CollectionPaymentMethod.ExternalCard, Out, 500),
            (CollectionPaymentMethod.ExternalTransferOrWallet, In, 2500), (CollectionPaymentMethod.CustomerReceivable, In, 1000),
        ]);

        Assert.Equal(new CashShiftExpectedBalanceEvaluation(5000, 12000, 3000, 14000, 3500, 2500, 1000, 1, 1), expected);

        // Counted 13850 against expected 14000 gives a delta of 13850 − 14000 = −150, a shortage
        // that needs manager approval.
        var delta = CashShiftAndLedgerRules.EvaluateShiftDelta(expected.ExpectedPhysicalCashMinor, 13850);
        Assert.Equal((-150L, true, false, true, true), (delta.DeltaMinor, delta.HasDiscrepancy, delta.IsSurplus, delta.IsShortage, delta.RequiresManagerApproval));
        Assert.Contains("عجز نقدي", delta.SummaryAr);
        Assert.Contains("150", delta.SummaryAr);
        // A negative counted amount is rejected outright rather than treated as a large shortage.
        Assert.Throws<ArgumentOutOfRangeException>(() => CashShiftAndLedgerRules.EvaluateShiftDelta(14000, -1));
    }

    [Theory]
    [InlineData(14000, 14000, 0, false, false)]
    [InlineData(14000, 14100, 100, true, false)]
    public void ShiftDeltaIsCountedMinusExpected(long expected, long counted, long delta, bool surplus, bool shortage)
    {
        // Sign convention: counted minus expected, so 14100 − 14000 = +100 is a surplus, and any
        // nonzero delta needs approval.
        var result = CashShiftAndLedgerRules.EvaluateShiftDelta(expected, counted);

        Assert.Equal((delta, delta != 0, surplus, shortage, delta != 0), (result.DeltaMinor, result.HasDiscrepancy, result.IsSurplus, result.IsShortage, result.RequiresManagerApproval));
    }

    private static readonly Guid InvoiceA = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");
    private static readonly Guid InvoiceB = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000002");
    private static readonly Guid InvoiceC = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000003");
    /// <summary>
    /// InvoiceB carries a zero balance, so allocation skips it. The open total is 500 + 400 = 900,
    /// which the rejection theory relies on.
    /// </summary>
    private static readonly (Guid, long)[] OpenReceivables = [(InvoiceA, 500), (InvoiceB, 0), (InvoiceC, 400)];

    [Fact]
    public void ReceivablePaymentFillsInvoicesInOrderOrTheChosenOneOnly()
    {
        // Without a chosen invoice, 700 fills InvoiceA's 500 first, passes zero-balance InvoiceB,
        // then puts the remaining 200 on InvoiceC and leaves 200 still owed there.
        var spread = CashShiftAndLedgerRules.AllocateCustomerReceivablePayment(700, OpenReceivables);

        Assert.True(spread.IsValid);
        Assert.Equal(new[] { new CustomerReceivableAllocationItem(InvoiceA, 500, 0), new CustomerReceivableAllocationItem(InvoiceC, 200, 200) }, spread.Allocations);
        Assert.Equal((700L, 0L), (spread.TotalAllocatedMinor, spread.RemainingUnallocatedPaymentMinor));

        // With InvoiceC chosen, all 300 goes to it and leaves 100 owed. InvoiceA is not touched
        // even though it comes first.
        var chosen = CashShiftAndLedgerRules.AllocateCustomerReceivablePayment(300, OpenReceivables, InvoiceC);
        Assert.Equal(new[] { new CustomerReceivableAllocationItem(InvoiceC, 300, 100) }, chosen.Allocations);
    }

    [Theory]
    [InlineData(0, false, null)]
    [InlineData(100, true, null)]
    [InlineData(901, false, null)]
    [InlineData(100, false, "aaaaaaaa-0000-0000-0000-000000000002")]
    [InlineData(401, false, "aaaaaaaa-0000-0000-0000-000000000003")]
    public void ReceivablePaymentIsRejectedWithoutEnoughMatchingDebt(long payment, bool noDebts, string? explicitId)
    {
        // Rejected cases: a zero payment, a customer whose only invoice is already settled, 901
        // against 900 open, a chosen invoice with nothing owed, and 401 against InvoiceC's 400.
        // Each must yield no allocations and a total of 0.
        var plan = CashShiftAndLedgerRules.AllocateCustomerReceivablePayment(
            payment, noDebts ? [(InvoiceA, 0)] : OpenReceivables, explicitId is null ? null : Guid.Parse(explicitId));

        Assert.False(plan.IsValid);
        Assert.Empty(plan.Allocations);
        Assert.Equal(0, plan.TotalAllocatedMinor);
        Assert.NotNull(plan.ErrorMessageAr);
    }

    /// <summary>
    /// Ids are random per run, so no assertion depends on their values, only on which variable each
    /// line uses.
    /// </summary>
    private static readonly Guid Cash = Guid.NewGuid(), Bank = Guid.NewGuid(), Revenue = Guid.NewGuid(), Vat = Guid.NewGuid(), Expense = Guid.NewGuid(), Unused = Guid.NewGuid();
    /// <summary>
    /// Debit 1000 to cash balances the credits 870 + 130 = 1000.
    /// </summary>
    private static readonly BalancedLedgerLineInput[] Sale = [new(Cash, 1000, 0, "بيع"), new(Revenue, 0, 870, "إيراد"), new(Vat, 0, 130, "ضريبة")];

    [Fact]
    public void BalancedEntryPassesAndItsReversalSwapsSides()
    {
        Assert.Equal(new DoubleEntryValidationResult(true, null, null, 1000, 1000), GeneralLedgerAndMerchantRules.ValidateDoubleEntryBalance(Sale));

        // The reason is trimmed before it is joined to each line's description.
        var reversal = GeneralLedgerAndMerchantRules.CreateReversalLines(Sale, " خطأ إدخال ");

        // The cash line's debit of 1000 becomes a credit of 1000. Its description gains a prefix
        // and the trimmed reason after a dash.
        Assert.Equal(new BalancedLedgerLineInput(Cash, 0, 1000, "[عكس] بيع — خطأ إدخال"), reversal[0]);
        Assert.True(GeneralLedgerAndMerchantRules.ValidateDoubleEntryBalance(reversal).IsValid);
    }

    [Theory]
    [InlineData("LEDGER_LINES_MINIMUM_REQUIRED", 0, 0)]
    [InlineData("LEDGER_ACCOUNT_INVALID", 100, 0)]
    [InlineData("LEDGER_AMOUNT_NEGATIVE", 100, 0)]
    [InlineData("LEDGER_AMOUNT_ZERO", 100, 0)]
    [InlineData("LEDGER_LINE_AMBIGUOUS", 100, 0)]
    [InlineData("LEDGER_EMPTY_SIDES", 200, 0)]
    [InlineData("LEDGER_UNBALANCED", 100, 90)]
    public void UnbalancedOrMalformedEntriesAreRejectedWithTotalsSoFar(string code, long debit, long credit)
    {
        var debit100 = new BalancedLedgerLineInput(Cash, 100, 0, "d");
        // Each code maps to the smallest input that triggers it. The expected totals show what had
        // been summed when validation stopped: the invalid-account line's credit is not counted,
        // two debit lines total 200 with no credit, and the unbalanced case stops at 100 against
        // 90.
        BalancedLedgerLineInput[] lines = code switch
        {
            "LEDGER_LINES_MINIMUM_REQUIRED" => [debit100],
            "LEDGER_ACCOUNT_INVALID" => [debit100, new(Guid.Empty, 0, 100, "c")],
            "LEDGER_AMOUNT_NEGATIVE" => [debit100, new(Revenue, 0, -100, "c")],
            "LEDGER_AMOUNT_ZERO" => [debit100, new(Revenue, 0, 0, "c")],
            "LEDGER_LINE_AMBIGUOUS" => [debit100, new(Revenue, 100, 100, "c")],
            "LEDGER_EMPTY_SIDES" => [debit100, debit100],
            _ => [debit100, new(Revenue, 0, 90, "c")],
        };

        var result = GeneralLedgerAndMerchantRules.ValidateDoubleEntryBalance(lines);

        Assert.Equal((false, code, debit, credit), (result.IsValid, result.ErrorCode, result.TotalDebitMinor, result.TotalCreditMinor));
    }

    [Fact]
    public void TrialBalanceNetsEachAccountOnItsNormalSide()
    {
        TrialBalanceAccountSource[] accounts =
        [
            new(Cash, "1010", "الصندوق", "Asset"), new(Bank, "1020", "البنك", "Asset"), new(Revenue, "4010", "المبيعات", "Revenue"),
            new(Vat, "2100", "ضريبة مستحقة", "Liability"), new(Expense, "5010", "مصروفات", "Expense"), new(Unused, "2200", "غير مستخدم", "Liability"),
        ];
        // Two expense entries are added: 300 paid from cash and 200 paid from the bank. Gross
        // debits are 1000 + 300 + 200 = 1500, and credits match.
        BalancedLedgerLineInput[] lines = [.. Sale, new(Expense, 300, 0, "e"), new(Cash, 0, 300, "e"), new(Expense, 200, 0, "e"), new(Bank, 0, 200, "e")];

        var trial = GeneralLedgerAndMerchantRules.CalculateTrialBalance(accounts, lines);

        // Grand totals are the gross line sums (1500), not the sums of the net columns (1200 each
        // side).
        Assert.Equal((1500L, 1500L, true), (trial.GrandTotalDebitMinor, trial.GrandTotalCreditMinor, trial.IsBalanced));
        // Rows keep the account input order. Cash nets 1000 − 300 = 700 debit, bank 200 credit,
        // revenue 870, VAT 130, expense 300 + 200 = 500. The unused account still gets a zero row.
        Assert.Equal(
            new (long, long)[] { (700, 0), (0, 200), (0, 870), (0, 130), (500, 0), (0, 0) },
            trial.Rows.Select(r => (r.NetDebitMinor, r.NetCreditMinor)));
        Assert.Equal((1000L, 300L), (trial.Rows[0].TotalDebitMinor, trial.Rows[0].TotalCreditMinor));
    }

    [Theory]
    [InlineData(3, 10, 4, 11, 10.571429)]
    [InlineData(0, 50, 3, 77.1234567, 77.123457)]
    public void MovingAverageWeighsStockOnHandAndRoundsToSixPlaces(int onHand, double average, int received, double unitCost, double expected)
    {
        // (3 × 10 + 4 × 11) / 7 = 74 / 7 = 10.5714285…, rounded to 10.571429. With nothing on hand
        // the average is just the unit cost rounded to six places. A received quantity of zero
        // throws.
        Assert.Equal((decimal)expected, InventoryCostingRules.ComputeMovingAverageOnReceipt(onHand, (decimal)average, received, (decimal)unitCost));
        Assert.Throws<ArgumentOutOfRangeException>(() => InventoryCostingRules.ComputeMovingAverageOnReceipt(onHand, (decimal)average, 0, (decimal)unitCost));
    }

    [Fact]
    public void CsvImportParsesQuotedFieldsSkipsBlankRowsAndMapsHeaders()
    {
        // The input mixes a leading BOM, CRLF, LF and lone CR line endings, an empty line, a
        // whitespace-only row, a short row, a quoted newline and a surplus field.
        const string raw = "\uFEFFsku,Name,Sale-Price,qty\r\nA1,\"Cable, USB \"\"C\"\"\",150,3\n\n , , \nB2,Case\rC3,\"multi\nline\",9,1,extra";

        var parsed = InventoryCsvImportRules.ParseRfc4180Utf8Csv(raw);

        Assert.True(parsed.IsValid);
        // The BOM does not survive into the first header.
        Assert.Equal(new[] { "sku", "Name", "Sale-Price", "qty" }, parsed.Table.Headers);
        // Numbering starts at 2 after the header and leaves no gaps for the two skipped blank
        // rows.
        Assert.Equal(new[] { 2, 3, 4 }, parsed.Table.Rows.Select(r => r.RowNumber));
        // The quoted comma stays inside the field, and doubled quotes collapse to one.
        Assert.Equal(new[] { "A1", "Cable, USB \"C\"", "150", "3" }, parsed.Table.Rows[0].Cells);
        // A row shorter than the header is padded with empty strings to the header's width.
        Assert.Equal(new[] { "B2", "Case", "", "" }, parsed.Table.Rows[1].Cells);
        // The quoted line break stays in the value, and the fifth field beyond the header is
        // dropped.
        Assert.Equal(new[] { "C3", "multi\nline", "9", "1" }, parsed.Table.Rows[2].Cells);
        // Spaces before an opening quote stay in the value, and the quoted comma does not split it.
        Assert.Equal(new[] { "D4", "  x, y" }, InventoryCsvImportRules.ParseRfc4180Utf8Csv("sku,Name\nD4,  \"x, y\"").Table.Rows[0].Cells);

        // Headers are matched regardless of case and punctuation: Sale-Price resolves to SalePrice
        // and qty to OpeningQuantity.
        var items = InventoryCsvImportRules.ResolveColumnMap(parsed.Table.Headers, CsvImportTargetKindRule.Items);
        Assert.Equal(
            new Dictionary<CsvCanonicalColumnKind, int> { [CsvCanonicalColumnKind.Sku] = 0, [CsvCanonicalColumnKind.Name] = 1, [CsvCanonicalColumnKind.SalePrice] = 2, [CsvCanonicalColumnKind.OpeningQuantity] = 3 },
            items);
        // Overrides map a target-column key to a header name, case-insensitively ("SKU" finds
        // "sku" at index 0). The key "name" resolves to CustomerName for the Customers target, and
        // an unknown key is ignored. The Name header at index 1 is not also mapped.
        var customers = InventoryCsvImportRules.ResolveColumnMap(parsed.Table.Headers, CsvImportTargetKindRule.Customers,
            new Dictionary<string, string> { ["name"] = "SKU", ["CustomerPhone"] = "qty", ["Unknown"] = "qty" });
        Assert.Equal(
            new Dictionary<CsvCanonicalColumnKind, int> { [CsvCanonicalColumnKind.CustomerName] = 0, [CsvCanonicalColumnKind.CustomerPhone] = 3 },
            customers);
    }

    [Theory]
    [InlineData("", "فارغ")]
    [InlineData("a,\"b\n1,2", "غير مغلقة")]
    [InlineData("a,b\r\n\r\n", "صف بيانات واحد")]
    [InlineData("rows", "5000")]
    public void CsvImportRejectsEmptyUnclosedHeaderOnlyAndOversizedFiles(string raw, string messagePart)
    {
        // The "rows" marker expands to one header plus 5001 data rows, one over a limit the
        // message reports as 5000.
        var content = raw == "rows" ? "code\n" + string.Concat(Enumerable.Repeat("1\n", 5001)) : raw;

        var parsed = InventoryCsvImportRules.ParseRfc4180Utf8Csv(content);

        Assert.False(parsed.IsValid);
        Assert.Contains(messagePart, parsed.ErrorMessageAr);
    }

    [Theory]
    [InlineData("=SUM(A1)", "'=SUM(A1)", true)]
    [InlineData("  +1 ", "'+1", true)]
    [InlineData("\t5", "5", true)]
    [InlineData(" Ahmed ", "Ahmed", false)]
    [InlineData("   ", "", false)]
    public void ImportedTextCellsAreTrimmedAndFormulaTriggersNeutralised(string raw, string stored, bool flagged)
    {
        // Trimming happens before the trigger check, so "  +1 " becomes "'+1". A leading tab is
        // removed yet still reported as a trigger. Whitespace-only input becomes empty and is not
        // flagged.
        Assert.Equal(stored, InventoryCsvImportRules.SanitizeTextCellForStorage(raw, out var hadTrigger));
        Assert.Equal(flagged, hadTrigger);
    }

    [Fact]
    public void ExportRowsPrefixFormulasQuoteDelimitersAndDropSensitiveFields()
    {
        // Cells mix a formula string, a comma, an int, a null, a bool, a decimal, an embedded CRLF
        // and an @-prefixed string.
        var row = CsvFormulaSanitizer.FormatCsvRow(["=cmd|' /C calc'!A0", "a,b", 5, null, true, 1.5m, "line1\r\nline2", "@x"]);

        // Formula cells gain an apostrophe and end up quoted. Null becomes an empty field, the
        // bool is lowercase, the decimal uses a dot, and CRLF becomes one space without quoting.
        Assert.Equal("\"'=cmd|' /C calc'!A0\",\"a,b\",5,,true,1.5,line1 line2,\"'@x\"", row);

        // Entries whose keys are passcode or UnitCost are dropped entirely, and the remaining
        // value still gets the formula prefix.
        var scrubbed = CsvFormulaSanitizer.ScrubKeyValueExport(new Dictionary<string, string> { ["passcode"] = "1234", ["UnitCost"] = "50", ["Name"] = "=1+1" });
        Assert.Equal(new Dictionary<string, string> { ["Name"] = "'=1+1" }, scrubbed);

        var errors = InventoryCsvImportRules.BuildSafeErrorsCsv([(2, "=HYPERLINK(\"x\")", "ERROR", "Bad, value", null)]).Split(Environment.NewLine);
        // The errors CSV escapes the primary key like an export cell, doubling its inner quotes.
        // The comma in the message forces quoting, a null warning is empty, and the trailing
        // newline leaves a final empty element.
        Assert.Equal(new[] { "row_number,primary_key,status,error_message,warnings", "2,\"'=HYPERLINK(\"\"x\"\")\",ERROR,\"Bad, value\",", "" }, errors);
    }
}
