/*
 * Command-line tool that enlarges a labelled CSV with mirrored copies of its rows, reflected
 * across the zero set f(x) = 0 of a stored SVM decision function. Main picks between describing
 * options, only writing a condition file, refusing a column request and running. Execute validates
 * both input paths and the data through a temporary condition file before loading anything. Each
 * row's numeric feature values are fed to SVM.Predict_Fx, the gradient of the decision value is
 * estimated numerically, and the row is reflected along it with its expected value negated. The
 * output holds all original rows followed by the mirrored ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.MelneZa.NetStandard;

namespace Welbetor.SytaTia.ML.Tools.MirrorLANNOVEX.NetCore
{
    using CmdLine = Welbetor.SytaTia.ML.Tools.CmdLine.NetCore.CmdLine;

    /// <summary>
    /// ミラー学習データ作成ツール（各行をSVMの識別境界で反転し、逆のラベルを付けて追加する）
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Option names registered with the parser and used as keys into cmd.Result; -modelfile
        /// names the XML that wraps the SVM model.
        /// </summary>
        private static readonly string CMD_IN = "-in";
        private static readonly string CMD_OUT = "-out";
        private static readonly string CMD_MODEL = "-modelfile";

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
            return CmdLineFactory.GetCmdLineInstance(new string[] { CMD_IN, CMD_OUT, CMD_MODEL }, null);
        }

        private static CmdProperty GetProperty()
        {
            CmdPropertyFactory factory = new CmdPropertyFactory();
            // The input CSV and the model XML are both required inputs; the mirrored CSV is the
            // output.
            CmdProperty rootcmd = factory.CreateRootCmdProperty("MirrorLANNOVEX", "Data", "SVMの識別境界で反転したミラーデータを追加する");
            rootcmd.ChildItems.Add(factory.CreateCmdProperty("inputfile", CMD_IN, PropertyType.FILE_IN, "", "", true, false, ".csv"));
            rootcmd.ChildItems.Add(factory.CreateCmdProperty("modelfile", CMD_MODEL, PropertyType.FILE_IN_MODEL, "", "", true, false, ".xml"));
            rootcmd.ChildItems.Add(factory.CreateCmdProperty("outputfile", CMD_OUT, PropertyType.FILE_OUT, "", "", false, true, ".csv"));
            factory.GetBasicInfoCmdProperty(null).ForEach(x => rootcmd.ChildItems.Add(x));
            return rootcmd;
        }

        /// <summary>
        /// Both file checks run before returning, so a call missing both files reports two
        /// messages; the data is read only when both files exist.
        /// </summary>
        private static int CheckCondition(CmdLine cmd, string conditionfile)
        {
            int result = 0;
            ConditionFileWriter conditionWriter = new ConditionFileWriter(conditionfile);

            if (!File.Exists(cmd.Result[CMD_IN]))
            {
                result = -1;
                conditionWriter.MsgList.Add("入力ファイルがありません");
            }
            if (!File.Exists(cmd.Result[CMD_MODEL]))
            {
                result = -1;
                conditionWriter.MsgList.Add("モデルファイルがありません");
            }
            if (result != 0)
            {
                conditionWriter.Result = result;
                conditionWriter.Flush();
                return result;
            }

            // ファイルデータ確認
            DSDataTable dt = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 3, false);
            string errorMessage = string.Empty;
            if (dt.RowCnt > 0)
            {
                // Index and expected-value columns are left out of the input-data check, as they
                // are not used as features.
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
                    // SVMモデルを読み込み（XMLのModelFileがモデル本体）
                    SVMModelFileProperty xmlfile = new XmlReader().Read<SVMModelFileProperty>(cmd.Result[CMD_MODEL]);
                    SVMModel model = SVM.SVMLoadModel(xmlfile.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY).Value);

                    DSDataTable dt = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 10, false);
                    // ex is the expected-value column; it is kept out of the features and negated
                    // in every mirrored row.
                    string ex = cmd.Result[CmdLineRrc.CMD_EX];
                    string[] excludeColumn = new string[] { ex, cmd.Result[CmdLineRrc.CMD_INDEX] };
                    DataChecker dataChecker = new DataChecker();
                    // 学習と同じく、数値の列を特徴量にし、除外列を除いた列の並び（0から）をその番号にする
                    List<string> columns = dt.ColumnNames.Where(c => !excludeColumn.Contains(c)).ToList();
                    // A column is a feature when its first-row value is judged to be a double;
                    // other non-excluded columns are copied unchanged into mirrored rows.
                    List<string> numeric = columns.Where(c => dataChecker.GetDataType(dt.GetRowValue(0)[c]) == typeof(double)).ToList();
                    // features holds the positions used to index each row, nodes the SVM node
                    // indices, which are positions among the non-excluded columns only: with
                    // header ID, A, B, EX, ID and EX excluded and A not numeric, features = [2]
                    // and nodes = [1].
                    int[] features = numeric.Select(c => dt.GetColumnIndex(c)).ToArray();
                    int[] nodes = numeric.Select(c => columns.IndexOf(c)).ToArray();
                    // fx pairs each feature value with its node index and returns the model's
                    // decision value for that vector.
                    Func<double[], double> fx = v => SVM.Predict_Fx(model, v.Select((a, k) => new SVMNode { Index = nodes[k], Value = a }).ToList());

                    DSDataTable outdt = new DSDataTable();
                    // The header is kept as is and every original row is added first, so all
                    // originals precede any mirror in the output.
                    outdt.SetHeader(dt.ColumnNames);
                    dt.Rows.ForEach(row => outdt.AddValues(row));
                    foreach (List<string> row in dt.Rows)
                    {
                        // 反転: x' = x - 2 f(x) g / |g|^2（g は f の勾配、刻み1e-4の中心差分。線形カーネルでは厳密）
                        double[] x = features.Select(i => Convert.ToDouble(row[i])).ToArray();
                        // x holds only the feature values, in the order of features, and f is
                        // their decision value.
                        double f = fx(x);
                        // Central differences cost two extra decision evaluations per feature,
                        // (f(x + 1e-4 e_k) - f(x - 1e-4 e_k)) / 2e-4; for f = 2 x0 - x1 + 1 this
                        // gives g = [2, -1].
                        double[] g = x.Select((a, k) =>
                        {
                            double[] xp = (double[])x.Clone(), xm = (double[])x.Clone();
                            xp[k] += 1e-4;
                            xm[k] -= 1e-4;
                            return (fx(xp) - fx(xm)) / 2e-4;
                        }).ToArray();
                        double g2 = g.Sum(a => a * a);
                        // A zero gradient occurs, for example, with a model without support
                        // vectors, whose decision value is the constant -rho; such rows get no
                        // mirror, so the output can have fewer than twice the input rows.
                        if (g2 == 0)
                        {
                            // 境界の向きが定まらない行は反転しない
                            continue;
                        }

                        // The mirror starts as a copy, so the original row already added stays
                        // unchanged and columns that are not features keep their text.
                        List<string> mirror = new List<string>(row);
                        for (int k = 0; k < features.Length; k++)
                        {
                            // For linear f this gives f(x') = f(x) - 2 f(x) = -f(x), the
                            // reflection across f = 0: with f = x0 - 1 and x = (3, 5), f = 2, g =
                            // (1, 0), g2 = 1 and x' = (-1, 5), where f = -2.
                            mirror[features[k]] = (x[k] - 2 * f * g[k] / g2).ToString();
                        }
                        // The expected value is negated, so 1 becomes -1 and the mirror is
                        // labelled as the other side; a non-numeric value throws and the run
                        // returns -1.
                        mirror[dt.GetColumnIndex(ex)] = (-Convert.ToDouble(row[dt.GetColumnIndex(ex)])).ToString();
                        outdt.AddValues(mirror);
                    }
                    outdt.WriteCSVFile(cmd.Result[CMD_OUT]);
                }
                catch (Exception e)
                {
                    result = -1;
                    StringBuilder cmdStr = new StringBuilder();
                    foreach (string item in cmd.Result.Keys)
                    {
                        cmdStr.Append(string.Format("{0} {1},", item, cmd.Result[item]));
                    }
                    string message = string.Format("Error!! : Message={0} cmd={1}", e.Message, cmdStr.ToString());
                    ExceptionLogger.GetInstance().WriteLog("MirrorLANNOVEX", message);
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
