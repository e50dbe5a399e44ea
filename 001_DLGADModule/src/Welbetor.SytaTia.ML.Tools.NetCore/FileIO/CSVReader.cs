/*
 * Parses comma-delimited text with TextFieldParser into a DSDataTable, taking the first record as
 * the header and each later record as a row. ReadDSDataTable reads a file and keeps retrying,
 * about once a second, until it succeeds or the timeout passes. ReadStringDSDataTable parses a
 * string in memory once. Each parse error is written to ExceptionLogger, and the caller receives
 * an empty table.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using System.Threading;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class CSVReader
    {
        public CSVReader()
        {
        }

        /// <summary>
        /// timeout is in seconds. When isColumnDataOnly is true, only the header line is read. With
        /// timeout 3, failed attempts are repeated one second apart until more than 3000 ms have
        /// passed since the first one.
        /// </summary>
        public DSDataTable ReadDSDataTable(string csvfileName,int timeout = 10,bool isColumnDataOnly = false)
        {
            DSDataTable ds = new DSDataTable();
            Stopwatch timer = new Stopwatch();
            timer.Start();
            while(true)
            {
                try
                {
                    using (TextFieldParser parser = new TextFieldParser(csvfileName))
                    {

                        parser.TextFieldType = FieldType.Delimited;
                        parser.SetDelimiters(",");

                        string[] columns = parser.ReadFields();
                        // SetHeader also clears the rows and accepts a null header, which leaves
                        // the table with no columns.
                        ds.SetHeader(columns);
                        if (!isColumnDataOnly) {
                            while (!parser.EndOfData)
                            {
                                string[] vals = parser.ReadFields();
                                ds.AddValues(vals);
                            }
                        }


                    }
                    break;
                }
                catch (Exception ex)
                {
                    ExceptionLogger.GetInstance().WriteLog(GetType().FullName, ex.Message);
                    // Data from a failed attempt is dropped, so a partly read file is never
                    // returned.
                    ds = new DSDataTable();
                }

                // The clock is checked only after a failure, because a successful read leaves the
                // loop at the break above.
                if(timeout*1000 < timer.ElapsedMilliseconds)
                {
                    break;
                }
                Thread.Sleep(1000);
            }
            return ds;
        }

        /// <summary>
        /// Unlike the file reader, this method makes a single attempt with no retry.
        /// </summary>
        public DSDataTable ReadStringDSDataTable(string data)
        {
            StringReader sr=new StringReader (data);
            DSDataTable ds = new DSDataTable();
            try
            {
                using (TextFieldParser parser = new TextFieldParser(sr))
                {

                    parser.TextFieldType = FieldType.Delimited;
                    parser.SetDelimiters(",");

                    string[] columns = parser.ReadFields();
                    ds.SetHeader(columns);
                    while (!parser.EndOfData)
                    {
                        string[] vals = parser.ReadFields();
                        ds.AddValues(vals);
                    }

                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.GetInstance().WriteLog(GetType().FullName, ex.Message);
                ds = new DSDataTable();
            }
            return ds;
        }
    }
}
