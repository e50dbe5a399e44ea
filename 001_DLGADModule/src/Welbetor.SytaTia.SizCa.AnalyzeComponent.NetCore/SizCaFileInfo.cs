/*
 * Describes one data file by id, path, raw type, sampling and training settings.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// データファイルの情報(XML出力用)
    /// </summary>
    public class SizCaFileInfo
    {
        public ulong Id { get; set; }
        public string FileName { get; set; }
        public RawDataTypes RawDataType { get; set; } = RawDataTypes.none;
        /// <summary>
        /// The 1.0 default means no sampling in GetSamplingData.
        /// </summary>
        public double SamplingRate { get; set; } = 1.0;
        public TrainingDataType TrainingDataType { get; set; }
        public double TrainingRate { get; set; }
    }
}
