/*
 * Reads and writes a comma-separated result table whose data columns end at ScoredLabel, with
 * metadata fields to the right of the table, and scores that table against a reference CSV. Write
 * puts Date and Version after the header, then tags the first four data rows with Train, Guess,
 * Mean and Vector entries. Read parses the same layout back into Data and the properties. Compare
 * and CalSumDiffAvg pair rows of Data with reference rows by a shared key column and store
 * Accuracy or SumDiffAvg. FileName must be set first, and Data must be filled before Write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class LDAOutput : OutputOperator
    {
        public static readonly string SCOREDLABEL = "ScoredLabel";
        /// <summary>
        /// Each metadata suffix starts with ",," so, after the row's own trailing comma, one empty
        /// column sits between table and label; e.g. header A,ScoredLabel becomes
        /// A,ScoredLabel,,,Date,&lt;time&gt;,Version,&lt;version&gt;.
        /// </summary>
        private string FORMAT = ",,{0},{1},{2},{3}";

        public LDAOutput()
        {
            Type = OutputType.LDA;
        }

        public string TrainFileName
        {
            get;
            set;
        }

        public string EvaluationFileName
        {
            get;
            set;
        }

        public double[] Means
        {
            get;
            set;
        }

        public double[] Vector
        {
            get;
            set;
        }

        public override void Read()
        {
            // A missing file is not an error: Data and the properties keep their previous values.
            if (System.IO.File.Exists(FileName))
            {
                Data = new DSDataTable();

                using (StreamReader sr = new StreamReader(FileName))
                {
                    List<string> slist = sr.ReadLine().Split(',').ToList();
                    // Columns up to and including ScoredLabel form the table and everything after
                    // it is metadata, so ScoredLabel has to be the last data column for a written
                    // file to read back with all its columns.
                    int index = slist.IndexOf(SCOREDLABEL);
                    Data.SetHeader(slist.Take(index + 1));
                    // The label search starts at ScoredLabel so that a table cell equal to "Date"
                    // or "Version" is not taken for the label; in the example header, Skip gives
                    // ScoredLabel,,,Date,<time>,... and IndexOf("Date")+1 points at the time.
                    List<string> detailSlist = slist.Skip(index).ToList();
                    // Parsed with the current culture, the same culture string.Format uses when
                    // Write puts DateTime into the header.
                    DateTime = Convert.ToDateTime(
                        detailSlist[detailSlist.IndexOf("Date") + 1]);
                    Version = detailSlist[detailSlist.IndexOf("Version") + 1];
                    // i counts data rows from 1, so Read's rows 1 to 4 are Write's rows 0 to 3,
                    // which carry Train, Guess, Mean and Vector.
                    int i = 1;
                    // Peek returns -1 at end of stream, which ends the loop.
                    while (sr.Peek() > 0)
                    {
                        List<string> line = sr.ReadLine().Split(',').ToList();

                        Data.AddValues(line.Take(index + 1));
                        List<string> detailLine = line.Skip(index).ToList();
                        if (i == 1)
                        {
                            TrainFileName = detailLine[detailLine.IndexOf("Train") + 1];
                        }
                        else if (i == 2)
                        {
                            EvaluationFileName = detailLine[detailLine.IndexOf("Guess") + 1];
                        }
                        else if (i == 3)
                        {
                            string str_mean = detailLine[detailLine.IndexOf("Mean") + 1];
                            // Numbers are tab-separated because comma is the field separator, and
                            // the invariant culture keeps "." as the decimal point, matching
                            // Write.
                            Means = str_mean.Split('\t').Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
                        }
                        else if (i == 4)
                        {
                            string str_vector = detailLine[detailLine.IndexOf("Vector") + 1];
                            Vector = str_vector.Split('\t').Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
                        }

                        i++;
                    }
                }
            }
        }

        public override void Write()
        {
            // GetDirectoryName is empty for a bare file name; then nothing is created and the file
            // goes to the working directory.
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
                    // Cells are taken by column name; ElementAtOrDefault gives null for a short
                    // row, and string.Format writes that as an empty cell.
                    sb.Append(string.Format("{0},", row.ElementAtOrDefault(Data.GetColumnIndex(columnname))));
                }

                // Only the first four rows carry metadata, so with fewer rows the later items are
                // not written at all.
                if (i == 0)
                {
                    // Only the file-name part of the path is stored, so directories are lost on a
                    // round trip.
                    sb.Append(string.Format(FORMAT, "Train", Path.GetFileName(TrainFileName), "", ""));
                }
                else if (i == 1)
                {
                    sb.Append(string.Format(FORMAT, "Guess", Path.GetFileName(EvaluationFileName), "", ""));
                }
                else if (i == 2)
                {
                    StringBuilder sb_mean = new StringBuilder();
                    Means.ToList().ForEach(x => sb_mean.Append(string.Format(CultureInfo.InvariantCulture, "{0}\t", x)));
                    // Drops the trailing tab the loop leaves; e.g. Means {1.5, 2} becomes
                    // "1.5\t2".
                    sb_mean.Remove(sb_mean.Length - 1, 1);
                    sb.Append(string.Format(FORMAT, "Mean", sb_mean.ToString(), "", ""));
                }
                else if (i == 3)
                {
                    StringBuilder sb_vector = new StringBuilder();
                    Vector.ToList().ForEach(x => sb_vector.Append(string.Format(CultureInfo.InvariantCulture, "{0}\t", x)));
                    sb_vector.Remove(sb_vector.Length - 1, 1);
                    sb.Append(string.Format(FORMAT, "Vector", sb_vector.ToString(), "", ""));
                }

                stringList.Add(sb.ToString());

                i++;
            }

            TxtWriter writer = new TxtWriter();

            writer.Write(FileName, stringList, false, 10);
        }

        /// <summary>
        /// Each Data row is matched to the first remaining reference row with the same indexLabel
        /// value. A pair counts as correct when exLabel and ScoredLabel are both positive, or both
        /// zero or below. If a required column is missing, Accuracy becomes -1.
        /// </summary>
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

                        // Removing the matched reference row pairs duplicate keys one-to-one in
                        // file order, so the same reference row is not matched twice.
                        comprows.RemoveAt(idx);
                    }
                }

                // The denominator is the reference row count, so unmatched reference rows count as
                // misses; e.g. 4 reference rows, 3 matched and 2 of those agreeing in sign gives
                // 0.5.
                Accuracy = (double)(i_1 + i_0) / comparedata.RowCnt;
            }
        }

        /// <summary>
        /// Averages the absolute difference between exLabel and ScoredLabel over rows paired by
        /// indexLabel, as in Compare. -1 marks missing columns or no pairs; e.g. differences of 0.2
        /// and 0.4 give 0.3.
        /// </summary>
        public override void CalSumDiffAvg(string comparefileName, string indexLabel, string exLabel)
        {
            CSVReader reader = new CSVReader();
            DSDataTable comparedata = reader.ReadDSDataTable(comparefileName, 10, false);

            if (!comparedata.ColumnNames.Contains(indexLabel)
                || !comparedata.ColumnNames.Contains(exLabel)
                || !Data.ColumnNames.Contains(indexLabel))
            {
                SumDiffAvg = -1;
            }
            else
            {
                int idx = 0;

                List<List<string>> comprows = comparedata.Rows.ToList();
                List<double> resultList = new List<double>();

                foreach (List<string> row in Data.Rows)
                {
                    idx = comprows.FindIndex(c => c.ElementAtOrDefault(comparedata.GetColumnIndex(indexLabel)) == row.ElementAtOrDefault(Data.GetColumnIndex(indexLabel)));

                    if (idx >= 0)
                    {
                        resultList.Add(Math.Abs(Convert.ToDouble(comprows.ElementAtOrDefault(idx).ElementAtOrDefault(comparedata.GetColumnIndex(exLabel))) - Convert.ToDouble(row.ElementAtOrDefault(Data.GetColumnIndex(SCOREDLABEL)))));
                        comprows.RemoveAt(idx);
                    }
                }

                SumDiffAvg = resultList.Count > 0 ? resultList.Average() : -1;
            }
        }
    }
}
