/*
 * Writes column names one per line, the layout ColumnFileReader reads back, and creates the parent
 * directory first.
 */
using System.IO;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.ML.Tools.CmdLine.NetCore
{
    public class ColumnFileWriter
    {
        public ColumnFileWriter(string fileName)
        {
            this.FileName = fileName;
        }

        public string FileName { get; private set; }

        public void Write(string[] columns)
        {
            string dir = Path.GetDirectoryName(this.FileName);
            // An empty dir means a bare file name in the current directory. Directory creation
            // sits outside the try, so its exceptions reach the caller.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            try
            {
                // Replaces any existing file. A null columns array fails after the file is
                // created, which leaves it empty and logs the message.
                using (var sw = new StreamWriter(this.FileName))
                {
                    foreach (string item in columns)
                    {
                        sw.WriteLine(item);
                    }
                }

            }
            catch (System.Exception e)
            {
                ExceptionLogger.GetInstance().WriteLog(this.GetType().FullName, e.Message);
            }
        }
    }
}
