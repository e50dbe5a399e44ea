/*
 * Writes text to a file, either one string or a list of lines, creating the parent directory when
 * needed. The file methods retry once a second until the write succeeds or the time limit in
 * seconds passes, log each failed attempt instead of throwing, and report success as a bool.
 * WriteMemory renders lines into a string in memory instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    /// <summary>
    /// テキスト書き込み
    /// </summary>
    public class TxtWriter
    {
        /// <summary>
        /// Writes str as one line followed by a newline, and append false replaces the file. It
        /// returns false once a failed attempt ends more than timeout × 1000 ms after the start, so
        /// the default of 10 gives roughly eleven tries.
        /// </summary>
        public bool Write(string fileName, string str, bool append, int timeout = 10)
        {
            bool result = false;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (true)
            {
                try
                {
                    // A bare file name has an empty directory part and is written to the current
                    // directory without creating any directory.
                    if (!string.IsNullOrEmpty(Path.GetDirectoryName(fileName)) && !Directory.Exists(Path.GetDirectoryName(fileName)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    }
                    using (StreamWriter sw2 = new StreamWriter(fileName, append))
                    {
                        sw2.WriteLine(str);
                    }
                    result = true;
                    break;
                }
                catch (Exception ex)
                {
                    ExceptionLogger.GetInstance().WriteLog(GetType().FullName, ex.Message);
                }
                if (timeout * 1000 < sw.ElapsedMilliseconds)
                {
                    break;
                }

                Thread.Sleep(1000);
            }

            return result;
        }

        /// <summary>
        /// Each list item becomes one line. An empty list with append false leaves an empty file.
        /// </summary>
        public bool Write(string fileName, List<string> str, bool append, int timeout = 10)
        {
            bool result = false;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (true)
            {
                try
                {
                    if (!string.IsNullOrEmpty(Path.GetDirectoryName(fileName)) && !Directory.Exists(Path.GetDirectoryName(fileName)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    }
                    // With append true, a retry after a partly finished attempt writes all the
                    // lines again, after whatever that attempt had already written.
                    using (StreamWriter writer = new StreamWriter(fileName, append))
                    {
                        str.ForEach(c =>
                        {
                            writer.WriteLine(c);
                        });
                    }
                    result = true;
                    break;
                }
                catch (Exception ex)
                {
                    ExceptionLogger.GetInstance().WriteLog(GetType().FullName, ex.Message);
                }
                if (timeout * 1000 < sw.ElapsedMilliseconds)
                {
                    break;
                }

                Thread.Sleep(1000);
            }

            return result;
        }

        /// <summary>
        /// Always returns true and catches nothing, so exceptions reach the caller. Every line, the
        /// last one included, ends with Environment.NewLine, and the bytes are decoded as UTF-8.
        /// </summary>
        public bool WriteMemory(List<string> str, ref string strOut)
        {
            bool result = true;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(memoryStream))
                {
                    str.ForEach(c =>
                    {
                        writer.WriteLine(c);
                    });
                    // Flush must come before ToArray, or text still held in the writer's buffer
                    // would be missing from strOut.
                    writer.Flush();
                    strOut = System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }

            return result;
        }
    }
}
