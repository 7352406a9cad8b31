/*
 * Formats byte counts for logs in binary units (1024 per step), up to terabytes.
 */
using System.Globalization;

namespace Jalmetra.Network.MultichannelDownloading
{
    public static class SizeExtensions
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// For logs: 1536 gives "1.5 KB".
        /// </summary>
        public static string ToHumanReadableSize(this long bytes)
        {
            double value = bytes;
            var unit = 0;
            // Compares the magnitude, so negative counts scale too. Larger sizes stop at TB: 5 ×
            // 1024⁵ bytes prints "5120 TB".
            while (System.Math.Abs(value) >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            // Whole bytes print without decimals; other units keep up to two decimals and always
            // use a dot.
            return value.ToString(unit == 0 ? "0" : "0.##", CultureInfo.InvariantCulture) + " " + Units[unit];
        }

        public static string ToHumanReadableSize(this int bytes)
        {
            return ((long) bytes).ToHumanReadableSize();
        }
    }
}
