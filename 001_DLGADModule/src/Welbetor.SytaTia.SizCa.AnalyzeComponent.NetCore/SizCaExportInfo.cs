/*
 * Carries a task's export data for classification: input and result file lists, used columns,
 * labels, model factors, status, self and validation accuracies for OK and NG, and a rank.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// タスクのエクスポート情報(ExportInfo.xml、分類)
    /// </summary>
    public class SizCaExportInfo : ISizCaExportInfo
    {
        /// <summary>
        /// Lists and strings start non-null, so a freshly built instance has empty collections
        /// rather than null.
        /// </summary>
        public List<SizCaFileInfo> InputFileList { get; set; } = new List<SizCaFileInfo>();
        public List<SizCaFileInfo> ResultFileList { get; set; } = new List<SizCaFileInfo>();
        public List<string> UsingColumns { get; set; } = new List<string>();
        public string IndexLabel { get; set; } = "";
        public string ExLabel { get; set; } = "";
        public List<string> ModelFactorColumn { get; set; } = new List<string>();
        public List<double> ModelFactorValue { get; set; } = new List<double>();
        public SizCaAnalyzeStatus Status { get; set; }
        public double OKSelfAccuracy { get; set; }
        public double NGSelfAccuracy { get; set; }
        public double OKValiAccuracy { get; set; }
        public double NGValiAccuracy { get; set; }
        public Ranks Rank { get; set; }
    }
}
