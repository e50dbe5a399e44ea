/*
 * Drops every row of a CSV table in which some numeric value lies too far from its column's mean,
 * judged by a standardized value against a threshold taken from the -val option. Main parses the
 * arguments once, and every method then reads options from the same cmd.Result dictionary. Main
 * either writes the tool's property description as XML, or runs only the input checks into a
 * condition file, or calls Execute. Execute first runs the same checks through CheckCondition into
 * a temporary condition file and reads the verdict back. Only on a zero verdict does it compute
 * per-column statistics, filter the rows and write the output file, and it deletes the temporary
 * file at the end.
 */
using System;
using System.Collections.Generic;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using System.IO;
using System.Text;
using System.Linq;

namespace Welbetor.SytaTia.ML.Tools.ExcludeOutlier.NetCore
{
    /// <summary>
    /// 外れ値を外すツール
    /// </summary>
    public class Program
    {
        /// <summary>
        /// インプットファイルの引数
        /// </summary>
        private static readonly string CMD_IN = "-in";
        /// <summary>
        /// しきい値の引数
        /// </summary>
        private static readonly string CMD_VAL = "-val";
        /// <summary>
        /// アウトプットファイルの引数
        /// </summary>
        private static readonly string CMD_OUT = "-out";

        /// <summary>
        /// エントリーポイント
        /// </summary>
        /// <param name="args">起動引数</param>
        /// <returns>起動結果　０＝成功・－１＝失敗</returns>
        static public int Main(string[] args)
        {
            CmdLine.NetCore.CmdLine cmd = GetCmdLine();
            // コマンドライン取り込み
            cmd.ParseCmdLine(args);

            StringBuilder sb = new StringBuilder();
            // 起動時引数をログ出力
            foreach (string arg in args)
            {
                // Each argument is followed by one space, so the arguments -in a.csv -val 3 are
                // echoed as "-in a.csv -val 3 " with a trailing space.
                sb.Append(string.Format("{0} ", arg));
            }

            Console.WriteLine(sb.ToString());

            // These tests run in a fixed order, which decides which one wins when several options
            // are given: a property request comes first, then a condition request, then a column
            // request, and Execute runs only when none of them is set.
            if (cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                XmlWriter x = new XmlWriter();
                // 起動プロパティ出力
                x.Write<CmdProperty>(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
                return 0;
            }

            if (cmd.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
            }

            if (cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                // A column request returns -1 at once, without reading or writing any file.
                return -1;
            }

            return Execute(cmd);
        }

        /// <summary>
        /// 起動引数を保持するクラスを取得
        /// </summary>
        /// <returns></returns>
        private static CmdLine.NetCore.CmdLine GetCmdLine()
        {
            return CmdLineFactory.GetCmdLineInstance(
                new string[] { CMD_IN, CMD_VAL, CMD_OUT },
                null);
        }

        /// <summary>
        /// 起動引数のプロパティ
        /// </summary>
        /// <returns>プロパティ</returns>
        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory factory = new CmdPropertyFactory();
            CmdProperty rootcmd = factory.CreateRootCmdProperty(
                "ExcludeOutlier",
                "DataProcess",
                "データの外れ値を外す");
            rootcmd.ChildItems.Add(
                factory.CreateCmdProperty(
                    "inputfile",
                    CMD_IN, PropertyType.FILE_IN,
                    "",
                    "",
                    true,
                    false,
                    ".csv"));
            // The default "5" for -val lives only in this description; Execute converts whatever
            // -val text the parser holds.
            rootcmd.ChildItems.Add(
                factory.CreateCmdProperty(
                    "val",
                    CMD_VAL,
                    PropertyType.DOUBLE,
                    "5",
                    "",
                    false,
                    false,
                    ""));
            rootcmd.ChildItems.Add(
                factory.CreateCmdProperty(
                    "outputfile",
                    CMD_OUT,
                    PropertyType.FILE_OUT,
                    "",
                    "",
                    false,
                    true,
                    ".csv"));
            // 共通プロパティ
            factory.GetBasicInfoCmdProperty(null).ForEach(x =>
            {
                rootcmd.ChildItems.Add(x);
            });

            return rootcmd;
        }

        /// <summary>
        /// エラーチェック
        /// チェック内容については設計書参照
        /// </summary>
        /// <param name="cmd">起動引数</param>
        /// <returns>エラーの場合true</returns>
        private static bool IsErrorCmdLine(CmdLine.NetCore.CmdLine cmd, ref string msg)
        {
            // Both checks always run and their messages accumulate, so a missing file and a bad
            // threshold are reported together. The first message ends with a line break from
            // AppendLine and the second does not.
            bool ret = false;
            StringBuilder sb = new StringBuilder();

            // インプットファイルが存在しない
            if (!File.Exists(cmd.Result[CMD_IN]))
            {
                ret = true;
                sb.AppendLine("入力ファイルがありません");
            }

            // 外れ値を外す値が数値以外
            if (!CommonFunc.IsEnableCmdInputVal(cmd.Result[CMD_VAL], 0, double.MaxValue))
            {
                // The threshold text must pass CommonFunc.IsEnableCmdInputVal with the bounds 0
                // and double.MaxValue. A negative value fails here, which keeps -range at or below
                // range in Execute.
                ret = true;
                sb.Append("外れ値を外す値が不正です");
            }

            msg = sb.ToString();

            return ret;
        }

