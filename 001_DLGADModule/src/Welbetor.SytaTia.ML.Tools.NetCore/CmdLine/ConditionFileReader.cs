/*
 * Reads a condition file in the layout ConditionFileWriter produces, where the second line holds
 * the integer result and the fifth line onward holds messages. Read fills the line list and
 * Result, and Msg then joins the message lines, so Msg is only meaningful after Read.
 */
using System.Collections.Generic;
using System.Text;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using System;
using System.IO;

namespace Welbetor.SytaTia.ML.Tools.CmdLine.NetCore
{
    /// <summary>
    /// txtファイルをハンドルする
    /// fromAnaMlInPre
    /// </summary>
    public class ConditionFileReader
    {
        public ConditionFileReader(string fileName)
        {
            FileName = fileName;
            _msgList = new List<string>();
        }

        /// <summary>
        /// Filled by Read and never cleared, so a second Read appends to it and Result still comes
        /// from the first file's second line.
        /// </summary>
        private List<string> _msgList;

        public string FileName { get; private set; }
        public int Result { get; private set; }
        public string Msg
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                int index = 0;
                _msgList.ForEach(x =>
                {
                    // Skips indexes 0 to 3, which are the result header, the result value, the
                    // blank line and the message header. Each later line is returned ending with a
                    // newline.
                    if (index > 3)
                    {
                        sb.AppendLine(x);
                    }
                    index++;
                });

                return sb.ToString();
            }
        }

        public void Read()
        {
            if (File.Exists(FileName))
            {
                string dir = Path.GetDirectoryName(FileName);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                try
                {
                    using (var sr = new StreamReader(FileName))
                    {
                        while (sr.Peek() > 0)
                        {
                            _msgList.Add(sr.ReadLine());
                        }

                        // Example: a file with only a header line throws on _msgList[1], and a
                        // non-numeric second line throws in ToInt32. Both cases end in the catch
                        // with Result = -1, while a missing file leaves Result at 0.
                        Result = Convert.ToInt32(_msgList[1]);
                    }
                }
                catch (Exception e)
                {
                    ExceptionLogger.GetInstance().WriteLog(this.GetType().FullName, e.Message);
                    Result = -1;
                }

            }
        }
    }
}
