using System;
using System.Collections.Generic;
using System.Text;

namespace Dratelin.Rules
{
    /// <summary>
    /// Provides deterministic normalization of barcode and serial number input formats.
    /// Resolves Arabic-Indic numerals, HID keyboard layout deviations (Arabic typing without toggling language), 
    /// and invisible unicode formatting characters (RTL markers, zero-width joiners).
    /// </summary>
    public static class BarcodeAndNumeralNormalizer
    {
        /// <summary>
        /// Maps Arabic-Indic digits (٠-٩) to standard Latin digits (0-9).
        /// </summary>
        public static string NormalizeDigits(string? input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(input.Length);
            foreach (var ch in input)
            {
                // Non-digit characters pass through unchanged, so the length is preserved.
                sb.Append(NormalizeDigitChar(ch));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Normalizes raw scanner sequences (e.g. from HID readers) to a standard serial token.
        /// Synchronously runs shared Arabic digit preprocessing, allow-listed Arabic keyboard mapping, and uppercase normalization.
        /// </summary>
        public static string NormalizeBarcodeToken(string? rawScan)
        {
            // Whitespace-only input returns empty. Trimming removes only outer whitespace, and
            // inner spaces are kept.
            if (string.IsNullOrWhiteSpace(rawScan))
            {
                return string.Empty;
            }

            var trimmed = rawScan.Trim();
            var normalized = new StringBuilder(trimmed.Length);

            for (var index = 0; index < trimmed.Length; index++)
            {
                var currentChar = trimmed[index];

                // 1. Bypass zero-width unicode bidi/RTL formatting markers entirely (RLM, LRM, RLE, ZWSP, ZWJ, etc.)
                if (char.GetUnicodeCategory(currentChar) == System.Globalization.UnicodeCategory.Format)
                {
                    // Format characters are dropped anywhere in the token, so the output can be
                    // shorter than the trimmed input.
                    continue;
                }

                // 2. Handle the Arabic keyboard "لا" key (B): lam followed by an alif variant,
                //    skipping any formatting markers between them, is emitted as B.
                if (currentChar == 'ل')
                {
                    // The look-ahead skips format characters so that a marker typed between lam
                    // and alif does not split the pair.
                    var cursor = index + 1;
                    while (cursor < trimmed.Length && char.GetUnicodeCategory(trimmed[cursor]) == System.Globalization.UnicodeCategory.Format)
                    {
                        cursor++;
                    }

                    if (cursor < trimmed.Length && trimmed[cursor] is 'آ' or 'أ' or 'إ' or 'ا')
                    {
                        // The pair becomes one B. Advancing index to the alif stops the alif from
                        // also being mapped on its own.
                        normalized.Append('B');
                        index = cursor;
                        continue;
                    }
                }

                // 3. Resolve standard digits (English or Arabic presentations)
                var decodedNumeral = NormalizeDigitChar(currentChar);

                // 4. Map basic Arabic keyboard letters to their English physical HID Key equivalents
                if (ArabicKeyboardToLatinKeyMap.TryGetValue(decodedNumeral, out var mappedKey))
                {
                    normalized.Append(mappedKey);
                }
                else if (char.IsAsciiLetter(decodedNumeral))
                {
                    normalized.Append(char.ToUpperInvariant(decodedNumeral));
                }
                else
                {
                    normalized.Append(decodedNumeral);
                }
            }

            return normalized.ToString();
        }

        /// <summary>
        /// Decodes a single char to standard ASCII digit if it is an Arabic-Indic or Extended Arabic-Indic numeral.
        /// </summary>
        private static char NormalizeDigitChar(char ch)
        {
            // Two digit blocks are handled: Arabic-Indic and Extended Arabic-Indic. Each uses an
            // offset from its own zero.
            if (ch is >= '٠' and <= '٩')
            {
                return (char)('0' + (ch - '٠'));
            }
            if (ch is >= '۰' and <= '۹')
            {
                return (char)('0' + (ch - '۰'));
            }
            return ch;
        }

        /// <summary>
        /// Arabic keyboard letters mapped to the Latin key on the same physical position.
        /// </summary>
        private static readonly Dictionary<char, char> ArabicKeyboardToLatinKeyMap = new Dictionary<char, char>
        {
            ['ض'] = 'Q',
            ['ص'] = 'W',
            ['ث'] = 'E',
            ['ق'] = 'R',
            ['ف'] = 'T',
            ['غ'] = 'Y',
            ['ع'] = 'U',
            ['ه'] = 'I',
            ['خ'] = 'O',
            ['ح'] = 'P',
            ['ش'] = 'A',
            ['س'] = 'S',
            ['ي'] = 'D',
            ['ب'] = 'F',
            ['ل'] = 'G',
            ['ا'] = 'H',
            ['أ'] = 'H',
            ['إ'] = 'Y',
            ['آ'] = 'N',
            ['ت'] = 'J',
            ['ن'] = 'K',
            ['م'] = 'L',
            ['ئ'] = 'Z',
            ['ء'] = 'X',
            ['ؤ'] = 'C',
            ['ر'] = 'V',
            ['ى'] = 'N',
            ['ة'] = 'M',
            ['و'] = ',',
            ['ز'] = '.',
            ['ظ'] = '/',
            ['ﻻ'] = 'B',
            ['ﻷ'] = 'B',
            ['ﻹ'] = 'B',
            ['ﻵ'] = 'B',
        };
    }
}
