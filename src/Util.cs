/*
 * StringBuilder extension methods that write numbers and strings one char at a time through a
 * shared static char buffer instead of calling ToString on the value. CreateFree variants empty
 * the builder first and then append; the int and double AppendFree overloads produce digits least
 * significant first into the buffer and append them reversed. ToStringFree reads the builder's
 * contents through a non-public field found by reflection, falling back to ToString when that
 * field is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GameProject1
{
    static class Util
    {
        /// <summary>
        /// Shared by every number overload; digits are written here in reverse, then copied out
        /// backwards.
        /// </summary>
        static char[] numberBuffer = new char[16];
        public static System.Text.StringBuilder CreateFree(this System.Text.StringBuilder stringBuilder, string text)
        {
            stringBuilder.Remove(0, stringBuilder.Length);
            return stringBuilder.Append(text);
        }
        public static System.Text.StringBuilder CreateFree(this System.Text.StringBuilder stringBuilder, int number)
        {
            stringBuilder.Remove(0, stringBuilder.Length);
            return stringBuilder.AppendFree(number, 0);
        }
        public static System.Text.StringBuilder CreateFree(this System.Text.StringBuilder stringBuilder, double number, int numDecimal)
        {
            stringBuilder.Remove(0, stringBuilder.Length);
            return stringBuilder.AppendFree(number, numDecimal);
        }

        public static System.Text.StringBuilder AppendFree(this System.Text.StringBuilder stringBuilder, int number)
        {
            return stringBuilder.AppendFree(number, 0);
        }

        /// <summary>
        /// Pads with leading zeros up to minDigits: 42 with minDigits 4 fills the buffer with
        /// 2,4,0,0 and appends 0042; a negative number gets a '-' first and is then formatted as
        /// positive.
        /// </summary>
        public static System.Text.StringBuilder AppendFree(this System.Text.StringBuilder stringBuilder, int number, int minDigits)
        {
            if (number < 0)
            {
                stringBuilder.Append('-');
                number = -number;
            }

            int numberBufferIndex = 0;
            do
            {
                int digit = number % 10; // offset 48 from char '0'
                numberBuffer[numberBufferIndex] = (char)(48 + digit);
                number /= 10;
                ++numberBufferIndex;
            }
            while (number > 0 || numberBufferIndex < minDigits);

            --numberBufferIndex;
            for (; numberBufferIndex >= 0; --numberBufferIndex)
                stringBuilder.Append(numberBuffer[numberBufferIndex]);

            return stringBuilder;
        }

        /// <summary>
        /// 3.14159 with two decimals gives pow10 100, scaled value 314, intPart 3 and fraction 14,
        /// so the buffer holds 4,1,'.',3 and 3.14 is appended.
        /// </summary>
        public static System.Text.StringBuilder AppendFree(this System.Text.StringBuilder stringBuilder, double doubleNumber, int numDecimal)
        {
            if (doubleNumber < 0)
            {
                stringBuilder.Append('-');
                doubleNumber = -doubleNumber;
            }

            int pow10 = (int)Math.Round(Math.Pow(10, numDecimal));
            // Taken from the rounded scaled value so a rounding carry lands in the integer part:
            // 2.999 with two decimals becomes 300, giving intPart 3, fraction 0 and 3.00.
            int intPart = (int)Math.Round(doubleNumber * pow10) / pow10;

            int number = (int)Math.Round((doubleNumber) * pow10) - intPart * pow10;

            int numberBufferIndex = 0;
            if (numDecimal > 0)
            {
                do
                {
                    int digit = number % 10; // offset 48 from char '0'
                    numberBuffer[numberBufferIndex] = (char)(48 + digit);
                    number /= 10;
                    ++numberBufferIndex;
                }
                while (number > 0 || numberBufferIndex < numDecimal);

                numberBuffer[numberBufferIndex] = '.';
                ++numberBufferIndex;
            }

            do
            {
                int digit = intPart % 10; // offset 48 from char '0'
                numberBuffer[numberBufferIndex] = (char)(48 + digit);
                intPart /= 10;
                ++numberBufferIndex;
            }
            while (intPart > 0);

            --numberBufferIndex;
            for (; numberBufferIndex >= 0; --numberBufferIndex)
                stringBuilder.Append(numberBuffer[numberBufferIndex]);
            return stringBuilder;
        }
        public static System.Text.StringBuilder AppendFree(this System.Text.StringBuilder stringBuilder, ref string str)
        {
            return stringBuilder.AppendFree(ref str, 0);
        }

        /// <summary>
        /// Appends the string's chars one by one; minDigits does not affect the output.
        /// </summary>
        public static System.Text.StringBuilder AppendFree(this System.Text.StringBuilder stringBuilder, ref string str, int minDigits)
        {
            for (int i = 0; i < str.Length; ++i)
                stringBuilder.Append(str[i]);
            return stringBuilder;
        }

        /// <summary>
        /// Looks for a non-public instance or static field named m_StringValue on the builder's
        /// type and returns its value when found; otherwise returns a normal ToString copy.
        /// </summary>
        public static string ToStringFree(this System.Text.StringBuilder stringBuilder)
        {
            System.Reflection.FieldInfo fi = stringBuilder.GetType().GetField("m_StringValue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
| System.Reflection.BindingFlags.Static);
            if (fi == null)
                return stringBuilder.ToString();
            return (string)fi.GetValue(stringBuilder);
        }
    }
}
