// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA LocalizedText (a text with its locale).
using System;
using System.Globalization;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A human-readable text and the locale it is written in. A text made from a resource key
    /// keeps the key and the format arguments so that it can be translated later. Immutable;
    /// compared by locale and text.
    /// </summary>
    public class LocalizedText : IEquatable<LocalizedText>
    {
        public LocalizedText(string text)
            : this(null, null, text)
        {
        }

        public LocalizedText(string locale, string text)
            : this(null, locale, text)
        {
        }

        public LocalizedText(string key, string locale, string text)
        {
            Key = key;
            Locale = locale;
            Text = text;
        }

        /// <summary>
        /// The text is the format with the arguments filled in.
        /// </summary>
        public LocalizedText(string key, string locale, string format, params object[] args)
            : this(key, locale, (format != null && args != null && args.Length > 0) ? String.Format(CultureInfo.InvariantCulture, format, args) : format)
        {
            Args = args;
        }

        /// <summary>
        /// The empty text.
        /// </summary>
        public static readonly LocalizedText Null = new LocalizedText(null, null, null);

        public string Key { get; private set; }
        public string Locale { get; private set; }
        public string Text { get; private set; }
        public object[] Args { get; private set; }

        public static bool IsNullOrEmpty(LocalizedText value)
        {
            return value == null || String.IsNullOrEmpty(value.Text);
        }

        public LocalizedText Clone()
        {
            return this;
        }

        public override string ToString()
        {
            return Text;
        }

        public bool Equals(LocalizedText other)
        {
            if (ReferenceEquals(other, null)) return false;
            return String.Equals(Locale ?? String.Empty, other.Locale ?? String.Empty, StringComparison.Ordinal)
                && String.Equals(Text ?? String.Empty, other.Text ?? String.Empty, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LocalizedText);
        }

        public override int GetHashCode()
        {
            return (Text ?? String.Empty).GetHashCode();
        }

        public static bool operator ==(LocalizedText a, LocalizedText b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(LocalizedText a, LocalizedText b)
        {
            return !(a == b);
        }

        /// <summary>
        /// A text without locale.
        /// </summary>
        public static implicit operator LocalizedText(string text)
        {
            return new LocalizedText(text);
        }
    }
}
