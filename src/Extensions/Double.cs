using System;

namespace ServiceApp.Extensions
{
    public static class Double
    {
        /// <summary>
        /// Cuts the value's string form to about significantDigits characters and then rounds the
        /// result.
        /// </summary>
        public static double Adjust4Truncate(this double number, int significantDigits = 7)
        {
            string result = Convert.ToString(number);
            // One character is added for the leading digit or sign, and one more if there is a
            // decimal point.
            significantDigits++;

            if (result.Contains('.'))
                significantDigits++;

            // Only digits after the decimal point are cut: a value whose integer part reaches the
            // limit, or one in exponent form, is kept as it is.
            int indexOfPoint = result.IndexOf('.');
            if (result.Length >= significantDigits && indexOfPoint >= 0 && indexOfPoint < significantDigits - 1 && !result.Contains('E'))
            {
                // raw truncating
                result = result.Substring(0, significantDigits);
                // Example: 3.14159265 with 7 digits becomes "3.141592" (9 characters would be
                // taken, but the string is sliced to the computed length) and is then rounded.
                number = Convert.ToDouble(result);

                // The +2 makes this at least 1 even when there is no '.', so the check below is
                // always true.
                int indexOfSeparator = result.IndexOf('.') + 2;
                if (indexOfSeparator >= 0)
                {
                    int numberOfDecimalPlaces = result.Length - indexOfSeparator;
                    number = Math.Round(number, numberOfDecimalPlaces);
                }
            }

            return number;
        }
    }
}
