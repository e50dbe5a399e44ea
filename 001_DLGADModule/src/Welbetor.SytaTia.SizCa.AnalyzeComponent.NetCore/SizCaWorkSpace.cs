/*
 * Sets up a working directory for model files: a "Models" or "Temp" subfolder under the configured
 * SizCa workspace root, chosen by fromGetModelTagnum and created if absent. CreateTempFileName
 * passes an extension to an extension method from the FileIO namespace, called on that directory
 * path. The private helpers turn a date into a file name by replacing invalid file name characters
 * with '_' and removing spaces.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;


namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// 作業領域の情報クラスです。
    /// </summary>
    public class SizCaWorkSpace
    {
        #region プロパティ

        /// <summary>
        /// 作業領域のパスを取得します。
        /// </summary>
        public string WorkSpaceDir { get; set; }

        #endregion

        #region コンストラクタ

        /// <summary>
        /// インスタンスを作成します。
        /// </summary>
        public SizCaWorkSpace(bool fromGetModelTagnum)
        {
            // 指定されたフォルダが存在しない場合新規作成する
            if (!fromGetModelTagnum)
            {
                // The trailing separator lets callers append a file name directly to WorkSpaceDir.
                WorkSpaceDir = WorkDirectoryConfig.GetSizCaWorkSpace() + "Models" + Path.DirectorySeparatorChar;
            }
            else
            {
                WorkSpaceDir = WorkDirectoryConfig.GetSizCaWorkSpace() + "Temp" + Path.DirectorySeparatorChar;
            }

            if (!Directory.Exists(WorkSpaceDir))
            {
                Directory.CreateDirectory(WorkSpaceDir);
            }
        }

        #endregion
        #region メソッド

        /// <summary>
        /// 一時ファイル名称を作成します。
        /// </summary>
        /// <param name="extension">拡張子(既定値 ".csv")</param>
        /// <returns>作業領域内の一時ファイル名称</returns>
        public string CreateTempFileName(string extension = ".csv")
        {
            // The default is ".csv". The name is produced by the CreateTempFileName string
            // extension from the imported FileIO namespace, applied to WorkSpaceDir.
            return this.WorkSpaceDir.CreateTempFileName(extension);
        }
        private string GetFileNameFromDate(DateTime time, string extension)
        {
            // ToShortDateString follows the current culture, so the separators vary. A '/' is an
            // invalid file name character on common systems and becomes '_' in
            // ReplaceToUseFileName.
            return ReplaceToUseFileName(time.ToShortDateString()) + extension;
        }
        private string ReplaceToUseFileName(string fileName)
        {
            string result = fileName;
            // 使用できない文字の配列を取得
            var arrInvalidChar = Path.GetInvalidFileNameChars().Where(x => fileName.Contains(x));
            // 禁止文字列を'_'に変換
            if (arrInvalidChar.Any())
                foreach (var Invalid in arrInvalidChar)
                    result = result.Replace(Invalid, '_');

            // 空白を除去する
            result = result.Replace(" ", "");

            // Each invalid character becomes '_' first, then spaces are removed, so "a b/c" yields
            // "ab_c" where '/' is invalid.
            return result;
        }

        #endregion
    }

}
