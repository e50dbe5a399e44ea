/*
 * Command-line tool that copies chosen columns of a CSV file into a new CSV file. Main dispatches
 * to the same modes as the outlier tool: property XML, condition check, column query or Execute.
 * Execute has CheckCondition write a temporary condition file and reads its Result back. When that
 * result is 0, it keeps the columns named in the comma-separated -column value in the input file's
 * own column order, and writes a header line followed by one line per row.
 */
namespace Welbetor.SytaTia.ML.Tools.SplitColumn.NetCore;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;

//
// Split Column Tool
//
public class Program {

    static string CMD_IN = "-in";
    static string CMD_OUT = "-out";
    /// <summary>
    /// Comma-separated list of the column names to keep; IsErrorCmdLine requires it.
    /// </summary>
    static string CMD_COLUMN = "-column";
    public static int Main(string[] args) {

        //コマンドラインからコマンドクラスのインスタンスを取得する
        CmdLine cmd = GetCmdLine();

        //メインから受け取ったコマンドラインをコマンドクラスにセット（ここでパースしてくれる）
        cmd.ParseCmdLine(args);

        StringBuilder cmdSb = new StringBuilder();
        foreach (string arg in args) {
            cmdSb.Append(string.Format("{0} ", arg));
        }

        // Get Command Line Property
        if(cmd.Result[CmdLineRrc.CMD_GETPROPERTY] != null) {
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
                CMD_IN, CMD_OUT, CMD_COLUMN
            },null);
    }
    private static CmdProperty GetProperty() {
        CmdPropertyFactory fact = new CmdPropertyFactory();
        CmdProperty rootCmd = fact.CreateRootCmdProperty("SplitColumn", "DataProcess", "Caluculate HPF value");
        
        rootCmd.ChildItems.Add(fact.CreateCmdProperty("inputfile", CMD_IN, PropertyType.FILE_IN, "", "", true, false, ".csv"));
        rootCmd.ChildItems.Add(fact.CreateCmdProperty("outputfile", CMD_OUT, PropertyType.FILE_OUT, "", "", false, true, ".csv"));
        rootCmd.ChildItems.Add(fact.CreateCmdProperty("column", CMD_COLUMN, PropertyType.COLUMN, "", "", false, false, ""));

        fact.GetBasicInfoCmdProperty().ForEach(
            x => rootCmd.ChildItems.Add(x)
        );

        return rootCmd;
    }
    /// <summary>
    /// Reports a missing -in file and a null or empty -column value, and collects both messages
    /// when both apply.
    /// </summary>
    private static bool IsErrorCmdLine(CmdLine cmd, ref String msg) {
        bool isErr = false;
        StringBuilder sb = new StringBuilder();

        if (!File.Exists(cmd.Result[CMD_IN])) {
            isErr = true;
            sb.AppendLine("入力ファイルがありません");
        }

        if(cmd.Result[CMD_COLUMN] == null || cmd.Result[CMD_COLUMN] == "") {
            isErr = true;
            sb.AppendLine("カラムが定義されていません");
        }

        msg = sb.ToString();
        return isErr;

    }
    private static bool IsErrorAverageCnt(CmdLine cmd, int dataNum, ref String msg) {
        return false;
    }
    /// <summary>
    /// Both checks always run, so the condition file can hold several messages; the input data is
    /// not opened here.
    /// </summary>
    private static int CheckCondition(CmdLine cmd, String conditionfile) {
        int result = 0; //No error

        ConditionFileWriter writer = new ConditionFileWriter(conditionfile);

        String msg = "";
        if (IsErrorCmdLine(cmd, ref msg)) {
            result = -1;    //error
            writer.MsgList.Add(msg);
        }

        // The column value also goes to ProcessFunc.IsErrorColumn, and a true result fails the
        // condition with the same message as an empty value.
        if (cmd.Result[CMD_COLUMN] != null && ProcessFunc.IsErrorColumn(cmd.Result[CMD_COLUMN])) {
            result = -1;    //error
            writer.MsgList.Add("カラムが定義されていません");
        }

        writer.Result = result;
        writer.Flush();
        return writer.Result;
    }
    private static int Execute(CmdLine cmd) {

        //入力データの確認
        //作業用パス
        String workPath = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString() + ".txt";

        //存在確認
        CheckCondition(cmd, workPath);

        // The outcome is taken from the condition file that CheckCondition wrote, not from its
        // return value.
        int result = 0;//No error
        ConditionFileReader reader = new ConditionFileReader(workPath);
        reader.Read();
        result = reader.Result;

        if (result == 0) {

            try {
                //入力データを読み込む
                //ロジックの実行
                string[] columns = cmd.Result[CMD_COLUMN].Split(',');

                DSDataTable inputCSVData = new CSVReader().ReadDSDataTable(cmd.Result[CMD_IN], 10, false);

                // Names are matched exactly against the split -column entries, so a space after a
                // comma or a different case prevents a match. A requested name that appears twice
                // in the input makes Add throw.
                Dictionary<string, int> savecolumns = new Dictionary<string, int>();
                foreach (var col in inputCSVData.ColumnNames) {
                    if (columns.Contains(col)) {
                        savecolumns.Add(col, inputCSVData.GetColumnIndex(col));
                    }
                }

                List<string> tmp = new List<string>();
                // Cells are taken by their saved index, and ElementAtOrDefault gives null for a
                // short row, which formats as an empty cell. Example: input columns a,b,c with
                // -column c,a writes a,c for every row.
                foreach (List<string> row in inputCSVData.Rows) {
                    StringBuilder sb = new StringBuilder();
                    foreach (var col in inputCSVData.ColumnNames) {
                        if (savecolumns.ContainsKey(col)) {
                            sb.Append(string.Format("{0},", row.ElementAtOrDefault(savecolumns[col])));
                        }
                    }
                    // Drops the trailing comma. When the table has rows but no requested column
                    // exists, the builder is empty, so Remove throws and the catch returns -1.
                    sb.Remove(sb.Length - 1, 1);
                    tmp.Add(sb.ToString());
                }

                //ファイルに出力
                TxtWriter writer = new TxtWriter();

                StringBuilder tmpheader = new StringBuilder();
                // The header joins the saved keys, which were added in the same column order the
                // row loop visits.
                savecolumns.Keys.ToList().ForEach(delegate (string c) {
                    tmpheader.Append(string.Format("{0},", c));
                });
                tmpheader.Remove(tmpheader.Length - 1, 1);
                tmp.Insert(0, tmpheader.ToString());

                writer.Write(cmd.Result[CMD_OUT], tmp, false, 5);
            } catch (Exception ex) {
                // Any exception while selecting, reading or writing is logged with every parsed
                // argument and becomes result -1.
                result = -1; //error

                StringBuilder sb = new StringBuilder();
                foreach (var key in cmd.Result.Keys) {
                    sb.Append(string.Format("{0} {1},", key, cmd.Result[key]));
                }

                String msg = String.Format("Error!! : Message={0} cmd={1}", ex.Message, sb.ToString());
                ExceptionLogger.GetInstance().WriteLog("SplitColumn", msg);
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
