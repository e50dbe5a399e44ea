/*
 * Helpers for tools that start other tool executables or check input columns. GetArguments runs a
 * tool with -getproperty to a temporary XML file, reads the parameter tree back and turns it into
 * a format-string template of switches. IsErrorInputData checks that the selected columns contain
 * only numeric or date-time values and collects a message per failing row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.ML.Tools.Common.NetCore
{
    /// <summary>
    /// プロセス処理に関する共通処理クラス
    /// </summary>
    public static class ProcessFunc
    {
        /// <summary>
        /// デフォルトのProcessStartInfoを返却する
        /// </summary>
        /// <param name="exepath">実行パス(フルパス)</param>
        /// <returns></returns>
        public static ProcessStartInfo GetDefaultStartInfo(string exepath)
        {
            // Runs the executable directly, without the shell and without a window.
            ProcessStartInfo info = new ProcessStartInfo();

            info.FileName = exepath;
            info.CreateNoWindow = true;
            info.UseShellExecute = false;

            return info;
        }

        /// <summary>
        /// Property情報取得の入力値エラーチェックを行う
        /// </summary>
        public static bool IsErrorColumn(string columnStr)
        {
            bool rtn = false;

            string[] cols = columnStr.Split(',');
            if (cols.Length == 0)
            {
                rtn = true;
            }

            return rtn;
        }

        /// <summary>
        /// 列の入力値エラーチェックを行う(01系計算が可能か=>数値or日時のみの計算行う)
        /// </summary>
        public static bool IsErrorInputData(string[] columnNames, DSDataTable data, ref string msg)
        {
            bool iserror = false;
            DataChecker checker = new DataChecker();
            StringBuilder sb = new StringBuilder();

            int datatypecheckcnt = 0;
            if(columnNames.Length > 0)
            {
                // 01系計算処理
                foreach (string column in columnNames)
                {
                    if (data.ColumnNames.Any(c => c == column))
                    {
                        // 対象カラムのデータ型を判定する
                        string valOne = data.GetColumnValue(column).FirstOrDefault(x => x != "");
                        Type dataType = checker.GetDataType(valOne);
                        if (dataType == typeof(DateTime))
                        {
                            //DateTimeへのキャスト可否チェック
                            List<int> ngRow = checker.CheckDateTime(data.GetColumnValue(column).ToList());
                            if (ngRow.Count > 0)
                            {
                                iserror = true;
                                ngRow.ForEach(c =>
                                {
                                    sb.AppendLine($"DateTimeに変換できません:Column={column},Row={c}");
                                });
                            }
                        }
                        else if (dataType == typeof(double))
                        {
                            //DoubleへのキャストチェックStringで返却
                            List<int> ngRow = checker.CheckDouble(data.GetColumnValue(column).ToList());
                            if (ngRow.Count > 0)
                            {
                                iserror = true;
                                ngRow.ForEach(c =>
                                {
                                    sb.AppendLine($"doubleに変換できません:Column={column},Row={c}");
                                });
                            }
                        }
                        else
                        {
                            iserror = true;
                            // datatypecheckcnt counts only the listed columns that exist in the
                            // data, so the reported number is the position among those columns,
                            // not in the file.
                            sb.AppendLine($"計算できないカラム(double, DateTime以外のデータ)が含まれています:ColumnNum={datatypecheckcnt}");
                        }

                        datatypecheckcnt++;
                    }
                }
            }

            msg = sb.ToString();
            return iserror;
        }


        /// <summary>
        /// Property取得コマンドを実行して、引数情報を返却する
        /// </summary>
        /// <param name="exeName"></param>
        /// <param name="excludecmd"></param>
        public static string GetArguments(string exeName, string[] excludecmd)
        {
            //GetPropertyの結果を取得する
            string propertyPath = $"workspace/{Guid.NewGuid()}.xml";

            ProcessStartInfo propertyinfo = new ProcessStartInfo();
            propertyinfo.FileName = exeName;
            propertyinfo.CreateNoWindow = true;
            propertyinfo.UseShellExecute = false;
            propertyinfo.RedirectStandardOutput = true;
            propertyinfo.Arguments = $"{CmdLineRrc.CMD_GETPROPERTY} {propertyPath}";

            Process propertyprocess = new Process();
            propertyprocess.StartInfo = propertyinfo;
            propertyprocess.Start();
            // The process must finish writing the XML before it is read below.
            propertyprocess.WaitForExit();


            XmlReader reader = new XmlReader();
            CmdProperty cmdprop = reader.Read<CmdProperty>(propertyPath);


            StringBuilder sb = new StringBuilder();

            int count = 0;
            // Each top-level parameter not in excludecmd becomes a pair "switch {n}" with n
            // counting up from 0. For example, -in and -out give "-in {0} -out {1}", ready for
            // string.Format.
            foreach (CmdProperty prop in cmdprop.ChildItems)
            {
                if (!excludecmd.Contains(prop.CmdLine))
                {
                    sb.Append(prop.CmdLine);
                    sb.Append(" {");
                    sb.Append(count);
                    sb.Append("} ");
                    ++count;
                }
            }
            // Removes the trailing space that follows the last placeholder.
            sb.Remove(sb.Length - 1, 1);

            File.Delete(propertyPath);

            return sb.ToString();
        }
    }
}
