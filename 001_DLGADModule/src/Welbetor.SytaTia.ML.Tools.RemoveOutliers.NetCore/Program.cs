/*
 * Command-line tool that repeatedly removes the most outlying row of a CSV table and writes the
 * remaining rows to the -out file. Main parses the arguments and then does one of four things:
 * writes the tool's argument description as XML, writes a condition file through CheckCondition,
 * answers a column query, or runs Execute. Execute first has CheckCondition write a temporary
 * condition file and reads its Result back. It processes the data only when that result is 0. Each
 * pass of the removal loop tests the columns in order, removes one row and starts again on the
 * smaller table.
 */
namespace Welbetor.SytaTia.ML.Tools.RemoveOutliers.NetCore; 
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;

//
// Exclude outlier Tool
//
public class Program {

    /// <summary>
    /// Switch names used both to declare the expected arguments and as keys into cmd.Result.
    /// </summary>
    static string CMD_IN = "-in";
    static string CMD_OUT = "-out";

    public static int Main(string[] args) {

        //コマンドラインからコマンドクラスのインスタンスを取得する
        CmdLine cmd = GetCmdLine();

        //メインから受け取ったコマンドラインをコマンドクラスにセット（ここでパースしてくれる）
        cmd.ParseCmdLine(args);

        StringBuilder sb = new StringBuilder();
        foreach (string arg in args) {
            sb.Append(string.Format("{0} ", arg));
        }
        Console.WriteLine(sb.ToString());
        // Get Command Line Property
        if(cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null) {
            // Property mode writes the description built by GetProperty as XML to the given path
            // and returns 0 without touching the data.
            new XmlWriter().Write<CmdProperty>(cmd.Result[CmdLineRrc.CMD_GETPROPERTY], GetProperty());
            return 0;
        }

        // Check Contidion
        if(cmd.Result[CmdLineRrc.CMD_CONDITION] != null) {
            return CheckCondition(cmd, cmd.Result[CmdLineRrc.CMD_CONDITION]);
        }

        // Get Disallow Column
        if(cmd.Result[CmdLineRrc.CMD_GETCOLUMN] != null) {
            // Column query mode is answered with -1, the same code used for errors.
            return -1;
        }

        // execute tool
        return Execute(cmd);
    }

    private static CmdLine GetCmdLine() {
        //期待するコマンド引数を渡してCmdLineのインスタンスを取得
        return CmdLineFactory.GetCmdLineInstance(
            new string[] {
                CMD_IN, CMD_OUT
            },null);
    }
    private static CmdProperty GetProperty() {
        CmdPropertyFactory fact = new CmdPropertyFactory();
        CmdProperty rootCmd = fact.CreateRootCmdProperty("ExcludeOutlier", "DataProcess", "データの外れ値を外す");
        
        rootCmd.ChildItems.Add(fact.CreateCmdProperty("inputfile", CMD_IN, PropertyType.FILE_IN, "", "", true, false, ".csv"));
        rootCmd.ChildItems.Add(fact.CreateCmdProperty("outputfile", CMD_OUT, PropertyType.FILE_OUT, "", "", false, true, ".csv"));

        fact.GetBasicInfoCmdProperty().ForEach(
            x => rootCmd.ChildItems.Add(x)
        );

        return rootCmd;
    }
    /// <summary>
    /// Returns true with a message when the -in file does not exist; msg is always overwritten and
    /// is empty when there is no error.
    /// </summary>
    private static bool IsErrorCmdLine(CmdLine cmd, ref String msg) {
        bool isErr = false;
        StringBuilder sb = new StringBuilder();

        if (!File.Exists(cmd.Result[CMD_IN])) {
            isErr = true;
            sb.AppendLine("入力ファイルがありません");
        }

        msg = sb.ToString();
        return isErr;

    }
    private static int CheckCondition(CmdLine cmd, String conditionfile) {
        int result = 0; //No error

        // The writer gathers messages and the result code; nothing reaches conditionfile until
        // Flush, which both return paths call.
        ConditionFileWriter writer = new ConditionFileWriter(conditionfile);

        String msg = "";
        if (IsErrorCmdLine(cmd, ref msg)) {
            result = -1;    //error
            writer.MsgList.Add(msg);
            writer.Result = result;
            writer.Flush();
            return result;
        }

        DSDataTable tmpData = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 3, false);
        msg = "";
        // An input with no data rows fails the condition with its own message.
        if (tmpData.RowCnt > 0) {

            // The values of the exclude and index arguments are left out of validation, the same
            // columns Execute leaves out of testing.
            String[] excludeColumn = new String[] {cmd.Result[CmdLineRrc.CMD_EX],
                                                        cmd.Result[CmdLineRrc.CMD_INDEX]};
            if (ProcessFunc.IsErrorInputData(
                            tmpData.ColumnNames
                                .Where(x => !excludeColumn.Any(a => a == x)).ToArray(),
                            tmpData,
                            ref msg)) {
                result = -1;    //error
                writer.MsgList.Add(msg);
            }
        } else {
            result = -1;    //error
            writer.MsgList.Add("入力ファイルにデータがありません");
        }

