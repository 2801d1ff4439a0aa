/// <summary>
/// Spells a decimal amount as English words for a currency. Zero and negative amounts are handled
/// first. The whole part and the first two decimal places are then each spelled by the recursive
/// ConvertIntegerToWords, which peels off billions, millions, thousands and hundreds and looks up
/// the last two digits in the two maps. For example, 1234.50 becomes "One Thousand Two Hundred and
/// Thirty-Four Dollar and Fifty Cent".
/// </summary>
public static class CurrencyToWordsConverter
{
    public static string ConvertToWords(decimal amount, string currency = "Dollar", string subCurrency = "Cent")
    {
        if (amount == 0)
        {
            return $"Zero {currency}";
        }

        if (amount < 0)
        {
            return $"Negative {ConvertToWords(Math.Abs(amount), currency, subCurrency)}";
        }

        // The explicit decimal-to-long cast throws OverflowException for amounts beyond the range
        // of long.
        long integerPart = (long)Math.Floor(amount);
        // Digits past the second decimal place are cut off, not rounded: 2.999 gives (2.999 - 2) *
        // 100 = 99.9, which the int cast turns into 99.
        int fractionPart = (int)((amount - integerPart) * 100);

        string words = $"{ConvertIntegerToWords(integerPart)} {currency}{(integerPart == 1 ? "" : "")}";

        if (fractionPart > 0)
        {
            words += $" and {ConvertIntegerToWords(fractionPart)} {subCurrency}{(fractionPart == 1 ? "" : "")}";
        }

        return words.Trim();
    }

    private static string ConvertIntegerToWords(long number)
    {
        if (number == 0)
            return "Zero";

        if (number < 0)
            return $"Negative {ConvertIntegerToWords(Math.Abs(number))}";

        string words = "";

        if ((number / 1000000000) > 0)
        {
            words += $"{ConvertIntegerToWords(number / 1000000000)} Billion ";
            number %= 1000000000;
        }
        if ((number / 1000000) > 0)
        {
            words += $"{ConvertIntegerToWords(number / 1000000)} Million ";
            number %= 1000000;
        }
        if ((number / 1000) > 0)
        {
            words += $"{ConvertIntegerToWords(number / 1000)} Thousand ";
            number %= 1000;
        }
        if ((number / 100) > 0)
        {
            words += $"{ConvertIntegerToWords(number / 100)} Hundred ";
            number %= 100;
        }
        if (number > 0)
        {
            // The word "and" goes before the last two digits only when a higher group was already
            // written, so 1005 reads "One Thousand and Five" while 5 reads "Five".
            if (words != "")
                words += "and ";

            if (number < 20)
                words += UnitsMap[number];
            else
            {
                words += TensMap[number / 10];
                if ((number % 10) > 0)
                    words += $"-{UnitsMap[number % 10]}";
            }
        }

        return words.Trim();
    }

    private static readonly string[] UnitsMap = { "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
    private static readonly string[] TensMap = { "Zero", "Ten", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
}
