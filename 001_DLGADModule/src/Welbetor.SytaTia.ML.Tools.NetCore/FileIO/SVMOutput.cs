/*
 * Serializes a table of SVM classification results to CSV-style text in a file or a string, and
 * reads it back. Each output has a header line with a date and version, plus six lines of model
 * settings placed to the right of the data columns. WriteParameter builds the lines that Write and
 * WriteMemory emit. The private Read(List<string>) parses lines that Read and ReadMemory collect
 * from a file or a string. Compare and CalSumDiffAvg load a second CSV, pair its rows with Data
 * rows by an index column, and score the ScoredLabel column against an expected column.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using System.IO;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class SVMOutput : OutputOperator
    {
        /// <summary>
        /// Column that ends the data part of every line: Read keeps cells up to and including it as
        /// table data and searches for settings labels only from it onward. Both scoring methods
        /// also read predictions from this column.
        /// </summary>
        public static readonly string SCOREDLABEL = "ScoredLabel";

        /// <summary>
        /// Each data cell is written as "value,", so the two leading commas leave two empty cells
        /// between the last data column and the first label. With columns A and B the header reads
        /// "A,B,,,Date,...".
        /// </summary>
        private string FORMAT = ",,{0},{1},{2},{3},{4},{5},{6},{7}";

        public SVMOutput()
        {
            Type = OutputType.SVM;
        }

        #region 学習モデル用パラメータ

        /// <summary>
        /// These settings are copied verbatim into the label/value cells of the six lines after the
        /// header and read back as strings. TrainFileName and EvaluationFileName lose any directory
        /// part through Path.GetFileName when written.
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
        /// When FileName has a directory part that does not exist yet, it is created before
        /// writing; a bare file name skips this step.
        /// </summary>
        public override void Write()
        {

            if (!string.IsNullOrEmpty(Path.GetDirectoryName(FileName)) && !Directory.Exists(Path.GetDirectoryName(FileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            }
            var strings = WriteParameter();
            TxtWriter txtWriter = new TxtWriter();
            txtWriter.Write(FileName, strings, false, 10);
        }

        /// <summary>
        /// Produces the same lines as Write and hands them to TxtWriter.WriteMemory, which fills
        /// strOut and supplies the return value.
        /// </summary>
        public virtual bool WriteMemory(ref string strOut)
        {
           var strings = WriteParameter();
            TxtWriter txtWriter = new TxtWriter();
            return  txtWriter.WriteMemory(strings, ref strOut);
        }
        /// <summary>
        /// Builds the header line, one line per data row, then filler lines so that all six
        /// settings lines always exist. The settings sit on data rows 0 to 5 in a fixed order:
        /// Train, Guess, Type/Kernel, C/gamma/nu/eps, coef/degree, nSV/rho/Margin. Rows after the
        /// sixth carry only data cells. Read depends on this order.
        /// </summary>
        private List<string> WriteParameter()
        {
            List<string> strings = new List<string>();
            // csv format
            var output = new StringBuilder();

            // header
            foreach (var columnName in Data.ColumnNames)
            {
                output.Append(string.Format("{0},", columnName));
            }
            // DateTime and Version come from the base class; the four empty arguments leave the
            // remaining label slots blank.
            output.Append(string.Format(FORMAT, "Date", DateTime, "Version", Version, "", "", "", ""));
            strings.Add(output.ToString());
            int rowID = 0;

            // data
            foreach (var row in Data.Rows)
            {
                output.Clear();
                foreach (var columnName in Data.ColumnNames)
                {
                    // Cells are looked up by column name. ElementAtOrDefault yields the element
                    // default instead of throwing for a row shorter than the header.
                    output.Append(string.Format("{0},", row.ElementAtOrDefault(Data.GetColumnIndex(columnName))));
                }

                // rowID counts data rows from zero and selects which settings pair, if any, is
                // appended to this line.
                if (rowID == 0)
                {
                    output.Append(string.Format(FORMAT, "Train", Path.GetFileName(TrainFileName), "", "", "", "", "", ""));
                }
                else if (rowID == 1)
                {
                    output.Append(string.Format(FORMAT, "Guess", Path.GetFileName(EvaluationFileName), "", "", "", "", "", ""));
                }
                else if (rowID == 2)
                {
                    output.Append(string.Format(FORMAT, "Type", SVMType, "Kernel", KernelType, "", "", "", ""));
                }
                else if (rowID == 3)
                {
                    output.Append(string.Format(FORMAT, "C", C, "gamma", Gamma, "nu", Nu, "eps", Eps));
                }
                else if (rowID == 4)
                {
                    output.Append(string.Format(FORMAT, "coef", Coef, "degree", Degree, "", "", "", ""));
                }
                else if (rowID == 5)
                {
                    output.Append(string.Format(FORMAT, "nSV", NSV, "rho", Rho, "Margin", Margin, "", ""));
                }

                strings.Add(output.ToString());


                ++rowID;
            }
            // fill dummy 6 rows
            if (Data.RowCnt < 6)
            {
                // rowID continues from the data row count. With two data rows, only filler rows 2
                // to 5 are added, carrying Type/Kernel through nSV/rho/Margin.
                for (; rowID < 6; ++rowID)
                {
                    output.Clear();
                    // One " ," per column keeps a filler line as wide as a data line, so the
                    // settings cells land in the same positions. Read treats these whitespace-only
                    // cells as padding.
                    for (int j = Data.ColumnNames.Count(); j > 0; --j)
                    {
                        output.Append(" ,");
                    }

                    if (rowID == 0)
                    {
                        output.Append(string.Format(FORMAT, "Train", Path.GetFileName(TrainFileName), "", "", "", "", "", ""));
                    }
                    else if (rowID == 1)
                    {
                        output.Append(string.Format(FORMAT, "Guess", Path.GetFileName(EvaluationFileName), "", "", "", "", "", ""));
                    }
                    else if (rowID == 2)
                    {
                        output.Append(string.Format(FORMAT, "Type", SVMType, "Kernel", KernelType, "", "", "", ""));
                    }
                    else if (rowID == 3)
                    {
                        output.Append(string.Format(FORMAT, "C", C, "gamma", Gamma, "nu", Nu, "eps", Eps));
                    }
                    else if (rowID == 4)
                    {
                        output.Append(string.Format(FORMAT, "coef", Coef, "degree", Degree, "", "", "", ""));
                    }
                    else if (rowID == 5)
                    {
                        output.Append(string.Format(FORMAT, "nSV", NSV, "rho", Rho, "Margin", Margin, "", ""));
                    }

                    strings.Add(output.ToString());
                }
            }

            return strings;
        }


        private void Read(List<string> strlist)
        {
            // header
            var columnNames = strlist.FirstOrDefault().Split(',').ToList();
            var scoredLabelIndex = columnNames.IndexOf(SCOREDLABEL);
            Data = new DSDataTable();
            Data.SetHeader(columnNames.Take(scoredLabelIndex + 1));
            // Skip starts at the ScoredLabel cell itself, so label lookups search only the
            // settings cells and never the data columns before it.
            var taillist = columnNames.Skip(scoredLabelIndex).ToList();
            // Convert.ToDateTime parses with the current culture, as string.Format used it when
            // writing. Text written under one culture's date format may not parse under another.
            DateTime = Convert.ToDateTime(taillist[taillist.IndexOf("Date") + 1]);
            Version = taillist[taillist.IndexOf("Version") + 1];

            // rowCnt is 1 for the first line after the header, which matches rowID 0 in
            // WriteParameter.
            int rowCnt = 1;
            for (int i = 1; i < strlist.Count; i++)
            {
                var fieldValues = strlist[i].Split(',').ToList();
                // 6行に満たないときの埋め行はデータにしない
                if (!fieldValues.Take(scoredLabelIndex + 1).All(string.IsNullOrWhiteSpace))
                {
                    // Only cells through ScoredLabel go into Data; the settings cells are handled
                    // by the switch below.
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
            }


        }

        /// <summary>
        /// Lines are collected while Peek reports a next character. A missing file leaves Data and
        /// the settings unchanged.
        /// </summary>
        public override void Read()
        {
            if (File.Exists(FileName))
            {
                var strlist = new List<string>();
                using (StreamReader sr = new StreamReader(FileName))
                {
                    while (sr.Peek() > 0)
                    {
                        strlist.Add(sr.ReadLine());
                    }
                    Read(strlist);
                }
            }
        }

        /// <summary>
        /// The string is encoded as UTF-8 and read back through a StreamReader, so its lines split
        /// the same way a file's would.
        /// </summary>
        public virtual void ReadMemory(string inStr)
        {
            var strlist = new List<string>();
            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(inStr)))
            {

                using (StreamReader sr = new StreamReader(memoryStream))
                {
                    while (sr.Peek() > 0)
                    {
                        strlist.Add(sr.ReadLine());
                    }
                    Read(strlist);
                }
            }
        }

        

        /// <summary>
        /// Sets Accuracy to -1 when indexLabel is missing from either table or exLabel is missing
        /// from the compared file. Otherwise each Data row is paired with the first unused compared
        /// row whose index cell equals its own. A pair counts as a match when the expected value
        /// and ScoredLabel are both above zero, or both zero or below. Removing the paired row lets
        /// duplicate index values pair off one by one.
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
            // The divisor is every compared row, so unpaired rows count as misses. With 4 compared
            // rows, 3 paired and 2 agreeing in sign, Accuracy is 0.5. With no compared rows the
            // result is 0 divided by 0, which is NaN.
            Accuracy = (double)(positiveMatchCnt + negativeMatchCnt) / comparedata.RowCnt;
        }

        /// <summary>
        /// Mean absolute difference between the expected column and ScoredLabel over rows paired as
        /// in Compare; differences of 0.5 and 1.5 give 1.0. Missing columns or no pairs give -1.
        /// </summary>
        public override void CalSumDiffAvg(string comparefileName, string indexLabel, string exLabel)
        {
            CSVReader reader = new CSVReader();
            DSDataTable comparedata = reader.ReadDSDataTable(comparefileName, 10, false);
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
