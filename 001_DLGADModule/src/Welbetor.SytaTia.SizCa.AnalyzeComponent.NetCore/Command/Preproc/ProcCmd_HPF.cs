/*
 * Standardizes each numeric column against a sliding window of its own recent values, entirely
 * in-process, and writes the result as CSV to OutputFileName. For each row, a column's value joins
 * a per-column queue. Once the queue holds cnt values, the output is that value standardized
 * against the window's mean and population standard deviation, and the oldest value is then
 * dropped. Label and non-numeric columns are copied unchanged, rows before the window first fills
 * are not written, and any exception becomes ProcessExitCodeIsNot0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;

public class ProcCmd_HPF : ProcCmd
{
    //high pass filterでどの程度移動平均をとるか
    private uint cnt = 10u;

    public ProcCmd_HPF()
    {
        Version = "1.0.0.0";
        CmdType = CommandType.HPF_F;
    }

    /// <summary>
    /// _size replaces the default window length of 10.
    /// </summary>
    public ProcCmd_HPF(uint _size)
    {
        Version = "1.0.0.0";
        cnt = _size;
        CmdType = CommandType.HPF_F;
    }

    /// <summary>
    /// isDllExecute is ignored here because no external tool is run.
    /// </summary>
    public override ReturnCode DoWork(bool isDllExecute = false)
    {
        ReturnCode res = ReturnCode.UnknownError;
        try
        {
            //ファイル読み込み
            SizCaDataTable dtIn = new SizCaDataTable();
            dtIn.FullFilePath = InputFileName;
            string errmsg = "";
            dtIn.ReadFile(ref errmsg);

            // 出力ファイルの初期化
            {
                SizCaDataTable tmpdtOut = new SizCaDataTable();
                tmpdtOut.FullFilePath = OutputFileName;
                tmpdtOut.SetHeader(dtIn.ColumnNames, true);
            }

            // Columns named by the default index and classification labels are left unfiltered,
            // regardless of this command's IndexLabel and ExLabel.
            var target = dtIn.ColumnNames.Where(x => x != DefineString.DEFAULT_INDEXLABEL && x != DefineString.DEFAULT_CLASSIFICATION_EXLABEL);

            //カラム順序取得
            Dictionary<string, int> columnIndexDictionary = new Dictionary<string, int>();
            foreach (var column in dtIn.ColumnNames)
            {
                columnIndexDictionary.Add(column, dtIn.GetColumnIndex(column));
            }


            //各カラムの現在値とcnt個前までの値を比較するための計算用
            var dictionary = new Dictionary<string, Queue<double>>();

            var checker = new DataChecker();

            // A column counts as numeric only if its value in the first row is a double; later
            // rows are not checked.
            foreach (string column in dtIn.ColumnNames)
            {
                if (dtIn.GetRowValue(0)[column].GetType() == typeof(double))
                {
                    dictionary.Add(column, new Queue<double>());
                }
            }

            System.Collections.Generic.List<string> OutValues = new List<string>();
            int cntCheck = 0;

            foreach (var arrayColumns in dtIn.Rows)
            {
                cntCheck++;

                StringBuilder lineText = new StringBuilder();
                foreach (var column in dtIn.ColumnNames)
                {
                    if (target.Contains(column))
                    {
                        if (dtIn.GetRowValue(0)[column].GetType() == typeof(double))
                        {
                            dictionary[column].Enqueue(Convert.ToDouble(arrayColumns.ElementAtOrDefault(dtIn.GetColumnIndex(column))));
                            // Example with cnt 10: the first output appears on row 10 and uses
                            // rows 1 to 10. The dequeue then leaves 9 values, so each later row
                            // again covers exactly the last 10. With cnt 0 or 1 the window holds
                            // only the current value, which equals its own mean, so every output
                            // is 0.
                            if (dictionary[column].Count >= cnt)
                            {
                                double avg = dictionary[column].Average();
                                double stdevp = CommonFunc.Stdevp(dictionary[column]);

                                double a = Convert.ToDouble(arrayColumns.ElementAtOrDefault(dtIn.GetColumnIndex(column)));
                                double c = 0.0;

                                // A value within 1e-8 of the mean, or a window with zero spread,
                                // outputs 0 instead of calling Std.
                                if (Math.Abs(a - avg) > 1E-08 && stdevp != 0)
                                {
                                    c = CommonFunc.Std(Convert.ToDouble(arrayColumns.ElementAtOrDefault(dtIn.GetColumnIndex(column))), avg, stdevp);
                                }

                                lineText.Append(string.Format("{0},", c.ToString()));
                                //先頭のデータを除外
                                dictionary[column].Dequeue();
                            }
                        }
                        else
                        {
                            if (cntCheck >= cnt)
                            {
                                lineText.Append(string.Format("{0},", arrayColumns.ElementAtOrDefault(dtIn.GetColumnIndex(column))));
                            }
                        }
                    }
                    else
                    {
                        if (cntCheck >= cnt)
                        {
                            lineText.Append(string.Format("{0},", arrayColumns.ElementAtOrDefault(dtIn.GetColumnIndex(column))));
                        }
                    }
                }

                // This uses the same threshold the queues reach, so every written line has one
                // field per column; 100 input rows with cnt 10 give 91 data lines.
                if (cntCheck >= cnt)
                {
                    lineText.Remove(lineText.Length - 1, 1);
                    OutValues.Add(lineText.ToString());
                }
            }

            res = ReturnCode.Success;
            TxtWriter writer = new TxtWriter();
            StringBuilder tmpheader = new StringBuilder();
            dtIn.ColumnNames.ToList().ForEach(c =>
            {
                tmpheader.Append(string.Format("{0},", c));
            });
            tmpheader.Remove(tmpheader.Length - 1, 1);
            // The header is built from all column names in order and becomes the first line.
            OutValues.Insert(0, tmpheader.ToString());
            writer.Write(OutputFileName, OutValues, false, 5);
        }
        catch (Exception)
        {
            res = ReturnCode.ProcessExitCodeIsNot0;
        }

        return res;
    }
}
