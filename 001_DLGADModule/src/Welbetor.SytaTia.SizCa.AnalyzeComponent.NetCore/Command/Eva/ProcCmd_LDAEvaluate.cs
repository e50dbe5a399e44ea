/*
 * Runs the LDA evaluation of InputFileName with the model in ModelFileName, either by calling the
 * imported tool's Program.Main in this process or by starting it through ProcStart. Exit code 0
 * becomes Success, and any other code becomes ProcessExitCodeIsNot0.
 */
using Welbetor.SytaTia.ML.Tools.LDAEvaluate.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Eva;

public class ProcCmd_LDAEvaluate : ProcCmd
{
    /// <summary>
    /// コンストラクタ
    /// </summary>
    public ProcCmd_LDAEvaluate()
    {
        Version = "1.0.0.0";
        ExeName = "Welbetor.SytaTia.ML.Tools.LDAEvaluate.NetCore.exe";
        CmdType = CommandType.LDAEvaluate;
    }

    /// <summary>
    /// モデル
    /// </summary>
    public string ModelFileName { get; set; }

    /// <summary>
    /// 処理を実行する
    /// </summary>
    /// <returns>処理終了コード</returns>
    public override ReturnCode DoWork(bool isDllExecute = false)
    {
        ReturnCode ret = ReturnCode.UnknownError;
        // The flags pair the input, model, output, index label and excluded label, in the same
        // layout as the SVM evaluation.
        string[] args = { "-evafile", InputFileName, "-modelfile", ModelFileName, "-out", OutputFileName,
            "-index", IndexLabel, "-ex", ExLabel };

        int exeRet;
        // isDllExecute picks in-process execution; otherwise ProcStart is given the same
        // arguments.
        if (isDllExecute)
        {
            exeRet = Program.Main(args);
        }
        else
        {
            exeRet = ProcStart(args);
        }

        if (exeRet == 0)
        {
            ret = ReturnCode.Success;
        }
        else
        {
            ret = ReturnCode.ProcessExitCodeIsNot0;
        }
        return ret;
    }

    /// <summary>
    /// ファイルから読み込んだパラメータを一時的にクラス内の変数にセットする
    /// </summary>
    /// <param name="path">モジュールプロパティファイルから読み込んだデータ</param>
    public override void ImportProperty(string path)
    {
        // The property-file value becomes the model path passed with -modelfile.
        ModelFileName = path;
    }

    /// <summary>
    /// ファイルから読み込んだパラメータを一時的にクラス内の変数にセットする
    /// </summary>
    /// <param name="path">モジュールプロパティファイルから読み込んだデータ</param>
    public override void ExportProperty(string path)
    {

    }

}