        /// <summary>
        /// Condition処理Main処理
        /// </summary>
        /// <param name="cmd">コマンドライン</param>
        /// <param name="conditionfile">Condition出力先</param>
        /// <returns>戻り値</returns>
        private static int CheckCondition(CmdLine.NetCore.CmdLine cmd, string conditionfile)
        {
            int result = 0;
            // The condition file receives one result code, 0 or -1, plus any messages, and it is
            // flushed on each return path so that a reader finds a verdict.
            ConditionFileWriter conditionWriter = new CmdLine.NetCore.ConditionFileWriter(conditionfile);

            string errorMessage = string.Empty;
            if (IsErrorCmdLine(cmd, ref errorMessage))
            {
                result = -1;
                conditionWriter.MsgList.Add(errorMessage);
                conditionWriter.Result = result;
                conditionWriter.Flush();
                return result;
            }

            // ファイルデータ確認
            DSDataTable dt = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 3, false);
            errorMessage = string.Empty;
            // A table with at least one data row goes on to the column checks; an empty table is a
            // failure with its own message.
            if (dt.RowCnt > 0)
            {
                // Columns named by the exclusion and index options are left out of the data check.
                // An option that was not given contributes null, which equals no column name.
                string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                if (ProcessFunc.IsErrorInputData(dt.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray(), dt, ref errorMessage))
                {
                    result = -1;
                    conditionWriter.MsgList.Add(errorMessage);
                }
            }
            else
            {
                result = -1;
                conditionWriter.MsgList.Add("入力ファイルにデータがありません");
            }

            conditionWriter.Result = result;
            conditionWriter.Flush();

            return result;
        }

