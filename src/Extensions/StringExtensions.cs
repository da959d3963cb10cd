/*
 * Turns each literal backslash-n pair in a string into the platform newline.
 */
using System;

namespace Zaggit.Extensions
{
    public static class StringExtensions
    {
        public static string FormatNewLine(this string value)
        {
            return value.Replace(@"\n", Environment.NewLine);
        }
    }
}
