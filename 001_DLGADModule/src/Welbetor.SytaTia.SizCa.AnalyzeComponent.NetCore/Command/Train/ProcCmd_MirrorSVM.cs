/*
 * Trains an RBF SVM in two rounds with a mirroring step between them. The first SVM is trained on
 * InputFileName into a workspace model. The MirrorLANNOVEX tool then turns the input and that
 * model into a new CSV, and a second SVM trained on that CSV writes the final model to
 * OutputFileName. _svmTrainCmd holds whichever SVM command is running and is cleared after each
 * round. ExportProperty copies the XML configuration together with a .txt model of the same base
 * name, and ImportProperty takes the first of each kind from a folder.
 */
using System;
using System.IO;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Program = Welbetor.SytaTia.ML.Tools.MirrorLANNOVEX.NetCore.Program;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train
{
    public class ProcCmd_MirrorSVM : ProcCmd
    {
        ProcCmd _svmTrainCmd;

        public ProcCmd_MirrorSVM()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.MirrorLANNOVEX.NetCore.exe";
            CmdType = CommandType.MirrorSVM;
        }

        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            _cts = new();
            Status = SizCaAnalyzeStatus.Executing;

            // Stays UnknownError when the first SVM fails or cancellation was requested before the
            // mirror step, since that branch is then skipped.
            ReturnCode returncode = ReturnCode.UnknownError;
            try
            {
                // The first round's model goes to a GUID-named XML in the workspace and serves
                // only as input to the mirror tool.
                string modelfilename = $"{WorkspaceDir}{Path.DirectorySeparatorChar}{Guid.NewGuid()}.xml";
                _svmTrainCmd = new ProcCmd_SVMTrainRBFGS1()
                {
                    // 作業用ファイル
                    WorkspaceDir = WorkspaceDir,
                    // 入力ファイル名
                    InputFileName = InputFileName,
                    // 出力ファイル名
                    OutputFileName = modelfilename,
                    // 索引列名
                    IndexLabel = IndexLabel,
                    // Excel列名
                    ExLabel = ExLabel,
                    // コンソール出力イベント
                    UpdateEvt = UpdateEvt,
                };
                var svmret = _svmTrainCmd.DoWork(isDllExecute);
                _svmTrainCmd = null;

                // The mirror tool's output CSV, which becomes the second SVM's training file.
                string mirrorsrcfilename = WorkspaceDir + Guid.NewGuid().ToString() + ".csv";
                if (svmret == ReturnCode.Success && !_cts.IsCancellationRequested)
                {

                    // 引数生成
                    string[] arg = { "-in", InputFileName, "-out", mirrorsrcfilename, "-modelfile", modelfilename, "-index", IndexLabel, "-ex", ExLabel };
                    // The mirror tool runs in-process or as a process, like the SVM commands; a
                    // nonzero exit ends DoWork at once with ProcessExitCodeIsNot0.
                    if ((isDllExecute ? Program.Main(arg) : ProcStart(arg)) != 0)
                    {
                        return returncode = ReturnCode.ProcessExitCodeIsNot0;
                    }

                    _svmTrainCmd = new ProcCmd_SVMTrainRBFGS1()
                    {
                        // 作業用ファイル
                        WorkspaceDir = WorkspaceDir,
                        // 入力ファイル名
                        InputFileName = mirrorsrcfilename,
                        // 出力ファイル名
                        OutputFileName = OutputFileName,
                        // 索引列名
                        IndexLabel = IndexLabel,
                        // Excel列名
                        ExLabel = ExLabel,
                        // コンソール出力イベント
                        UpdateEvt = UpdateEvt,
                    };
                    // Only this round's result decides Success, since the first round must have
                    // succeeded to get here.
                    var mirrorsvmret = _svmTrainCmd.DoWork(isDllExecute);
                    _svmTrainCmd = null;

                    if (mirrorsvmret == ReturnCode.Success)
                    {
                        returncode = ReturnCode.Success;
                    }
                    else
                    {
                        returncode = ReturnCode.ProcessExitCodeIsNot0;
                    }
                }
            }
            catch
            {
                // Any exception from either round or from the mirror tool returns SvmException and
                // does not propagate.
                return returncode = ReturnCode.SvmException;
            }

            return returncode;
        }

        public override void ImportProperty(string path)
        {
            if (Directory.Exists(path))
            {
                // Takes the first XML and the first .txt in whatever order Directory.GetFiles
                // lists them, so the folder should hold one of each.
                var configfilename = Directory.GetFiles(path, "*.xml").FirstOrDefault();
                var modelfile = Directory.GetFiles(path, "*.txt").FirstOrDefault();
                // The workspace is created if needed, because the model copy goes there.
                if (!Directory.Exists(WorkspaceDir))
                    Directory.CreateDirectory(WorkspaceDir);
                string destfilename = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(configfilename);
                string outputmodelfilename = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(modelfile);
                try
                {
                    // A failed copy is ignored, and the configuration is still pointed at the
                    // expected workspace path.
                    File.Copy(modelfile, outputmodelfilename, true);
                }
                catch
                {
                }
                var configfile = new XmlReader().Read<SVMModelFileProperty>(configfilename);
                // The child item named SVMModelFilePropertyFactory.MODELPROPERTY holds the model
                // text file path and is rewritten to point at the workspace copy. Without that
                // item nothing is written and OutputFileName stays unchanged.
                var prop = configfile.ChildItems.FirstOrDefault(p => p.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
                if (prop != null)
                {
                    prop.Value = outputmodelfilename;
                    new XmlWriter().Write(destfilename, configfile);
                    OutputFileName = destfilename;
                }
            }
        }

        public override void ExportProperty(string path)
        {
            // Nothing is exported unless the model XML exists.
            if (File.Exists(OutputFileName))
            {
                string modelfile = Path.GetFileName(OutputFileName);
                string modeltextfile = Path.GetFileNameWithoutExtension(modelfile) + ".txt";

                // フォルダが存在しない場合は作成する
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                try
                {
                    File.Copy(OutputFileName, path + Path.DirectorySeparatorChar + modelfile, true);
                    // The .txt model is taken from the XML's folder under the XML's base name; for
                    // work/m.xml it copies work/m.txt to path/m.txt. Copy failures are ignored.
                    File.Copy(
                        Path.GetDirectoryName(OutputFileName) +
                        Path.DirectorySeparatorChar +
                        modeltextfile,
                        path + Path.DirectorySeparatorChar +
                        modeltextfile, true);
                }
                catch
                {

                }
            }
        }
    }
}
