/*
 * Scores each row of a CSV file with a linear discriminant model read from XML and writes the rows
 * and their scores through LDAOutput. Main parses the arguments and echoes them to the console. It
 * then takes the first branch that applies: write an XML description of the tool's options,
 * validate the inputs into a condition file, refuse a column request, or run Execute. Execute
 * first runs the same validation into a temporary condition file and reads the result back from
 * that file. It then hands the model to Execute_V1 when its Version is "1.1.0" and to Execute_V0
 * otherwise. Both compute the score as Σ Means[k]·Vector[k] − Σ row[j]·Vector[j].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.ML.Tools.LDAEvaluate.NetCore
{
    using CmdLine = Welbetor.SytaTia.ML.Tools.CmdLine.NetCore.CmdLine;

    public class Program
    {
        /// <summary>
        /// These option keys are registered with CmdLineFactory in GetCmdLine and reused as keys
        /// into cmd.Result, so a renamed key must still match in both places.
        /// </summary>
        private static string CMD_EVA = "-evafile";
        private static string CMD_MODEL = "-modelfile";
        private static string CMD_OUT = "-out";

        /// <summary>
        /// Returns the process exit code, 0 on success and -1 on failure. The property request is
        /// checked first, then the condition request, then the column request, so Execute runs only
        /// when none of the three is given.
        /// </summary>
        public static int Main(string[] args)
        {
            CmdLine cmd = GetCmdLine();
            cmd.ParseCmdLine(args);
            // Each argument is followed by one space, so the echoed line keeps a trailing space.
            StringBuilder msg = new StringBuilder();
            foreach (string arg in args)
            {
                msg.Append(string.Format("{0} ", arg));
            }
            Console.WriteLine(msg.ToString());
            // The value of the property option is the path that the option description XML is
            // written to, and nothing is evaluated in this branch.
            if (cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                CmdProperty obj = GetProperty();
                XmlWriter xmlwriter = new XmlWriter();
                xmlwriter.Write<CmdProperty>(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], obj);
                return 0;
            }
            else if (cmd.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
            }
            else if (cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                // A column request returns -1 at once, without writing any output.
                return -1;
            }
            return Execute(cmd);
        }

        private static CmdLine GetCmdLine()
        {
            // Only the three options of this tool are passed here. Execute_V0, Execute_V1 and the
            // checks also read the index and exclude keys from the same Result.
            return CmdLineFactory.GetCmdLineInstance(new string[] { CMD_EVA, CMD_MODEL, CMD_OUT}, null);
        }

        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory fact = new CmdPropertyFactory();
            // The root property names the tool and its command. The child properties below
            // describe the evaluation CSV input, the XML model input and the CSV output.
            CmdProperty cmd = fact.CreateRootCmdProperty("LDA Evaluation", "Evaluate", "LDAを利用した推定器");
            cmd.ChildItems.Add(fact.CreateCmdProperty("evaluationfile", CMD_EVA, PropertyType.FILE_IN, "", "", true, false, ".csv"));
            cmd.ChildItems.Add(fact.CreateCmdProperty("modelfile", CMD_MODEL, PropertyType.FILE_IN_MODEL, "", "", true, false, ".xml"));
            CmdProperty def_out = fact.CreateCmdProperty("outputfile", CMD_OUT, PropertyType.FILE_OUT, "", "", false, true, ".csv");
            // The output property is tagged OutputType.LDA, and the factory's basic info
            // properties are appended after it.
            def_out.OutputType = OutputType.LDA;
            cmd.ChildItems.Add(def_out);
            fact.GetBasicInfoCmdProperty().ForEach(x => cmd.ChildItems.Add(x));
            return cmd;
        }

        /// <summary>
        /// Runs all three checks instead of stopping at the first, so msg receives one line for
        /// each failure and the result is true if any check failed. File.Exists returns false for a
        /// null path, so an option that was left out reads as a missing file.
        /// </summary>
        private static bool IsErrorCmdLine(CmdLine cmd, ref string msg)
        {
            bool bo = false;
            StringBuilder errormsg = new StringBuilder();

            //入力ファイルの存在チェック
            if (!File.Exists(cmd.Result[CMD_EVA]))
            {
                bo = true;
                errormsg.AppendLine("入力ファイルがありません");
            }

            //Indexのチェック
            string index = cmd.Result[CmdLineRrc.CMD_INDEX];

            if (index == null || index == "")
            {
                bo = true;
                errormsg.AppendLine("Indexが定義されていません");
            }

            //モデルファイルの存在チェック
            if (!File.Exists(cmd.Result[CMD_MODEL]))
            {
                bo = true;
                errormsg.AppendLine("モデルファイルがありません");
            }
            msg = errormsg.ToString();
            return bo;
        }

        /// <summary>
        /// Writes the outcome to a condition file, 0 for OK and -1 for an error, together with
        /// every message. Callers use that file rather than the return value. The command-line
        /// checks come first, and failing them stops the method before the CSV is read.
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
            CSVReader reader = new CSVReader();
            // Reads the file with a 3-second retry window and stores every row, not only the
            // header. An unreadable file comes back as an empty table, so it falls into the
            // no-data branch below.
            DSDataTable eva_table = reader.ReadDSDataTable(cmd.Result[CMD_EVA],3,false);
            if (eva_table.RowCnt > 0)
            {
                // The exclude and index columns are not checked as input data. When either option
                // is absent, its null entry matches no column name.
                string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX] , cmd.Result[CmdLineRrc.CMD_INDEX] };
                if (ProcessFunc.IsErrorInputData(eva_table.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray(), eva_table, ref errormsg))
                {
                    ret = -1;
                    conditionWriter.MsgList.Add(errormsg);
                }
            }
            else
            {
                ret = -1;
                conditionWriter.MsgList.Add("入力データファイルにデータがありません");
            }
            conditionWriter.Result = ret;
            conditionWriter.Flush();
            return ret;
        }

        private static int Execute(CmdLine cmd)
        {

            // A fresh Guid gives each run its own condition file in the workspace.
            string conditionfile = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";
            // The return value is ignored on purpose, because the result is read back from the
            // condition file on the next lines.
            CheckCondition(cmd, conditionfile);
            int ret = 0;
            ConditionFileReader conditionreader = new ConditionFileReader(conditionfile);
            conditionreader.Read();
            ret = conditionreader.Result;
            if (ret == 0)
            {
                try
                {                   
                    LDAModel model = new XmlReader().Read<LDAModel>(cmd.Result[CMD_MODEL]);
                    // Only the exact string "1.1.0" selects Execute_V1, which matches features by
                    // the model's column names. Any other version, including a null one, uses the
                    // positional Execute_V0.
                    if (model.Version == "1.1.0")
                    {
                        ret = Execute_V1(cmd, model);
                    }
                    else
                    {
                        ret = Execute_V0(cmd, model);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from reading the model or scoring ends as -1. The message is
                    // logged together with every command-line key and value, and it is also
                    // printed.
                    ret = -1;
                    StringBuilder sb = new StringBuilder();
                    foreach (string key in cmd.Result.Keys)
                    {
                        sb.Append(string.Format("{0} {1},",key, cmd.Result[key]));
                    }
                    string logstr = string.Format("Error!! : Message={0} cmd={1}", ex.Message,sb.ToString());
                    ExceptionLogger.GetInstance().WriteLog("LDA Evaluate", logstr);
                    Console.WriteLine(logstr);
                }
            }
            else
            {
                // When validation fails, the messages collected in the condition file are printed
                // instead.
                Console.WriteLine(conditionreader.Msg);
            }
            // The condition file is removed once its result has been read, whichever branch ran.
            File.Delete(conditionfile);
            return ret;
        }

        /// <summary>
        /// Uses every input column that is not excluded or the index, in file order, as a feature.
        /// The j-th of these columns is paired with Vector[j] by position alone. For example, Means
        /// [1,2], Vector [0.5,-1] and a row [3,1] give valSum = 0.5 − 2 = −1.5 and a projection of
        /// 1.5 − 1 = 0.5, so the score is −2.0.
        /// </summary>
        private static int Execute_V0(CmdLine cmd, LDAModel ldamodel)
        {
            CSVReader reader = new CSVReader();
            DSDataTable eva_table = reader.ReadDSDataTable(cmd.Result[CMD_EVA], 10, false);
            string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
            string[] columnNames = eva_table.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();
            int rows = eva_table.Rows.Count();
            int cnt = columnNames.Count();
            double[][] vals = new double[rows][];
            for (int row = 0; row < rows; row++)
            {
                vals[row] = new double[cnt];
                int col = 0;
                foreach (string column in columnNames)
                {
                    vals[row][col] = 0;
                    vals[row][col] = Convert.ToDouble(eva_table.GetRowValue(row)[column]);
                    col++;
                }
            }
            double valSum = 0;
            // The model constant Σ Means[i]·Vector[i] depends only on the model, so it is computed
            // once and shared by all rows.
            for (int i = 0; i < ldamodel.Means.Length; i++)
            {
                valSum = valSum + ldamodel.Means[i] * ldamodel.Vector[i];
            }
            double[] x = new double[rows];
            for (int i = 0; i < rows; i++)
            {
                x[i] = 0;
                double valVx = 0;
                double[] yy = vals[i];
                for (int j = 0; j < ldamodel.Vector.Length; j++)
                {
                    valVx += yy[j] * ldamodel.Vector[j];
                }
                // The score is the model constant minus the row's projection onto Vector.
                valVx = valSum - valVx;
                x[i] = valVx;
            }
            string indexcolumn = cmd.Result[CmdLineRrc.CMD_INDEX];
            // Output columns are the index column, then the feature columns, then the score column
            // named LDAOutput.SCOREDLABEL.
            List<string> headers = new string[] { indexcolumn }.Concat(columnNames).Concat(new string[] { LDAOutput.SCOREDLABEL }).ToList();

            DSDataTable tableout = new DSDataTable();
            tableout.SetHeader(headers);
            // Zip pairs each raw input row with its score. Both sequences have one entry for each
            // row.
            var query = eva_table.Rows.Zip(x, (a, b) => new { Eva = a, SL = b });

            foreach (var val in query)
            {
                List<string> rowData = new List<string>();
                foreach (string column in headers)
                {
                    // Only headers that are input columns are copied, and the original strings are
                    // used, so the input formatting is kept. The score is appended after this
                    // loop.
                    if (eva_table.ColumnNames.Contains(column))
                    {
                        rowData.Add(val.Eva.ElementAtOrDefault(eva_table.GetColumnIndex(column)));
                    }
                }
                rowData.Add(val.SL.ToString());
                tableout.AddValues(rowData);
            }

            // The output is always stamped with Version "1.1.0" and the current time. It also
            // carries the model's Means, Vector and training file name.
            LDAOutput file = new LDAOutput()
            {
                FileName = cmd.Result[CMD_OUT],
                TrainFileName = ldamodel.TrainFileName,
                EvaluationFileName = cmd.Result[CMD_EVA],
                Means = ldamodel.Means,
                Vector = ldamodel.Vector,
                Version = "1.1.0",
                DateTime = DateTime.Now,
                Data = tableout
            };

            file.Write();
            // Returns 0 once the output has been written. Read, parse and write errors propagate
            // to Execute.
            return 0;
        }
        /// <summary>
        /// Scores only when every model column name appears among the non-excluded input columns.
        /// Otherwise it returns -1 and writes no file. Features are read in the model's column
        /// order, so the column order of the input file does not matter.
        /// </summary>
        private static int Execute_V1(CmdLine cmd, LDAModel ldamodel)
        {
            int ret = 0;
            CSVReader reader = new CSVReader();
            DSDataTable eva_table = reader.ReadDSDataTable(cmd.Result[CMD_EVA], 10, false);
            string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
            string[] columnNames = eva_table.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();


            if(ldamodel.ColumnNames.All(x=>columnNames.Contains(x)))
            {
                int rows = eva_table.Rows.Count();
                int cnt = columnNames.Count();
                double[][] vals = new double[rows][];
                for (int row = 0; row < rows; row++)
                {
                    // The buffer is sized by the input feature count, but only the first
                    // model-column-count slots are filled. The scoring loop reads only
                    // Vector.Length of them.
                    vals[row] = new double[cnt];
                    int col = 0;
                    foreach (string column in ldamodel.ColumnNames)
                    {
                        vals[row][col] = 0;
                        vals[row][col] = Convert.ToDouble(eva_table.GetRowValue(row)[column]);
                        col++;
                    }
                }
                double valSum = 0;
                for (int i = 0; i < ldamodel.Means.Length; i++)
                {
                    valSum = valSum + ldamodel.Means[i] * ldamodel.Vector[i];
                }
                double[] x = new double[rows];
                for (int i = 0; i < rows; i++)
                {
                    x[i] = 0;
                    double valVx = 0;
                    double[] yy = vals[i];
                    for (int j = 0; j < ldamodel.Vector.Length; j++)
                    {
                        valVx += yy[j] * ldamodel.Vector[j];
                    }
                    valVx = valSum - valVx;
                    x[i] = valVx;
                }
                string indexcolumn = cmd.Result[CmdLineRrc.CMD_INDEX];
                // Headers come from the model, so input columns the model does not use are left
                // out of the output.
                List<string> headers = new string[] { indexcolumn }.Concat(ldamodel.ColumnNames).Concat(new string[] { LDAOutput.SCOREDLABEL }).ToList();

                DSDataTable tableout = new DSDataTable();
                tableout.SetHeader(headers);
                var query = eva_table.Rows.Zip(x, (a, b) => new { Eva = a, SL = b });

                foreach (var val in query)
                {
                    List<string> rowData = new List<string>();
                    foreach (string column in headers)
                    {
                        if (eva_table.ColumnNames.Contains(column))
                        {
                            rowData.Add(val.Eva.ElementAtOrDefault(eva_table.GetColumnIndex(column)));
                        }
                    }
                    rowData.Add(val.SL.ToString());
                    tableout.AddValues(rowData);
                }

                LDAOutput file = new LDAOutput()
                {
                    FileName = cmd.Result[CMD_OUT],
                    TrainFileName = ldamodel.TrainFileName,
                    EvaluationFileName = cmd.Result[CMD_EVA],
                    Means = ldamodel.Means,
                    Vector = ldamodel.Vector,
                    Version = "1.1.0",
                    DateTime = DateTime.Now,
                    Data = tableout
                };

                file.Write();
            }
            else
            {
                ret = -1;
            }
            return ret;
        }
    }
}
