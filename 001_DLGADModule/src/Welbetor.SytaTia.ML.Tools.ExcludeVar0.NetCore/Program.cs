/*
 * Removes from a CSV table every numeric column whose sample variance is effectively zero, and
 * writes the remaining columns to a new CSV file. Main parses the arguments once, and the methods
 * read options from the shared cmd.Result dictionary. A property request writes the XML
 * description, a condition request runs only the checks, a column request returns -1, and
 * otherwise Execute runs. Execute records the checks in a temporary condition file and reads the
 * verdict back. Only on success does it compute the variance of each column, build a new table
 * without the constant columns and write it.
 */
using System;
using System.Collections.Generic;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using System.IO;
using System.Text;
using System.Linq;

namespace Welbetor.SytaTia.ML.Tools.ExcludeVar0.NetCore
{
    /// <summary>
    /// 列削除ツール
    /// </summary>
    public class Program
    {
        /// <summary>
        /// インプットファイルの引数
        /// </summary>
        private static readonly string CMD_IN = "-in";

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

            // The order of these tests decides precedence when several options are present:
            // property output first, then the condition request, then the column request.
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
                new string[] { CMD_IN, CMD_OUT },
                null);
        }

        /// <summary>
        /// 起動引数のプロパティ
        /// </summary>
        /// <returns>プロパティ</returns>
        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory factory = new CmdPropertyFactory();
            // Only the input and output paths are described as this tool's own items, so no option
            // other than those two paths and the shared items can shape the result.
            CmdProperty rootcmd = factory.CreateRootCmdProperty(
                "ExcludeVar0",
                "Data",
                "分散0の列を削除する");

            // インプットファイル
            rootcmd.ChildItems.Add(
                factory.CreateCmdProperty(
                    "inputfile",
                    CMD_IN, PropertyType.FILE_IN,
                    "",
                    "",
                    true,
                    false,
                    ".csv"));

            // アウトプットファイル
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
        /// Checkconditionからも呼ばれるためプロパティのチェックのみ行う
        /// チェック内容については設計書参照
        /// </summary>
        /// <param name="cmd">起動引数</param>
        /// <returns>エラーの場合true</returns>
        private static bool IsErrorCmdLine(CmdLine.NetCore.CmdLine cmd, ref string msg)
        {
            // Only the existence of the input file is checked here, which is what CheckCondition
            // needs before it tries to read the file.
            bool ret = false;
            StringBuilder sb = new StringBuilder();

            DataChecker checker = new DataChecker();

            // インプットファイルが存在しない
            if (!File.Exists(cmd.Result[CMD_IN]))
            {
                ret = true;
                sb.AppendLine("入力ファイルがありません");
            }

            msg = sb.ToString();
            return ret;
        }

        /// <summary>
        /// Writes 0 or -1 and the collected messages to conditionfile on each return path. A
        /// missing input file stops the check before the CSV is read; an empty table or a failed
        /// data check gives -1 after reading.
        /// </summary>
        private static int CheckCondition(CmdLine.NetCore.CmdLine cmd, string conditionfile)
        {
            int result = 0;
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
            if (dt.RowCnt > 0)
            {
                // Exclusion and index columns are left out of the data check, and a null option
                // value matches no column name.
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

        private static int Execute(CmdLine.NetCore.CmdLine cmd)
        {                     
            // A fresh GUID makes the temporary condition file unique in the workspace for each
            // run.
            string tmpFileName = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";
            
            // ファイル書き込み失敗時、リトライによって待たされるため、事前にConditionを呼ぶ
            CheckCondition(cmd, tmpFileName);
            int result = 0;

            // コンディション読み込み
            ConditionFileReader conditionReader = new CmdLine.NetCore.ConditionFileReader(tmpFileName);
            conditionReader.Read();
            // The verdict comes from the file CheckCondition wrote, not from its return value.
            result = conditionReader.Result;     
            if (result == 0)
            {
                try
                {
                    DSDataTable dt = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 10, false);
                    string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                    // Exclusion and index columns take no part in the variance test, so they are
                    // never removed.
                    string[] columns = dt.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();
                    DataChecker dataChecker = new DataChecker();
                    // インプットファイル・データの平均と偏差を保持
                    Dictionary<string, List<double>> rawList = new Dictionary<string, List<double>>();
                    foreach (string column in columns)
                    {
                        // Only columns whose first-row value is detected as double are measured. A
                        // text column stays in the output whatever its contents.
                        if (dataChecker.GetDataType(dt.GetRowValue(0)[column]) == typeof(double))
                        {
                            rawList.Add(column, new List<double>());
                        }
                    }
                    foreach (List<string> row in dt.Rows)
                    {
                        foreach (string column in columns)
                        {
                            // Cells that are not double are skipped, so the variance of a mixed
                            // column comes from its numeric cells alone.
                            if (rawList.ContainsKey(column) && dataChecker.GetDataType(row.ElementAtOrDefault(dt.GetColumnIndex(column))) == typeof(double))
                            {
                                rawList[column].Add(Convert.ToDouble(row.ElementAtOrDefault(dt.GetColumnIndex(column))));
                            }
                        }
                    }

                    Dictionary<string, double> avgList = new Dictionary<string, double>();
                    Dictionary<string, List<double>> avgsubList = new Dictionary<string, List<double>>();
                    Dictionary<string, double> varList = new Dictionary<string, double>();
                    foreach (string key in rawList.Keys)
                    {
                        avgList.Add(key, rawList[key].Average());
                        // The deviation of each value from its column mean is kept per column, so
                        // the next line can sum their squares.
                        avgsubList.Add(key, rawList[key].Select(x => x - avgList[key]).ToList());
                        // The divisor is the count minus one. The values 1, 2, 3 give mean 2,
                        // squared deviations 1, 0, 1 and variance 2 / 2 = 1. With a single number
                        // the result is 0 / 0, which is NaN; NaN fails the <= test below, so that
                        // column is kept.
                        varList.Add(key, avgsubList[key].Select(x => x * x).Sum() / (avgsubList[key].Count - 1));
                    }

                    // 分散0の列
                    IEnumerable<string> var0column = varList.Keys.Where(s => varList[s] <= 1e-16);

                    // 出力用データ作成
                    DSDataTable outdt = new DSDataTable();
                    // var0column is a lazy query over varList and is evaluated again for each
                    // header check. A column holding 3, 3, 3 has variance 0 and is dropped, and
                    // the header keeps the input order minus the dropped columns.
                    List<string> outheader = dt.ColumnNames.Where(s => !var0column.Contains(s)).ToList();
                    outdt.SetHeader(outheader);
                    foreach (List<string> row in dt.Rows)
                    {
                        List<string> outrow = new List<string>();
                        foreach (string item in outheader)
                        {
                            // Each kept cell is looked up by its column's index in the input, so
                            // cells shift left where dropped columns disappear. A short row gives
                            // null for a missing cell.
                            outrow.Add(row.ElementAtOrDefault(dt.GetColumnIndex(item)));
                        }
                        outdt.AddValues(outrow);
                    }
                    outdt.WriteCSVFile(cmd.Result[CMD_OUT]);                  
                }
                catch (Exception ex)
                {
                    // Any failure while reading, computing or writing returns -1, and the log
                    // entry holds every parsed option as a "key value," pair plus the message.
                    result = -1;
                    StringBuilder cmdStr = new StringBuilder();
                    foreach (string item in cmd.Result.Keys)
                    {
                        cmdStr.Append(string.Format("{0} {1},", item, cmd.Result[item]));
                    }                  
                    string message = string.Format("Error!! : Message={0} cmd={1}", ex.Message, cmdStr.ToString());
                    ExceptionLogger.GetInstance().WriteLog("ExcludeVar0", message);
                    // エラーの詳細はStdOutにも渡す
                    Console.WriteLine(message);
                }
                
            }
            else
            {        
                // When the checks failed, the messages from the condition file are printed and no
                // output is written.
                Console.WriteLine(conditionReader.Msg);
            }

            // 作成したファイルを削除する
            File.Delete(tmpFileName);

            // The temporary condition file has been deleted on both paths before the result is
            // returned.
            return result;
        }
    }
}
