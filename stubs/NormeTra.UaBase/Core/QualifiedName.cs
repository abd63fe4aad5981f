// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA QualifiedName (a name qualified by a namespace index).
using System;
using System.Globalization;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A browse name: a namespace index and a name. The text form is "2:Name" ("Name" alone for
    /// namespace 0). Immutable; compared by value.
    /// </summary>
    public class QualifiedName : IEquatable<QualifiedName>
    {
        public QualifiedName(string name)
            : this(name, 0)
        {
        }

        public QualifiedName(string name, ushort namespaceIndex)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public string Name { get; private set; }
        public ushort NamespaceIndex { get; private set; }

        /// <summary>
        /// True for null or an empty name in namespace 0.
        /// </summary>
        public static bool IsNull(QualifiedName value)
        {
            return value == null || (value.NamespaceIndex == 0 && String.IsNullOrEmpty(value.Name));
        }

        public QualifiedName Clone()
        {
            return this;
        }

        /// <summary>
        /// Parses "2:Name"; text without a leading "digits:" prefix is a name in namespace 0.
        /// </summary>
        public static QualifiedName Parse(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return new QualifiedName(text);
            }

            int colon = text.IndexOf(':');
            ushort namespaceIndex;

            if (colon > 0 && UInt16.TryParse(text.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out namespaceIndex))
            {
                return new QualifiedName(text.Substring(colon + 1), namespaceIndex);
            }

            return new QualifiedName(text);
        }

        public override string ToString()
        {
            return (NamespaceIndex == 0) ? Name : NamespaceIndex.ToString(CultureInfo.InvariantCulture) + ":" + Name;
        }

        public bool Equals(QualifiedName other)
        {
            if (ReferenceEquals(other, null)) return false;
            return NamespaceIndex == other.NamespaceIndex && String.Equals(Name ?? String.Empty, other.Name ?? String.Empty, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as QualifiedName);
        }

        public override int GetHashCode()
        {
            return (NamespaceIndex * 397) ^ (Name ?? String.Empty).GetHashCode();
        }

        public static bool operator ==(QualifiedName a, QualifiedName b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(QualifiedName a, QualifiedName b)
        {
            return !(a == b);
        }

        /// <summary>
        /// A name in namespace 0 (the text is not parsed).
        /// </summary>
        public static implicit operator QualifiedName(string name)
        {
            return new QualifiedName(name);
        }
    }
}
