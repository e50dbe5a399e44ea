/*
 * Loads an object of type T from XML with XmlSerializer, either from a file or from a string held
 * in memory. The file method turns every failure into null, while the string method lets errors
 * reach the caller.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    /// <summary>
    /// XMLエレメントから値を呼ぶクラス
    /// </summary>
    public class XmlReader
    {
        /// <summary>
        /// XmlファイルをTypeに読込む
        /// </summary>
        /// <typeparam name="T">Xmlファイルの構造を定義しているデータ型</typeparam>
        /// <param name="fileName">Xmlファイル</param>
        /// <returns>読込んだxmlデータ</returns>
        public T Read<T>(string fileName)
            where T : class
        {
            // A missing file returns null, and so does any exception, such as malformed XML or an
            // unreadable file, so a caller cannot tell these cases apart.
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                T xml = default(T);
                if (File.Exists(fileName))
                {
                    using (StreamReader sr = new StreamReader(fileName))
                    {
                        xml = serializer.Deserialize(sr) as T;
                    }
                }

                return xml;
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// XmlファイルをTypeに読込む
        /// </summary>
        /// <typeparam name="T">Xmlファイルの構造を定義しているデータ型</typeparam>
        /// <param name="xmlString">Xmlデータ</param>
        /// <returns>読込んだxmlデータ</returns>
        public T ReadMemory<T>(string xmlString)
            where T : class
        {
            // Invalid XML here throws to the caller. The string is encoded to UTF-8 bytes and read
            // back through a StreamReader for the serializer.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            T xml = default(T);

            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)))
            {
                using (StreamReader sr = new StreamReader(memoryStream))
                {
                    xml = serializer.Deserialize(sr) as T;
                }
            }
            return xml;
        }
    }
}
