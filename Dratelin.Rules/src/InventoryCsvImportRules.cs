/*
 * Turns raw CSV text into a header row plus width-normalized data rows, matches those headers to
 * canonical column kinds for items, customers or suppliers, and prepares cell text and error
 * reports for storage. ParseRfc4180Utf8Csv runs first and yields a ParsedCsvTable whose trimmed
 * headers feed ResolveColumnMap, which returns the column index for each recognized kind. Cell
 * values then pass through SanitizeTextCellForStorage, which flags and neutralizes values that
 * begin with a formula trigger. ComputePayloadSha256Hex and BuildSafeErrorsCsv stand alone: one
 * hashes a payload string, the other writes per-row outcomes as CSV. All members are static, and
 * the only shared state is the read-only alias tables.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dratelin.Rules;

public static class InventoryCsvImportRules
{
    /// <summary>
    /// The limit is 2,097,152 bytes, measured on the UTF-8 encoding of the text and not on its
    /// character count.
    /// </summary>
    public const int MaxCsvBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Counts data rows only, after blank rows are dropped; the header row is not included.
    /// </summary>
    public const int MaxDataRows = 5_000;

    /// <summary>
    /// Parses the text with a single character-by-character state machine. Every failure returns a
    /// result with false, a null table and a message; it does not throw.
    /// </summary>
    public static CsvParseResult ParseRfc4180Utf8Csv(string rawCsvContent)
    {
        // Null, empty and whitespace-only input all fail here, before any size check or parsing.
        if (string.IsNullOrWhiteSpace(rawCsvContent))
        {
            return new CsvParseResult(false, null, "محتوى ملف CSV فارغ ولا يحتوي على بيانات.");
        }

        // The check runs before the BOM is stripped, so a leading U+FEFF counts as its three UTF-8
        // bytes.
        if (Encoding.UTF8.GetByteCount(rawCsvContent) > MaxCsvBytes)
        {
            return new CsvParseResult(false, null, "حجم ملف CSV يتجاوز الحد الأقصى المسموح به (2 ميجابايت).");
        }

        // Only one leading U+FEFF is removed. A BOM anywhere else stays in the data as an ordinary
        // character.
        string sanitized = rawCsvContent.Length > 0 && rawCsvContent[0] == '\uFEFF'
            ? rawCsvContent[1..]
            : rawCsvContent;

        List<List<string>> rows = [];
        List<string> currentRow = [];
        StringBuilder fieldBuilder = new();
        // When true, commas, quotes and line breaks are field content and not delimiters, so a
        // quoted field can span several lines.
        bool inQuotedField = false;
        // Set only by a non-whitespace character or an opening quote. Because of this, a quote
        // that follows leading spaces still opens a quoted field.
        bool fieldHadCharacters = false;

        // The index is advanced by hand inside the loop to consume the second character of an
        // escaped quote pair and of a CRLF pair.
        for (int index = 0; index < sanitized.Length; index++)
        {
            char current = sanitized[index];

            if (inQuotedField)
            {
                if (current == '"')
                {
                    // A doubled quote inside a quoted field becomes one literal quote. For "a""b",
                    // the field becomes a"b.
                    if (index + 1 < sanitized.Length && sanitized[index + 1] == '"')
                    {
                        fieldBuilder.Append('"');
                        index++;
                        continue;
                    }

                    // A single quote closes the field. Any characters that follow it are appended
                    // through the unquoted path, so "a"b gives ab. A later quote in that field is
                    // kept literally, because fieldHadCharacters is already true.
                    inQuotedField = false;
                    continue;
                }

                fieldBuilder.Append(current);
                continue;
            }

            // Leading spaces before the opening quote stay in the builder. For the input   "x",
            // the field is two spaces followed by x.
            if (current == '"' && !fieldHadCharacters)
            {
                inQuotedField = true;
                fieldHadCharacters = true;
                continue;
            }

            // A comma outside quotes ends the field. Consecutive commas produce empty strings, not
            // missing cells.
            if (current == ',')
            {
                currentRow.Add(fieldBuilder.ToString());
                fieldBuilder.Clear();
                fieldHadCharacters = false;
                continue;
            }

            // LF, CR and CRLF each end a row, and a CRLF pair is consumed as one break so it does
            // not produce an extra blank row.
            if (current == '\n' || current == '\r')
            {
                if (current == '\r' && index + 1 < sanitized.Length && sanitized[index + 1] == '\n')
                {
                    index++;
                }

                currentRow.Add(fieldBuilder.ToString());
                fieldBuilder.Clear();
                fieldHadCharacters = false;

                // Rows whose cells are all blank, including lines made of commas alone, are
                // discarded. They do not count toward MaxDataRows or toward row numbers.
                if (!IsRowCompletelyEmpty(currentRow))
                {
                    rows.Add(currentRow);
                }

                currentRow = [];
                continue;
            }

            if (!char.IsWhiteSpace(current))
            {
                fieldHadCharacters = true;
            }

            fieldBuilder.Append(current);
        }

        // An unclosed quote fails the whole parse, even if the rows before it were well formed.
        if (inQuotedField)
        {
            return new CsvParseResult(false, null, "يوجد علامة اقتباس مزدوجة غير مغلقة في ملف CSV.");
        }

        // Flushes the last row when the text does not end with a line break. If it does end with
        // one, both the builder and the row are empty and nothing is added.
        if (fieldBuilder.Length > 0 || currentRow.Count > 0)
        {
            currentRow.Add(fieldBuilder.ToString());
            if (!IsRowCompletelyEmpty(currentRow))
            {
                rows.Add(currentRow);
            }
        }

        // At least a header row and one non-blank data row are required. A file that holds only
        // headers fails here.
        if (rows.Count < 2)
        {
            return new CsvParseResult(false, null, "يجب أن يحتوي الملف على سطر العناوين وصف بيانات واحد على الأقل.");
        }

        // Only header names are trimmed. Data cells keep their whitespace and are trimmed later by
        // SanitizeTextCellForStorage.
        string[] headers = rows[0].Select(header => header.Trim()).ToArray();
        if (headers.Length == 0 || headers.All(string.IsNullOrWhiteSpace))
        {
            return new CsvParseResult(false, null, "سطر العناوين في ملف CSV فارغ.");
        }

        // With 5,001 non-blank data rows the parse fails. With exactly 5,000 it succeeds.
        int dataRowCount = rows.Count - 1;
        if (dataRowCount > MaxDataRows)
        {
            return new CsvParseResult(
                false,
                null,
                $"عدد الصفوف يتجاوز الحد الأقصى للمعاينة ({MaxDataRows} صف).");
        }

        List<ParsedCsvRow> parsedRows = new(dataRowCount);
        for (int rowIndex = 1; rowIndex < rows.Count; rowIndex++)
        {
            List<string> cells = rows[rowIndex];
            // Each row is forced to the header width. With three headers, the row a,b becomes a, b
            // and an empty string, and the row a,b,c,d drops d.
            string[] normalizedCells = new string[headers.Length];
            for (int cellIndex = 0; cellIndex < headers.Length; cellIndex++)
            {
                normalizedCells[cellIndex] = cellIndex < cells.Count ? cells[cellIndex] : string.Empty;
            }

            // The header is row 1, so the first data row is numbered 2. Numbers count non-blank
            // rows only, so they can differ from physical line numbers when blank lines or
            // multi-line quoted fields are present.
            parsedRows.Add(new ParsedCsvRow(rowIndex + 1, normalizedCells));
        }

        return new CsvParseResult(true, new ParsedCsvTable(headers, parsedRows), null);
    }

    /// <summary>
    /// The bool maps only to Items or Customers. Suppliers can be reached only through the overload
    /// that takes the enum.
    /// </summary>
    public static IReadOnlyDictionary<CsvCanonicalColumnKind, int> ResolveColumnMap(
        IReadOnlyList<string> headers,
        bool isItemsTarget,
        IReadOnlyDictionary<string, string>? explicitMapping = null)
    {
        return ResolveColumnMap(
            headers,
            isItemsTarget ? CsvImportTargetKindRule.Items : CsvImportTargetKindRule.Customers,
            explicitMapping);
    }

    /// <summary>
    /// Returns a map from canonical kind to zero-based header index. Kinds with no matching header
    /// are absent from the map and are not returned with a placeholder index.
    /// </summary>
    public static IReadOnlyDictionary<CsvCanonicalColumnKind, int> ResolveColumnMap(
        IReadOnlyList<string> headers,
        CsvImportTargetKindRule targetKind,
        IReadOnlyDictionary<string, string>? explicitMapping = null)
    {
        ArgumentNullException.ThrowIfNull(headers);

        // Each target has its own table, so a shared header such as code or name resolves to a
        // different kind per target. An undefined enum value throws.
        Dictionary<string, CsvCanonicalColumnKind> aliases = targetKind switch
        {
            CsvImportTargetKindRule.Items => ItemHeaderAliases,
            CsvImportTargetKindRule.Customers => CustomerHeaderAliases,
            CsvImportTargetKindRule.Suppliers => SupplierHeaderAliases,
            _ => throw new ArgumentOutOfRangeException(nameof(targetKind))
        };

        Dictionary<CsvCanonicalColumnKind, int> resolved = [];

        // Explicit entries are applied first, and the automatic pass that follows never overrides
        // them. If two entries name the same kind, the later one in enumeration order wins.
        if (explicitMapping is not null)
        {
            foreach ((string canonicalToken, string headerName) in explicitMapping)
            {
                if (string.IsNullOrWhiteSpace(canonicalToken) || string.IsNullOrWhiteSpace(headerName))
                {
                    continue;
                }

                // The token is tried first as an alias, case-insensitively and without hyphen
                // replacement, and then as an enum member name. Tokens that match neither are
                // ignored silently.
                if (!aliases.TryGetValue(canonicalToken.Trim(), out CsvCanonicalColumnKind canonicalKind)
                    && !Enum.TryParse(canonicalToken.Trim(), ignoreCase: true, out canonicalKind))
                {
                    continue;
                }

                // Header names are compared trimmed and case-insensitively, and the first matching
                // column is taken. If no header matches, the entry is ignored.
                for (int headerIndex = 0; headerIndex < headers.Count; headerIndex++)
                {
                    if (string.Equals(headers[headerIndex].Trim(), headerName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        resolved[canonicalKind] = headerIndex;
                        break;
                    }
                }
            }
        }

        // Automatic matching replaces hyphens, so Item-SKU becomes Item_SKU and matches item_sku
        // as Sku. When several headers alias the same kind, the leftmost one wins.
        for (int headerIndex = 0; headerIndex < headers.Count; headerIndex++)
        {
            string normalizedHeader = NormalizeHeaderLookupKey(headers[headerIndex]);
            if (!aliases.TryGetValue(normalizedHeader, out CsvCanonicalColumnKind canonicalKind))
            {
                continue;
            }

            // Nothing here stops two kinds from sharing one index. An explicit mapping can point a
            // kind at a column whose header also auto-resolves to another kind.
            if (!resolved.ContainsKey(canonicalKind))
            {
                resolved[canonicalKind] = headerIndex;
            }
        }

        return resolved;
    }

    /// <summary>
    /// Whitespace-only values return false, so the character checks below always have at least one
    /// character to read.
    /// </summary>
    public static bool StartsWithFormulaInjectionTrigger(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        char leadingChar = rawValue[0];
        // Only spaces are trimmed here. A leading tab is caught by the raw first-character test
        // instead.
        string trimmedHead = rawValue.TrimStart(' ');
        char effectiveFirstChar = trimmedHead.Length > 0 ? trimmedHead[0] : leadingChar;

        // Both the raw first character and the first character after spaces are tested. For
        // =SUM(A1), the raw character is a space but the trimmed one is =, so the result is true.
        return leadingChar is '=' or '+' or '-' or '@' or '\t' or '\r'
            || effectiveFirstChar is '=' or '+' or '-' or '@' or '\t' or '\r';
    }

    /// <summary>
    /// Blank input yields an empty string with the flag false. Otherwise the value is trimmed of
    /// all whitespace, and it is passed on further only when flagged.
    /// </summary>
    public static string SanitizeTextCellForStorage(string rawValue, out bool hadFormulaTrigger)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            hadFormulaTrigger = false;
            return string.Empty;
        }

        string trimmed = rawValue.Trim();
        // Detection runs on the untrimmed value, so a value that begins with a tab is flagged even
        // though Trim removes that tab from the text that gets neutralized.
        hadFormulaTrigger = StartsWithFormulaInjectionTrigger(rawValue);
        if (!hadFormulaTrigger)
        {
            return trimmed;
        }

        // The neutralized form comes from CustomerAndDeviceNormalizationRules, and that form is
        // what gets stored.
        return CustomerAndDeviceNormalizationRules.NeutralizeCsvFormulaCell(trimmed);
    }

    /// <summary>
    /// Returns 64 lowercase hex characters. Equal strings always give equal hashes, and null hashes
    /// the same as an empty string.
    /// </summary>
    public static string ComputePayloadSha256Hex(string payload)
    {
        // Hashes the UTF-8 bytes, so the result depends on the exact characters, including
        // whitespace and any BOM.
        byte[] bytes = Encoding.UTF8.GetBytes(payload ?? string.Empty);
        byte[] hash = SHA256.HashData(bytes);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Produces a header row followed by one line per tuple, in input order. Every cell is
    /// formatted through FormatCsvRow.
    /// </summary>
    public static string BuildSafeErrorsCsv(IEnumerable<(int RowNumber, string? PrimaryKey, string Status, string? ErrorMessage, string? Warnings)> rows)
    {
        StringBuilder builder = new();
        builder.AppendLine(CustomerAndDeviceNormalizationRules.FormatCsvRow(
            ["row_number", "primary_key", "status", "error_message", "warnings"]));

        // Null key, error and warning values become empty cells, and the row number is written
        // with invariant culture so it has no group separators.
        foreach ((int rowNumber, string? primaryKey, string status, string? errorMessage, string? warnings) in rows)
        {
            builder.AppendLine(CustomerAndDeviceNormalizationRules.FormatCsvRow(
            [
                rowNumber.ToString(CultureInfo.InvariantCulture),
                primaryKey ?? string.Empty,
                status,
                errorMessage ?? string.Empty,
                warnings ?? string.Empty
            ]));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Whitespace-only headers map to an empty key, which matches no alias in any table.
    /// </summary>
    private static string NormalizeHeaderLookupKey(string header)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            return string.Empty;
        }

        // Only hyphens are folded to underscores. Internal spaces stay as they are, so multi-word
        // alias keys must match their spacing exactly.
        return header.Trim().Replace('-', '_');
    }

    /// <summary>
    /// A row with no cells counts as empty. One non-whitespace cell is enough to keep the row.
    /// </summary>
    private static bool IsRowCompletelyEmpty(List<string> cells)
    {
        for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
        {
            if (!string.IsNullOrWhiteSpace(cells[cellIndex]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Lookups ignore case ordinally. Variant spellings therefore need their own keys, which is why
    /// several near-identical keys map to the same kind.
    /// </summary>
    private static readonly Dictionary<string, CsvCanonicalColumnKind> ItemHeaderAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sku"] = CsvCanonicalColumnKind.Sku,
        ["item_sku"] = CsvCanonicalColumnKind.Sku,
        ["item_code"] = CsvCanonicalColumnKind.Sku,
        ["code"] = CsvCanonicalColumnKind.Sku,
        ["كود الصنف"] = CsvCanonicalColumnKind.Sku,
        ["رمز الصنف"] = CsvCanonicalColumnKind.Sku,
        ["الكود"] = CsvCanonicalColumnKind.Sku,
        ["name"] = CsvCanonicalColumnKind.Name,
        ["item_name"] = CsvCanonicalColumnKind.Name,
        ["product_name"] = CsvCanonicalColumnKind.Name,
        ["title"] = CsvCanonicalColumnKind.Name,
        ["اسم الصنف"] = CsvCanonicalColumnKind.Name,
        ["الصنف"] = CsvCanonicalColumnKind.Name,
        ["الاسم"] = CsvCanonicalColumnKind.Name,
        ["variant"] = CsvCanonicalColumnKind.VariantTitle,
        ["variant_title"] = CsvCanonicalColumnKind.VariantTitle,
        ["variant_name"] = CsvCanonicalColumnKind.VariantTitle,
        ["الطراز"] = CsvCanonicalColumnKind.VariantTitle,
        ["الوصف الفرعي"] = CsvCanonicalColumnKind.VariantTitle,
        ["category"] = CsvCanonicalColumnKind.Category,
        ["category_name"] = CsvCanonicalColumnKind.Category,
        ["الفئة"] = CsvCanonicalColumnKind.Category,
        ["التصنيف"] = CsvCanonicalColumnKind.Category,
        ["brand"] = CsvCanonicalColumnKind.Brand,
        ["brand_name"] = CsvCanonicalColumnKind.Brand,
        ["الماركة"] = CsvCanonicalColumnKind.Brand,
        ["tracking_mode"] = CsvCanonicalColumnKind.TrackingMode,
        ["tracking"] = CsvCanonicalColumnKind.TrackingMode,
        ["نوع التتبع"] = CsvCanonicalColumnKind.TrackingMode,
        ["التتبع"] = CsvCanonicalColumnKind.TrackingMode,
        ["barcode"] = CsvCanonicalColumnKind.Barcode,
        ["bar_code"] = CsvCanonicalColumnKind.Barcode,
        ["ean"] = CsvCanonicalColumnKind.Barcode,
        ["الباركود"] = CsvCanonicalColumnKind.Barcode,
        ["serial"] = CsvCanonicalColumnKind.SerialNumber,
        ["serial_number"] = CsvCanonicalColumnKind.SerialNumber,
        ["imei"] = CsvCanonicalColumnKind.SerialNumber,
        ["الرقم التسلسلي"] = CsvCanonicalColumnKind.SerialNumber,
        ["السيريال"] = CsvCanonicalColumnKind.SerialNumber,
        ["sale_price"] = CsvCanonicalColumnKind.SalePrice,
        ["price"] = CsvCanonicalColumnKind.SalePrice,
        ["selling_price"] = CsvCanonicalColumnKind.SalePrice,
        ["سعر البيع"] = CsvCanonicalColumnKind.SalePrice,
        ["السعر"] = CsvCanonicalColumnKind.SalePrice,
        ["price_floor"] = CsvCanonicalColumnKind.PriceFloor,
        ["min_price"] = CsvCanonicalColumnKind.PriceFloor,
        ["sale_price_floor"] = CsvCanonicalColumnKind.PriceFloor,
        ["الحد الأدنى للسعر"] = CsvCanonicalColumnKind.PriceFloor,
        ["الحد الادنى للسعر"] = CsvCanonicalColumnKind.PriceFloor,
        ["unit_cost"] = CsvCanonicalColumnKind.UnitCost,
        ["cost"] = CsvCanonicalColumnKind.UnitCost,
        ["purchase_cost"] = CsvCanonicalColumnKind.UnitCost,
        ["التكلفة"] = CsvCanonicalColumnKind.UnitCost,
        ["تكلفة الوحدة"] = CsvCanonicalColumnKind.UnitCost,
        ["reorder_point"] = CsvCanonicalColumnKind.ReorderPoint,
        ["min_stock"] = CsvCanonicalColumnKind.ReorderPoint,
        ["low_stock_threshold"] = CsvCanonicalColumnKind.ReorderPoint,
        ["حد إعادة الطلب"] = CsvCanonicalColumnKind.ReorderPoint,
        ["حد اعادة الطلب"] = CsvCanonicalColumnKind.ReorderPoint,
        ["opening_qty"] = CsvCanonicalColumnKind.OpeningQuantity,
        ["opening_quantity"] = CsvCanonicalColumnKind.OpeningQuantity,
        ["opening_stock"] = CsvCanonicalColumnKind.OpeningQuantity,
        ["qty"] = CsvCanonicalColumnKind.OpeningQuantity,
        ["quantity"] = CsvCanonicalColumnKind.OpeningQuantity,
        ["الرصيد الافتتاحي"] = CsvCanonicalColumnKind.OpeningQuantity,
        ["الكمية"] = CsvCanonicalColumnKind.OpeningQuantity
    };

    /// <summary>
    /// Aliases shared with the other tables, such as code, name and phone, map here to customer
    /// kinds.
    /// </summary>
    private static readonly Dictionary<string, CsvCanonicalColumnKind> CustomerHeaderAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["customer_code"] = CsvCanonicalColumnKind.CustomerCode,
        ["code"] = CsvCanonicalColumnKind.CustomerCode,
        ["كود العميل"] = CsvCanonicalColumnKind.CustomerCode,
        ["رمز العميل"] = CsvCanonicalColumnKind.CustomerCode,
        ["name"] = CsvCanonicalColumnKind.CustomerName,
        ["full_name"] = CsvCanonicalColumnKind.CustomerName,
        ["customer_name"] = CsvCanonicalColumnKind.CustomerName,
        ["display_name"] = CsvCanonicalColumnKind.CustomerName,
        ["اسم العميل"] = CsvCanonicalColumnKind.CustomerName,
        ["الاسم"] = CsvCanonicalColumnKind.CustomerName,
        ["phone"] = CsvCanonicalColumnKind.CustomerPhone,
        ["primary_phone"] = CsvCanonicalColumnKind.CustomerPhone,
        ["mobile"] = CsvCanonicalColumnKind.CustomerPhone,
        ["رقم الهاتف"] = CsvCanonicalColumnKind.CustomerPhone,
        ["الهاتف"] = CsvCanonicalColumnKind.CustomerPhone,
        ["الموبايل"] = CsvCanonicalColumnKind.CustomerPhone,
        ["secondary_phone"] = CsvCanonicalColumnKind.CustomerSecondaryPhone,
        ["alt_phone"] = CsvCanonicalColumnKind.CustomerSecondaryPhone,
        ["alternative_contact"] = CsvCanonicalColumnKind.CustomerSecondaryPhone,
        ["هاتف بديل"] = CsvCanonicalColumnKind.CustomerSecondaryPhone,
        ["notes"] = CsvCanonicalColumnKind.CustomerNotes,
        ["general_notes"] = CsvCanonicalColumnKind.CustomerNotes,
        ["ملاحظات"] = CsvCanonicalColumnKind.CustomerNotes
    };

    /// <summary>
    /// The opening-balance alias that the item table maps to OpeningQuantity maps here to
    /// SupplierOpeningPayable, because each target looks only in its own table.
    /// </summary>
    private static readonly Dictionary<string, CsvCanonicalColumnKind> SupplierHeaderAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["supplier_code"] = CsvCanonicalColumnKind.SupplierCode,
        ["code"] = CsvCanonicalColumnKind.SupplierCode,
        ["vendor_code"] = CsvCanonicalColumnKind.SupplierCode,
        ["كود المورد"] = CsvCanonicalColumnKind.SupplierCode,
        ["رمز المورد"] = CsvCanonicalColumnKind.SupplierCode,
        ["name"] = CsvCanonicalColumnKind.SupplierName,
        ["supplier_name"] = CsvCanonicalColumnKind.SupplierName,
        ["vendor_name"] = CsvCanonicalColumnKind.SupplierName,
        ["display_name"] = CsvCanonicalColumnKind.SupplierName,
        ["اسم المورد"] = CsvCanonicalColumnKind.SupplierName,
        ["المورد"] = CsvCanonicalColumnKind.SupplierName,
        ["الاسم"] = CsvCanonicalColumnKind.SupplierName,
        ["phone"] = CsvCanonicalColumnKind.SupplierPhone,
        ["primary_phone"] = CsvCanonicalColumnKind.SupplierPhone,
        ["mobile"] = CsvCanonicalColumnKind.SupplierPhone,
        ["رقم الهاتف"] = CsvCanonicalColumnKind.SupplierPhone,
        ["الهاتف"] = CsvCanonicalColumnKind.SupplierPhone,
        ["الموبايل"] = CsvCanonicalColumnKind.SupplierPhone,
        ["tax_number"] = CsvCanonicalColumnKind.SupplierTaxNumber,
        ["vat_number"] = CsvCanonicalColumnKind.SupplierTaxNumber,
        ["tax_id"] = CsvCanonicalColumnKind.SupplierTaxNumber,
        ["الرقم الضريبي"] = CsvCanonicalColumnKind.SupplierTaxNumber,
        ["opening_payable"] = CsvCanonicalColumnKind.SupplierOpeningPayable,
        ["opening_balance"] = CsvCanonicalColumnKind.SupplierOpeningPayable,
        ["initial_payable"] = CsvCanonicalColumnKind.SupplierOpeningPayable,
        ["الرصيد الافتتاحي"] = CsvCanonicalColumnKind.SupplierOpeningPayable,
        ["رصيد اول المدة"] = CsvCanonicalColumnKind.SupplierOpeningPayable,
        ["payment_terms_days"] = CsvCanonicalColumnKind.SupplierPaymentTermsDays,
        ["terms_days"] = CsvCanonicalColumnKind.SupplierPaymentTermsDays,
        ["credit_days"] = CsvCanonicalColumnKind.SupplierPaymentTermsDays,
        ["أيام السداد"] = CsvCanonicalColumnKind.SupplierPaymentTermsDays,
        ["ايام السداد"] = CsvCanonicalColumnKind.SupplierPaymentTermsDays,
        ["مهلة السداد"] = CsvCanonicalColumnKind.SupplierPaymentTermsDays,
        ["notes"] = CsvCanonicalColumnKind.SupplierNotes,
        ["general_notes"] = CsvCanonicalColumnKind.SupplierNotes,
        ["ملاحظات"] = CsvCanonicalColumnKind.SupplierNotes
    };
}
