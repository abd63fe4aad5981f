using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace NorsaVex.CVM.Services.Background.OPCExport.DataTransfer
{
    /// <summary>
    /// The transfer format of address spaces and values: the XML serialization of the transfer
    /// classes, written and read by both sides.
    /// </summary>
    public static class ByteArrayExtensions
    {
        public static byte[] ToBytes<T>(this T obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns null when the bytes hold no T: no XML, another root element, or a T that
        /// cannot be read.
        /// </summary>
        public static T ToObj<T>(this byte[] bytes) where T : class
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            try
            {
                using (XmlReader reader = XmlReader.Create(new MemoryStream(bytes)))
                {
                    if (serializer.CanDeserialize(reader))
                    {
                        return (T)serializer.Deserialize(reader);
                    }
                }
            }
            catch (XmlException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            return null;
        }
    }
}
