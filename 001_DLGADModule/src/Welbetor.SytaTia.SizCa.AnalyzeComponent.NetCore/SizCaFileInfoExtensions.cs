/*
 * Turns file descriptions into loaded data tables, copying id, path, raw type and rates, and
 * merges several files by loading all of them before writing one CSV.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    public static class SizCaFileInfoExtensions
    {
        /// <summary>
        /// ファイルを読み込んでデータテーブルを作る
        /// </summary>
        public static SizCaDataTable CreateDataTable(this SizCaFileInfo info)
        {
            var dt = new SizCaDataTable
            {
                FullFilePath = info.FileName,
                Id = info.Id,
                RawDataType = info.RawDataType,
                SamplingRate = info.SamplingRate,
                TrainingRate = info.TrainingRate
            };
            string err = "";
            // The read result and message are not checked, so a table is returned even when
            // reading fails.
            dt.ReadFile(ref err);
            return dt;
        }

        public static List<SizCaDataTable> CreateDataTable(this IEnumerable<SizCaFileInfo> infos)
        {
            return infos.Select(CreateDataTable).ToList();
        }

        public static void MergeData(this IEnumerable<SizCaFileInfo> infos, string dir, ref string fileName)
        {
            infos.CreateDataTable().MergeData(dir, ref fileName);
        }
    }
}
