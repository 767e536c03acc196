/*
 * Holds a Vietnamese and an English string and returns the requested one, falling back to the
 * other language when it is null or empty.
 */
namespace TorreBex.Models
{
    internal struct LocalizedText
    {
        public string Vi;
        public string En;

        public LocalizedText(string vi, string en)
        {
            Vi = vi;
            En = en;
        }

        /// <summary>
        /// Example: Vi "Xin chào", En null, english true returns "Xin chào"; both null returns an
        /// empty string.
        /// </summary>
        public string Get(bool english)
        {
            if (english)
                return string.IsNullOrEmpty(En) ? Vi ?? string.Empty : En;

            return string.IsNullOrEmpty(Vi) ? En ?? string.Empty : Vi;
        }

        public bool IsEmpty => string.IsNullOrWhiteSpace(Vi) && string.IsNullOrWhiteSpace(En);

        public static implicit operator LocalizedText(string value)
        {
            return new LocalizedText(value, value);
        }
    }
}
