/*
 * Turns an object into an XML string with XmlSerializer, writing through a UTF-8 memory stream and
 * reading it back. Null input returns null. WriteAllText saves that string to a file.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace RalreVel.Util
{
    public class SerializeHelper
    {
        /// <summary>
        /// 序列化宣告檔
        /// </summary>
        /// <param name="obj"></param>
        public static string Serialize(Object o)
        {
            if (o == null)
                return null;

            // The serializer uses the object's runtime type, so a derived instance is written with
            // all its own members.
            XmlSerializer ser = new XmlSerializer(o.GetType());
            using (var memoryStream = new MemoryStream())
            {
                StreamWriter sw = new StreamWriter(memoryStream, Encoding.UTF8);
                ser.Serialize(sw, o);
                memoryStream.Seek(0, SeekOrigin.Begin);//写完后将“指针” 移到开始的位置

                var sr = new StreamReader(memoryStream, Encoding.UTF8);
                return sr.ReadToEnd();
            }


        }

        public static void WriteAllText(string filePath, Object o)
        {
            File.WriteAllText(filePath, Serialize(o));
        }
    }
}
