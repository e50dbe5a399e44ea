/*
 * Command-line tool that collapses one lot CSV into a single summary row. Main picks one mode from
 * the parsed options: describe the options, only write a condition file, refuse a column request,
 * or run. Execute validates the input through a temporary condition file first and reads the data
 * only when that result is 0, so the table has passed the non-empty check before its first row is
 * indexed. Numeric columns become an average and a population variance, and the index and
 * expected-value columns carry the first row's value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.ML.Tools.Lot.NetCore
{
    using CmdLine = Welbetor.SytaTia.ML.Tools.CmdLine.NetCore.CmdLine;

    /// <summary>
    /// ロット集計ツール（ロットファイル1つを平均・分散の1行にまとめる）
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Option names registered with the parser and used as keys into cmd.Result.
        /// </summary>
        private static readonly string CMD_IN = "-in";
        private static readonly string CMD_OUT = "-out";

        /// <summary>
        /// エントリーポイント
        /// </summary>
        /// <param name="args">起動引数</param>
        /// <returns>起動結果　０＝成功・－１＝失敗</returns>
        public static int Main(string[] args)
        {
            CmdLine cmd = GetCmdLine();
            cmd.ParseCmdLine(args);

            // Property requests win over condition requests; an option that was not given is
            // expected to read as null.
            if (cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                new XmlWriter().Write<CmdProperty>(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
                return 0;
            }
            if (cmd.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
            }
            if (cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                // No column list is offered, so a column request returns -1.
                return -1;
            }

            return Execute(cmd);
        }

        private static CmdLine GetCmdLine()
        {
            return CmdLineFactory.GetCmdLineInstance(new string[] { CMD_IN, CMD_OUT }, null);
        }

        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory factory = new CmdPropertyFactory();
            // Only an input CSV and an output CSV are declared; the shared basic-info entries are
            // appended after them.
            CmdProperty rootcmd = factory.CreateRootCmdProperty("Lot", "Data", "ロットの平均と分散を1行にまとめる");
            rootcmd.ChildItems.Add(factory.CreateCmdProperty("inputfile", CMD_IN, PropertyType.FILE_IN, "", "", true, false, ".csv"));
            rootcmd.ChildItems.Add(factory.CreateCmdProperty("outputfile", CMD_OUT, PropertyType.FILE_OUT, "", "", false, true, ".csv"));
            factory.GetBasicInfoCmdProperty(null).ForEach(x => rootcmd.ChildItems.Add(x));
            return rootcmd;
        }

        /// <summary>
        /// Writes 0 or -1 with its messages to the condition file and returns the same value. A
        /// missing input file ends the check before the CSV reader runs.
        /// </summary>
        private static int CheckCondition(CmdLine cmd, string conditionfile)
        {
            int result = 0;
            ConditionFileWriter conditionWriter = new ConditionFileWriter(conditionfile);

            // インプットファイルが存在しない
            if (!File.Exists(cmd.Result[CMD_IN]))
            {
                result = -1;
                conditionWriter.MsgList.Add("入力ファイルがありません");
                conditionWriter.Result = result;
                conditionWriter.Flush();
                return result;
            }

            // ファイルデータ確認
            DSDataTable dt = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 3, false);
            string errorMessage = string.Empty;
            if (dt.RowCnt > 0)
            {
                // Index and expected-value columns are not checked as input data, matching the
                // columns Execute carries over unchanged.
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
                // An empty file fails here, which keeps Execute from indexing a first row that
                // does not exist.
                conditionWriter.MsgList.Add("入力ファイルにデータがありません");
            }

            conditionWriter.Result = result;
            conditionWriter.Flush();
            return result;
        }

        private static int Execute(CmdLine cmd)
        {
            // A GUID-named condition file keeps concurrent runs in one work space apart.
            string tmpFileName = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";
            CheckCondition(cmd, tmpFileName);

            ConditionFileReader conditionReader = new ConditionFileReader(tmpFileName);
            conditionReader.Read();
            int result = conditionReader.Result;
            if (result == 0)
            {
                try
                {
                    DSDataTable dt = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 10, false);
                    string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                    // DataChecker decides per column, from the first row's value alone, whether
                    // the column is summarised.
                    DataChecker dataChecker = new DataChecker();

                    // 列の並びのまま、索引・EX列はロット先頭の値、数値列は平均と分散（母分散：1行のロットでも定義できる）
                    List<string> outheader = new List<string>();
                    List<string> outrow = new List<string>();
                    foreach (string column in dt.ColumnNames)
                    {
                        // Excluded columns keep their place and take the first row's value, so the
                        // summary row still carries the lot's index and expected value.
                        if (excludeColumn.Contains(column))
                        {
                            outheader.Add(column);
                            outrow.Add(dt.GetRowValue(0)[column]);
                        }
                        else if (dataChecker.GetDataType(dt.GetRowValue(0)[column]) == typeof(double))
                        {
                            // Every cell of a numeric column is converted, so a later non-numeric
                            // cell throws and the run ends with -1. Columns that are neither
                            // excluded nor numeric are left out of the output.
                            List<double> vals = dt.GetColumnValue(column).Select(x => Convert.ToDouble(x)).ToList();
                            double avg = vals.Average();
                            outheader.Add(column + "_Avg");
                            outheader.Add(column + "_Var");
                            outrow.Add(avg.ToString());
                            // Population variance, dividing by the row count: values 1, 2 and 3
                            // give average 2 and variance (1 + 0 + 1) / 3 ≈ 0.667, and a one-row
                            // lot gives 0.
                            outrow.Add(vals.Select(x => (x - avg) * (x - avg)).Average().ToString());
                        }
                    }

                    // The output has exactly one data row, and each numeric column contributes two
                    // headers: its name with _Avg and with _Var appended.
                    DSDataTable outdt = new DSDataTable();
                    outdt.SetHeader(outheader);
                    outdt.AddValues(outrow);
                    outdt.WriteCSVFile(cmd.Result[CMD_OUT]);
                }
                catch (Exception ex)
                {
                    result = -1;
                    StringBuilder cmdStr = new StringBuilder();
                    // All parsed options are logged as "key value," pairs next to the exception
                    // message.
                    foreach (string item in cmd.Result.Keys)
                    {
                        cmdStr.Append(string.Format("{0} {1},", item, cmd.Result[item]));
                    }
                    string message = string.Format("Error!! : Message={0} cmd={1}", ex.Message, cmdStr.ToString());
                    ExceptionLogger.GetInstance().WriteLog("Lot", message);
                    Console.WriteLine(message);
                }
            }
            else
            {
                Console.WriteLine(conditionReader.Msg);
            }

            // The condition file is removed after both the success and the failure paths.
            File.Delete(tmpFileName);
            return result;
        }
    }
}
