/*
 * Handles the same comma-separated result table as the LDA output, but only the header line
 * carries metadata (Date and Version), so data rows hold just table cells. Read loads Data and
 * those two fields, and Write writes them back. Compare scores the sign agreement of ScoredLabel
 * with a reference CSV through a key column. The mean-difference calculation throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class LDA_EOutput : OutputOperator
    {
        public static readonly string SCOREDLABEL = "ScoredLabel";
        /// <summary>
        /// Only the header uses this suffix, giving e.g.
        /// A,ScoredLabel,,,Date,&lt;time&gt;,Version,&lt;version&gt;.
        /// </summary>
        private string FORMAT = ",,{0},{1},{2},{3}";

        public LDA_EOutput()
        {
            Type = OutputType.LDA_E;
        }

        public override void Compare(string comparefileName, string indexLabel, string exLabel)
        {
            CSVReader reader = new CSVReader();
            DSDataTable comparedata = reader.ReadDSDataTable(comparefileName, 10, false);

            int idx = 0;
            int i_1 = 0;
            int i_0 = 0;

            if (!comparedata.ColumnNames.Contains(indexLabel)
                || !comparedata.ColumnNames.Contains(exLabel)
                || !Data.ColumnNames.Contains(indexLabel))
            {
                Accuracy = -1;
            }
            else
            {
                idx = 0;
                List<List<string>> comprows = comparedata.Rows.ToList();

                foreach (List<string> row in Data.Rows)
                {
                    // Finds the first remaining reference row whose indexLabel cell equals this
                    // row's, using ordinal string equality.
                    idx = comprows.FindIndex(c => c.ElementAtOrDefault(comparedata.GetColumnIndex(indexLabel)) == row.ElementAtOrDefault(Data.GetColumnIndex(indexLabel)));

                    if (idx >= 0)
                    {
                        double checkvalue = Convert.ToDouble(comprows.ElementAtOrDefault(idx).ElementAtOrDefault(comparedata.GetColumnIndex(exLabel)));
                        double evalue = Convert.ToDouble(row.ElementAtOrDefault(Data.GetColumnIndex(SCOREDLABEL)));

                        if (checkvalue > 0 && evalue > 0)
                        {
                            i_1++;
                        }
                        else if (checkvalue <= 0 && evalue <= 0)
                        {
                            i_0++;
                        }
                        // Removing the matched row keeps pairs one-to-one when keys repeat.
                        comprows.RemoveAt(idx);
                    }
                }
                // Divides by all reference rows, so unmatched ones count as misses: 5 reference
                // rows with 4 agreeing pairs gives 0.8.
                Accuracy = (double)(i_1 + i_0) / comparedata.RowCnt;
            }
        }

        public override void Read()
        {
            if (System.IO.File.Exists(FileName))
            {
                Data = new DSDataTable();

                using (StreamReader sr = new StreamReader(FileName))
                {
                    List<string> slist = sr.ReadLine().Split(',').ToList();
                    int index = slist.IndexOf(SCOREDLABEL);
                    // Everything after ScoredLabel is left out of the table.
                    Data.SetHeader(slist.Take(index + 1));
                    // Date and Version are looked up across the whole header line, table columns
                    // included.
                    DateTime = Convert.ToDateTime(slist[slist.IndexOf("Date") + 1]);
                    Version = slist[slist.IndexOf("Version") + 1];
                    int i = 1;
                    while (sr.Peek() > 0)
                    {
                        List<string> line = sr.ReadLine().Split(',').ToList();

                        // Fields to the right of ScoredLabel in data rows are discarded.
                        Data.AddValues(line.Take(index + 1));

                        i++;
                    }
                }
            }
        }

        public override void Write()
        {
            // A bare file name has an empty directory part, so no directory is created.
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(FileName)) && !System.IO.Directory.Exists(Path.GetDirectoryName(FileName)))
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            }

            List<string> stringList = new List<string>();
            StringBuilder sb = new StringBuilder();

            foreach (string columnname in Data.ColumnNames)
            {
                sb.Append(string.Format("{0},", columnname));
            }

            sb.Append(string.Format(FORMAT, "Date", DateTime, "Version", Version));

            stringList.Add(sb.ToString());

            int i = 0;

            foreach (List<string> row in Data.Rows)
            {
                sb.Clear();
                foreach (string columnname in Data.ColumnNames)
                {
                    sb.Append(string.Format("{0},", row.ElementAtOrDefault(Data.GetColumnIndex(columnname))));
                }

                stringList.Add(sb.ToString());

                i++;
            }

            TxtWriter writer = new TxtWriter();

            writer.Write(FileName, stringList, false, 10);
        }

        public override void CalSumDiffAvg(string comparefileName, string indexLabel, string exLabel)
        {
            // Callers get NotSupportedException, and SumDiffAvg keeps its previous value.
            throw new NotSupportedException();
        }
    }
}
