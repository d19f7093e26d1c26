/*
 * Spells an int in English words by recursion on ranges: below twenty, tens, hundreds, thousands
 * and millions.
 */
namespace CrewConnection.Utils
{
    public static class NumberToWords
    {
        static readonly string[] units = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
            "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        static readonly string[] tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

        /// <summary>The number in English words, e.g. 42 is "forty-two".</summary>
        public static string Convert(int number)
        {
            if (number < 0)
                return "minus " + Convert(-number);
            if (number < 20)
                return units[number];
            if (number < 100)
                return tens[number / 10] + (number % 10 > 0 ? "-" + units[number % 10] : "");
            if (number < 1000)
                return units[number / 100] + " hundred" + (number % 100 > 0 ? " and " + Convert(number % 100) : "");
            // 1005 becomes "one thousand and five", and 1250 "one thousand two hundred and fifty":
            // "and" goes in only when the remainder is below one hundred.
            if (number < 1000000)
                return Convert(number / 1000) + " thousand" + (number % 1000 > 0 ? (number % 1000 < 100 ? " and " : " ") + Convert(number % 1000) : "");
            // 2000001 becomes "two million one", with no "and" after millions.
            return Convert(number / 1000000) + " million" + (number % 1000000 > 0 ? " " + Convert(number % 1000000) : "");
        }
    }
}
