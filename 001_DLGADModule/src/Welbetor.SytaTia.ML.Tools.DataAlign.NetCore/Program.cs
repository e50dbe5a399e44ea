/*
 * Command-line entry point that reorders the rows of an input CSV so they line up with a standard
 * CSV by dynamic time warping. Main parses the arguments and does one of four things: writes a
 * property description, writes a precondition report to a named condition file, returns -1 for a
 * column request, or runs Execute. Execute reuses CheckCondition by writing its report to a
 * temporary condition file, reading it back and deleting it at the end, so the same checks guard
 * both paths. Exit code 0 means success, and -1 means a failed check or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Welbetor.SytaTia.ML.Tools.DataAlign.NetCore
{
    using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
    using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

    public class Program
    {
        static string CMD_IN = "-in";
        static string CMD_STANDARD = "-standard";
        static string CMD_OUT = "-out";
        /// <summary>
        /// The option switches are tested in a fixed order, so a property request wins over a
        /// condition request, which in turn wins over a column request.
        /// </summary>
        public static int Main(string[] args)
        {
            var cmd = GetCmdLine();
            cmd.ParseCmdLine(args);

            // Echoes the raw arguments to the console, separated by spaces, before any option is
            // acted on.
            var sb = new System.Text.StringBuilder();
            foreach (var s in args)
            {
                sb.Append(string.Format("{0} ", s));
            }
            System.Console.WriteLine(sb.ToString());

            // プロパティファイル出力
            if (cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                new XmlWriter().Write(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
                return 0;
            }

            // 条件判定
            if (cmd.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
            }

            // カラム名取得
            if (cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                return -1;
            }

            return Execute(cmd);


        }

        private static CmdLine GetCmdLine()
        {
            return CmdLineFactory.GetCmdLineInstance(new string[] {
                CMD_IN
                , CMD_STANDARD
                , CMD_OUT
            }, null);
        }

        /// <summary>
        /// Describes the accepted options as a tree: a root CSV/Data item holding the input file,
        /// the output file and the shared basic items appended after them.
        /// </summary>
        static CmdProperty GetProperty()
        {
            var factory = new CmdPropertyFactory();
            // 基本情報
            CmdProperty cmd = factory.CreateRootCmdProperty("CSV", "Data", "CSVファイルの指定");
            cmd.ChildItems.Add(factory.CreateCmdProperty("csvfile", CMD_IN, PropertyType.FILE, "", "", false, false, ".csv"));
            cmd.ChildItems.Add(factory.CreateCmdProperty("outputfile", CMD_OUT, PropertyType.FILE_OUT, "", "", false, true, ".csv"));

            factory.GetBasicInfoCmdProperty(null)
                .ForEach(x => cmd.ChildItems.Add(x));

            return cmd;
        }

        /// <summary>
        /// Returns true when either the standard file or the input file does not exist. Both checks
        /// always run, so one call can report both messages.
        /// </summary>
        private static bool IsErrorCmdLine(CmdLine cmd, out string msg)
        {
            var ret = false;
            var sb = new System.Text.StringBuilder();
            var checker = new DataChecker();
            if (File.Exists(cmd.Result[CMD_STANDARD]) == false)
            {
                ret = true;
                sb.AppendLine("基準ファイルがありません");
            }
            if (File.Exists(cmd.Result[CMD_IN]) == false)
            {
                ret = true;
                sb.AppendLine("入力ファイルがありません");
            }

            msg = sb.ToString();
            return ret;
        }

        /// <summary>
        /// 事前に条件を満たしているかをチェックする
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="conditionfile"></param>
        /// <returns></returns>
        private static int CheckCondition(CmdLine cmd, string conditionfile)
        {
            int ret = 0;

            var writer = new ConditionFileWriter(conditionfile);

            // 条件ファイルを用いて前提条件を満たしているか確認する。
            var str = "";
            // A missing file ends the check at once, because reading it below would fail. The
            // report is flushed with -1 before returning.
            if (IsErrorCmdLine(cmd, out str))
            {
                ret = -1;
                writer.MsgList.Add(str);
                writer.Result = ret;
                writer.Flush();
                return ret;
            }

            var reader = new CSVReader();
            var table = reader.ReadDSDataTable(cmd.Result[CMD_STANDARD], 3, false);
            // Both emptiness checks run even when the first one fails, so the report can list both
            // messages while the result stays -1.
            if (table.RowCnt == 0)
            {
                ret = -1;
                writer.MsgList.Add("基準データファイルにデータがありません");
            }

            reader = new CSVReader();
            table = reader.ReadDSDataTable(cmd.Result[CMD_IN], 3, false);
            if (table.RowCnt == 0)
            {
                ret = -1;
                writer.MsgList.Add("入力データファイルにデータがありません");
            }

            writer.Result = ret;
            writer.Flush();

            // Returns the value just flushed, so the caller gets the same code that the condition
            // file records.
            return writer.Result;
        }

        private static int Execute(CmdLine cmd)
        {
            // 一時ファイルを作成
            var conditionfile = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";
            // Execute acts on the report as read back from this file, not on the returned value.
            // Each run gets its own guid-named file in the work space.
            CheckCondition(cmd, conditionfile);

            var ret = 0;
            // 条件ファイル読込み、エラーがあれば終了する
            var conditionReader = new ConditionFileReader(conditionfile);
            conditionReader.Read();
            ret = conditionReader.Result;
            // The alignment runs only when the precondition check gives zero. Otherwise the
            // check's -1 becomes the exit code, and the condition file is still deleted below.
            if (ret == 0)
            {
                try
                {
                    var excludeColumn = new[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                    var reader = new CSVReader();
                    var standard = reader.ReadDSDataTable(cmd.Result[CMD_STANDARD], 10, false);

                    reader = new CSVReader();
                    var input = reader.ReadDSDataTable(cmd.Result[CMD_IN], 10, false);

                    // The output rows and header are read from input_org, which is built from
                    // input before any column is deleted.
                    var standard_org = new DSDataTable(standard);
                    var input_org = new DSDataTable(input);
                    // The exclude and index columns named on the command line are removed from
                    // both tables, so they play no part in the distance.
                    foreach (var e in excludeColumn)
                    {
                        standard.DeleteColumn(e);
                        input.DeleteColumn(e);
                    }

                    // When the remaining column names differ in order or content, the input is
                    // rebuilt in the standard's column order. Example: standard A,B,C and input
                    // C,A give indexList [1,-1,0]. B is then dropped from the standard, and each
                    // new input row holds the A value, then the C value.
                    if (!(standard.ColumnNames.SequenceEqual(input.ColumnNames)))
                    {
                        // indexList is filled before the standard's missing columns are deleted,
                        // so its -1 entries line up with the columns skipped in each new row.
                        List<int> indexList = new List<int>();
                        foreach (var column in standard.ColumnNames)
                        {
                            indexList.Add(input.GetColumnIndex(column));
                        }
                        // 入力データにない列は基準データからも除く
                        standard.ColumnNames.Where(c => input.GetColumnIndex(c) < 0).ToList().ForEach(c => standard.DeleteColumn(c));

                        var newTable = new DSDataTable();
                        newTable.SetHeader(standard.ColumnNames);
                        foreach (var row in input.Rows)
                        {
                            var newRow = new List<string>();

                            for (int i = 0; i < indexList.Count; ++i)
                            {
                                if (indexList[i] >= 0)
                                {
                                    newRow.Add(row[indexList[i]]);
                                }
                            }
                            newTable.AddValues(newRow);
                        }

                        input = newTable;
                    }


                    // Standard rows are the matrix rows, so each path pair reads [standard row,
                    // input row]. A null result from mismatched column counts makes the next loop
                    // throw, and the catch below turns that into -1.
                    var result = DTW.NetCore.DTWCalculator.Execute(standard, input);

                    var outputList = new List<int[]>();
                    for (var i = 0; i < standard_org.RowCnt; i++)
                    {
                        // For each standard row, the first pair in path order is taken, which is
                        // the earliest input row matched to it. The output therefore has one line
                        // per standard row, and an input row can appear more than once or not at
                        // all.
                        outputList.Add(result.Path.Where(x => x[0] == i).First());
                    }

                    var outputStrList = new List<string>();
                    var sb = new System.Text.StringBuilder();
                    // Each line joins the chosen input row's values with commas, and the trailing
                    // comma is then removed.
                    foreach (var i in outputList.Select(i => i[1]))
                    {
                        foreach (var s in input_org.GetRowValue(i).Values)
                        {
                            sb.Append(string.Format("{0},", s));
                        }
                        sb.Remove(sb.Length - 1, 1);
                        outputStrList.Add(sb.ToString());
                        sb.Clear();
                    }

                    System.Text.StringBuilder tmpHeader = new System.Text.StringBuilder();
                    input_org.ColumnNames.ToList().ForEach(s => { tmpHeader.Append(string.Format("{0},", s)); });
                    tmpHeader.Remove(tmpHeader.Length - 1, 1);
                    // The header, built from input_org's column names the same way, goes in front
                    // of the data lines.
                    outputStrList.Insert(0, tmpHeader.ToString());

                    // ファイル書込み
                    var writer = new TxtWriter();
                    writer.Write(cmd.Result[CMD_OUT], outputStrList, false, 5);
                }
                catch (Exception e)
                {
                    // Any failure while reading, aligning or writing is logged with every parsed
                    // option and its value, and the exit code becomes -1.
                    ret = -1;
                    var sb = new System.Text.StringBuilder();
                    foreach (var s in cmd.Result.Keys)
                    {
                        sb.Append(string.Format("{0} {1},", s, cmd.Result[s]));
                    }
                    var msg = string.Format("Error!! : Message={0} cmd={1}", e.Message, sb.ToString());

                    ExceptionLogger.GetInstance().WriteLog("DataAlign", msg);
                    Console.WriteLine(msg);
                }
            }


            System.IO.File.Delete(conditionfile);


            // 終了コード
            return ret;
        }
    }
}