        writer.Result = result;
        writer.Flush();
        return result;
    }
    private static int Execute(CmdLine cmd) {

        //入力データの確認
        //作業用パス
        String workPath = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";

        //存在確認
        CheckCondition(cmd, workPath);

        // The return value of CheckCondition is ignored; the outcome is read back from the
        // condition file it wrote.
        int result = 0;//No error
        ConditionFileReader reader = new ConditionFileReader(workPath);
        reader.Read();
        result = reader.Result;

        if (result == 0) {

            try {
                //入力データ
                DSDataTable inputData = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 10, false);

                //入力ファイルが2行以下ならそのまま出力する
                String[] excludeColumn = new String[] {cmd.Result[CmdLineRrc.CMD_EX],
                                                        cmd.Result[CmdLineRrc.CMD_INDEX]};
                var inputColumns = inputData.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();

                DataChecker dc = new DataChecker();
                Statistics st = new Statistics();

                // Each pass removes at most one row, and the loop ends when fewer than 3 rows
                // remain or no column flags a row.
                while (true) {

                    //終了条件
                    if (inputData.RowCnt < 3) {
                        break;
                    }

                    bool isRemove = false;  //Outlieを除外
                    int removeIndex = -1;  // 除外対象のインデックス

                    foreach (var col in inputColumns) {

                        List<double> tmpData = inputData.GetColumnValue(col).Select(x => Convert.ToDouble(x)).ToList();
                        int n = tmpData.Count; //データ数

                        double[] minMax = new double[] { tmpData.Min(), tmpData.Max() };
                        double avg = tmpData.Average();

                        //分散
                        double variance = tmpData.Select(x => (x - avg) * (x - avg)).Sum();
                        variance /= (n - 1);

                        // A column with (near-)zero variance has no spread to score, so it is
                        // skipped.
                        if (Math.Abs(variance) < 1.0E-16) {
                            continue;
                        }

                        //minmaxの対象データ
                        var tgtData = minMax.Select(x => Math.Abs(x - avg) / Math.Sqrt(variance)).ToList();

                        // Turns each distance G into a t value with n - 2 degrees of freedom: t =
                        // sqrt((n-2)/((n-1)^2/(G^2 n) - 1)). Math.Max keeps the inner denominator
                        // from going negative. Example: n = 10 and G = 2.5 give 81/6.25/10 - 1 =
                        // 0.296, then 8/0.296 ≈ 27.03, so t ≈ 5.20.
                        var t_pdata = tgtData.Select(x => Math.Sqrt((n - 2) / Math.Max(0d, Math.Pow(n - 1d, 2d) / (x * x) / n - 1d) )).ToList();

                        // Each one-tailed t probability is multiplied by n, so the 0.05 threshold
                        // below applies across all n candidate rows.
                        var d_pmax = t_pdata.Select(x => n * st.TDistribution(x, n - 2,true)).ToList();

                        // Only the extreme that lies farther from the mean is tested; on a tie the
                        // minimum is tested.
                        if(tgtData[0] < tgtData[1]) {
                            if(d_pmax[1] < 0.05) {
                                isRemove = true;
                                // On equal values the aggregate keeps the later element, so the
                                // last row that holds the extreme is removed; the minimum branch
                                // below does the same.
                                removeIndex = tmpData.Select((val, index)=>new { v= val, i = index }).Aggregate((max, compare) => (max.v > compare.v)? max : compare).i;

                            }
                        } else {
                            if(d_pmax[0] < 0.05) {
                                isRemove = true;
                                removeIndex = tmpData.Select((val, index)=>new { v= val, i = index }).Aggregate((min, compare) => (min.v < compare.v)? min : compare).i;
                            }
                        }
                        // The first column that flags a row decides the pass; later columns are
                        // not tested until the next pass.
                        if(isRemove) {
                            break;
                        }
                    }

                    if (!isRemove) {
                        break;
                    }

                    inputData.Rows.RemoveAt(removeIndex);
                }

                //ファイルに出力
                inputData.WriteCSVFile(cmd.Result[CMD_OUT]);

            } catch (Exception ex) {
                // Any exception while reading, testing or writing is logged with every parsed
                // argument and becomes result -1.
                result = -1; //error

                StringBuilder sb = new StringBuilder();
                foreach (var key in cmd.Result.Keys) {
                    sb.Append(string.Format("{0} {1},", key, cmd.Result[key]));
                }

                String msg = String.Format("Error!! : Message={0} cmd={1}", ex.Message, sb.ToString());

                ExceptionLogger.GetInstance().WriteLog("RemoveOutlier",msg);
                Console.WriteLine(msg);
               
            }

        } else {
            Console.WriteLine(reader.Msg);
        }


        // The temporary condition file is deleted after both the success and the failure branch.
        File.Delete(workPath);

        return result;

    }
}
