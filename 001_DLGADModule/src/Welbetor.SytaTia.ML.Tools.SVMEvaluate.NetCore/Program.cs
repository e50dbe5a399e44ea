/*
 * Runs a trained SVM model over the rows of a CSV table and writes a scored table with one
 * predicted value per row, either as a command-line tool or through two in-memory entry points.
 * Main picks a path from the parsed options: a property request writes an XML description of the
 * options, and a condition request only validates the inputs into a condition file. Otherwise
 * Execute validates through a temporary condition file, reads the model XML and picks the V1 or V0
 * path by its version string. Both paths restore the hyperparameters from the XML, turn each row
 * into SVM nodes, score them with SVM.Predict_Fx and write the index, feature columns and score;
 * the string entry points validate with CheckConditionStr and always take the V1 path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.MelneZa.NetStandard;

namespace Welbetor.SytaTia.ML.Tools.SVMEvaluate.NetCore
{
    using CmdLine = Welbetor.SytaTia.ML.Tools.CmdLine.NetCore.CmdLine;

    public class Program
    {
        /// <summary>
        /// Option keys; the same strings are registered with the parser in GetCmdLine and used as
        /// keys into cmd.Result, so changing one here changes the flag the tool accepts.
        /// </summary>
        static string CMD_EVA = "-evafile";
        static string CMD_MODEL = "-modelfile";
        static string CMD_OUT = "-out";
        /// <summary>
        /// Checks run in a fixed order: a property request wins over a condition request, which
        /// wins over a column request, and scoring runs only when none of the three is present.
        /// Returns 0 on success and -1 on failure.
        /// </summary>
        public static int Main(string[] args)
        {
            CmdLine cmd = GetCmdLine();
            cmd.ParseCmdLine(args);
            StringBuilder sb = new StringBuilder();
            foreach (string item in args)
            {
                sb.Append(string.Format("{0} ", item));
            }

            // A property request only describes the tool: the option tree is written as XML to the
            // given path and nothing is read or scored.
            if (cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                new XmlWriter().Write(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
                return 0;
            }

            // A condition request validates without scoring, and its return value is the
            // validation result.
            if (cmd.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
            }
            // No columns are offered for a column request, so it returns -1 without doing any
            // work.
            if (cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                //出力する項目なし
                return -1;
            }
            return Execute(cmd);
        }
        /// <summary>
        /// Registers only the three options of this tool; index, exclude and the control keys are
        /// read through CmdLineRrc constants.
        /// </summary>
        static CmdLine GetCmdLine()
        {
            return CmdLineFactory.GetCmdLineInstance(new string[] { CMD_EVA, CMD_MODEL, CMD_OUT }, null);
        }
        /// <summary>
        /// Builds the option tree for a property request: the evaluation CSV and the model XML as
        /// inputs, the output CSV tagged with the SVM output type, then the shared basic-info
        /// properties from the factory.
        /// </summary>
        static CmdProperty GetProperty()
        {
            CmdPropertyFactory fac = new CmdPropertyFactory();
            CmdProperty root = fac.CreateRootCmdProperty("SVM Evaluation", "Evaluate", "SVMを利用した推定器");
            root.ChildItems.Add(fac.CreateCmdProperty("evaluationfile", CMD_EVA, PropertyType.FILE_IN, "", "", true, false, ".csv"));
            root.ChildItems.Add(fac.CreateCmdProperty("modelfile", CMD_MODEL, PropertyType.FILE_IN_MODEL, "", "", true, false, ".xml"));
            CmdProperty item = fac.CreateCmdProperty("outputfile", CMD_OUT, PropertyType.FILE_OUT, "", "", false, true, ".csv");
            item.OutputType = FileIO.NetCore.OutputType.SVM;
            root.ChildItems.Add(item);

            fac.GetBasicInfoCmdProperty(null).ForEach(x =>
            {
                root.ChildItems.Add(x);
            });

            return root;
        }

        /// <summary>
        /// All three checks run even after one fails, so one call can report a missing evaluation
        /// file, an undefined index and a missing model file together, one line each in msg.
        /// Returns true when any check failed.
        /// </summary>
        static bool IsErrorCmdLine(CmdLine cmd, ref string msg)
        {
            //エラー判定（基本エラー判定のみ）
            bool res = false;
            StringBuilder sb = new StringBuilder();

            //◆ファイルの存在
            if (!File.Exists(cmd.Result[CMD_EVA]))
            {
                res = true;
                sb.AppendLine("入力ファイルがありません");
            }

            // The index column is required because the output header starts with it; null and the
            // empty string both count as undefined.
            string idx = cmd.Result[CmdLineRrc.CMD_INDEX];
            if (idx == null || idx == "")
            {
                res = true;
                sb.AppendLine("Indexが定義されていません");
            }

            if (!File.Exists(cmd.Result[CMD_MODEL]))
            {
                res = true;
                sb.AppendLine("モデルファイルがありません");
            }
            msg = sb.ToString();
            return res;
        }
        /// <summary>
        /// Validates the inputs and records the outcome in the condition file at conditionfile:
        /// Result 0 when the inputs pass, -1 with messages otherwise. Flush is called before both
        /// returns, so Execute can read the result back.
        /// </summary>
        static int CheckCondition(CmdLine cmd, string conditionfile)
        {
            int ret = 0;
            // Messages and the result are collected on the writer and reach the file only at
            // Flush.
            ConditionFileWriter writer = new ConditionFileWriter(conditionfile);
            string msg = "";

            //◆コマンドラインのエラー
            if (IsErrorCmdLine(cmd, ref msg))
            {
                ret = -1;
                writer.MsgList.Add(msg);
                writer.Result = ret;
                writer.Flush();
                return ret;
            }

            //◆ファイルの存在
            DSDataTable guessdata = new CSVReader().ReadDSDataTable(cmd.Result[CMD_EVA], 3, false);
            SVMModelFileProperty svm = new XmlReader().Read<SVMModelFileProperty>(cmd.Result[CMD_MODEL]);

            if (guessdata.RowCnt > 0)
            {
                // Exactly one exclude name is compared, by exact string equality, so each column
                // whose name differs from both the exclude value and the index value is kept as a
                // feature.
                string[] columnNames = guessdata.ColumnNames.Where(x =>
                    (cmd.Result[CmdLineRrc.CMD_EX] != x && cmd.Result[CmdLineRrc.CMD_INDEX] != x)
                ).ToArray();

                //◆入力データの中身とExcludeチェック
                if (ProcessFunc.IsErrorInputData(columnNames, guessdata, ref msg))
                {
                    ret = -1;
                    writer.MsgList.Add(msg);
                }
            }
            else
            {
                // A file that yields zero rows is rejected here, so the scoring paths are never
                // reached with an empty table from Execute.
                ret = -1;
                writer.MsgList.Add("入力データファイルにデータがありません");
            }
            writer.Result = ret;
            writer.Flush();
            return ret;
        }


        /// <summary>
        /// Runs the same data checks as CheckCondition on in-memory CSV text, but with no
        /// file-existence or index check and no condition file: the messages gathered in msg are
        /// dropped and only 0 or -1 is returned.
        /// </summary>
        static int CheckConditionStr(CmdLine cmd, string strIn)
        {
            int ret = 0;
            string msg = "";

            DSDataTable guessdata = new CSVReader().ReadStringDSDataTable(strIn);
            if (guessdata.RowCnt > 0)
            {
                string[] columnNames = guessdata.ColumnNames.Where(x =>
                    (cmd.Result[CmdLineRrc.CMD_EX] != x && cmd.Result[CmdLineRrc.CMD_INDEX] != x)
                ).ToArray();

                //◆入力データの中身とExcludeチェック
                if (ProcessFunc.IsErrorInputData(columnNames, guessdata, ref msg))
                {
                    ret = -1;
                }
            }
            else
            {
                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// Validation results reach this method through a temporary file: CheckCondition writes to
        /// a GUID-named file in the work space and ConditionFileReader reads Result and Msg back
        /// from it before any scoring.
        /// </summary>
        static int Execute(CmdLine cmd)
        {
            // A new GUID per run gives each run its own condition file, which is deleted once
            // scoring ends.
            string inf_file = WorkDirectoryConfig.GetSizCaWorkSpace() + System.Guid.NewGuid().ToString() + ".txt";
            CheckCondition(cmd, inf_file);

            ConditionFileReader reader = new ConditionFileReader(inf_file);
            reader.Read();
            int errorcode = reader.Result;

            if (errorcode == 0)
            {
                try
                {
                    SVMModelFileProperty xmlfile = new XmlReader().Read<SVMModelFileProperty>(cmd.Result[CMD_MODEL]);

                    // Only the exact version string 1.1.0 takes the column-aware V1 path; any
                    // other value, a null version included, falls back to V0.
                    if (xmlfile.Version == "1.1.0")
                    {
                        errorcode = Execute_V1(cmd, xmlfile);
                    }
                    else
                    {
                        errorcode = Execute_V0(cmd, xmlfile);
                    }
                }
                catch (Exception e) {
                    // Any exception while reading the model or scoring, such as a hyperparameter
                    // text that is not a number, ends here: the message and every parsed option
                    // are logged and printed, and -1 is returned.
                    errorcode = -1;
                    StringBuilder cmdStr = new StringBuilder();
                    foreach (string key in cmd.Result.Keys)
                    {
                        cmdStr.Append(string.Format("{0} {1},", key, cmd.Result[key]));
                    }
                    string errorStr = string.Format("Error!! : Message={0} cmd={1}", e.Message, cmdStr.ToString());
                    ExceptionLogger.GetInstance().WriteLog("SVM Evaluate", errorStr);
                    Console.WriteLine(errorStr);
                }
        }
            else
            {
                // Validation failed, so the messages stored in the condition file are printed
                // instead of scoring.
                Console.WriteLine(reader.Msg);
            }

            //条件テンポラリファイルを削除
            File.Delete(inf_file);

            return errorcode;

        }


        /// <summary>
        /// Scores the evaluation file with a model whose version is not 1.1.0. Feature columns come
        /// from the evaluation file itself, and node indices count only numeric cells, so a
        /// non-numeric cell shifts later columns: values 1, x, 3 in columns a, b, c give nodes 0=1
        /// and 1=3.
        /// </summary>
        private static int Execute_V0(CmdLine cmd, SVMModelFileProperty xmlfile)
        {
            //SVMモデルを読み込み
            SVMModel model = SVM.SVMLoadModel(xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY).Value);

            // Metadata nodes are looked up by name; the null-conditional reads leave a missing
            // hyperparameter section as null instead of throwing at lookup.
            SVMModelFileProperty trainfile = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.TRAINPROPERTY);
            SVMModelFileProperty hpprop = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.HYPERPARAMPROPERTY);
            SVMModelFileProperty svmtype = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.SVMTYPESTR);
            SVMModelFileProperty kerneltype = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.KERNELTYPESTR);
            SVMModelFileProperty C = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.CSTR);
            SVMModelFileProperty gamma = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.GAMMASTR);
            SVMModelFileProperty nu = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.NUSTR);
            SVMModelFileProperty eps = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.EPSSTR);
            SVMModelFileProperty coef0 = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.COEFSTR);
            SVMModelFileProperty degree = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.DEGREESTR);
            SVMModelFileProperty margin = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MARGINSTR);

            // Hyperparameters stored in the XML overwrite those of the loaded model, with eps
            // going into P; a text that is not a number makes Convert throw, which Execute
            // catches.
            model.Parameter.C = Convert.ToDouble(C.Value);
            model.Parameter.Gamma = Convert.ToDouble(gamma.Value);
            model.Parameter.Nu = Convert.ToDouble(nu.Value);
            model.Parameter.P = Convert.ToDouble(eps.Value);
            model.Parameter.Coef0 = Convert.ToDouble(coef0.Value);
            model.Parameter.Degree = Convert.ToInt32(degree.Value);
            model.Margin = Convert.ToDouble(margin.Value);

            DSDataTable guessdata = new CSVReader().ReadDSDataTable(cmd.Result[CMD_EVA], 10, false);
            //Exclude項目を除く全部がカラム
            string[] columnNames = guessdata.ColumnNames.Where(x =>
                (cmd.Result[CmdLineRrc.CMD_EX] != x && cmd.Result[CmdLineRrc.CMD_INDEX] != x)
            ).ToArray();
            //SVMProblemの作成
            SVMProblem guessinput = new SVMProblem();
            guessinput.X = new List<List<SVMNode>>();
            // Y stays empty because the targets of rows being scored are unknown.
            guessinput.Y = new List<double>();

            //各行のループ（yは不明のため指定しない）
            int rowcnt = guessdata.RowCnt;
            // DataChecker decides per cell whether the text is a double; only such cells become
            // nodes.
            DataChecker datachecker = new DataChecker();
            for (int j = 0; j < rowcnt; j++)
            {
                int nodeindex = 0;
                List<SVMNode> one = new List<SVMNode>();
                foreach (string columnname in columnNames)
                {
                    string val = guessdata.GetRowValue(j)[columnname];
                    //doubleの場合のみ教師データにする
                    if (datachecker.GetDataType(val) == typeof(double))
                    {
                        SVMNode temp = new SVMNode();
                        temp.Index = nodeindex;
                        temp.Value = Convert.ToDouble(val);
                        one.Add(temp);
                        nodeindex++;
                    }
                }
                guessinput.X.Add(one);
            }
            // Length must equal the row count, because the prediction loop runs to Length rather
            // than over X.
            guessinput.Length = guessinput.X.Count;

            //推定値の作成
            List<double> predicted = new List<double>();
            // Each row goes to Predict_Fx as a list of new nodes with the same index and value, so
            // the nodes kept in guessinput are not the instances passed to the predictor.
            for (int j = 0; j < guessinput.Length; j++)
            {
                List<SVMNode> input = guessinput.X[j];
                List<SVMNode> input2 = new List<SVMNode>();
                foreach (SVMNode item in input)
                {
                    SVMNode temp = new SVMNode();
                    temp.Index = item.Index;
                    temp.Value = item.Value;
                    input2.Add(temp);
                }
                // The double returned for the row becomes its score; predicted keeps the row order
                // of the input.
                predicted.Add(SVM.Predict_Fx(model, input2));
            }

            //ファイル出力

            SVMOutput csvout = new SVMOutput();
            csvout.FileName = cmd.Result[CMD_OUT];
            // The output is stamped with version 1.1.0 on this path too.
            csvout.Version = "1.1.0";
            csvout.DateTime = DateTime.Now;
            csvout.TrainFileName = trainfile?.Value;
            csvout.EvaluationFileName = cmd.Result[CMD_EVA];
            csvout.SVMType = svmtype?.Value;
            csvout.KernelType = kerneltype?.Value;
            csvout.C = C?.Value;
            csvout.Gamma = gamma?.Value;
            csvout.Nu = nu?.Value;
            csvout.Eps = eps?.Value;
            csvout.Coef = coef0?.Value;
            csvout.Degree = degree?.Value;
            csvout.NSV = Convert.ToString(model.TotalnSV);
            // Only the first element of Rho is written.
            csvout.Rho = Convert.ToString(model.Rho[0]);
            csvout.Margin = margin?.Value;

            string index = cmd.Result[CmdLineRrc.CMD_INDEX];

            // Header order is index, feature columns, then the score column: with index id and
            // features a and b the header is id, a, b and SCOREDLABEL.
            List<string> headerList = new string[] { index }.Concat(columnNames).Concat(new string[] { SVMOutput.SCOREDLABEL }).ToList();

            DSDataTable outdata = new DSDataTable();
            outdata.SetHeader(headerList);
            // Rows and scores are paired by position; predicted holds one score per row read, in
            // the same order.
            foreach (var item in guessdata.Rows.Zip(predicted, (x, y) => new { Eva = x, SL = y }))
            {
                List<string> wk = new List<string>();
                foreach (string c in headerList)
                {
                    // Header names that are not input columns are skipped, which covers the score
                    // column, whose value is appended after the loop.
                    if (guessdata.ColumnNames.Contains(c))
                    {
                        // ElementAtOrDefault yields null instead of throwing when a row is shorter
                        // than the column position.
                        wk.Add(item.Eva.ElementAtOrDefault(guessdata.GetColumnIndex(c)));
                    }
                }
                wk.Add(item.SL.ToString());
                outdata.AddValues(wk);
            }
            csvout.Data = outdata;
            csvout.Write();
            return 0;
        }


        /// <summary>
        /// File-based V1 path: reads the evaluation CSV, lets the core overload fill the metadata
        /// and table, then writes the output whatever the core returns.
        /// </summary>
        private static int Execute_V1(CmdLine cmd, SVMModelFileProperty xmlfile)
        {
            DSDataTable guessdata = new CSVReader().ReadDSDataTable(cmd.Result[CMD_EVA], 10, false);
            DSDataTable outdata = new DSDataTable();
            SVMOutput svmoutputer = new SVMOutput();
            int ret = Execute_V1(cmd, xmlfile, guessdata, ref svmoutputer, ref outdata);

            svmoutputer.Data = outdata;
            //出力
            svmoutputer.Write();
            return ret;
        }

        /// <summary>
        /// Scoring core shared by files and strings; it fills svmoutputer and data through the ref
        /// arguments. Every column named in the model must be a feature column of the input,
        /// otherwise it returns -1 and fills nothing. Features follow the model's column order, so
        /// input columns may come in any order and extra ones are ignored.
        /// </summary>
        private static int Execute_V1(CmdLine cmd, SVMModelFileProperty xmlfile, DSDataTable guessdata, ref SVMOutput svmoutputer, ref DSDataTable data)
        {
            //戻り値
            int ret = 0;
            string[] columnNames = guessdata.ColumnNames.Where(x =>
                (cmd.Result[CmdLineRrc.CMD_EX] != x && cmd.Result[CmdLineRrc.CMD_INDEX] != x)
            ).ToArray();

            SVMModelFileProperty columnNameProperty = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.COLUMNNAMEPROPERTY);
            // These names are the feature columns the model expects, in the order its node indices
            // use.
            string[] columnNames_Model = columnNameProperty?.ChildItems.Select(x => x.Value).ToArray();

            // A model column that is absent from the input, or filtered out as the index or
            // exclude column, fails the whole call.
            if (columnNames_Model.All(x => columnNames.Contains(x)))
            {

                //SVMモデルを読み込み
                SVMModel model = SVM.SVMLoadModel(xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY).Value);

                SVMModelFileProperty trainfile = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.TRAINPROPERTY);
                SVMModelFileProperty hpprop = xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.HYPERPARAMPROPERTY);
                SVMModelFileProperty svmtype = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.SVMTYPESTR);
                SVMModelFileProperty kerneltype = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.KERNELTYPESTR);
                SVMModelFileProperty C = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.CSTR);
                SVMModelFileProperty gamma = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.GAMMASTR);
                SVMModelFileProperty nu = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.NUSTR);
                SVMModelFileProperty eps = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.EPSSTR);
                SVMModelFileProperty coef0 = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.COEFSTR);
                SVMModelFileProperty degree = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.DEGREESTR);
                SVMModelFileProperty margin = hpprop?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MARGINSTR);

                model.Parameter.C = Convert.ToDouble(C.Value);
                model.Parameter.Gamma = Convert.ToDouble(gamma.Value);
                model.Parameter.Nu = Convert.ToDouble(nu.Value);
                model.Parameter.P = Convert.ToDouble(eps.Value);
                model.Parameter.Coef0 = Convert.ToDouble(coef0.Value);
                model.Parameter.Degree = Convert.ToInt32(degree.Value);
                model.Margin = Convert.ToDouble(margin.Value);

                //SVMProblemの作成
                SVMProblem guessinput = new SVMProblem();
                guessinput.X = new List<List<SVMNode>>();
                guessinput.Y = new List<double>();

                //各行のループ（yは不明のため指定しない）
                int rowcnt = guessdata.RowCnt;
                DataChecker datachecker = new DataChecker();
                for (int j = 0; j < rowcnt; j++)
                {
                    // Unlike V0, the index advances for every model column whether or not its cell
                    // is numeric, so each column keeps a fixed node index: values 1, x, 3 for
                    // model columns a, b, c give nodes 0=1 and 2=3, with the x cell left out.
                    int nodeindex = 0;
                    List<SVMNode> one = new List<SVMNode>();
                    foreach (string columnname in columnNames_Model)
                    {
                        string val = guessdata.GetRowValue(j)[columnname];
                        //doubleの場合のみ教師データにする
                        if (datachecker.GetDataType(val) == typeof(double))
                        {
                            SVMNode temp = new SVMNode();
                            temp.Index = nodeindex;
                            temp.Value = Convert.ToDouble(val);
                            one.Add(temp);
                        }
                        // 学習と同じく、数値でない値の列も番号を進める
                        nodeindex++;
                    }
                    guessinput.X.Add(one);
                }
                guessinput.Length = guessinput.X.Count;


                //推定値の作成
                List<double> predicted = new List<double>();
                // Copies each row's nodes into a new list before prediction, as the file path
                // does.
                for (int j = 0; j < guessinput.Length; j++)
                {
                    List<SVMNode> input = guessinput.X[j];
                    List<SVMNode> input2 = new List<SVMNode>();
                    foreach (SVMNode item in input)
                    {
                        SVMNode temp = new SVMNode();
                        temp.Index = item.Index;
                        temp.Value = item.Value;
                        input2.Add(temp);
                    }
                    predicted.Add(SVM.Predict_Fx(model, input2));
                }

                //ファイル出力
                svmoutputer.FileName = cmd.Result[CMD_OUT];
                svmoutputer.Version = "1.1.0";
                svmoutputer.DateTime = DateTime.Now;
                svmoutputer.TrainFileName = trainfile?.Value;
                svmoutputer.EvaluationFileName = cmd.Result[CMD_EVA];
                svmoutputer.SVMType = svmtype?.Value;
                svmoutputer.KernelType = kerneltype?.Value;
                svmoutputer.C = C?.Value;
                svmoutputer.Gamma = gamma?.Value;
                svmoutputer.Nu = nu?.Value;
                svmoutputer.Eps = eps?.Value;
                svmoutputer.Coef = coef0?.Value;
                svmoutputer.Degree = degree?.Value;
                svmoutputer.NSV = Convert.ToString(model.TotalnSV);
                svmoutputer.Rho = Convert.ToString(model.Rho[0]);
                svmoutputer.Margin = margin?.Value;

                string index = cmd.Result[CmdLineRrc.CMD_INDEX];


                // The header lists the model's columns rather than the input's, so unused input
                // columns are left out of the output.
                List<string> headerList = new string[] { index }.Concat(columnNames_Model).Concat(new string[] { SVMOutput.SCOREDLABEL }).ToList();

                data.SetHeader(headerList);
                foreach (var item in guessdata.Rows.Zip(predicted, (x, y) => new { Eva = x, SL = y }))
                {
                    List<string> wk = new List<string>();
                    foreach (string c in headerList)
                    {
                        if (guessdata.ColumnNames.Contains(c))
                        {
                            wk.Add(item.Eva.ElementAtOrDefault(guessdata.GetColumnIndex(c)));
                        }
                    }
                    // The score is appended last, matching the SCOREDLABEL position in the header.
                    wk.Add(item.SL.ToString());
                    data.AddValues(wk);
                }

            }
            else {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Scores CSV text with the model file named by the model option and returns only the
        /// scored table as text in strOut, without the metadata that file output carries; the V1
        /// path is taken for any model version.
        /// </summary>
        public int ExecuteStrForEvaluation(string[] args, string strIn, ref string strOut)
        {
            CmdLine cmd = GetCmdLine();
            cmd.ParseCmdLine(args);
            int retCode = 0;
            

            // Only the data checks run here; no file or index check is made before the model is
            // read, and any exception in reading or scoring is logged and turns into -1.
            retCode = CheckConditionStr(cmd, strIn);
            if (retCode == 0)
            {
                try {
                    //XMLモデルファイルの読み取り
                    SVMModelFileProperty xmlfile = new XmlReader().Read<SVMModelFileProperty>(cmd.Result[CMD_MODEL]);
                    
                    // The text is parsed again here because CheckConditionStr keeps its parsed
                    // table to itself.
                    DSDataTable guessdata = new CSVReader().ReadStringDSDataTable(strIn);
                    SVMOutput svmoutputer = new SVMOutput();
                    DSDataTable outdata = new DSDataTable();
                    retCode = Execute_V1(cmd, xmlfile, guessdata, ref svmoutputer, ref outdata);

                    strOut = outdata.GetString();

                }
                catch (Exception e)
                {
                    retCode = -1;
                    StringBuilder cmdStr = new StringBuilder();
                    foreach (string key in cmd.Result.Keys)
                    {
                        cmdStr.Append(string.Format("{0} {1},", key, cmd.Result[key]));
                    }
                    string errorStr = string.Format("Error!! : Message={0} cmd={1}", e.Message, cmdStr.ToString());
                    ExceptionLogger.GetInstance().WriteLog("SVM Evaluate", errorStr);
                    Console.WriteLine(errorStr);
                }
            }
            return retCode;
        }

        /// <summary>
        /// Works like ExecuteStrForEvaluation except that the model XML comes from the strModelInfo
        /// string and the result, metadata included, is written into strOut by WriteMemory.
        /// </summary>
        public int ExecuteStrForTrain(string[] args, string strIn, string strModelInfo, ref string strOut)
        {
            CmdLine cmd = GetCmdLine();
            cmd.ParseCmdLine(args);
            int retCode = 0;


            retCode = CheckConditionStr(cmd, strIn);
            if (retCode == 0)
            {
                try {
                    //XMLモデルファイルの読み取り
                    SVMModelFileProperty xmlfile = new XmlReader().ReadMemory<SVMModelFileProperty>(strModelInfo);

                    DSDataTable guessdata = new CSVReader().ReadStringDSDataTable(strIn);
                    SVMOutput svmoutputer = new SVMOutput();
                    DSDataTable outdata = new DSDataTable();
                    retCode = Execute_V1(cmd, xmlfile, guessdata, ref svmoutputer, ref outdata);

                    // Data is attached before WriteMemory, as in the file path, so the serialized
                    // output contains the scored rows.
                    svmoutputer.Data = outdata;
                    //出力
                    svmoutputer.WriteMemory(ref strOut);

                    
                }
                catch (Exception e)
                {
                    retCode = -1;
                    StringBuilder cmdStr = new StringBuilder();
                    foreach (string key in cmd.Result.Keys)
                    {
                        cmdStr.Append(string.Format("{0} {1},", key, cmd.Result[key]));
                    }
                    string errorStr = string.Format("Error!! : Message={0} cmd={1}", e.Message, cmdStr.ToString());
                    ExceptionLogger.GetInstance().WriteLog("SVM Evaluate", errorStr);
                    Console.WriteLine(errorStr);
                }
            }

            return retCode;
        }
    }


}
