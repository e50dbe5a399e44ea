/*
 * Runs the SplitColumn tool in-process or as a separate executable. It passes input and output
 * paths plus IncludeColumns joined into one comma-separated argument, and maps exit code 0 to
 * Success and anything else to ProcessExitCodeIsNot0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.SplitColumn.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc
{
    public class ProcCmd_SplitColumn : ProcCmd
    {
        public ProcCmd_SplitColumn() {
            ExeName = "Welbetor.SytaTia.ML.Tools.SplitColumn.NetCore.exe";
            IncludeColumns = new List<string>();
            CmdType = CommandType.SplitColumn;
        }
        /// <summary>
        /// 保存するカラム
        /// </summary>
        public List<string> IncludeColumns { get; set; }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="isDllExecute"></param>
        /// <returns></returns>
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            ReturnCode rc = ReturnCode.UnknownError;
            string[] args = { "-in", InputFileName, "-out", OutputFileName, "-column", GetColumnArgs() };
            int result;

            if (isDllExecute)
            {

                result = ML.Tools.SplitColumn.NetCore.Program.Main(args);
            }
            else
            {
                result = ProcStart(args);
            }

            if (result == 0)
            {
                rc = ReturnCode.Success;
            }
            else
            {
                rc = ReturnCode.ProcessExitCodeIsNot0;
            }

            return rc;
        }

        /// <summary>
        /// カラム情報に基づいて、コマンドのパラメータを作成する
        /// </summary>
        /// <returns></returns>
        private string GetColumnArgs()
        {
            // Each name is appended with a trailing comma, and the last comma is then removed:
            // ["a", "b"] gives "a,b," and then "a,b". An empty list passes an empty string as the
            // -column value.
            if (IncludeColumns.Any())
            {
                StringBuilder sb = new StringBuilder();
                IncludeColumns.ForEach(s => sb.Append(string.Format("{0},", s)));
                sb.Remove(sb.Length - 1, 1);
                return sb.ToString();
            }
            return "";
        }

    }
}
