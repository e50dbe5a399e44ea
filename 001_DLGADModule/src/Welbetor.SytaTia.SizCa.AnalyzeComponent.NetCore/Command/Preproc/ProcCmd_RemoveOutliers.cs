/*
 * Runs the outlier-removal tool either in-process through its Program.Main or as a separate
 * executable through ProcStart. Both routes receive the same input, output, index label and
 * excluded label arguments.
 */
using System;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc
{
    public class ProcCmd_RemoveOutliers : ProcCmd
    {
        public ProcCmd_RemoveOutliers()
        {
            ExeName = "Welbetor.SytaTia.ML.Tools.RemoveOutliers.NetCore.exe";
            CmdType = CommandType.RemoveOutliers;
        }

        /// <summary>
        /// 外れ値削除処理をする
        /// </summary>
        /// <param name="isDllExecute"></param>
        /// <returns></returns>
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            ReturnCode rc = ReturnCode.UnknownError;
            string[] args = { "-in", InputFileName, "-out", OutputFileName, 
                "-index", IndexLabel, "-ex", ExLabel };
            int result;

            if (isDllExecute)
            {
                result = Welbetor.SytaTia.ML.Tools.RemoveOutliers.NetCore.Program.Main(args);

            }
            else
            {
                result = ProcStart(args);

            }

            // Exit code 0 maps to Success and any other value to ProcessExitCodeIsNot0, on both
            // routes.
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
    }
}
