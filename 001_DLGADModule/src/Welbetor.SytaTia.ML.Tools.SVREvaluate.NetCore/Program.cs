/*
 * Scores an evaluation CSV with a support vector regression model stored in an XML model file and
 * writes the predictions to an output CSV. Main parses the arguments, echoes them, and picks one
 * mode: -getproperty writes an XML description of the tool's options, -condition validates the
 * inputs into a condition file, -getcolumn returns -1, and any other call runs Execute. Execute
 * validates first by running CheckCondition into a temporary condition file and reading the result
 * back. Only on success does it pick Execute_V1 or Execute_V0 from the model file's version. Both
 * build one list of numeric nodes per row, call SVM.Predict_Fx, and write the scores through
 * SVROutput. Every path returns 0 on success and -1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.MelneZa.NetStandard;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.ML.Tools.SVREvaluate.NetCore
{
    using CmdLine = Welbetor.SytaTia.ML.Tools.CmdLine.NetCore.CmdLine;

    public class Program
    {
        /// <summary>
        /// These option keys are passed to CmdLineFactory when the parser is built and are later
        /// used to index cmd.Result, so a key renamed in one place must be renamed in the other.
        /// </summary>
        private static string CMD_EVA = "-evafile";
        private static string CMD_MODEL = "-modelfile";
        private static string CMD_OUT= "-out";
        public static int Main(string[] args)
        {
            // Parsing must come before any lookup in cmd.Result, because every later branch reads
            // from it.
            var cmd = GetCmdLine();
            cmd.ParseCmdLine(args);

            StringBuilder sb = new StringBuilder();
            // The echo joins the raw arguments with a space after each one, including the last,
            // before any mode is chosen.
            foreach(string s in args)
            {
                sb.Append(string.Format("{0} ", s));
            }
            Console.WriteLine(sb.ToString());

            // ケース別分岐
            if (cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                // -getproperty
                XmlWriter writer = new XmlWriter();
                // The property tree is built fresh on each call and written to the path given as
                // the -getproperty value.
                CmdProperty property = GetProperty();
                writer.Write(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], property); 
                return 0;
            }
            else if( cmd.Result[CmdLineRrc.CMD_CONDITION] != null) 
            {
                // -condition
                return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
            }
            else if (cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                // The -getcolumn mode writes nothing here; it only reports failure to the caller.
                return -1;
            }
            else
            {
                return Execute(cmd);
            }
        }

        /// <summary>
        /// Only the three tool-specific keys are passed in; the CmdLineRrc keys read elsewhere in
        /// this class are looked up through the same Result dictionary.
        /// </summary>
        private static CmdLine GetCmdLine()
        {
            return CmdLineFactory.GetCmdLineInstance(new string[] { CMD_EVA, CMD_MODEL, CMD_OUT});
        }

        /// <summary>
        /// Builds a root entry with one child per tool option: the evaluation CSV, the model XML,
        /// and the output CSV. The output CSV is tagged OutputType.SVM. The shared basic-info
        /// entries from the factory are appended after these three.
        /// </summary>
        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory factory = new CmdPropertyFactory();
            CmdProperty root = factory.CreateRootCmdProperty("SVR Evaluation", "Evaluate", "SVRを利用した推定器");
            root.ChildItems.Add(factory.CreateCmdProperty("evaluationfile", CMD_EVA, PropertyType.FILE_IN, "", "", true, false, ".csv"));
            root.ChildItems.Add(factory.CreateCmdProperty("modelfile", CMD_MODEL, PropertyType.FILE_IN_MODEL, "", "", true, false, ".xml"));
            CmdProperty of = factory.CreateCmdProperty("outputfile", CMD_OUT, PropertyType.FILE_OUT, "", "", false, true, ".csv");
            of.OutputType = OutputType.SVM;
            root.ChildItems.Add(of);
            factory.GetBasicInfoCmdProperty().ForEach(x => root.ChildItems.Add(x));
            return root;
        }

        /// <summary>
        /// Runs every check instead of stopping at the first failure, so msg lists each problem on
        /// its own line. The method returns true if at least one check failed. For example, a
        /// missing evaluation file together with an empty index yields two lines and true.
        /// </summary>
        private static bool IsErrorCmdLine(CmdLine cmd, ref string msg)
        {
            bool ret = false;
            StringBuilder sb = new StringBuilder();
            // ファイルの存在チェック
            if (!System.IO.File.Exists(cmd.Result[CMD_EVA]))
            {
                ret = true;
                sb.AppendLine("入力ファイルがありません");
            }
            // Indexチェック
            string index = cmd.Result[CmdLineRrc.CMD_INDEX];
            // An index given as an empty string counts the same as no index at all.
            if( index == null || index == "")
            {
                ret = true;
                sb.AppendLine("Indexが定義されていません");
            }

            // ファイルの存在チェック
            if (!System.IO.File.Exists(cmd.Result[CMD_MODEL]))
            {
                ret = true;
                sb.AppendLine("モデルファイルがありません");
            }
            // msg is overwritten even when nothing failed, so callers get an empty string in that
            // case.
            msg = sb.ToString();
            return ret;
        }

        /// <summary>
        /// Both the early return and the normal end set writer.Result and call Flush, so the
        /// condition file always holds a result code. The file's code matches the returned value,
        /// which Execute relies on when it reads the file back.
        /// </summary>
        private static int CheckCondition(CmdLine cmd, string conditionfile)
        {
            int result = 0;

            ConditionFileWriter writer = new ConditionFileWriter(conditionfile);
            string msg = "";
            // 入力データチェック
            if (IsErrorCmdLine(cmd, ref msg))
            {
                // Inputs that fail the command-line checks stop here, before the CSV or the model
                // file is opened.
                result = -1;
                writer.MsgList.Add(msg);
                writer.Result = result;
                writer.Flush();
                return result;
            }

            CSVReader reader = new CSVReader();
            DSDataTable evadata = reader.ReadDSDataTable(cmd.Result[CMD_EVA], 3, false);
            XmlReader xr = new XmlReader();
            SVMModelFileProperty xmlfile = xr.Read<SVMModelFileProperty>(cmd.Result[CMD_MODEL]);
            // An evaluation file with no data rows is treated as an error, not as an empty
            // success.
            if (evadata.RowCnt > 0)
            {
                // The exclusion and index columns are removed by exact name match. Only the
                // remaining columns are validated as input data.
                string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                if (ProcessFunc.IsErrorInputData(evadata.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray(), evadata, ref msg))
                {
                    result = -1;
                    writer.MsgList.Add(msg);
                }
            }
            else
            {
                result = -1;
                writer.MsgList.Add("入力データファイルにデータがありません");
            }
            writer.Result = result;
            writer.Flush();
            return result;
        }

        /// <summary>
        /// 処理
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private static int Execute(CmdLine cmd)
        {
            // Condition Check
            string tempConditionFile = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";
            // The return value is ignored here. The condition file is how the result reaches this
            // method, and the Guid keeps the file name unique in the shared workspace.
            CheckCondition(cmd, tempConditionFile);

            int ret = 0;
            ConditionFileReader condition_reader = new ConditionFileReader(tempConditionFile);
            condition_reader.Read();
            ret = condition_reader.Result;
            // Scoring runs only when validation wrote 0; otherwise the stored messages are printed
            // instead.
            if(ret == 0)
            {
                // メイン処理
                try
                {
                    XmlReader xr = new XmlReader();
                    SVMModelFileProperty xmlfile = xr.Read<SVMModelFileProperty>(cmd.Result[CMD_MODEL]);
                    // Only a model whose version is exactly "1.1.0" goes to Execute_V1, which can
                    // rely on stored training column names. Any other version string, including
                    // none, falls back to Execute_V0.
                    if(xmlfile.Version == "1.1.0")
                    {
                        ret = Execute_V1(cmd, xmlfile);
                    }
                    else
                    {
                        ret = Execute_V0(cmd, xmlfile);
                    }
                }
                catch (Exception e)
                {
                    // Any exception thrown during scoring becomes -1. It is logged and printed
                    // together with every parsed option as key/value pairs.
                    ret = -1;
                    // commandline
                    StringBuilder sb = new StringBuilder();
                    foreach( string str in cmd.Result.Keys)
                    {
                        sb.Append(string.Format("{0} {1},",str, cmd.Result[str]));
                    }
                    string msg = string.Format("Error!! : Message={0} cmd={1}", e.Message, sb.ToString());
                    ExceptionLogger.GetInstance().WriteLog("SVR Evaluate", msg);

                    Console.WriteLine(msg);
                }
            }
            else
            {
                Console.WriteLine(condition_reader.Msg);
            }
            // The temporary condition file is deleted on both the success and the failure paths.
            File.Delete(tempConditionFile);
            return ret;
        }

        /// <summary>
        /// Scores older model files, which carry no training column list. Every evaluation column
        /// other than the exclusion and index columns is used as a feature, in the order it appears
        /// in the file.
        /// </summary>
        private static int Execute_V0(CmdLine cmd, SVMModelFileProperty xmlfile)
        {
            // The MODELPROPERTY entry holds the serialized model text that SVM.SVMLoadModel
            // parses.
            SVMModel model = SVM.SVMLoadModel(xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY).Value);
            SVMModelFileProperty trainprop = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.TRAINPROPERTY);
            SVMModelFileProperty hpprop = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.HYPERPARAMPROPERTY);
            SVMModelFileProperty svmtypeprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.SVMTYPESTR);
            SVMModelFileProperty kernelprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.KERNELTYPESTR);
            SVMModelFileProperty cprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.CSTR);
            SVMModelFileProperty gammaprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.GAMMASTR);
            SVMModelFileProperty nuprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.NUSTR);
            SVMModelFileProperty epsprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.EPSSTR);
            SVMModelFileProperty coefprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.COEFSTR);
            SVMModelFileProperty degreeprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.DEGREESTR);
            SVMModelFileProperty marginprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MARGINSTR);

            // Model作成
            model.Parameter.C = Convert.ToDouble(cprop.Value);
            // The hyperparameters stored in the file overwrite the loaded model's parameters. A
            // missing entry throws here, and Execute turns that into -1.
            model.Parameter.Gamma = Convert.ToDouble(gammaprop.Value);
            model.Parameter.Nu = Convert.ToDouble(nuprop.Value);
            model.Parameter.P = Convert.ToDouble(epsprop.Value);
            model.Parameter.Coef0 = Convert.ToDouble(coefprop.Value);
            model.Parameter.Degree = Convert.ToInt32(degreeprop.Value);
            model.Margin = Convert.ToDouble(marginprop.Value);


            CSVReader reader = new CSVReader();
            DSDataTable data = reader.ReadDSDataTable(cmd.Result[CMD_EVA], 10, false);

            string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
            // For example, with columns id,ex,a,b and id/ex as index/exclusion, the features are
            // a,b.
            string[] columnNames = data.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();
            // Nodeの追加
            SVMProblem problem = new SVMProblem();
            problem.X = new List<List<SVMNode>>();
            problem.Y = new List<double>();
            int rowcnt = data.RowCnt;
            DataChecker checker = new DataChecker();
            for (int i = 0; i < rowcnt; i++)
            {
                int j = 0;
                List<SVMNode> nodes = new List<SVMNode>();
                // Cells that are not numeric are skipped, and the node index advances only for
                // kept cells. For features a,b,c with b="x", a gets index 0 and c gets index 1, so
                // c takes b's slot for that row.
                foreach (string str in columnNames)
                {
                    string element = data.GetRowValue(i)[str];
                    if (checker.GetDataType(element) == typeof(double))
                    {
                        SVMNode node = new SVMNode();
                        node.Index = j;
                        node.Value = Convert.ToDouble(element);
                        nodes.Add(node);
                        j++;
                    }
                }
                problem.X.Add(nodes);
            }

            // Length counts every row, including rows where no cell was numeric, which contribute
            // an empty node list.
            problem.Length = problem.X.Count;

            List<double> valueList = new List<double>();

            for (int i = 0; i < problem.Length; i++)
            {
                List<SVMNode> nodes = problem.X[i];
                // Each prediction is given its own copy of the row's nodes instead of the list
                // stored in problem.X.
                List<SVMNode> temp = new List<SVMNode>();
                foreach (SVMNode node in nodes)
                {
                    SVMNode tempNode = new SVMNode();
                    tempNode.Index = node.Index;
                    tempNode.Value = node.Value;
                    temp.Add(tempNode);
                }
                // Scores are appended in row order, so valueList lines up one-to-one with
                // data.Rows for the Zip below.
                valueList.Add(SVM.Predict_Fx(model, temp));
            }

            SVROutput output = new SVROutput();
            output.FileName = cmd.Result[CMD_OUT];
            // The output is stamped "1.1.0" whatever version the model file carried.
            output.Version = "1.1.0";
            output.DateTime = DateTime.Now;
            output.TrainFileName = trainprop?.Value;
            output.EvaluationFileName = cmd.Result[CMD_EVA];
            output.SVMType = svmtypeprop?.Value;
            output.KernelType = kernelprop?.Value;
            output.C = cprop?.Value;
            output.Gamma = gammaprop?.Value;
            output.Nu = nuprop?.Value;
            output.Eps = epsprop?.Value;
            output.Coef = coefprop?.Value;
            output.Degree = degreeprop?.Value;
            output.NSV = model.TotalnSV.ToString();
            // Only the first entry of Rho is written.
            output.Rho = model.Rho[0].ToString();
            output.Margin = marginprop?.Value;
            string index = cmd.Result[CmdLineRrc.CMD_INDEX];
            // 出力フォーマット作成　先ずは単線の場合
            List<string> outputColumnName = (new string[] { index }).Concat(columnNames).Concat(new string[] {SVROutput.SCOREDLABEL}).ToList();
            DSDataTable of = new DSDataTable();
            // The header is the index column, then the features, then SCOREDLABEL.
            of.SetHeader(outputColumnName);
            // 単線の場合入力データに入力名称が含まれているはず
            foreach (var obj in data.Rows.Zip(valueList, (x, y) => new { Row = x, Element = y }))
            {
                // Each header name that exists in the input is copied from the row by position.
                // SCOREDLABEL is not an input column, so it is skipped here and the score is
                // appended after the loop. If the index name is not an input column, its cell is
                // skipped too and the row has one fewer value than the header.
                List<string> values = new List<string>();
                foreach (string str in outputColumnName)
                {
                    if (data.ColumnNames.Contains(str))
                    {
                        values.Add(obj.Row.ElementAtOrDefault(data.GetColumnIndex(str)));
                    }
                }
                values.Add(obj.Element.ToString());
                of.AddValues(values);
            }
            output.Data = of;
            output.Write();
            return 0;
        }

        /// <summary>
        /// Scores models that store their training column names. It refuses to score unless every
        /// one of those names is an evaluation column.
        /// </summary>
        private static int Execute_V1(CmdLine cmd, SVMModelFileProperty xmlfile)
        {
            int ret = 0;
            CSVReader reader = new CSVReader();
            DSDataTable data = reader.ReadDSDataTable(cmd.Result[CMD_EVA], 10, false);

            string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
            string[] columnNames = data.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();

            // 項目数比較
            SVMModelFileProperty trainColumnProp = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.COLUMNNAMEPROPERTY);
            // The column names are the values of the COLUMNNAMEPROPERTY children, in stored order.
            // If that entry is absent this is null, and the check below throws, which Execute
            // reports as -1.
            string[] trainColumnNames = trainColumnProp?.ChildItems.Select(x => x.Value).ToArray();

            // Extra evaluation columns are allowed and ignored. For example, training columns a,b
            // against evaluation columns a,b,c passes, while a,d fails.
            if(trainColumnNames.All(x=>columnNames.Contains(x)))
            {
                SVMModel model = SVM.SVMLoadModel(xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY).Value);
                SVMModelFileProperty trainprop = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.TRAINPROPERTY);
                SVMModelFileProperty hpprop = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.HYPERPARAMPROPERTY);
                SVMModelFileProperty svmtypeprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.SVMTYPESTR);
                SVMModelFileProperty kernelprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.KERNELTYPESTR);
                SVMModelFileProperty cprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.CSTR);
                SVMModelFileProperty gammaprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.GAMMASTR);
                SVMModelFileProperty nuprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.NUSTR);
                SVMModelFileProperty epsprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.EPSSTR);
                SVMModelFileProperty coefprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.COEFSTR);
                SVMModelFileProperty degreeprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.DEGREESTR);
                SVMModelFileProperty marginprop = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MARGINSTR);

                // Model作成
                model.Parameter.C = Convert.ToDouble(cprop.Value);
                model.Parameter.Gamma = Convert.ToDouble(gammaprop.Value);
                model.Parameter.Nu = Convert.ToDouble(nuprop.Value);
                model.Parameter.P = Convert.ToDouble(epsprop.Value);
                model.Parameter.Coef0 = Convert.ToDouble(coefprop.Value);
                model.Parameter.Degree = Convert.ToInt32(degreeprop.Value);
                model.Margin = Convert.ToDouble(marginprop.Value);


                // Nodeの追加
                SVMProblem problem = new SVMProblem();
                problem.X = new List<List<SVMNode>>();
                problem.Y = new List<double>();
                int rowcnt = data.RowCnt;
                DataChecker checker = new DataChecker();
                for (int i = 0; i < rowcnt; i++)
                {
                    int j = 0;
                    List<SVMNode> nodes = new List<SVMNode>();
                    // Nodes follow the training column order rather than the file order, so node
                    // indices match the ones used at training time. Non-numeric cells still shift
                    // later indices down.
                    foreach (string str in trainColumnNames)
                    {
                        string element = data.GetRowValue(i)[str];
                        if (checker.GetDataType(element) == typeof(double))
                        {
                            SVMNode node = new SVMNode();
                            node.Index = j;
                            node.Value = Convert.ToDouble(element);
                            nodes.Add(node);
                            j++;
                        }
                    }
                    problem.X.Add(nodes);
                }

                problem.Length = problem.X.Count;

                List<double> valueList = new List<double>();

                for (int i = 0; i < problem.Length; i++)
                {
                    List<SVMNode> nodes = problem.X[i];
                    List<SVMNode> temp = new List<SVMNode>();
                    foreach (SVMNode node in nodes)
                    {
                        SVMNode tempNode = new SVMNode();
                        tempNode.Index = node.Index;
                        tempNode.Value = node.Value;
                        temp.Add(tempNode);
                    }
                    valueList.Add(SVM.Predict_Fx(model, temp));
                }

                SVROutput output = new SVROutput();
                output.FileName = cmd.Result[CMD_OUT];
                output.Version = "1.1.0";
                output.DateTime = DateTime.Now;
                output.TrainFileName = trainprop?.Value;
                output.EvaluationFileName = cmd.Result[CMD_EVA];
                output.SVMType = svmtypeprop?.Value;
                output.KernelType = kernelprop?.Value;
                output.C = cprop?.Value;
                output.Gamma = gammaprop?.Value;
                output.Nu = nuprop?.Value;
                output.Eps = epsprop?.Value;
                output.Coef = coefprop?.Value;
                output.Degree = degreeprop?.Value;
                output.NSV = model.TotalnSV.ToString();
                output.Rho = model.Rho[0].ToString();
                output.Margin = marginprop?.Value;
                string index = cmd.Result[CmdLineRrc.CMD_INDEX];
                // 出力フォーマット作成　先ずは単線の場合
                List<string> outputColumnName = (new string[] { index }).Concat(trainColumnNames).Concat(new string[] { SVROutput.SCOREDLABEL }).ToList();
                DSDataTable of = new DSDataTable();
                // The header lists the training columns instead of every evaluation column, so
                // extra evaluation columns are left out of the output.
                of.SetHeader(outputColumnName);
                // 単線の場合入力データに入力名称が含まれているはず
                foreach (var obj in data.Rows.Zip(valueList, (x, y) => new { Row = x, Element = y }))
                {
                    List<string> values = new List<string>();
                    foreach (string str in outputColumnName)
                    {
                        if (data.ColumnNames.Contains(str))
                        {
                            values.Add(obj.Row.ElementAtOrDefault(data.GetColumnIndex(str)));
                        }
                    }
                    values.Add(obj.Element.ToString());
                    of.AddValues(values);
                }
                output.Data = of;
                output.Write();
            }
            else
            {
                // A column mismatch returns -1 without writing any output or message.
                ret = -1;
            }
            return ret;
        }
    }
}
