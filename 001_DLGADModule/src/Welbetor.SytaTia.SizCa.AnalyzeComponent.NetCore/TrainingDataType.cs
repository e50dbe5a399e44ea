namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// None is 0, the default before any state is set.
    /// </summary>
    public enum TrainingDataType
    {
        /// <summary>
        /// 状態設定していない場合
        /// </summary>
        None,
        /// <summary>
        /// 教示
        /// </summary>
        Teacher,
        /// <summary>
        /// 検証
        /// </summary>
        Validation
    }
}
