/*
 * Reads XML into an object of type T: LoadXml returns a file's whole text, or null when the file
 * is missing, and Deserialize parses a string with XmlSerializer. Path.Combine with one argument
 * returns that path unchanged.
 */
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RalreVel.Util
{
    public class DeserializeHelper<T>
    {
        /// <summary>
        /// 讀取xml
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static T Deserialize(string xml)
        {
            StringReader reader = new StringReader(xml);
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(reader);
        }

        public static string LoadXml(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            return File.ReadAllText(Path.Combine(filePath));
        }
    }
}
