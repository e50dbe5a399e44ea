/*
 * Trains a support vector machine from a CSV file and writes the hyperparameters, fit statistics
 * and feature column names to an XML model file. The native model file is saved in the work
 * directory. Main chooses a mode from the parsed options: describe the accepted options as XML,
 * write a validation result to a condition file, or train. Training first runs the same validation
 * as the condition mode, writing it to a temporary file and reading it back, so both modes share
 * one set of checks. Each row becomes a list of nodes taken from every column except the
 * expected-value and index columns, and the expected column is the target.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;

using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.MelneZa.NetStandard;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;

namespace Welbetor.SytaTia.ML.Tools.SVRTrain.NetCore
{
    using CmdLine = Welbetor.SytaTia.ML.Tools.CmdLine.NetCore.CmdLine;

    public class Program
    {
        /// <summary>
        /// Option names for the parser. The same strings are the keys for cmd.Result lookups and
        /// are listed in GetProperty, so renaming one changes the command-line interface.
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
        /// <summary>
        /// Returns 0 on success and -1 on a validation or training failure. Mode options are tested
        /// in a fixed order: a property request wins over a condition request, which wins over a
        /// column request. Training runs only when none of them is set.
        /// </summary>
        public static int Main(string[] args)
        {
            var cmd = GetCmdLine();
            cmd.ParseCmdLine(args);

            StringBuilder sb = new StringBuilder();
            // Echoes the raw arguments on one line, each followed by a space, before any mode is
            // chosen.
            foreach (string s in args)
            {
                sb.Append(string.Format("{0} ", s));
            }
            Console.WriteLine(sb.ToString());


            if (cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null)
            {
                XmlWriter writer = new XmlWriter();
                // Writes the option tree from GetProperty to the path given with the property
                // option and exits without validating or training.
                writer.Write(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
                return 0;
            }
            
            if (cmd.Result[CmdLineRrc.CMD_CONDITION] != null)
            {
                // Validates only. The outcome goes to the named condition file, and its code
                // becomes the exit code.
                return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
            }

            if (cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null)
            {
                // A column request is answered with -1 and produces no output.
                return -1;
            }

            return Execute(cmd);
        }

        /// <summary>
        /// Lists the ten tool-specific option names for the parser. Options read through CmdLineRrc
        /// keys, such as the expected and index columns, are not in this list.
        /// </summary>
        private static CmdLine GetCmdLine()
        {
            return CmdLineFactory.GetCmdLineInstance(new[] { CMD_IN, CMD_SVMTYPE, CMD_KERNEL, CMD_C, CMD_GAMMA, CMD_NU, CMD_EPS, CMD_COEF, CMD_DEGREE, CMD_OUT }, null);
        }

        /// <summary>
        /// Builds a root entry with one child per option, giving its type, default and file
        /// extension, followed by the shared entries from GetBasicInfoCmdProperty. The defaults are
        /// EPSILON_SVR with an RBF kernel, C 1, Gamma 1, Nu 0.1, Eps 0.1, Coef 0 and Degree 3.
        /// </summary>
        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory factory = new CmdPropertyFactory();
            CmdProperty root = factory.CreateRootCmdProperty("SVR Train", "Train", "SVRを利用した回帰");

            // Choice lists come from the enum names, so the offered values are the same strings
            // that Enum.TryParse accepts in IsErrorCmdLine.
            string[] svmType = new string[] { SVMType.C_SVC.ToString(),
                                              SVMType.EPSILON_SVR.ToString(),
                                              SVMType.NU_SVC.ToString(),  
                                              SVMType.NU_SVR.ToString(),
                                              SVMType.ONE_CLASS.ToString(),
                                            };
            string[] kernelType = new string[] { KernelType.LINEAR.ToString(),
                                                 KernelType.POLY.ToString(),
                                                 KernelType.RBF.ToString(),
                                                 KernelType.SIGMOID.ToString(),
                                               };


            //根の下に作成します
            root.ChildItems.Add(factory.CreateCmdProperty("trainfile", CMD_IN, PropertyType.FILE_IN, "", "", true, false, ".csv"));
            root.ChildItems.Add(factory.CreateCmdProperty("SVMType", CMD_SVMTYPE, svmType, SVMType.EPSILON_SVR.ToString(), ""));
            root.ChildItems.Add(factory.CreateCmdProperty("Kernel", CMD_KERNEL, kernelType, KernelType.RBF.ToString(), ""));
            root.ChildItems.Add(factory.CreateCmdProperty("C", CMD_C, PropertyType.DOUBLE, "1", "", false, false, ""));
            root.ChildItems.Add(factory.CreateCmdProperty("Gamma", CMD_GAMMA, PropertyType.DOUBLE, "1", "", false, false, ""));
            root.ChildItems.Add(factory.CreateCmdProperty("Nu", CMD_NU, PropertyType.DOUBLE, "0.1", "", false, false, ""));
            root.ChildItems.Add(factory.CreateCmdProperty("Eps", CMD_EPS, PropertyType.DOUBLE, "0.1", "", false, false, ""));
            root.ChildItems.Add(factory.CreateCmdProperty("Coef", CMD_COEF, PropertyType.DOUBLE, "0", "", false, false, ""));
            root.ChildItems.Add(factory.CreateCmdProperty("Degree", CMD_DEGREE, PropertyType.INT32, "3", "", false, false, ""));
            // The model file option is the path that Execute writes the XML to at the end of
            // training.
            root.ChildItems.Add(factory.CreateCmdProperty("modelfile", CMD_OUT, PropertyType.FILE_OUT_MODEL, "", "", false, true, ".xml"));

            factory.GetBasicInfoCmdProperty(null).ForEach(x => { root.ChildItems.Add(x); });

            return root;
        }

        /// <summary>
        /// Runs every check instead of stopping at the first failure, so msg gets one line per
        /// problem and the result is true if any check failed. Example: a missing input file plus
        /// an unparsable kernel give two lines and true.
        /// </summary>
        private static Boolean IsErrorCmdLine(CmdLine cmd, ref String msg)
        {
            Boolean ret = false;
            StringBuilder sb = new StringBuilder();

            if (!File.Exists(cmd.Result[CMD_IN]))
            {
                ret = true;
                sb.AppendLine("入力ファイルがありません");
            }

            //期待値を取得
            string expected = cmd.Result[CmdLineRrc.CMD_EX];
            // A missing option and an empty value both count as undefined.
            if (expected == null || expected == "")
            {
                ret = true;
                sb.AppendLine("期待値が定義されていません");
            }

            // Only parseability is checked here. Execute parses the same strings again with
            // Enum.Parse and depends on this check having passed.
            if (!Enum.TryParse(cmd.Result[CMD_SVMTYPE], out SVMType st))
            {
                ret = true;
                sb.AppendLine("SVMのタイプ入力が不正です");
            }

            if (!Enum.TryParse(cmd.Result[CMD_KERNEL], out KernelType kt))
            {
                ret = true;
                sb.AppendLine("カーネルの入力値が不正です");
            }

            // C, Gamma, Nu and Eps share one check against the bounds 0.0 and double.MaxValue. The
            // dictionary maps each option to its own message.
            Dictionary<string, string> dic = new Dictionary<string, string>
            {
                {CMD_C  , "Cの入力値が不正です"},
                {CMD_GAMMA, "Gammaの入力値が不正です"},
                {CMD_NU , "Nuの入力値が不正です"},
                {CMD_EPS, "Epsの入力値が不正です" },
            };

            foreach (string cmdKey in dic.Keys)
            {
                if (!CommonFunc.IsEnableCmdInputVal(cmd.Result[cmdKey], 0.0, double.MaxValue))
                {
                    ret = true;
                    sb.AppendLine(dic[cmdKey]);
                }
            }

            // Coef goes through an overload that is given only double.MaxValue, not the 0.0 lower
            // bound used above.
            if (!CommonFunc.IsEnableCmdInputVal(cmd.Result[CMD_COEF], double.MaxValue))
            {
                ret = true;
                sb.AppendLine("Coefの入力値が不正です");
            }

            // Degree is checked as an integer against 0 and int.MaxValue.
            if (!CommonFunc.IsEnableCmdInputVal(cmd.Result[CMD_DEGREE], 0, int.MaxValue))
            {
                ret = true;
                sb.AppendLine("Degreeの入力値が不正です");
            }

            msg = sb.ToString();
            return ret;
        }

        /// <summary>
        /// Validates the options and the input data, writes each failure message and the final code
        /// (0 or -1) to the condition file, and returns the same code. The data checks run even
        /// when the option checks have already failed.
        /// </summary>
        private static int CheckCondition(CmdLine cmd, string conditionfile)
        {
            int ret = 0;
            ConditionFileWriter writer = new ConditionFileWriter(conditionfile);

            String sMsgList = "";
            if (IsErrorCmdLine(cmd, ref sMsgList))
            {
                ret = -1;
                writer.MsgList.Add(sMsgList);
            }

            CSVReader reader = new CSVReader();
            DSDataTable data = reader.ReadDSDataTable(cmd.Result[CMD_IN], 3, false);
            // sMsgList is reset so the option messages already added are not written a second time
            // with the data messages.
            sMsgList = "";
            if (data.RowCnt > 0)
            {
                // Training columns are all columns except the expected-value and index columns.
                // Example: columns id, x1, x2, y with index id and expected y leave x1 and x2.
                string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };

                String[] trainColumns = data.ColumnNames.Where(x => excludeColumn.Any(a => a == x) == false).ToArray();

                if (ProcessFunc.IsErrorInputData(trainColumns, data, ref sMsgList))
                {
                    ret = -1;
                    writer.MsgList.Add(sMsgList);
                }
            }
            else
            {
                // An input with no rows fails validation.
                ret = -1;
                writer.MsgList.Add("入力ファイルにデータがありません");
            }
            // The result and messages reach the condition file only through Flush.
            writer.Result = ret;
            writer.Flush();
            return ret;
        }

        /// <summary>
        /// Reuses CheckCondition through a temporary condition file named with a new GUID and
        /// trains only if that file reports 0; otherwise it prints the collected messages. The
        /// temporary file is deleted in both branches before returning.
        /// </summary>
        private static int Execute(CmdLine cmd)
        {
            string tmpfile = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";
            CheckCondition(cmd, tmpfile);
            int result = 0;
            ConditionFileReader reader = new ConditionFileReader(tmpfile);
            reader.Read();
            result = reader.Result;


            if (result == 0)
            {
                try
                {
                    DataChecker checker = new DataChecker();

                    string strex = cmd.Result[CmdLineRrc.CMD_EX];

                    CSVReader csvReader = new CSVReader();
                    DSDataTable data = csvReader.ReadDSDataTable(cmd.Result[CMD_IN], 10, false);
                    string[] excludeColumn = new string[] { cmd.Result[CmdLineRrc.CMD_EX], cmd.Result[CmdLineRrc.CMD_INDEX] };
                    String[] trainColumns = data.ColumnNames.Where(x => excludeColumn.Any(a => a == x) == false).ToArray();

                    SVMProblem svmProblem = new SVMProblem();
                    svmProblem.X = new List<List<SVMNode>>();
                    svmProblem.Y = new List<double>();

                    for (int r = 0; r < data.RowCnt; r++)
                    {
                        // Node indexes count only the values that DataChecker classifies as
                        // double, so within a row they run from 0 without gaps. Example: with x1,
                        // x2, x3 where x2 holds text in this row, x1 gets index 0 and x3 gets
                        // index 1.
                        int index = 0;

                        List<SVMNode> row = new List<SVMNode>();
                        foreach (string key in trainColumns)
                        {
                            if (checker.GetDataType(data.GetRowValue(r)[key]) == typeof(double))
                            {
                                SVMNode node = new SVMNode();
                                node.Index = index;
                                node.Value = Convert.ToDouble(data.GetRowValue(r)[key]);
                                row.Add(node);

                                index += 1;
                            }
                        }
                        svmProblem.X.Add(row);

                        svmProblem.Y.Add(Convert.ToDouble(data.GetRowValue(r)[strex]));
                    }
                    svmProblem.Length = svmProblem.X.Count;

                    SVMParameter parameter = new SVMParameter();
                    // These parses succeed because IsErrorCmdLine has already accepted the same
                    // strings.
                    parameter.SVMType = (SVMType)Enum.Parse(typeof(SVMType), cmd.Result[CMD_SVMTYPE]);
                    parameter.KernelType = (KernelType)Enum.Parse(typeof(KernelType), cmd.Result[CMD_KERNEL]);
                    parameter.C = Convert.ToDouble(cmd.Result[CMD_C]);
                    parameter.Gamma = Convert.ToDouble(cmd.Result[CMD_GAMMA]);
                    parameter.Nu = Convert.ToDouble(cmd.Result[CMD_NU]);
                    // The Eps option becomes P in the parameter. Nu, Coef0 and Degree are set
                    // whatever SVM type or kernel is chosen.
                    parameter.P = Convert.ToDouble(cmd.Result[CMD_EPS]);
                    parameter.Coef0 = Convert.ToDouble(cmd.Result[CMD_COEF]);
                    parameter.Degree = Convert.ToInt32(cmd.Result[CMD_DEGREE]);

                    SVMModel model = SVM.Train(svmProblem, parameter);
                    // A TotalnSV of -1 is treated as a training failure; throwing here sends it to
                    // the catch, which returns -1.
                    if (model.TotalnSV == -1) throw new Exception();

                    Translator translator = new Translator();
                    // The native model file is named after the input file, with C, Gamma and P
                    // joined by underscores and followed by a timestamp-and-GUID name from
                    // Translator. Example: data.csv with C 1, Gamma 0.5 and P 0.1 gives a name
                    // starting data_1_0.5_0.1_.
                    string tmp = string.Format("{0}{1}_{2}_{3}_{4}_{5}", WorkDirectoryConfig.GetSizCaWorkSpace() + Path.DirectorySeparatorChar, Path.GetFileNameWithoutExtension(cmd.Result[CMD_IN]), parameter.C, parameter.Gamma, parameter.P, translator.GetFileNameFromDateTime(DateTime.Now, Guid.NewGuid(), ".txt"));
                    SVM.SVMSaveModel(tmp, model);

                    #region　モデルファイルのXML展開
                    //model property
                    SVMModelFileProperty modelproperty = new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.HYPERPARAMPROPERTY,
                        Value = ""
                    };
                    // The SVM type and kernel are stored by enum name, while C through Degree are
                    // copied as the raw option strings, not the parsed numbers.
                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.SVMTYPESTR,
                        Value = Enum.GetName(typeof(SVMType), parameter.SVMType)
                    });

                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.KERNELTYPESTR,
                        Value = Enum.GetName(typeof(KernelType), parameter.KernelType)
                    });

                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.CSTR,
                        Value = cmd.Result[CMD_C]
                    });
                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.GAMMASTR,
                        Value = cmd.Result[CMD_GAMMA]
                    });
                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.NUSTR,
                        Value = cmd.Result[CMD_NU]
                    });
                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.EPSSTR,
                        Value = cmd.Result[CMD_EPS]
                    });
                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.COEFSTR,
                        Value = cmd.Result[CMD_COEF]
                    });
                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.DEGREESTR,
                        Value = cmd.Result[CMD_DEGREE]
                    });

                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.MARGINSTR,
                        Value = model.Margin.ToString()
                    });


                    // Only the first Rho entry is recorded.
                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.RHOSTR,
                        Value = model.Rho[0].ToString()
                    });

                    modelproperty.ChildItems.Add(new SVMModelFileProperty()
                    {
                        Name = SVMModelFilePropertyFactory.NSVSTR,
                        Value = model.TotalnSV.ToString()
                    });

                    // The root refers to the native model path and the training file, which ties
                    // the XML to the model saved above.
                    SVMModelFileProperty root = SVMModelFilePropertyFactory.CreateSVMModelProperty(tmp, cmd.Result[CMD_IN], "YKSTrain", modelproperty);

                    // Column names follow trainColumns order and include every training column,
                    // even where some rows held non-numeric values that got no node.
                    SVMModelFileProperty cnames = new SVMModelFileProperty();
                    cnames.Name = SVMModelFilePropertyFactory.COLUMNNAMEPROPERTY;
                    foreach (string cname in trainColumns)
                    {
                        cnames.ChildItems.Add(new SVMModelFileProperty() { Value = cname });
                    }
                    root.ChildItems.Add(cnames);
                    XmlWriter writer = new XmlWriter();
                    writer.Write(cmd.Result[CMD_OUT], root);
                    #endregion
                }
                catch (Exception e)
                {
                    // Any exception from reading, building, training, saving or writing gives -1.
                    // The message is logged and printed along with every option as key and value
                    // pairs, each followed by a comma.
                    result = -1;

                    StringBuilder cmdvalue = new StringBuilder();
                    foreach (string key in cmd.Result.Keys)
                    {
                        cmdvalue.Append(string.Format("{0} {1},", key, cmd.Result[key]));
                    }
                    string errvalue = string.Format("Error!! : Message={0} cmd={1}", e.Message, cmdvalue.ToString());
                    ExceptionLogger.GetInstance().WriteLog("SVR Train", errvalue);
                    Console.WriteLine(errvalue);
                }
            }
            else
            {
                // Validation failed, so the messages read back from the condition file are printed
                // instead of training.
                Console.WriteLine(reader.Msg);
            }
            // Deletes the temporary condition file after both outcomes.
            File.Delete(tmpfile);
            return result;
        }      
    }
}
