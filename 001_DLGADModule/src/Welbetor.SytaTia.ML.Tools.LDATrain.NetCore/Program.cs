/*
 * Command-line trainer that reads a labelled CSV and writes a two-class linear discriminant model
 * as XML. Main picks one mode from the parsed options in a fixed order: describe the options, only
 * write a condition file, refuse a column request, or train. Training first runs CheckCondition
 * into a temporary condition file, reads the result back and deletes the file, so it goes on only
 * when the same checks as the condition mode pass. Rows with a positive expected value form one
 * class and rows with a negative one the other. The model stores the discriminant vector and
 * per-column midpoints of the two class means.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.DataProcess.NetCore;

namespace Welbetor.SytaTia.ML.Tools.LDATrain.NetCore
{
    using CmdLine = Welbetor.SytaTia.ML.Tools.CmdLine.NetCore.CmdLine;

    public class Program
    {
        /// <summary>
        /// Option names registered with the parser in GetCmdLine, advertised by GetProperty and
        /// used as keys into cmd.Result.
        /// </summary>
        private static string CMD_TRAIN = "-trainfile";
        private static string CMD_MODEL = "-modelfile";

        public static int Main(string[] args)
        {
            CmdLine cmd = GetCmdLine();
            cmd.ParseCmdLine(args);
            Console.WriteLine(string.Join(" ", args));
            // A property request is handled before a condition request, so when both are given
            // only the property file is written; an option that was not given is expected to read
            // as null here.
            if (cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                XmlWriter xmlwriter = new XmlWriter();
                xmlwriter.Write<CmdProperty>(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
                return 0;
            }
            else if (cmd.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
            }
            else if (cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                // This tool offers no column list, so a column request reports failure with -1.
                return -1;
            }
            return Execute(cmd);
        }

        private static CmdLine GetCmdLine()
        {
            return CmdLineFactory.GetCmdLineInstance(new string[] { CMD_TRAIN, CMD_MODEL }, null);
        }

        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory fact = new CmdPropertyFactory();
            CmdProperty cmd = fact.CreateRootCmdProperty("LDA Train", "Train", "LDAを利用した学習器");
            // The training CSV is the one required input and the model XML the output; the shared
            // basic-info entries follow them.
            cmd.ChildItems.Add(fact.CreateCmdProperty("trainfile", CMD_TRAIN, PropertyType.FILE_IN, "", "", true, false, ".csv"));
            cmd.ChildItems.Add(fact.CreateCmdProperty("modelfile", CMD_MODEL, PropertyType.FILE_OUT_MODEL, "", "", false, true, ".xml"));
            fact.GetBasicInfoCmdProperty().ForEach(x => cmd.ChildItems.Add(x));
            return cmd;
        }

        private static bool IsErrorCmdLine(CmdLine cmd, ref string msg)
        {
            // Both checks always run, so msg can carry two lines, and the method returns true if
            // at least one failed. File.Exists returns false for a null path, so an absent
            // -trainfile is reported as a missing input file.
            bool bo = false;
            StringBuilder errormsg = new StringBuilder();

            //入力ファイルの存在チェック
            if (!File.Exists(cmd.Result[CMD_TRAIN]))
            {
                bo = true;
                errormsg.AppendLine("入力ファイルがありません");
            }

            //期待値のチェック
            if (string.IsNullOrEmpty(cmd.Result[CmdLineRrc.CMD_EX]))
            {
                bo = true;
                errormsg.AppendLine("期待値が定義されていません");
            }
            msg = errormsg.ToString();
            return bo;
        }

        /// <summary>
        /// The value written to the condition file and returned is 0 on success and -1 on any
        /// failure, with the messages collected in MsgList. A command-line error ends the check
        /// before the CSV reader is called.
        /// </summary>
        private static int CheckCondition(CmdLine cmd, string conditionfile)
        {
            int ret = 0;
            ConditionFileWriter conditionWriter = new ConditionFileWriter(conditionfile);
            string errormsg = "";
            if (IsErrorCmdLine(cmd, ref errormsg))
            {
                ret = -1;
                conditionWriter.MsgList.Add(errormsg);
                conditionWriter.Result = ret;
                conditionWriter.Flush();
                return ret;
            }
            DSDataTable train_table = new CSVReader().ReadDSDataTable(cmd.Result[CMD_TRAIN], 3, false);
            if (train_table.RowCnt > 0)
            {
                // The expected-value and index columns are excluded, leaving the same feature
                // columns that CreateModel trains on, and only those are passed to
                // IsErrorInputData.
                string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                if (ProcessFunc.IsErrorInputData(train_table.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray(), train_table, ref errormsg))
                {
                    ret = -1;
                    conditionWriter.MsgList.Add(errormsg);
                }
            }
            else
            {
                // A file that yields no rows fails, since neither class could be built from it.
                ret = -1;
                conditionWriter.MsgList.Add("入力データファイルにデータがありません");
            }
            conditionWriter.Result = ret;
            conditionWriter.Flush();
            return ret;
        }

        private static int Execute(CmdLine cmd)
        {
            // A new GUID per run keeps concurrent runs in the same work space from sharing one
            // condition file.
            string conditionfile = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";
            CheckCondition(cmd, conditionfile);
            ConditionFileReader conditionreader = new ConditionFileReader(conditionfile);
            conditionreader.Read();
            int ret = conditionreader.Result;
            if (ret == 0)
            {
                try
                {
                    // A false return from Write is turned into an exception so it is logged and
                    // reported by the same catch as errors thrown by CreateModel.
                    if (!new XmlWriter().Write<LDAModel>(cmd.Result[CMD_MODEL], CreateModel(cmd)))
                    {
                        throw new IOException("モデルファイルを出力できません");
                    }
                }
                catch (Exception ex)
                {
                    ret = -1;
                    StringBuilder sb = new StringBuilder();
                    // Every parsed option is logged as a "key value," pair so the failing call can
                    // be rebuilt from the log.
                    foreach (string key in cmd.Result.Keys)
                    {
                        sb.Append(string.Format("{0} {1},", key, cmd.Result[key]));
                    }
                    string logstr = string.Format("Error!! : Message={0} cmd={1}", ex.Message, sb.ToString());
                    ExceptionLogger.GetInstance().WriteLog("LDA Train", logstr);
                    Console.WriteLine(logstr);
                }
            }
            else
            {
                Console.WriteLine(conditionreader.Msg);
            }
            // The condition file is removed whether training succeeded, failed or was skipped.
            File.Delete(conditionfile);
            return ret;
        }

        /// <summary>
        /// 期待値 > 0 を正常、< 0 を異常として判別ベクトルを求める
        /// </summary>
        private static LDAModel CreateModel(CmdLine cmd)
        {
            DSDataTable train_table = new CSVReader().ReadDSDataTable(cmd.Result[CMD_TRAIN], 10, false);
            string ex = cmd.Result[CmdLineRrc.CMD_EX];
            string[] excludeColumn = new string[] { ex, cmd.Result[CmdLineRrc.CMD_INDEX] };
            string[] columnNames = train_table.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();
            List<Dictionary<string, string>> rows = Enumerable.Range(0, train_table.RowCnt).Select(i => train_table.GetRowValue(i)).ToList();
            //列ごとの値(LDAは列×行で受け取る)
            Func<Func<double, bool>, double[][]> table = (isclass) =>
            {
                // Each call keeps the rows whose expected value passes the predicate and returns
                // one array per feature column, in columnNames order, holding that column's
                // values; rows (a=1, b=2) and (a=3, b=4) give [[1, 3], [2, 4]].
                List<Dictionary<string, string>> target = rows.Where(r => isclass(Convert.ToDouble(r[ex]))).ToList();
                return columnNames.Select(c => target.Select(r => Convert.ToDouble(r[c])).ToArray()).ToArray();
            };
            // Rows whose expected value is exactly 0 pass neither predicate and take no part in
            // training. The positive table is always passed first, both to Function.LDA and to the
            // midpoint calculation.
            double[][] oktable = table(x => x > 0);
            double[][] ngtable = table(x => x < 0);
            double[] vector = Function.LDA(oktable, ngtable);
            //判別境界は正常・異常の平均の中点
            double[] means = oktable.Zip(ngtable, (ok, ng) => (ok.Average() + ng.Average()) / 2).ToArray();
            // Means holds, per feature column, the midpoint of the two class averages:
            // positive-class values 2 and 4 (average 3) with negative-class values -1 and 1
            // (average 0) give 1.5. Average throws on an empty sequence, so when there is at least
            // one feature column, data lacking either class cannot produce a model and Execute
            // returns -1.
            return new LDAModel()
            {
                Version = "1.1.0",
                FileName = cmd.Result[CMD_MODEL],
                ColumnNames = columnNames,
                Means = means,
                Vector = vector,
                TrainFileName = cmd.Result[CMD_TRAIN],
                Time = DateTime.Now
            };
        }
    }
}
