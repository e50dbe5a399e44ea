/*
 * Runs the LDA training tool on InputFileName, either in-process through its Program.Main or as a
 * separate process, and keeps the resulting model file as OutputFileName. ImportProperty copies a
 * saved model into the workspace, and ExportProperty copies the current one out.
 */
using System.IO;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.LDATrain.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train
{
    public class ProcCmd_LDATrain : ProcCmd
    {
        public ProcCmd_LDATrain()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.LDATrain.NetCore.exe";
            CmdType = CommandType.LDATrain;
        }

        public LDAModel LDAModel { get; set; }

        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            ReturnCode returncode = ReturnCode.UnknownError;

            // The tool reads training data from InputFileName, writes the model to OutputFileName,
            // and takes the index and label column names.
            string[] arg = { "-trainfile", InputFileName, "-modelfile", OutputFileName, "-index", IndexLabel, "-ex", ExLabel };

            // DLL実行かプロセス実行かを切り替える
            int retCode = isDllExecute ? 
                Program.Main(arg) :
                ProcStart(arg);
            // Only exit code 0 counts as success.
            if (retCode == 0)
            {
                returncode = ReturnCode.Success;
            }
            else
            {
                returncode = ReturnCode.ProcessExitCodeIsNot0;
            }

            // 学習結果のモデルを読み込む
            XmlReader xmlreader = new XmlReader();
            // The model is read back whatever the exit code was.
            LDAModel = xmlreader.Read<LDAModel>(OutputFileName);

            return returncode;
        }

        public override void ImportProperty(string path)
        {
            XmlReader xmlreader = new XmlReader();
            LDAModel = xmlreader.Read<LDAModel>(path);

            // The workspace copy uses the file name stored in the model's FileName, joined to
            // WorkspaceDir without an added separator.
            string file = WorkspaceDir + Path.GetFileName(LDAModel.FileName);

            XmlWriter xmlwriter = new XmlWriter();
            xmlwriter.Write(file, LDAModel);

            OutputFileName = file;
        }

        public override void ExportProperty(string path)
        {
            try
            {
                // Overwrites the file at path. Any copy error is swallowed, and nothing is
                // reported.
                File.Copy(OutputFileName, path, true);
            }
            catch
            {

            }
        }
    }
}
