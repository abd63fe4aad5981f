using System;
using System.Linq;
using System.Text;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Stores information about a parsed NodeId.
    /// </summary>
    public class ParsedNodeId
    {
        /// <summary>
        /// Gets or sets the namespace index.
        /// </summary>
        /// <value>The namespace index.</value>
        public ushort NamespaceIndex { get; set; }

        /// <summary>
        /// Gets or sets the base node.
        /// </summary>
        /// <value>The base node id.</value>
        public string BaseId { get; set; }

        /// <summary>
        /// Gets or sets the type of the base node.
        /// </summary>
        /// <value>The type of the base.</value>
        public int BaseType { get; set; }

        /// <summary>
        /// Gets or sets the component path.
        /// </summary>
        /// <value>The component path.</value>
        public string ComponentPath { get; set; }

        /// <summary>
        /// Parses the specified node id.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <returns>The parsed node id or null if the node id could not be parsed.</returns>
        public static ParsedNodeId Parse(NodeId nodeId)
        {
            // Null node ids and identifiers that are not non-empty strings return null.
            if (NodeId.IsNull(nodeId))
            {
                return null;
            }
            var input = nodeId.Identifier as String;

            if (String.IsNullOrEmpty(input))
            {
                return null;
            }

            var output = new ParsedNodeId();
            output.NamespaceIndex = nodeId.NamespaceIndex;

            // get the base type.
            output.BaseType = 0;
            // The leading digits form BaseType; for example, "12:abc" gives 12. Parsing stops at
            // the first non-digit.
            var ii = 0;

            for (var jj = 0; jj < input.Length; jj++)
            {
                if (!Char.IsDigit(input[jj]))
                {
                    ii = jj;
                    break;
                }

                output.BaseType *= 10;
                output.BaseType += (Byte)(input[jj] - '0');
            }
            
            // skip the ':' character after the base type.
            if (ii >= input.Length || input[ii] != ':')
            {
                // The digits must be followed by ':'. An input made only of digits, or one with no
                // ':', gives null. ":x" parses with BaseType 0.
                return null;
            }

            var baseId = new StringBuilder();

            var index = ii+1;
            var length = input.Length;

            var escaped = false;

            while (index < length)
            {
                var ch = input[index++];

                // check for an escape character.
                if (!escaped && ch == '&')
                {
                    // '&' escapes the character that follows it, so "&?" stands for a literal '?'
                    // and "&&" stands for '&'.
                    escaped = true;
                    continue;
                }

                // check for the end of the base id section.
                if (!escaped && ch == '?')
                {
                    // length is moved to just past the first unescaped '?', which marks where the
                    // component path begins.
                    length = index;
                    break;
                }

                baseId.Append(ch);
                escaped = false;
            }

            output.BaseId = baseId.ToString();
            output.ComponentPath = null;

            // For example, "5:a&?b?x/y" gives BaseId "a?b" and ComponentPath "x/y". A trailing '?'
            // leaves ComponentPath null.
            if (length < input.Length)
            {
                output.ComponentPath = input.Substring(length);
            }

            return output;
        }

        /// <summary>
        /// Constructs a node id.
        /// </summary>
        /// <returns>The new node id.</returns>
        public static NodeId Construct(
            int baseType, 
            string baseId,
            ushort namespaceIndex,
            params string[] componentNames)
        {
            var nodeId = new ParsedNodeId();
            nodeId.BaseType = baseType;
            nodeId.BaseId = baseId;
            nodeId.NamespaceIndex = namespaceIndex;
            
            return nodeId.Construct(componentNames);
        }

        /// <summary>
        /// Constructs a node id.
        /// </summary>
        /// <returns>The new node id.</returns>
        public NodeId Construct(params string[] componentNames)
        {
            // Builds the string that Parse reads: BaseType, ':', the escaped BaseId, then '?' and
            // a '/'-separated component path.
            var buffer = new StringBuilder();
            buffer.Append(BaseType);
            buffer.Append(':');

            if (BaseId != null)
            {
                for (int ii = 0; ii < BaseId.Length; ii++)
                {
                    var ch = BaseId[ii];

                    // '&' and '?' are escaped so that Parse can separate the BaseId from the
                    // component path.
                    if (ch == '&' || ch == '?')
                    {
                        buffer.Append('&');
                    }

                    buffer.Append(ch);
                }
            }

            if (ComponentPath != null)
            {
                buffer.Append('?');
                buffer.Append(ComponentPath);
            }

            if (componentNames != null)
            {
                for (int ii = 0; ii < componentNames.Length; ii++)
                {
                    // '?' opens the path only when there is no existing path; after that, each
                    // name is joined with '/'.
                    if (ii > 0 || ComponentPath != null)
                    {
                        buffer.Append('/');
                    }
                    else
                    {
                        buffer.Append('?');
                    }

                    // '/' inside a name is dropped because it would split the name. For example,
                    // Construct(5, "a?b", 2, "X", "Y/Z") gives "5:a&?b?X/YZ".
                    for (int jj = 0; jj < componentNames[ii].Length; jj++)
                    {
                        if (componentNames[ii][jj] == '/')
                        {
                            continue;
                        }

                        buffer.Append(componentNames[ii][jj]);
                    }
                }
            }
            
            return new NodeId(buffer.ToString(), NamespaceIndex);
        }
    }
}
