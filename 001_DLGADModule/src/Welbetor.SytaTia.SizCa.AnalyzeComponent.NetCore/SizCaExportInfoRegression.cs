/*
 * Adds self and validation RMSE, MAE and R2 to the classification export fields, so regression
 * exports carry both sets.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// タスクのエクスポート情報(ExportInfo.xml、回帰)
    /// </summary>
    public class SizCaExportInfoRegression : SizCaExportInfo
    {
        public double SelfRMSE { get; set; }
        public double ValiRMSE { get; set; }
        public double SelfMAE { get; set; }
        public double ValiMAE { get; set; }
        public double SelfR2 { get; set; }
        public double ValiR2 { get; set; }
    }
}
