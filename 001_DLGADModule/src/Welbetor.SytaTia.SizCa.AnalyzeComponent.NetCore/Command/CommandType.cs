/*
 * CommandType lists commands under group comments for supervised, unsupervised and regression
 * analysis, with ungrouped members first. Its values are implicit, so inserting a member shifts
 * every later value.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command
{
    /// <summary>
    /// コマンドタイプ
    /// </summary>
    public enum CommandType
    {
        AvgVar,
        Cor,
        DataAlign,
        ExcludeOutlier,
        RemoveOutliers,
        ExcludeVar0,
        Normalize,
        SplitColumn,
        Standardize,
        //教師あり解析
        LDATrain,
        LDAEvaluate,
        SVMTrainRBFGS1,
        SVMTrainLINEARGS1,
        MirrorSVM,
        SVMEvaluate,
        //教師無し解析
        SVM1class,
        ESVMTrain,
        ESVMEvaluate,
        ESVMTrain_x,
        ESVMEvaluate_x,
        HPF_F,
        ESVMEvaluate2,
        ESVMTrain2,
        //回帰解析
        SVRTrain,
        ESVREvaluate,
        RandomForestTrain,
        RandomForestEvaluate,
        SVRTrainLinear,
        SVRTrainEvaluate
    }

    /// <summary>
    /// ReturnCode pins explicit values: zero for Success, 100 for UnknownError and 1001 upward for
    /// specific failures. Existing numbers must stay fixed when members are added.
    /// </summary>
    public enum ReturnCode
    {
        Success = 0,
        UnknownError = 100,
        FileCopyError = 1001,
        ProcessExitCodeIsNot0 = 1002,
        EnsembleSubTrainFail = 1003,
        TrainError = 1004,
        //一致検知モジュール_本番検知
        FailMirrorYOK = 1005,
        SvmException = 1006
    }
}
