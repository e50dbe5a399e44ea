/*
 * Saves and loads a table of numeric SVR predictions as CSV-style text. The header line holds Date
 * and Version, and six lines of model settings sit to the right of the data columns. Write builds
 * every line itself, and Read parses them back by fixed line position and label. Compare stores a
 * root-mean-square error between ScoredLabel and an expected column of a second CSV in Accuracy.
 * CalSumDiffAvg stores the mean absolute difference.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using System.IO;


namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{

    public class SVROutput : OutputOperator
    {
        /// <summary>
        /// Marks the last data column: Read treats cells up to and including it as table data and
        /// the rest as settings cells. Compare and CalSumDiffAvg take predictions from this column.
        /// </summary>
        public static readonly string SCOREDLABEL = "ScoredLabel";

        /// <summary>
        /// Because each data cell is written as "value,", the two leading commas put two empty
        /// cells between the data and the first label, as in "A,B,,,Date,...".
        /// </summary>
        private string FORMAT = ",,{0},{1},{2},{3},{4},{5},{6},{7}";

        public SVROutput()
        {
            Type = OutputType.SVM;
        }

        #region 学習モデル用パラメータ

        /// <summary>
        /// Written verbatim into the settings cells and read back as strings; the two file-name
        /// settings keep only the file name part when written.
        /// </summary>
        public string TrainFileName { get; set; }
        public string EvaluationFileName { get; set; }
        public string SVMType { get; set; }
        public string KernelType { get; set; }
        public string C { get; set; }
        public string Gamma { get; set; }
        public string Nu { get; set; }
        public string Eps { get; set; }
        public string Coef { get; set; }
        public string Degree { get; set; }
        public string NSV { get; set; }
        public string Rho { get; set; }
        public string Margin { get; set; }

        #endregion

        /// <summary>
        /// Creates a missing directory for FileName first. It then writes the header and one line
        /// per row, with a settings pair on rows 0 to 5 (Train, Guess, Type/Kernel, C/gamma/nu/eps,
        /// coef/degree, nSV/rho/Margin). With fewer than six rows, filler lines of " ," cells carry
        /// the remaining settings, so all six always appear. Read relies on this order.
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
            strOut.Append(string.Format(FORMAT, "Date", DateTime,"Version", Version,"", "", "", ""));
            strlist.Add(strOut.ToString());
            int rowID = 0;
            
            // data
            foreach (var row in Data.Rows)
            {
                strOut.Clear();
                foreach (var columnName in Data.ColumnNames)
                {
                    // ElementAtOrDefault returns the element default for a row shorter than the
                    // header rather than throwing.
                    strOut.Append(string.Format("{0},", row.ElementAtOrDefault(Data.GetColumnIndex(columnName))));
                }

                if (rowID == 0)
                {
                    strOut.Append(string.Format(FORMAT, "Train", Path.GetFileName(TrainFileName), "", "", "", "", "", ""));
                }
                else if (rowID == 1)
                {
                    strOut.Append(string.Format(FORMAT, "Guess", Path.GetFileName(EvaluationFileName), "", "", "", "", "", ""));
                }
                else if (rowID == 2)
                {
                    strOut.Append(string.Format(FORMAT, "Type", SVMType, "Kernel", KernelType, "", "", "", ""));
                }
                else if (rowID == 3)
                {
                    strOut.Append(string.Format(FORMAT, "C", C, "gamma", Gamma, "nu", Nu, "eps", Eps));
                }
                else if (rowID == 4)
                {
                    strOut.Append(string.Format(FORMAT, "coef", Coef, "degree", Degree, "", "", "", ""));
                }
                else if (rowID == 5)
                {
                    strOut.Append(string.Format(FORMAT, "nSV", NSV, "rho", Rho, "Margin", Margin, "", ""));
                }

                strlist.Add(strOut.ToString());


                ++rowID;
            }
            // fill dummy 6 rows
            if (Data.RowCnt < 6)
            {
                // rowID starts at the data row count, so with four rows only the coef/degree and
                // nSV/rho/Margin filler lines are added.
                for (; rowID < 6; ++rowID)
                {
                    strOut.Clear();
                    for (int j = Data.ColumnNames.Count(); j > 0; --j)
                    {
                        strOut.Append(" ,");
                    }

                    if (rowID == 0)
                    {
                        strOut.Append(string.Format(FORMAT, "Train", Path.GetFileName(TrainFileName), "", "", "", "", "", ""));
                    }
                    else if (rowID == 1)
                    {
                        strOut.Append(string.Format(FORMAT, "Guess", Path.GetFileName(EvaluationFileName), "", "", "", "", "", ""));
                    }
                    else if (rowID == 2)
                    {
                        strOut.Append(string.Format(FORMAT, "Type", SVMType, "Kernel", KernelType, "", "", "", ""));
                    }
                    else if (rowID == 3)
                    {
                        strOut.Append(string.Format(FORMAT, "C", C, "gamma", Gamma, "nu", Nu, "eps", Eps));
                    }
                    else if (rowID == 4)
                    {
                        strOut.Append(string.Format(FORMAT, "coef", Coef, "degree", Degree, "", "", "", ""));
                    }
                    else if (rowID == 5)
                    {
                        strOut.Append(string.Format(FORMAT, "nSV", NSV, "rho", Rho, "Margin", Margin, "", ""));
                    }

                    strlist.Add(strOut.ToString());
                }
            }

            TxtWriter txtWriter = new TxtWriter();
            txtWriter.Write(FileName, strlist, false, 10);
        }

        /// <summary>
        /// Does nothing when the file is missing. Otherwise the header columns through ScoredLabel
        /// become a new Data table, and Date and Version are read from the cell after each label.
        /// An empty file makes Split throw on the null from FirstOrDefault.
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
                // header
                var columnNames = strlist.FirstOrDefault().Split(',').ToList();
                var scoredLabelIndex = columnNames.IndexOf(SCOREDLABEL);
                Data.SetHeader(columnNames.Take(scoredLabelIndex + 1));
                // Starting at ScoredLabel limits label searches to the settings cells, so a data
                // column can never be matched.
                var taillist = columnNames.Skip(scoredLabelIndex).ToList();
                // Convert.ToDateTime uses the current culture, as string.Format did when Write
                // produced the text.
                DateTime = Convert.ToDateTime( taillist[taillist.IndexOf("Date") + 1]);
                Version = taillist[taillist.IndexOf("Version") + 1];
                // rowCnt 1 is the first line after the header, matching rowID 0 in Write. Filler
                // lines still supply their settings even though they add no data.
                int rowCnt = 1;
                for (int i = 1; i < strlist.Count; i++)
                {
                    var fieldValues = strlist[i].Split(',').ToList();
                    // 6行に満たないときの埋め行はデータにしない
                    if (!fieldValues.Take(scoredLabelIndex + 1).All(string.IsNullOrWhiteSpace))
                    {
                        Data.AddValues(fieldValues.Take(scoredLabelIndex + 1).ToArray());
                    }
                    var para = fieldValues.Skip(scoredLabelIndex).ToList();
                    switch (rowCnt)
                    {
                        case 1:
                            TrainFileName = para[para.IndexOf("Train") + 1];
                            break;
                        case 2:
                            EvaluationFileName = para[para.IndexOf("Guess") + 1];
                            break;
                        case 3:
                            SVMType = para[para.IndexOf("Type") + 1];
                            KernelType = para[para.IndexOf("Kernel") + 1];
                            break;
                        case 4:
                            C = para[para.IndexOf("C") + 1];
                            Gamma = para[para.IndexOf("gamma") + 1];
                            Nu = para[para.IndexOf("nu") + 1];
                            Eps = para[para.IndexOf("eps") + 1];
                            break;
                        case 5:
                            Coef = para[para.IndexOf("coef") + 1];
                            Degree = para[para.IndexOf("degree") + 1];
                            break;
                        case 6:
                            NSV = para[para.IndexOf("nSV") + 1];
                            Rho = para[para.IndexOf("rho") + 1];
                            Margin = para[para.IndexOf("Margin") + 1];
                            break;
                        default:
                            break;

                    }
                    rowCnt++;
                    fieldValues.Clear();
                    fieldValues = null;
                }

                strlist = null;
            }
        }

        /// <summary>
        /// Sets Accuracy to -1 when a needed column is missing. Each Data row is paired with the
        /// first unused compared row that has the same index cell, and the squared difference
        /// between the expected value and ScoredLabel is summed. Removing the paired row keeps each
        /// compared row in use once.
        /// </summary>
        public override void Compare(string comparefileName, string indexLabel, string exLabel)
        {
            CSVReader reader = new CSVReader();
            DSDataTable comparedata = reader.ReadDSDataTable(comparefileName,10,false);
            if (!comparedata.ColumnNames.Contains(indexLabel) ||
                (!comparedata.ColumnNames.Contains(exLabel)) ||
                (!Data.ColumnNames.Contains(indexLabel)))
            {
                Accuracy = -1;
                return;
            }
            int idx = 0;
            var comprows = comparedata.Rows.ToList();
            double sumSq = 0;
            foreach (var row in Data.Rows)
            {
                idx = comprows.FindIndex(c => c.ElementAtOrDefault(comparedata.GetColumnIndex(indexLabel)) ==
                                         row.ElementAtOrDefault(Data.GetColumnIndex(indexLabel)));

                if (idx >= 0)
                {
                    var valCompare = Convert.ToDouble(comprows.ElementAtOrDefault(idx).ElementAtOrDefault(comparedata.GetColumnIndex(exLabel)));
                    var val = Convert.ToDouble(row.ElementAtOrDefault(Data.GetColumnIndex(SCOREDLABEL)));

                    sumSq += Math.Pow(valCompare - val, 2);
                    comprows.RemoveAt(idx);
                }
            }
            // Divides by every compared row, not just the paired ones. Two paired differences of 1
            // and 3 with 5 compared rows give sqrt(10 / 5), about 1.414. Lower is better here,
            // unlike the sign-match ratio of the SVM classes.
            Accuracy = Math.Sqrt(sumSq / comparedata.RowCnt);
        }

        /// <summary>
        /// Mean absolute difference over rows paired as in Compare; differences of 2 and 4 give 3.
        /// Missing columns or no pairs give -1.
        /// </summary>
        public override void CalSumDiffAvg(string comparefileName, string indexLabel, string exLabel)
        {
            CSVReader reader = new CSVReader();
            DSDataTable comparedata = reader.ReadDSDataTable(comparefileName,10,false);
            if (!comparedata.ColumnNames.Contains(indexLabel) ||
                (!comparedata.ColumnNames.Contains(exLabel)) ||
                (!Data.ColumnNames.Contains(indexLabel)))
            {
                SumDiffAvg = -1;
                return;
            }
            int idx = 0;
            var comprows = comparedata.Rows.ToList();
            var diffVals = new List<double>();
            foreach (var row in Data.Rows)
            {
                idx = comprows.FindIndex(c => c.ElementAtOrDefault(comparedata.GetColumnIndex(indexLabel)) ==
                                         row.ElementAtOrDefault(Data.GetColumnIndex(indexLabel)));

                if (idx >= 0)
                {
                    diffVals.Add(Math.Abs(Convert.ToDouble(comprows.ElementAtOrDefault(idx).ElementAtOrDefault(comparedata.GetColumnIndex(exLabel))) -
                                       Convert.ToDouble(row.ElementAtOrDefault(Data.GetColumnIndex(SCOREDLABEL)))));
                    comprows.RemoveAt(idx);
                }
            }
            SumDiffAvg = diffVals.Count > 0 ? diffVals.Average() : -1;
        }
    }
}
