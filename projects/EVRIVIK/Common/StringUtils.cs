/*
 * Text transformation dispatch and random string generation. A format string of
 * whitespace-separated codes is converted token by token into TextTransformation values, and each
 * one is applied to the result of the one before, from left to right. Random builds strings from a
 * character set using RNGCryptoServiceProvider.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace EVRIVIK.Common
{
    public static class StringUtils
    {
        public static string Transform(this string input, string format)
        {
            // Null or empty input comes back as it was, so null stays null. Split() with no
            // arguments separates on any whitespace, and consecutive spaces yield empty tokens
            // that still go through ToEnum.
            if (input.IsNullOrEmpty()) return input;
            if (format.IsNullOrEmpty()) return input;

            string[] parameters = format.Split();
            foreach (string p in parameters)
            {
                input = input.Transform(p.ToEnum<TextTransformation>());
            }
            return input;
        }

        public static string Transform(this string input, TextTransformation transformation)
        {
            // Undefined and any unlisted value reach the default branch and return the input
            // unchanged.
            switch (transformation)
            {
                case TextTransformation.ToUpper: return input.SafeToUpper(); 
                case TextTransformation.ToLower: return input.SafeToLower(); 
                case TextTransformation.ToProper: return input.ToProper();
                case TextTransformation.Trim: return input.SafeTrim();
                case TextTransformation.LeftTrim: return input.SafeTrimStart();
                case TextTransformation.RightTrim: return input.SafeTrimEnd();
                case TextTransformation.NormalizeSpaces: return input.NormalizeSpaces();
                case TextTransformation.CleanPunctuation: return input.CleanPunctuation();
                case TextTransformation.FirstLine: return input.FirstLine();
                case TextTransformation.MergeLines: return input.MergeMultiLine();
                case TextTransformation.CleanNonNumbers: return input.CleanNonNumbers();
                case TextTransformation.CleanNonAlphaNumeric: return input.CleanNonAlphanumeric();
                case TextTransformation.Reverse: return input.Reverse();
                case TextTransformation.ToHuman: return input.ToHuman();
                case TextTransformation.EmbedForHTML: return input.ForUTF8HTML();
                default: return input;
            }
        }

        [EVRIVIK.Reflection.EnumElement.DefaultValue(TextTransformation.Undefined)] public enum TextTransformation
        {
            Undefined = 78, //N
            ToUpper = 85, //U
            ToLower = 76, //L
            ToProper = 80, //P
            Trim = 84, //T
            LeftTrim = 73, //I
            RightTrim = 82, //R
            NormalizeSpaces = 83, //S
            CleanPunctuation = 67, //C
            MergeLines = 77, //M
            FirstLine = 70, //F
            CleanNonNumbers = 79, //O
            CleanNonAlphaNumeric = 65, //A
            Reverse = 86, //V
            ToHuman = 72, //H
            EmbedForHTML = 69, //E
        }

        public static string Random(int length, bool numbersOnly)
        {
            string chars = (numbersOnly) ? "0123456789" : "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return Random(length, chars);
        }

        /// <summary>
        /// Each character draws four fresh random bytes, reads them as a UInt32 and takes it modulo
        /// the set size; 4000000007 % 36 is 11, which picks 'L' from the alphanumeric set. A length
        /// of 0 gives an empty string, a negative length throws OverflowException at the array
        /// allocation, and an empty chars throws DivideByZeroException.
        /// </summary>
        public static string Random(int length, string chars)
        {
            char[] result = new char[length];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < result.Length; i++)
                {
                    random.GetBytes(buffer);
                    result[i] = chars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)chars.Length)];
                }
            }
            return new String(result);
        }
    }
}
