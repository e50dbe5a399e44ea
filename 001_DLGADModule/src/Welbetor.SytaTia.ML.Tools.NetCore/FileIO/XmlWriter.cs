/*
 * Serializes an object of type T to XML with XmlSerializer, either into a file, creating its
 * directory first, or into a string. The file method reports failure as false; the string method
 * always returns true and lets errors propagate.
 */
using System.IO;
using System.Xml.Serialization;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    /// <summary>
    /// Xmlファイルを出力するクラス
    /// </summary>
    public class XmlWriter
    {
        /// <summary>
        /// XmlファイルをTypeに出力する。
        /// </summary>
        /// <typeparam name="T">Xmlファイルの構造を定義しているデータ型</typeparam>
        /// <param name="fileName">出力ファイル</param>
        /// <param name="serialize">入力のデータ</param>
        /// <returns>書き込みが成功したか</returns>
        public bool Write<T>(string fileName, T serialize)
        {
            try
            {
                // A bare file name has an empty directory part, so no directory is created for it.
                if (!string.IsNullOrEmpty(Path.GetDirectoryName(fileName)) && !Directory.Exists(Path.GetDirectoryName(fileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                }

                // Xmlファイルの型Xmlシリアライザを作成
                XmlSerializer serializer = new XmlSerializer(typeof(T));

                // The file is overwritten, not appended. Any failure, from creating the directory
                // to serializing, returns false instead of throwing.
                using (StreamWriter sw = new StreamWriter(fileName))
                {
                    serializer.Serialize(sw, serialize);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Typeのデータを文字列に出力する
        /// </summary>
        /// <typeparam name="T">Xmlファイルの構造を定義しているデータ型</typeparam>
        /// <param name="serialize">出力のデータ</param>
        /// <returns>書き込みが成功したか</returns>
        public bool WriteMemory<T>(T serialize, ref string xmlString)
        {
            // Serialization errors propagate to the caller. Flush must come before ToArray, and
            // the bytes are decoded as UTF-8 to give the XML text.
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(memoryStream))
                {
                    serializer.Serialize(sw, serialize);
                    sw.Flush();
                    xmlString = System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
            return true;
        }
    }
}
