using System.Text;

namespace PriteRix.Utils
{
    public static class ByteArrayExtensions
    {
        /// <summary>Two lower-case hex digits per byte.</summary>
        public static string ToHex(this byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }
    }
}
