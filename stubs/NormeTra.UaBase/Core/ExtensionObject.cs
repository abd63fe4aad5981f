// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA ExtensionObject (a structure with its data type id).
using System.Xml;

namespace NormeTra.UaBase
{
    /// <summary>
    /// How the body of an extension object is held.
    /// </summary>
    public enum ExtensionObjectEncoding
    {
        None = 0,
        Binary = 1,
        Xml = 2,
        EncodeableObject = 3
    }

    /// <summary>
    /// A structure value: a decoded structure (IEncodeable), or its binary (byte[]) or XML
    /// encoding.
    /// </summary>
    public class ExtensionObject
    {
        /// <summary>
        /// The type id is taken from a structure body.
        /// </summary>
        public ExtensionObject(object body)
        {
            Body = body;

            IEncodeable encodeable = body as IEncodeable;

            if (encodeable != null)
            {
                TypeId = encodeable.TypeId;
                Encoding = ExtensionObjectEncoding.EncodeableObject;
            }
            else if (body is byte[])
            {
                Encoding = ExtensionObjectEncoding.Binary;
            }
            else if (body is XmlElement)
            {
                Encoding = ExtensionObjectEncoding.Xml;
            }
        }

        public object Body { get; private set; }
        public ExpandedNodeId TypeId { get; private set; }
        public ExtensionObjectEncoding Encoding { get; private set; }

        public static bool IsNull(ExtensionObject extension)
        {
            return extension == null || extension.Body == null;
        }

        /// <summary>
        /// The body as T, or null.
        /// </summary>
        public static T GetObject<T>(ExtensionObject extension) where T : class
        {
            return (extension != null) ? extension.Body as T : null;
        }

        /// <summary>
        /// The body as T, or null.
        /// </summary>
        public T GetObject<T>() where T : class
        {
            return Body as T;
        }

        public override string ToString()
        {
            return (Body != null) ? Body.ToString() : string.Empty;
        }
    }
}
