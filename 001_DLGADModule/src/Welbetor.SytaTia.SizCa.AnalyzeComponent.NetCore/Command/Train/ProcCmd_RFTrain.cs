/*
 * Trains a random-forest regressor by starting an external process with positional arguments, then
 * maps its exit code to a ReturnCode. DoWork sets the importance and model file paths in
 * WorkspaceDir before the call, so both properties hold values even when the process fails.
 */
using MathNet.Numerics.Statistics;
using System;
using System.Threading;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train
{
    public class ProcCmd_RFTrain : ProcCmd
    {
        public ProcCmd_RFTrain() : base()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.MIMEZA.ML.Tools.LANNOVEXPyLib.exe";
            CmdType = CommandType.RandomForestTrain;
        }

        /// <summary>
        /// 変数重要度ファイル
        /// </summary>
        public string ImportanceFileName { private set; get; }
        /// <summary>
        /// 学習済みモデルファイル
        /// </summary>
        public string ModelFileName { private set; get; }

        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            _cts = new CancellationTokenSource();
            Status = SizCaAnalyzeStatus.Executing;
            var ret = ReturnCode.UnknownError;
            try
            {
                // The file names are appended directly to WorkspaceDir with no separator added.
                ImportanceFileName = WorkspaceDir + @"RandomForestImportance.csv";
                ModelFileName = WorkspaceDir + @"RandomForestModel.pkl.cmp";
                var args = new[] {
                    "RandomForestRegressor","Train", InputFileName, OutputFileName, ImportanceFileName, ModelFileName, ExLabel, IndexLabel };

                // Exit code 0 maps to Success and any other code to ProcessExitCodeIsNot0. An
                // exception while running the process is caught below and returns the same code.
                ret = ProcStart(args) == 0 ? ReturnCode.Success : ReturnCode.ProcessExitCodeIsNot0;
            }
            catch (Exception)
            {
                // 考えられる例外は以下
                // プロセス操作中にエラー
                ret = ReturnCode.ProcessExitCodeIsNot0;
            }
            return ret;
        }
    }
}
