/*
 * Collects messages in MsgList, then Flush writes Result and the messages into the FORMAT layout
 * that ConditionFileReader parses, replacing the file.
 */
using System.IO;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using System.Collections.Generic;
using System.Text;
using System;

namespace Welbetor.SytaTia.ML.Tools.CmdLine.NetCore
{
    public class ConditionFileWriter
    {
        /// <summary>
        /// Lays out a header, the result, a blank line, a message header and then the messages, so
        /// the result lands on the file's second line.
        /// </summary>
        const string FORMAT = "--------Error Result-------\r\n{0}\r\n\r\n--------Error Message-------\r\n{1}";

        public ConditionFileWriter(string fileName)
        {
            this.FileName = fileName;
            this.MsgList = new List<string>();
        }

        public string FileName { get; private set; }
        public int Result { get; set; }

        public List<string> MsgList { get; private set; }
        public void Flush()
        {
            StringBuilder sb = new StringBuilder();
            MsgList.ForEach(x => sb.AppendLine(x));

            // Example: Result 1002 with MsgList {"a"} gives the lines header, 1002, blank, header,
            // a. An empty MsgList leaves only the headers and the result.
            string msg = String.Format(FORMAT, Result, sb.ToString());

            string dir = Path.GetDirectoryName(this.FileName);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            try
            {
                using (var sw = new StreamWriter(this.FileName))
                {
                    sw.WriteLine(msg);
                }
            }
            catch (System.Exception e)
            {
                ExceptionLogger.GetInstance().WriteLog(this.GetType().FullName, e.Message);
            }

        }
    }
}
