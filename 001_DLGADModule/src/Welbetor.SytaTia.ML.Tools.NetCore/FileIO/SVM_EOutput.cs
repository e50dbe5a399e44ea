/*
 * Writes and reads a CSV-style data table ending at a ScoredLabel column. The header line carries
 * a date and version, but there is no settings block. Read keeps only cells through ScoredLabel
 * and skips blank filler lines, while Write pads the output to at least six data lines. Compare
 * scores sign agreement against a second CSV, and CalSumDiffAvg is not supported.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using System.IO;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{

    public class SVM_EOutput : OutputOperator
    {
        public static readonly string SCOREDLABEL = "ScoredLabel";

        /// <summary>
        /// Used only for the header line; the two leading commas leave two empty cells between the
        /// last data column and the Date label.
        /// </summary>
        private string FORMAT = ",,{0},{1},{2},{3},{4},{5},{6},{7}";

        public SVM_EOutput()
        {
            Type = OutputType.SVM_E;
        }


        /// <summary>
        /// Each Data row is paired with the first unused compared row that has an equal index cell.
        /// A pair is a match when the expected value and ScoredLabel share a sign (both above zero,
        /// or both zero or below). The count is divided by all compared rows, so 2 matches out of 5
        /// compared rows give 0.4. Missing columns give -1.
        /// </summary>
        public override void Compare(string comparefileName, string indexLabel, string exLabel)
        {
            CSVReader reader = new CSVReader();
            DSDataTable comparedata = reader.ReadDSDataTable(comparefileName,10,false);
            int positiveMatchCnt = 0;
            int negativeMatchCnt = 0;
            if (!comparedata.ColumnNames.Contains(indexLabel) ||
                (!comparedata.ColumnNames.Contains(exLabel)) ||
                (!Data.ColumnNames.Contains(indexLabel)))
            {
                Accuracy = -1;
                return;
            }
            int idx = 0;
            var comprows = comparedata.Rows.ToList();

            foreach (var row in Data.Rows)
            {
                idx = comprows.FindIndex(c => c.ElementAtOrDefault(comparedata.GetColumnIndex(indexLabel)) ==
                                         row.ElementAtOrDefault(Data.GetColumnIndex(indexLabel)));

                if (idx >= 0)
                {
                    var valCompare = Convert.ToDouble(comprows.ElementAtOrDefault(idx).ElementAtOrDefault(comparedata.GetColumnIndex(exLabel)));
                    var val = Convert.ToDouble(row.ElementAtOrDefault(Data.GetColumnIndex(SCOREDLABEL)));
                    if (valCompare > 0 && val > 0)
                    {
                        positiveMatchCnt++;
                    }
                    else if (valCompare <= 0 && val <= 0)
                    {
                        negativeMatchCnt++;
                    }
                    comprows.RemoveAt(idx);
                }
            }
            Accuracy = (double)(positiveMatchCnt + negativeMatchCnt) / comparedata.RowCnt;
        }

        public override void CalSumDiffAvg(string comparefileName, string indexLabel, string exLabel)
        {
            // Always throws, so callers must not request the mean difference for this output type.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the table is restored; the Date and Version cells on the header line are not read
        /// back. Data is replaced only when the file exists, and an empty file makes Split throw on
        /// the null from FirstOrDefault.
        /// </summary>
        public override void Read()
        {
            if (File.Exists(FileName))
            {
                Data = new DSDataTable();

                List<string> strlist = new List<string>();
                using (StreamReader sr = new StreamReader(FileName))
                {
                    while (sr.Peek() > 0)
                    {
                        strlist.Add(sr.ReadLine());
                    }
                }
                var columnNames = strlist.FirstOrDefault().Split(',').ToList();
                var scoredLabelIndex = columnNames.IndexOf(SCOREDLABEL);
                // Cells after ScoredLabel, which hold the Date and Version labels and values, are
                // left out of the header.
                Data.SetHeader(columnNames.Take(scoredLabelIndex + 1));
                for (int i = 1; i < strlist.Count; i++)
                {
                    var fieldValues = strlist[i].Split(',').ToList();
                    // 6行に満たないときの埋め行はデータにしない
                    if (!fieldValues.Take(scoredLabelIndex + 1).All(string.IsNullOrWhiteSpace))
                    {
                        Data.AddValues(fieldValues.Take(scoredLabelIndex + 1).ToArray());
                    }
                }

                strlist = null;
            }
        }

        /// <summary>
        /// Creates a missing target directory, then writes the header and one line per row. With
        /// fewer than six rows, lines of " ," cells bring the data lines up to six; Read drops
        /// these lines again.
        /// </summary>
        public override void Write()
        {
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(FileName)) && !Directory.Exists(Path.GetDirectoryName(FileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            }
            // csv format
            List<string> strlist = new List<string>();
            var strOut = new StringBuilder();
            // header
            foreach (var columnName in Data.ColumnNames)
            {
                strOut.Append(string.Format("{0},", columnName));
            }
            strOut.Append(string.Format(FORMAT, "Date", DateTime,"Version", Version,"","" ,"","" ));
            strlist.Add(strOut.ToString());
            // data
            int rowID = 0;
            foreach (var row in Data.Rows)
            {
                strOut.Clear();
                foreach (var columnName in Data.ColumnNames)
                {
                    strOut.Append(string.Format("{0},", row.ElementAtOrDefault(Data.GetColumnIndex(columnName))));
                }
                strlist.Add(strOut.ToString());
                ++rowID;
            }
            // fill dummy 6 rows
            if (Data.RowCnt < 6)
            {
                // rowID continues from the number of data rows, so three rows add three filler
                // lines.
                for (; rowID < 6; ++rowID)
                {
                    strOut.Clear();
                    for (int j = Data.ColumnNames.Count(); j > 0; --j)
                    {
                        strOut.Append(" ,");
                    }
                    strlist.Add(strOut.ToString());
                }
            }

            TxtWriter txtWriter = new TxtWriter();
            txtWriter.Write(FileName, strlist, false, 10);
        }
    }
}
