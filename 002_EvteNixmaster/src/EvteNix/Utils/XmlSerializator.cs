/*
 * Turns objects into XML strings and back with XmlSerializer, passing through UTF-8 bytes in a
 * MemoryStream. SerializeObject returns an empty string on any exception, while DeserializeObject
 * lets exceptions reach the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace EvteNix.Utils
{
    public class XmlSerializator
    {
        private static string UTF8ByteArrayToString(Byte[] characters)
        {

            UTF8Encoding encoding = new UTF8Encoding();
            // Decodes the whole array, from index 0 for its full length.
            string constructedString = encoding.GetString(characters, 0, characters.Length);

            return constructedString;
        }

        private static Byte[] StringToUTF8ByteArray(string pXmlString)
        {

            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        public static string SerializeObject<T>(T obj)
        {
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(typeof(T));
                StreamWriter streamWriter = new StreamWriter(memoryStream, Encoding.UTF8);
                xs.Serialize(streamWriter, obj);
                // The XML text is rebuilt from the bytes held in the memory stream at this point.
                return UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The xml must be non-null, since encoding a null string throws, and its content must
        /// match T or Deserialize throws.
        /// </summary>
        public static T DeserializeObject<T>(string xml)
        {
            XmlSerializer xs = new XmlSerializer(typeof(T));
            MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(xml));
            StreamReader streamReader = new StreamReader(memoryStream, Encoding.UTF8);
            return (T)xs.Deserialize(streamReader);
        }
    }
}
