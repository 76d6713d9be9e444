namespace PRIVIVAN.AlbeRix.Helpers
{
    public static class Numbers
    {
        /// <summary>
        /// Parses bare digits in the given radix (2 to 36, letters in either case). False for an
        /// empty string, a character that is no digit of the radix, or a value beyond ulong.
        /// </summary>
        public static bool TryParse(string text, int radix, out ulong value)
        {
            value = 0;
            if (string.IsNullOrEmpty(text))
                return false;

            foreach (char c in text)
            {
                int digit;
                if (c >= '0' && c <= '9')
                    digit = c - '0';
                else if (c >= 'a' && c <= 'z')
                    digit = c - 'a' + 10;
                else if (c >= 'A' && c <= 'Z')
                    digit = c - 'A' + 10;
                else
                    digit = int.MaxValue;

                if (digit >= radix)
                {
                    value = 0;
                    return false;
                }

                try
                {
                    value = checked(value * (ulong)radix + (ulong)digit);
                }
                catch (System.OverflowException)
                {
                    value = 0;
                    return false;
                }
            }

            return true;
        }
    }
}
