/*
 * Runs a random forest regressor evaluation by starting an external tool with positional arguments
 * through ProcStart. isDllExecute is ignored, so there is no in-process path. The importance and
 * model paths are fixed names inside WorkspaceDir, set at the start of each DoWork. Exit code 0
 * maps to Success, and any other code maps to ProcessExitCodeIsNot0.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Eva;

/// <summary>
/// モジュール(RandomForest　評価)
/// </summary>
public class ProcCmd_RandomForestEvaluate : ProcCmd
{
    /// <summary>
    /// コンストラクタ
    /// </summary>
    public ProcCmd_RandomForestEvaluate()
    {
        Version = "1.0.0.0";
        ExeName = "Welbetor.FDV.ML.Tools.LANNOVEXPyLib.exe";
        CmdType = CommandType.RandomForestEvaluate;
    }

    /// <summary>
    /// 重要度
    /// </summary>
    public string ImportanceFileName { get; private set; }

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
        //初期化
        ReturnCode ret = ReturnCode.UnknownError;
        // WorkspaceDir is concatenated directly, so it must end with a path separator.
        ImportanceFileName = WorkspaceDir + "RandomForestImportance.csv";
        // This overwrites any model path set by ImportProperty. The arguments below are
        // positional: model kind, action, input, output, importance file, model file, then ExLabel
        // before IndexLabel.
        ModelFileName = WorkspaceDir + "RandomForestModel.pkl.cmp";
        //パラメータ設定

        string[] args = {
            "RandomForestRegressor",
            "Evaluate",
            InputFileName,
            OutputFileName,
            ImportanceFileName,
            ModelFileName,
            ExLabel,
            IndexLabel };
        //処理開始
        if (ProcStart(args) == 0)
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
        // Any value stored here is replaced when DoWork runs.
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
