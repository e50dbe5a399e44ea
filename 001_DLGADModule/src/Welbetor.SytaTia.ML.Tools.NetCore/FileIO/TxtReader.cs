/*
 * Reads every line of a text file into a list. While opening or reading throws, it retries once a
 * second until a read succeeds or the time limit, given in seconds, has passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    /// <summary>
    /// テキストファイルの読込
    /// </summary>
    public class TxtReader
    {
        /// <summary>
        /// ファイルを読み込む
        /// </summary>
        /// <param name="txtfileName">csvファイルパス</param>
        /// <param name="timeout">最大待ち時間(秒)</param>
        /// <returns>読込文字列</returns>
        public List<string> Read(string txtfileName, int timeout = 10)
        {
            List<string> result = new List<string>();

            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (true)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(txtfileName))
                    {
                        while (sr.Peek() > 0)
                        {
                            result.Add(sr.ReadLine());
                        }
                    }
                    break;
                }
                catch (Exception ex)
                {
                    ExceptionLogger.GetInstance().WriteLog(GetType().FullName, ex.Message);
                    // Each failed attempt is logged and the list is cleared, so lines from a
                    // partial read are never mixed into a later full read.
                    result.Clear();
                }
                // The limit is checked only after a failed attempt. With the default of 10, tries
                // continue one second apart until one ends more than 10 000 ms after the start,
                // and then the empty list is returned. A limit of 0 still gets one try.
                if (timeout * 1000 < sw.ElapsedMilliseconds)
                {
                    break;
                }

                Thread.Sleep(1000);
            }

            return result;
        }
    }
}
