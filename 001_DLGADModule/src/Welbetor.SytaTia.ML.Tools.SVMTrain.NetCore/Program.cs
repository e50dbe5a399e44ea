/*
 * Trains a support vector machine from a CSV file according to command-line options and records
 * the result as an XML model description. Main and Exec parse the arguments through the shared
 * option list from GetCmdLine and dispatch to one of three modes: writing the option schema built
 * by GetProperty, writing a validation result to a condition file through CheckCondition, or
 * training. The file-based Execute first runs CheckCondition into a temporary condition file,
 * reads the result back, and trains only when that result is zero; the string-based Execute trains
 * directly. CreateModelProperty turns table rows into training vectors, trains, saves the native
 * model in the work space, and wraps hyperparameters, model statistics and feature column names
 * into a property tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.MelneZa.NetStandard;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;

namespace Welbetor.SytaTia.ML.Tools.SVMTrain.NetCore
{
    using CmdLine = Welbetor.SytaTia.ML.Tools.CmdLine.NetCore.CmdLine;

    /// <summary>
    /// Holds only static members; all per-run state lives in the parsed CmdLine passed from method
    /// to method.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// These option names are used both to register the parser in GetCmdLine and as keys into
        /// cmdline.Result, so renaming one changes the flag callers must pass and the key every
        /// lookup reads.
        /// </summary>
        private static string CMD_IN = "-trainfile";
        private static string CMD_SVMTYPE = "-svmtype";
        private static string CMD_KERNEL = "-kernel";
        private static string CMD_C = "-c";
        private static string CMD_GAMMA = "-gamma";
        private static string CMD_NU = "-nu";
        private static string CMD_EPS = "-eps";
        private static string CMD_COEF = "-coef";
        private static string CMD_DEGREE = "-degree";
        private static string CMD_OUT = "-modelfile";

        public static int Main(string[] args)
        {
            // Parsing must run before any Result lookup below; the dispatch order gives a property
            // request priority over a condition check, which in turn wins over a column request.
            CmdLine cmdline = GetCmdLine();
            cmdline.ParseCmdLine(args);
            StringBuilder sb = new StringBuilder();
            foreach (string arg in args)
            {
                // Each argument is followed by a space, so the echoed line ends with a trailing
                // space.
                sb.Append(string.Format("{0} ", arg));
            }
            Console.WriteLine(sb.ToString());

            //プロパティ情報を出力するコマンドの場合はここで分岐
            if (cmdline.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                XmlWriter xw = new XmlWriter();
                // The option schema is serialized as XML to the path given with the property
                // option, and nothing is trained.
                xw.Write<CmdProperty>(cmdline.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
                return 0;
            }
            //条件チェックの場合はここで分岐
            else if (cmdline.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                // Condition mode returns the validation code directly: 0 when every check passes,
                // -1 otherwise.
                return CheckCondition(cmdline, cmdline.Result[CmdLineRrc.CMD_CONDITION]);
            }
            else if (cmdline.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                // A column request is answered with -1 without reading any input.
                return -1;
            }
            //コマンド実行
            else
            {
                return Execute(cmdline);
            }
        }

        /// <summary>
        /// Follows the same dispatch as Main without echoing the arguments, except that training
        /// writes the model description into strTrainResult instead of a file and goes through the
        /// string overload of Execute, which runs no condition check first.
        /// </summary>
        public static int Exec(string[] args, ref string strTrainResult)
        {
            CmdLine cmdline = GetCmdLine();
            cmdline.ParseCmdLine(args);
            StringBuilder sb = new StringBuilder();
            foreach (string arg in args)
            {
                sb.Append(string.Format("{0} ", arg));
            }

            //プロパティ情報を出力するコマンドの場合はここで分岐
            if (cmdline.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                XmlWriter xw = new XmlWriter();
                xw.Write<CmdProperty>(cmdline.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
                return 0;
            }
            //条件チェックの場合はここで分岐
            else if (cmdline.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                return CheckCondition(cmdline, cmdline.Result[CmdLineRrc.CMD_CONDITION]);
            }
            else if (cmdline.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                return -1;
            }
            //コマンド実行
            else
            {
                return Execute(cmdline, ref strTrainResult);
            }
        }

        private static CmdLine GetCmdLine()
        {
            // Registers the ten training options declared above with the parser.
            return CmdLineFactory.GetCmdLineInstance(
                new string[] { CMD_IN,CMD_SVMTYPE,CMD_KERNEL,CMD_C,CMD_GAMMA,CMD_NU,CMD_EPS,CMD_COEF,CMD_DEGREE,CMD_OUT}
                ,null);
        }

        /// <summary>
        /// Builds the schema returned in property mode: a root entry with one child per option,
        /// choice lists for SVM type and kernel, and defaults such as C 1, Gamma 1, Nu 0.1, Eps
        /// 0.1, Coef 0 and Degree 3.
        /// </summary>
        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory cmdPropertyFactory = new CmdPropertyFactory();
            CmdProperty root = cmdPropertyFactory.CreateRootCmdProperty("SVM Train", "Train", "SVMを利用した学習器");

            // Choice lists use the enum names so a chosen value passes the Enum.TryParse check in
            // IsErrorCmdLine and the Enum.Parse in CreateModelProperty.
            string[] svmTypes = {
                                    SVMType.C_SVC.ToString(),
                                    SVMType.EPSILON_SVR.ToString(),
                                    SVMType.NU_SVC.ToString(),
                                    SVMType.NU_SVR.ToString(),
                                    SVMType.ONE_CLASS.ToString()
                                };


            string[] KernelTypes= {KernelType.LINEAR.ToString(),
                KernelType.POLY.ToString(),
                KernelType.RBF.ToString(),
                KernelType.SIGMOID.ToString()};

            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("trainfile", CMD_IN, PropertyType.FILE_IN, "", "", true, false, ".csv"));

            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("SVMType", CMD_SVMTYPE, svmTypes, SVMType.C_SVC.ToString(), ""));
            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("Kernel", CMD_KERNEL, KernelTypes, KernelType.RBF.ToString(), ""));
            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("C", CMD_C, PropertyType.DOUBLE, "1", "", false, false, ""));
            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("Gamma", CMD_GAMMA, PropertyType.DOUBLE, "1", "", false, false, ""));
            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("Nu", CMD_NU, PropertyType.DOUBLE, "0.1", "", false, false, ""));
            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("Eps", CMD_EPS, PropertyType.DOUBLE, "0.1", "", false, false, ""));
            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("Coef", CMD_COEF, PropertyType.DOUBLE, "0", "", false, false, ""));
            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("Degree", CMD_DEGREE, PropertyType.INT32, "3", "", false, false, ""));

            root.ChildItems.Add(cmdPropertyFactory.CreateCmdProperty("modelfile", CMD_OUT, PropertyType.FILE_OUT_MODEL, "", "", false, true, ".xml"));

            //条件チェックアウトと学習結果出力はUICore用の固定項目
            cmdPropertyFactory.GetBasicInfoCmdProperty(null).ForEach(x => { root.ChildItems.Add(x); });

            return root;
        }

        /// <summary>
        /// Collects every command-line problem instead of stopping at the first, joining the
        /// messages one per line into msg; returns true when at least one check failed.
        /// </summary>
        private static bool IsErrorCmdLine(CmdLine cmd, ref string msg)
        {
            bool ret = false;
            StringBuilder sb = new StringBuilder();

            // A missing option and a missing file both fail here, since File.Exists returns false
            // for null.
            if (!File.Exists(cmd.Result[CMD_IN]))
            {
                ret = true;
                sb.AppendLine("入力ファイルがありません");
            }

            string exCol = cmd.Result[CmdLineRrc.CMD_EX];
            if (exCol == null || exCol == "")
            {
                ret = true;
                sb.AppendLine("期待値が定義されていません");
            }


            SVMType type;
            // Enum.TryParse accepts numeric strings as well as names, so a number also passes this
            // check.
            if (Enum.TryParse(cmd.Result[CMD_SVMTYPE], out type) == false)
            {
                ret = true;
                sb.AppendLine("SVMのタイプ入力が不正です");
            }


            KernelType temp;
            if (Enum.TryParse(cmd.Result[CMD_KERNEL], out temp) == false)
            {
                ret = true;
                sb.AppendLine("カーネルの入力値が不正です");
            }

            // C, Gamma, Nu and Eps share one range check with lower bound 0 and upper bound
            // double.MaxValue; each failing key adds its own message.
            Dictionary<string, string> ValChk = new Dictionary<string, string>()
            {
                    {CMD_C, "Cの入力値が不正です"},
                    {CMD_GAMMA,"Gammaの入力値が不正です"},
                    {CMD_NU, "Nuの入力値が不正です"},
                    {CMD_EPS, "Epsの入力値が不正です"}

            };
            foreach (string key in ValChk.Keys)
            {
                if (CommonFunc.IsEnableCmdInputVal(cmd.Result[key],0,double.MaxValue) == false)
                {
                    ret = true;
                    sb.AppendLine(ValChk[key]);
                }
            }

            // Coef is checked through an overload given a single bound, so unlike the four values
            // above it is not passed 0 as a lower limit.
            if (CommonFunc.IsEnableCmdInputVal(cmd.Result[CMD_COEF], double.MaxValue) == false)
            {
                ret = true;
                sb.AppendLine("Coefの入力値が不正です");
            }

            // Degree is checked against 0 and int.MaxValue, matching the Convert.ToInt32 it goes
            // through in CreateModelProperty.
            if (CommonFunc.IsEnableCmdInputVal(cmd.Result[CMD_DEGREE], 0, int.MaxValue) == false)
            {
                ret = true;
                sb.AppendLine("Degreeの入力値が不正です");
            }

            msg = sb.ToString();
            return ret;
        }
        /// <summary>
        /// Writes the validation outcome to conditionfile and returns it; warnings are never
        /// recorded, only errors, so the result is either 0 or -1.
        /// </summary>
        private static int CheckCondition(CmdLine cmd, string conditionfile)
        {
            //ワーニングは返さない。チェック要素としても入れない
            int result = 0;
            ConditionFileWriter cfr = new ConditionFileWriter(conditionfile);

            //エラーチェック（１）コマンドラインのチェック
            string msg = "";
            // Command-line errors return early, so the CSV is never opened when, for example, the
            // input file does not exist.
            if (IsErrorCmdLine(cmd, ref msg))
            {
                result = -1;
                cfr.MsgList.Add(msg);
                cfr.Result = result;
                cfr.Flush();
                return result;
            }

            //エラーチェック（２）入力ファイルのチェック
            DSDataTable dst = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 3, false);
            msg = "";

            // An empty table is an error by itself; otherwise the feature columns are all columns
            // except the expected-value and index columns, the same selection CreateModelProperty
            // trains on.
            if (dst.RowCnt > 0)
            {
                string[] excludeColumn = { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX]};
                if (ProcessFunc.IsErrorInputData(dst.ColumnNames.Where(x => excludeColumn.Any(a => a == x) == false).ToArray(), dst, ref msg))
                {
                    result = -1;
                    cfr.MsgList.Add(msg);
                }
            }
            else
            {
                result = -1;
                cfr.MsgList.Add("入力ファイルにデータがありません");
            }


            //条件チェック出力処理
            cfr.Result = result;
            // Flush must run on every path, because the file-based Execute reads the result back
            // from this file rather than from the return value.
            cfr.Flush();
            return result;
        }
        private static int Execute(CmdLine cmd)
        {
            // A fresh GUID name keeps separate runs from sharing a condition file; the name is
            // appended to the work-space path as returned, with no separator added.
            string conditionfile = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";
            // The return value is not used; the file written by CheckCondition is the source of
            // the result read below.
            CheckCondition(cmd, conditionfile);
            int result = 0;
            ConditionFileReader cfr = new ConditionFileReader(conditionfile);
            cfr.Read();
            result = cfr.Result;
            if(result == 0)
            {
                try
                {
                    XmlWriter xw = new XmlWriter();
                    // Training and serialization both happen inside the try, so a failed training,
                    // including the TotalnSV check, becomes result -1 with a log entry instead of
                    // an unhandled exception.
                    xw.Write<SVMModelFileProperty>(cmd.Result[CMD_OUT], CreateModelProperty(cmd));

                }
                catch (Exception e)
                {
                    result = -1;
                    StringBuilder sb = new StringBuilder();
                    foreach(string key in cmd.Result.Keys)
                    {
                        // Every option and its value are written as "key value," pairs so the log
                        // shows the exact inputs of the failed run.
                        sb.Append(string.Format("{0} {1},",key,cmd.Result[key]));
                    }
                    string logMsg = string.Format("Error!! : Message={0} cmd={1}",e.Message,sb.ToString());
                    ExceptionLogger.GetInstance().WriteLog("SVM Train", logMsg);
                    Console.WriteLine(logMsg);
                }


            }
            else
            {
                // On a failed check the collected messages are printed and no model file is
                // written.
                Console.WriteLine(cfr.Msg);
            }
            // The condition file is deleted on both outcomes once its result has been read.
            File.Delete(conditionfile);
            
            return result;
        }

        /// <summary>
        /// 学習結果を文字列で返す
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="strTrainResult"></param>
        /// <returns></returns>
        public static int Execute(CmdLine cmd, ref string strTrainResult)
        {
            int result = 0;

            try
            {
                XmlWriter xw = new XmlWriter();
                // No condition check runs first, so only errors that throw inside
                // CreateModelProperty are caught here and turned into -1.
                xw.WriteMemory<SVMModelFileProperty>(CreateModelProperty(cmd), ref strTrainResult);
            }
            catch (Exception e)
            {
                result = -1;
                StringBuilder sb = new StringBuilder();
                foreach(string key in cmd.Result.Keys)
                {
                    sb.Append(string.Format("{0} {1},",key,cmd.Result[key]));
                }
                string logMsg = string.Format("Error!! : Message={0} cmd={1}",e.Message,sb.ToString());
                ExceptionLogger.GetInstance().WriteLog("SVM Train", logMsg);
                Console.WriteLine(logMsg);
            }

            return result;
        }

        /// <summary>
        /// モデルファイル作成
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        static SVMModelFileProperty CreateModelProperty(CmdLine cmd)
        {
            DataChecker dc = new DataChecker();
            string ex = cmd.Result[CmdLineRrc.CMD_EX];
            // The input is read again with a different second argument from CheckCondition;
            // feature columns are every column except the expected-value and index columns, in
            // file order.
            DSDataTable dst = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 10, false);
            string[] excludeColumn = { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX]};
            string[] traincolms = dst.ColumnNames.Where(x => excludeColumn.Any(a => a == x) == false).ToArray(); 

            #region 学習
            SVMProblem prob = new SVMProblem();
            prob.X = new List<List<SVMNode>>();
            prob.Y = new List<double>();

            // Each row becomes a sparse vector whose feature index is the column's position in
            // traincolms, starting at 0; for columns a, b, c where b holds a non-numeric value,
            // the row yields nodes (0, a) and (2, c), and b is simply absent.
            for (int i = 0; i < dst.RowCnt; i++)
            {
                int idx = 0;
                List<SVMNode> l = new List<SVMNode>();
                foreach (string colname in traincolms)
                {
                    if (dc.GetDataType(dst.GetRowValue(i)[colname]) == typeof(double))
                    {
                        SVMNode sn = new SVMNode();
                        sn.Index = idx;
                        sn.Value = Convert.ToDouble(dst.GetRowValue(i)[colname]);
                        l.Add(sn);
                    }
                    // 数値でない値の列も番号を進め、後ろの列の番号をずらさない
                    idx++;
                }
                prob.X.Add(l);
                prob.Y.Add(Convert.ToDouble(dst.GetRowValue(i)[ex]));
            }
            prob.Length = prob.X.Count;

            SVMParameter param = new SVMParameter();
            param.SVMType = (SVMType)Enum.Parse(typeof(SVMType), cmd.Result[CMD_SVMTYPE]);
            param.KernelType = (KernelType)Enum.Parse(typeof(KernelType), cmd.Result[CMD_KERNEL]);
            param.C = Convert.ToDouble(cmd.Result[CMD_C]);
            param.Gamma = Convert.ToDouble(cmd.Result[CMD_GAMMA]);
            param.Nu = Convert.ToDouble(cmd.Result[CMD_NU]);
            // The Eps option is stored in P; the model description below still records it under
            // the Eps name.
            param.P = Convert.ToDouble(cmd.Result[CMD_EPS]);
            param.Coef0 = Convert.ToDouble(cmd.Result[CMD_COEF]);
            param.Degree = Convert.ToInt32(cmd.Result[CMD_DEGREE]);

            SVMModel model = SVM.Train(prob, param);

            // A TotalnSV of -1 is treated as a training failure; the bare exception is caught by
            // either Execute overload and reported as -1.
            if (model.TotalnSV == -1)
            {
                throw new Exception();
            }
            #endregion
            #region モデルファイル作成

            Translator tr = new Translator();
            // The native model is saved in the work space under the input file name, C, Gamma and
            // a suffix built from the current time, a new GUID and .txt; for data.csv with C 1 and
            // Gamma 0.5 the name begins data_1_0.5_.
            string ModelFileName = string.Format(@"{0}{1}_{2}_{3}_{4}",
                                                                    WorkDirectoryConfig.GetSizCaWorkSpace() + Path.DirectorySeparatorChar
                                                                    , Path.GetFileNameWithoutExtension(cmd.Result[CMD_IN])
                                                                    , param.C
                                                                    , param.Gamma,
                                                                    tr.GetFileNameFromDateTime(DateTime.Now, Guid.NewGuid(), ".txt"));
            SVM.SVMSaveModel(ModelFileName, model);

            SVMModelFileProperty proHyperParam = new SVMModelFileProperty();
            proHyperParam.Name = SVMModelFilePropertyFactory.HYPERPARAMPROPERTY;
            proHyperParam.Value = "";
            // Type and kernel are stored as enum names, while C through Degree keep the raw option
            // strings as given.
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.SVMTYPESTR, Value = Enum.GetName(typeof(SVMType), param.SVMType) });
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.KERNELTYPESTR, Value = Enum.GetName(typeof(KernelType), param.KernelType) });
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.CSTR, Value = cmd.Result[CMD_C] });
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.GAMMASTR, Value = cmd.Result[CMD_GAMMA] });
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.NUSTR, Value = cmd.Result[CMD_NU] });
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.EPSSTR, Value = cmd.Result[CMD_EPS] });
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.COEFSTR, Value = cmd.Result[CMD_COEF] });
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.DEGREESTR, Value = cmd.Result[CMD_DEGREE] });
            // Margin, only the first Rho entry and the support-vector count record statistics of
            // the trained model.
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.MARGINSTR, Value = model.Margin.ToString() });
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.RHOSTR, Value = model.Rho[0].ToString() });
            proHyperParam.ChildItems.Add(new SVMModelFileProperty() { Name = SVMModelFilePropertyFactory.NSVSTR, Value = model.TotalnSV.ToString() });

            // The resulting property links the saved model file and the training file; the caller
            // serializes it either to the model file or to a string.
            SVMModelFileProperty modelPro = SVMModelFilePropertyFactory.CreateSVMModelProperty(ModelFileName, cmd.Result[CMD_IN], "SVMTrain", proHyperParam);

            SVMModelFileProperty colNames = new SVMModelFileProperty();
            colNames.Name = SVMModelFilePropertyFactory.COLUMNNAMEPROPERTY;

            // Column names are stored in the same order used for feature indices, so a consumer
            // can rebuild vectors by position.
            foreach (string str in traincolms)
            {
                colNames.ChildItems.Add(new SVMModelFileProperty() { Value = str });

            }
            #endregion
            modelPro.ChildItems.Add(colNames);
            return modelPro;
        }
    }
}
