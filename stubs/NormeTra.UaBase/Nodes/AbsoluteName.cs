// Stand-in for the SDK base (NormeTra.UaBase): browse names given by namespace URI, and conversions of browse paths.
using System;
using System.Collections.Generic;
using System.Text;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A browse name whose namespace is given by its URI. The static methods convert browse paths
    /// ("A/1:B", with an optional leading '/') to browse names and back.
    /// </summary>
    public class AbsoluteName
    {
        public string NamespaceUri { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Splits a browse path into browse names.
        /// </summary>
        public static QualifiedName[] ToQualifiedNames(string browsePath)
        {
            List<QualifiedName> names = new List<QualifiedName>();

            if (browsePath != null)
            {
                foreach (string segment in browsePath.Split('/'))
                {
                    if (segment.Length > 0)
                    {
                        names.Add(QualifiedName.Parse(segment));
                    }
                }
            }

            return names.ToArray();
        }

        /// <summary>
        /// Splits a browse path whose namespace indexes refer to one table and translates them to
        /// another. Returns null if a namespace is not in the target table.
        /// </summary>
        public static QualifiedName[] ToQualifiedNames(string browsePath, StringTable namespaceUris, StringTable targetNamespaceUris)
        {
            QualifiedName[] names = ToQualifiedNames(browsePath);

            for (int ii = 0; ii < names.Length; ii++)
            {
                if (names[ii].NamespaceIndex >= namespaceUris.Count)
                {
                    return null;
                }

                int index = targetNamespaceUris.IndexOf(namespaceUris[names[ii].NamespaceIndex]);

                if (index < 0)
                {
                    return null;
                }

                names[ii] = new QualifiedName(names[ii].Name, (ushort)index);
            }

            return names;
        }

        /// <summary>
        /// Converts names given by URI to browse names. Returns null if a namespace is not in the table.
        /// </summary>
        public static QualifiedName[] ToQualifiedNames(AbsoluteName[] browseNames, StringTable namespaceUris)
        {
            QualifiedName[] names = new QualifiedName[(browseNames != null) ? browseNames.Length : 0];

            for (int ii = 0; ii < names.Length; ii++)
            {
                int index = namespaceUris.IndexOf(browseNames[ii].NamespaceUri ?? Namespaces.OpcUa);

                if (index < 0)
                {
                    return null;
                }

                names[ii] = new QualifiedName(browseNames[ii].Name, (ushort)index);
            }

            return names;
        }

        /// <summary>
        /// Formats names given by URI as a browse path; null if a namespace is not in the table.
        /// </summary>
        public static string ToString(AbsoluteName[] browseNames, StringTable namespaceUris)
        {
            QualifiedName[] names = ToQualifiedNames(browseNames, namespaceUris);
            return (names != null) ? ToString(names) : null;
        }

        /// <summary>
        /// Formats browse names as a browse path.
        /// </summary>
        public static string ToString(IEnumerable<QualifiedName> browseNames)
        {
            StringBuilder path = new StringBuilder();

            if (browseNames != null)
            {
                foreach (QualifiedName name in browseNames)
                {
                    if (path.Length > 0)
                    {
                        path.Append('/');
                    }

                    path.Append(name.ToString());
                }
            }

            return path.ToString();
        }
    }
}
