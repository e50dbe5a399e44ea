/*
 * Computes a Pearson correlation matrix over the numeric columns of a CSV file and writes it as
 * another CSV. Main parses the arguments and then takes exactly one path: a property description
 * written as XML, a condition check written to a given file, a fixed -1 for the column request, or
 * the full calculation. Execute reuses CheckCondition by writing its verdict to a temporary
 * condition file and reading it back. The matrix is only computed and written when that file
 * reports 0, and the temporary file is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;


using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;

namespace Welbetor.SytaTia.ML.Tools.Cor.NetCore
{
    /// <summary>
    /// 相関係数
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Tool-specific option keys; the shared keys such as -ex, -index and -condition are
        /// appended by the factory, so every one of them is a key in cmd.Result.
        /// </summary>
        private static string CMD_IN = "-in";
        private static string CMD_OUT = "-out";

        /// <summary>
        /// 処理開始メソッド
        /// </summary>
        /// <param name="args"></param>
        public static int Main(string[] args)
        {
            // Parsing must happen before any lookup, because Result is only assigned by
            // ParseCmdLine.
            CmdLine.NetCore.CmdLine cmd = GetCmdLine();
            cmd.ParseCmdLine(args);

            // Echoes the raw arguments to the console, each followed by a space.
            StringBuilder sb = new StringBuilder();
            foreach (string arg in args)
            {
                sb.Append($"{arg} ");
            }
            Console.WriteLine(sb.ToString());

            // Branches are checked in a fixed order, so -getproperty wins over -condition, and
            // -condition wins over -getcolumn; an option given with no following value maps to
            // null and does not count as present.
            if(cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                XmlWriter writer = new XmlWriter();
                writer.Write(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
                return 0;
            }
            if(cmd.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
            }
            // The column request is not supported by this tool and always exits with -1.
            if (cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                return -1;
            }

            return Execute(cmd);
        }

        private static CmdLine.NetCore.CmdLine GetCmdLine()
        {
            return CmdLineFactory.GetCmdLineInstance(new string[]
            {
                CMD_IN,
                CMD_OUT,
            });
        }

        /// <summary>
        /// Builds the self-description returned for -getproperty: a root node with an input and an
        /// output CSV entry, followed by the shared basic entries from the factory.
        /// </summary>
        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory factory = new CmdPropertyFactory();
            CmdProperty property = factory.CreateRootCmdProperty("Correlation", "Data", "相関係数を計算");
            property.ChildItems.Add(factory.CreateCmdProperty("inputfile", CMD_IN, PropertyType.FILE_IN, "", "", true, false, ".csv"));
            property.ChildItems.Add(factory.CreateCmdProperty("outputfile", CMD_OUT, PropertyType.FILE_OUT, "", "", false, true, ".csv"));

            factory.GetBasicInfoCmdProperty().ForEach(x => property.ChildItems.Add(x));

            return property;
        }

        /// <summary>
        /// Reports failure through the return value and passes the text back through msg, which is
        /// set even when there is no error.
        /// </summary>
        private static bool IsErrorCmdLine(CmdLine.NetCore.CmdLine cmd, ref string msg)
        {
            bool iserror = false;

            StringBuilder sb = new StringBuilder();
            // File.Exists returns false for a null path, so a missing -in option also counts as an
            // error here.
            if(!File.Exists(cmd.Result[CMD_IN]))
            {
                iserror = true;
                sb.AppendLine("入力ファイルがありません");
            }

            msg = sb.ToString();
            return iserror;
        }

        /// <summary>
        /// Validates the arguments and a sample of the input, then always flushes a condition file
        /// holding the message list and a result code of 0 or -1. The same value is returned.
        /// </summary>
        private static int CheckCondition(CmdLine.NetCore.CmdLine cmd, string conditionfile)
        {
            int result = 0;
            ConditionFileWriter conditionwriter = new ConditionFileWriter(conditionfile);

            string str = "";
            // A missing input file ends the check early, because the CSV read below would need the
            // file.
            if (IsErrorCmdLine(cmd, ref str))
            {
                result = -1;
                conditionwriter.MsgList.Add(str);
                conditionwriter.Result = result;
                conditionwriter.Flush();
                return result;
            }

            str = "";
            CSVReader reader = new CSVReader();
            DSDataTable data = reader.ReadDSDataTable(cmd.Result[CMD_IN], 3);
            if (data.RowCnt > 0)
            {
                // The values of -ex and -index are each compared whole against the column names,
                // so each option excludes at most one exactly matching column; an absent option
                // contributes null, which no column name equals.
                string[] excludeColumn = { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                string[] featureColumns = data.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();
                // Any feature column that is neither numeric nor date-time, or that holds a value
                // that fails conversion, marks the input as unusable.
                if (ProcessFunc.IsErrorInputData(featureColumns, data, ref str))
                {
                    result = -1;
                    conditionwriter.MsgList.Add(str);
                }
            }
            else
            {
                result = -1;
                conditionwriter.MsgList.Add("入力ファイルにデータがありません");
            }

            conditionwriter.Result = result;
            conditionwriter.Flush();


            return result;
        }

        /// <summary>
        /// Runs the condition check through a uniquely named file in the work directory, then
        /// computes the matrix only when that check returned 0. Errors during the calculation are
        /// logged and turn the return code into -1. The condition file is deleted on every path
        /// that gets past the check.
        /// </summary>
        private static int Execute(CmdLine.NetCore.CmdLine cmd)
        {
            // 入力値のエラーチェック
            string conditionfilePath = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";
            CheckCondition(cmd, conditionfilePath);
            int retcode = 0;
            ConditionFileReader readercondition = new ConditionFileReader(conditionfilePath);
            readercondition.Read();
            retcode = readercondition.Result;
            if (retcode == 0)
            {
                try
                {
                    CSVReader reader = new CSVReader();
                    // Feature columns are chosen the same way as in CheckCondition, so both steps
                    // agree on which columns are in play.
                    DSDataTable data = reader.ReadDSDataTable(cmd.Result[CMD_IN], 10);
                    string[] excludeColumn = { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                    string[] featureColumns = data.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();

                    DataChecker checker = new DataChecker();

                    // カラム名を指定して、ColumnList?にds格納
                    Dictionary<string, List<double>> collist = new Dictionary<string, List<double>>();
                    foreach (string column in featureColumns)
                    {
                        // Column types are judged from the first row only; a column whose first
                        // value is not numeric is left out of the matrix entirely.
                        if (checker.GetDataType(data.GetRowValue(0)[column]) == typeof(double))
                        {
                            collist.Add(column, new List<double>());
                        }
                    }
                    foreach (List<string> row in data.Rows)
                    {
                        foreach (string columnName in featureColumns)
                        {
                            // Values that are not numeric in later rows are skipped per column, so
                            // columns can end up with different lengths.
                            if (collist.ContainsKey(columnName) && checker.GetDataType(row.ElementAtOrDefault(data.GetColumnIndex(columnName))) == typeof(double))
                            {
                                collist[columnName].Add(Convert.ToDouble(row.ElementAtOrDefault(data.GetColumnIndex(columnName))));
                            }
                        }
                    }
                    // 総データの平均リスト
                    Dictionary<string, double> avgList = new Dictionary<string, double>();
                    // 実測値-平均リスト
                    Dictionary<string, List<double>> avgdiffList = new Dictionary<string, List<double>>();
                    // 実測値の標準偏差
                    Dictionary<string, double> stdevList = new Dictionary<string, double>();

                    // The mean, the deviations from the mean and the population standard deviation
                    // are kept per column for the pairwise loop below.
                    foreach (string key in collist.Keys)
                    {
                        // 算術平均、実測値-平均、標準偏差
                        avgList.Add(key, collist[key].Average());
                        avgdiffList.Add(key, collist[key].Select(x => x - avgList[key]).ToList());
                        stdevList.Add(key, CommonFunc.Stdevp(collist[key]));
                    }

                    double[][] resultdata = new double[collist.Keys.Count][];
                    for (int i = 0; i < collist.Keys.Count; i++)
                    {
                        resultdata[i] = new double[collist.Keys.Count];

                        for (int j = 0; j < collist.Keys.Count; j++)
                        {
                            // The covariance is the mean of the products of deviations, which is a
                            // population covariance that matches Stdevp. Zip pairs values by
                            // position and stops at the shorter list. For example, a=[1,2,3] and
                            // b=[2,4,6] give deviations [-1,0,1] and [-2,0,2], so the covariance
                            // is 4/3; the deviations are sqrt(2/3) and sqrt(8/3), and r =
                            // (4/3)/(4/3) = 1.
                            double covariance = avgdiffList[collist.Keys.ElementAt(i)].Zip(avgdiffList[collist.Keys.ElementAt(j)], (x, y) => new { X = x, Y = y }).Select(a => (a.X * a.Y)).Average();

                            // The diagonal is set to 1 without calculation, even for a constant
                            // column.
                            if (i == j)
                            {
                                resultdata[i][j] = 1;
                            }
                            else
                            {
                                // A near-zero spread in either column would make the division
                                // meaningless, so that pair becomes NaN and is written later as
                                // NA.
                                if ((stdevList[collist.Keys.ElementAt(i)] <= 1e-16) || (stdevList[collist.Keys.ElementAt(j)] <= 1e-16))
                                {
                                    resultdata[i][j] = double.NaN;
                                }
                                else
                                {
                                    resultdata[i][j] = covariance / (stdevList[collist.Keys.ElementAt(i)] * stdevList[collist.Keys.ElementAt(j)]);
                                }
                            }
                        }
                    }

                    List<string> resultList = new List<string>();
                    TxtWriter writer = new TxtWriter();

                    // ヘッダ列生成
                    StringBuilder tmpheader = new StringBuilder();
                    // The header begins with an empty quoted cell above the row-name column; the
                    // trailing comma is trimmed after the loop.
                    tmpheader.Append("\"\",");
                    collist.Keys.ToList().ForEach(c =>
                    {
                        tmpheader.Append($"\"{c}\",");
                    });
                    tmpheader.Remove(tmpheader.Length - 1, 1);
                    resultList.Add(tmpheader.ToString());

                    // Each output row is the quoted column name followed by its correlations, in
                    // the same key order as the header, so the matrix is symmetric in the file.
                    for (int i = 0; i < resultdata.Length; i++)
                    {
                        StringBuilder tmpsb = new StringBuilder();
                        tmpsb.Append($"\"{collist.Keys.ElementAt(i)}\",");
                        for (int j = 0; j < resultdata[i].Length; j++)
                        {
                            if (double.IsNaN(resultdata[i][j]))
                            {
                                tmpsb.Append("NA,");
                            }
                            else
                            {
                                // The number is formatted with default ToString, so the decimal
                                // separator follows the current culture.
                                tmpsb.Append($"{resultdata[i][j]},");
                            }
                        }

                        tmpsb.Remove(tmpsb.Length - 1, 1);
                        resultList.Add(tmpsb.ToString());
                    }

                    writer.Write(cmd.Result[CMD_OUT], resultList, false);
                }
                catch (Exception ex)
                {
                    retcode = -1;

                    StringBuilder cmdsb = new StringBuilder();
                    // Adds every parsed option and its value to the log line, so the failing
                    // invocation can be reproduced.
                    foreach (string key in cmd.Result.Keys)
                    {
                        cmdsb.Append($"{key} {cmd.Result[key]},");
                    }

                    string msg = $"Error!! : Message={ex.Message} cmd={cmdsb.ToString()}";
                    ExceptionLogger.GetInstance().WriteLog("Correlation", msg);
                    System.Console.WriteLine(msg);
                }
            }
            else
            {
                // 想定外の引数を利用時に終了
                System.Console.WriteLine(readercondition.Msg);
            }

            // Runs after both the success path and the caught-exception path, so no condition file
            // is left behind by a normal run.
            File.Delete(conditionfilePath);

            return retcode;
        }
    }
}