        /// <summary>
        /// 外れ値を外すツール 実行処理
        /// </summary>
        /// <param name="cmd">起動引数</param>
        /// <returns>実行結果　0：成功　-1：失敗</returns>
        static int Execute(CmdLine.NetCore.CmdLine cmd)
        {
            // A fresh GUID gives each run its own condition file in the workspace directory, so
            // runs going on at the same time do not overwrite each other's verdict.
            string tmpFileName = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";

            // ファイル書き込み失敗時、リトライによって待たされるため、事前にConditionを呼ぶ
            CheckCondition(cmd, tmpFileName);
            int result = 0;

            // コンディション読み込み
            ConditionFileReader conditionReader = new CmdLine.NetCore.ConditionFileReader(tmpFileName);
            conditionReader.Read();
            // The return value of CheckCondition is ignored; the verdict is read from the file it
            // wrote, so Execute acts on exactly what a separate condition run would record.
            result = conditionReader.Result;

            if (result == 0)
            {
                try
                {
                    DSDataTable dt = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 10, false);
                    // データチェック
                    string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                    // Exclusion and index columns take no part in the statistics or the outlier
                    // test, but they still appear in the output, because output rows and the
                    // header are built from every column.
                    string[] columns = dt.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();
                    DataChecker dataChecker = new DataChecker();
                    // インプットファイル・データの平均と偏差を保持
                    Dictionary<string, List<double>> rawList = new Dictionary<string, List<double>>();
                    foreach (string column in columns)
                    {
                        // A column takes part only if its first-row value is detected as double. A
                        // column whose first cell is text is never tested, even when later cells
                        // are numbers.
                        if (dataChecker.GetDataType(dt.GetRowValue(0)[column]) == typeof(double))
                        {
                            rawList.Add(column, new List<double>());
                        }
                    }
                    foreach (List<string> row in dt.Rows)
                    {
                        foreach (string column in columns)
                        {
                            // Cells that are not detected as double are skipped, so the mean and
                            // spread come from the numeric cells only. ElementAtOrDefault gives
                            // null for a row shorter than the header instead of throwing.
                            if (rawList.ContainsKey(column) && dataChecker.GetDataType(row.ElementAtOrDefault(dt.GetColumnIndex(column))) == typeof(double))
                            {
                                rawList[column].Add(Convert.ToDouble(row.ElementAtOrDefault(dt.GetColumnIndex(column))));
                            }
                        }
                    }

                    Dictionary<string, double> avgList = new Dictionary<string, double>();
                    Dictionary<string, double> stdevpList = new Dictionary<string, double>();

                    // データの平均値と標準偏差を求める
                    foreach (string key in rawList.Keys)
                    {
                        // The mean and CommonFunc.Stdevp are computed over all rows before any row
                        // is judged, including rows that are later dropped, so removing a row
                        // never shifts the statistics for the others.
                        avgList.Add(key, rawList[key].Average());
                        // ※標準偏差
                        stdevpList.Add(key, CommonFunc.Stdevp(rawList[key]));
                    }

                    // 外れ値を外す値（外れ値の計算に使用）
                    double range = Convert.ToDouble(cmd.Result[CMD_VAL]);
                    // 外れ値判定関数（値が外れ値の場合True）
                    Func<double, bool> exam = x =>
                    {
                        // A NaN standardized value counts as an outlier, so such a row is dropped
                        // rather than kept.
                        if (double.IsNaN(x))
                        {
                            return true;
                        }

                        // The bounds are strict. With range 5, the values 5 and -5 are kept, while
                        // 5.2 or -6 mark the row. With range 0, every row with any nonzero
                        // standardized value is dropped.
                        if ((x < -range || range < x))
                        {
                            return true;
                        }

                        return false;
                    };

                    List<string> outputData = new List<string>();

                    // 外れ値を除外したデータ要素を結合し、出力データ（表記部ヘッダー除く）を作成する
                    foreach (List<string> row in dt.Rows)
                    {
                        // A single flagged column is enough to drop the whole row; the inner loop
                        // keeps going but cannot clear the flag.
                        bool isOutlier = false;
                        foreach (string column in columns)
                        {
                            // Columns whose stored spread is within 1e-16 of zero are never
                            // standardized, so a constant column cannot flag any row. A cell that
                            // is not double is likewise ignored for that row.
                            if (stdevpList.ContainsKey(column) && dataChecker.GetDataType(row.ElementAtOrDefault(dt.GetColumnIndex(column))) == typeof(double) && Math.Abs(stdevpList[column]) > 0.0000000000000001)
                            {
                                // 注目データの対象列における標準化
                                double std = CommonFunc.Std(Convert.ToDouble(row.ElementAtOrDefault(dt.GetColumnIndex(column))), avgList[column], stdevpList[column]);
                                // 標準化が外れ値を外す値を超えていた場合は、除外フラグを立てる
                                if (exam(std))
                                {
                                    isOutlier = true;
                                }
                            }
                        }
                        if (!isOutlier)
                        {
                            StringBuilder sb = new StringBuilder();
                            // A kept row is written back from its original cell strings, not from
                            // the parsed numbers, so text such as 1.50 stays exactly as it was.
                            row.ToList().ForEach(x =>
                            {
                                sb.Append(string.Format("{0},", x));
                            });

                            // 行最後の「,」を消す
                            sb.Remove(sb.Length - 1, 1);
                            outputData.Add(sb.ToString());
                        }
                    }
                    // TXT形式でCSVファイルを出力
                    TxtWriter writer = new TxtWriter();

                    // ヘッダーの作成
                    StringBuilder tmpheader = new StringBuilder();
                    // The header is rebuilt from dt.ColumnNames and inserted at index 0 after
                    // filtering, so the output has the same columns in the same order as the
                    // input.
                    dt.ColumnNames.ToList().ForEach(c =>
                    {
                        tmpheader.Append(string.Format("{0},", c));
                    });

                    // 行最後の「,」を消す
                    tmpheader.Remove(tmpheader.Length - 1, 1);

                    // 先頭にヘッダーを追加
                    outputData.Insert(0, tmpheader.ToString());
                    // Passing false for append replaces any existing output file. The 5 lets
                    // TxtWriter retry once a second for about five seconds.
                    writer.Write(cmd.Result[CMD_OUT], outputData, false, 5);
                }
                catch (Exception ex)
                {
                    result = -1;
                    StringBuilder cmdStr = new StringBuilder();
                    // Every parsed option is logged as a "key value," pair together with the
                    // exception message, and the run returns -1.
                    foreach (string item in cmd.Result.Keys)
                    {
                        cmdStr.Append(string.Format("{0} {1},", item, cmd.Result[item]));
                    }
                    string message = string.Format("Error!! : Message={0} cmd={1}", ex.Message, cmdStr.ToString());
                    ExceptionLogger.GetInstance().WriteLog("ExcludeOutlier", message);
                    // エラーの詳細はStdOutにも渡す
                    Console.WriteLine(message);
                }

            }
            else
            {
                // When the checks failed, the messages gathered by CheckCondition are printed and
                // no output file is written.
                Console.WriteLine(conditionReader.Msg);
            }

            // 作成したファイルを削除する
            File.Delete(tmpFileName);
            // The temporary condition file is deleted on both paths; exceptions inside the try are
            // caught, so they do not skip this step.
            return result;
        }
    }
}
