/*
 * Merges data tables into a temporary CSV, makes sampled copies, picks random row indices and
 * builds unique temporary file names.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    public static class SizCaDataTableExtensions
    {
        /// <summary>
        /// データを結合して dir に一時ファイルとして出力する(先頭データのヘッダーを使う)
        /// </summary>
        public static void MergeData(this IEnumerable<SizCaDataTable> dataList, string dir, ref string fileName)
        {
            // On an empty list nothing is written and fileName keeps its previous value.
            if (dataList.Any())
            {
                SizCaDataTable result = new SizCaDataTable();
                // Only the first table's header is used, and the other tables' rows are appended
                // unchecked; IsMatchColNames can compare headers beforehand.
                result.SetHeader(dataList.First().ColumnNames, true);
                foreach (var data in dataList)
                {
                    data.Rows.ForEach(result.AddRowValues);
                }
                fileName = dir.CreateTempFileName(".csv");
                result.FullFilePath = fileName;
                result.WriteFile();
            }
        }

        /// <summary>
        /// 各データの SamplingRate でサンプリングしたデータを返す
        /// </summary>
        public static List<SizCaDataTable> GetSamplingData(this IEnumerable<SizCaDataTable> dataList)
        {
            return dataList.Select(d =>
            {
                // Rates of 1.0 or more return the same instance, not a copy; lower rates work on a
                // copy.
                if (d.SamplingRate >= 1.0) { return d; }
                var s = new SizCaDataTable();
                s.Copy(d);
                s.RandomSampling(d.SamplingRate);
                return s;
            }).ToList();
        }

        /// <summary>
        /// count 件から rate の割合の重複しないインデックスを選ぶ(最低1件は残す)
        /// </summary>
        public static int[] GetRandomIndex(int count, double rate, Random rand)
        {
            // Example: count 10 and rate 0.3 give 3 indices; rate 0.95 gives 9.5, which is capped
            // to 9 so one index stays out; count 0 gives -1, which Take treats as none.
            double num = count * rate;
            if (num + 1.0 > count)
            {
                num = count - 1;
            }
            return Enumerable.Range(0, count).OrderBy(_ => rand.Next()).Take((int)num).ToArray();
        }

        public static bool IsMatchColNames(this string[] src, string[] dest) => src.SequenceEqual(dest);

        public static string CreateTempFileName(this string dir, string extension)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir + Guid.NewGuid().ToString() + extension;
        }
    }
}
