/*
 * Loads a text file that holds one column name per line into ColumnNames, keeping file order.
 */
using System.Collections.Generic;
using System.IO;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;


namespace Welbetor.SytaTia.ML.Tools.CmdLine.NetCore
{
    public class ColumnFileReader
    {
        public ColumnFileReader(string fileName)
        {
            this.FileName = fileName;

        }
        public string FileName { get; private set; }
        public string[] ColumnNames { get; private set; }

        public void Read()
        {
            // A missing file is not an error: ColumnNames keeps its previous value, which is null
            // on a new reader.
            if (File.Exists(this.FileName))
            {
                try
                {
                    using (var sr = new StreamReader(this.FileName))
                    {
                        List<string> temp = new List<string>();
                        while (sr.Peek() > 0)
                        {
                            temp.Add(sr.ReadLine());
                        }
                        // ColumnNames is assigned only after the whole file is read, so a read
                        // failure logs the message and leaves it unchanged.
                        this.ColumnNames = temp.ToArray();
                    }

                }
                catch (System.Exception e)
                {
                    ExceptionLogger.GetInstance().WriteLog(this.GetType().FullName, e.Message);
                }

            }
        }
    }
}
