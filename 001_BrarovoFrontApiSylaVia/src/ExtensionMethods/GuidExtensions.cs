/*
 * Shortens a Guid for logs to its first and last few characters, joined by two dots.
 */
using System;

namespace Brarovo.Front.Api.SylaVia.ExtensionMethods
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var str = orderId.ToString();
            // Default Guid text has 36 characters, so counts of 18 or more, or of zero and below,
            // return the whole string.
            if (showCharsCount >= str.Length / 2 || showCharsCount <= 0)
                return str;

            return $"{str.Substring(0, showCharsCount)}..{str.Substring(str.Length - showCharsCount, showCharsCount)}";
        }
    }
}
