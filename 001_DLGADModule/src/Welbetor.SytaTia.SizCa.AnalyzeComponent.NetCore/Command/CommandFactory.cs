/*
 * Maps a command type to a new training or evaluation command and wires it to a task item. Each
 * created command receives the task's index label, target label and workspace directory, and its
 * UpdateEvt turns every reported line into an Update status event on that task. Training commands
 * report with Training status and evaluation commands with Evaluating status. Evaluation commands
 * also get their input and output file names, and load the trained model settings from the given
 * model file. A type outside either switch yields null and no setup is done.
 */
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Eva;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command
{
    /// <summary>
    /// ユーザタスクで使用するコマンドクラスの生成
    /// </summary>
    public static class CommandFactory
    {
        /// <summary>
        /// 学習コマンド生成
        /// </summary>
        /// <param name="cmdtype">コマンドの種類</param>
        /// <returns></returns>
        public static ProcCmd CreateTrainCommand(CommandType cmdtype, SizCaTaskItem sizCaTaskItem)
        {
            // Stays null when cmdtype matches no case below, for example when an evaluation type
            // such as SVMEvaluate is passed here; the caller then receives null.
            ProcCmd cmd = null;
            switch (cmdtype)
            {
                case CommandType.LDATrain:
                    cmd = new ProcCmd_LDATrain();
                    break;
                case CommandType.SVMTrainRBFGS1:
                    cmd = new ProcCmd_SVMTrainRBFGS1();
                    break;
                case CommandType.SVMTrainLINEARGS1:
                    cmd = new ProcCmd_SVMTrainLINEARGS1();
                    break;
                case CommandType.ESVMTrain:
                    cmd = new ProcCmd_ESVMTrain();
                    break;
                case CommandType.ESVMTrain2:
                    cmd = new ProcCmd_ESVMTrain2();
                    break;
                case CommandType.SVM1class:
                    cmd = new ProcCmd_OneClassSVMTrain();
                    break;
                case CommandType.ESVMTrain_x:
                    cmd = new ProcCmd_ESVMTrain_x();
                    break;
                case CommandType.MirrorSVM:
                    cmd = new ProcCmd_MirrorSVM();
                    break;
                case CommandType.SVRTrain:
                    cmd = new ProcCmd_SVRTrain();
                    break;
                case CommandType.SVRTrainLinear:
                    cmd = new ProcCmd_SVRTrainLinear();
                    break;
                case CommandType.RandomForestTrain:
                    cmd = new ProcCmd_RFTrain();
                    break;

            }
            // Setup only runs for a recognised type, so a null result does not throw here.
            if (cmd != null)
            {
                cmd.IndexLabel = sizCaTaskItem.IndexLabel;
                cmd.ExLabel = sizCaTaskItem.ExLabel;
                cmd.WorkspaceDir = sizCaTaskItem.SizCaWorkSpace.WorkSpaceDir;
                // The lambda captures sizCaTaskItem, so the command holds a reference to the task
                // and forwards each reported line through the task's own callback as an Update
                // notification with Training status.
                cmd.UpdateEvt = (s) =>
                {
                    sizCaTaskItem.CallbackStatus(sizCaTaskItem.UpdateEvt, sizCaTaskItem.CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Training, s));
                };
            }
            return cmd;
        }
        /// <summary>
        /// 評価コマンド生成
        /// </summary>
        /// <param name="inputfile">評価用のファイル名</param>
        /// <param name="outputfile">評価結果ファイル名</param>
        /// <param name="modelfile">学習済みモデルファイル名</param>
        /// <param name="cmdtype">コマンドの種類</param>
        /// <returns></returns>
        public static ProcCmd CreateEvaCommand(string inputfile, string outputfile, string modelfile, CommandType cmdtype, SizCaTaskItem sizCaTaskItem)
        {
            ProcCmd cmd = null;
            switch (cmdtype)
            {
                case CommandType.LDAEvaluate:
                    cmd = new ProcCmd_LDAEvaluate();
                    break;
                case CommandType.SVMEvaluate:
                    cmd = new ProcCmd_SVMEvaluate();
                    break;
                case CommandType.ESVMEvaluate:
                    cmd = new ProcCmd_ESVMEvaluate();
                    break;
                case CommandType.ESVMEvaluate2:
                    cmd = new ProcCmd_ESVMEvaluate2();
                    break;
                case CommandType.ESVMEvaluate_x:
                    cmd = new ProcCmd_ESVMEvaluate_x();
                    break;
                case CommandType.ESVREvaluate:
                    cmd = new ProcCmd_ESVREvaluate();
                    break;
                case CommandType.RandomForestEvaluate:
                    cmd = new ProcCmd_RandomForestEvaluate();
                    break;
            }
            // As in the training path, an unrecognised type skips setup and returns null.
            if(cmd != null)
            {
                cmd.InputFileName = inputfile;
                cmd.OutputFileName = outputfile;
                // Loads the trained model settings from modelfile after the file names are set;
                // what is read depends on the concrete command's override, and the base
                // implementation does nothing.
                cmd.ImportProperty(modelfile);
                cmd.IndexLabel = sizCaTaskItem.IndexLabel;
                cmd.ExLabel = sizCaTaskItem.ExLabel;
                cmd.WorkspaceDir = sizCaTaskItem.SizCaWorkSpace.WorkSpaceDir;
                // Same forwarding as for training, but the status is Evaluating, so listeners can
                // tell the two phases apart.
                cmd.UpdateEvt = (s) =>
                {
                    sizCaTaskItem.CallbackStatus(sizCaTaskItem.UpdateEvt, sizCaTaskItem.CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Evaluating, s));
                };
            }
            return cmd;
        }
    }
}
