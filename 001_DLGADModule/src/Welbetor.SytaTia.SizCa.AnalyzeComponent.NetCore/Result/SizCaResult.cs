/*
 * Holds the outcome of an analysis task. The base class keeps the contribution rank, a factor map
 * keyed by model element category, and per-file result tables keyed by file number. The
 * classification and regression subclasses add their own result tables and quality figures.
 * Constructors create empty collections and tables, so callers can fill them directly.
 */
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks;
using System;
using System.Collections.Generic;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Result
{
    /// <summary>
    /// タスク結果格納クラス
    /// </summary>
    public abstract class SizCaResult
    {
        /// <summary>
        /// 寄与度ランク
        /// </summary>
        public Ranks Rank { get; internal set; }
        /// <summary>
        /// 寄与度リスト
        /// Key=Model要素分類（時間情報、明細情報、変数名）、Value=寄与度
        /// </summary>
        public Dictionary<string, double> ModelFactor { get; internal set; }
        /// <summary>
        /// 分類評価結果OK（明細番号が一致）
        /// </summary>
        /// <remarks> 回帰は未対応</remarks>
        /// Key=ファイル番号、Value=分類評価結果OK
        public Dictionary<UInt64, SizCaDataTable> ResultDataList { get; set; }
        /// <summary>
        /// Both collections start empty rather than null; Rank is not set here and keeps its
        /// default until it is assigned within the assembly.
        /// </summary>
        public SizCaResult()
        {
            this.ResultDataList = new Dictionary<ulong, SizCaDataTable>();
            this.ModelFactor = new Dictionary<string, double>();
        }
    }
    /// <summary>
    /// Keeps separate result tables for OK and NG teacher data, each covering the whole set, the
    /// training part and the validation part, plus four accuracies that only this assembly can set.
    /// </summary>
    public class SizCaResultClassification : SizCaResult
    {
        public SizCaDataTable OKTeacherResultData { get; set; }
        public SizCaDataTable OKTeacherTrainingResultData { get; set; }
        public SizCaDataTable OKTeacherValidationResultData { get; set; }
        public SizCaDataTable NGTeacherResultData { get; set; }
        public SizCaDataTable NGTeacherTrainingResultData { get; set; }
        public SizCaDataTable NGTeacherValidationResultData { get; set; }
        public Double OKSelfAccuracy { get; internal set; }
        public Double NGSelfAccuracy { get; internal set; }
        public Double OKValiAccuracy { get; internal set; }
        public Double NGValiAccuracy { get; internal set; }
        /// <summary>
        /// All six tables are created empty, so readers get null only if a caller replaces one.
        /// </summary>
        public SizCaResultClassification()
        {
            this.OKTeacherResultData = new SizCaDataTable();
            this.OKTeacherTrainingResultData = new SizCaDataTable();
            this.OKTeacherValidationResultData = new SizCaDataTable();

            this.NGTeacherResultData = new SizCaDataTable();
            this.NGTeacherTrainingResultData = new SizCaDataTable();
            this.NGTeacherValidationResultData = new SizCaDataTable();

        }
    }
    /// <summary>
    /// Reports RMSE, MAE and R2 for teacher and validation data, all publicly settable, together
    /// with matching result tables.
    /// </summary>
    public class SizCaResultRegression : SizCaResult
    {
        public Double TeacherRMSE { get; set; }
        public Double ValidationRMSE { get; set; }
        public Double TeacherMAE { get; set; }
        public Double ValidationMAE { get; set; }
        public Double TeacherR2 { get; set; }
        public Double ValidationR2 { get; set; }
        public SizCaDataTable TeacherResultData { get; set; }
        public SizCaDataTable TeacherTrainingResultData { get; set; }
        public SizCaDataTable TeacherValidationResultData { get; set; }
        public SizCaResultRegression()
        {
            this.TeacherResultData = new SizCaDataTable();
            this.TeacherTrainingResultData = new SizCaDataTable();
            this.TeacherValidationResultData = new SizCaDataTable();

        }
    }
}
