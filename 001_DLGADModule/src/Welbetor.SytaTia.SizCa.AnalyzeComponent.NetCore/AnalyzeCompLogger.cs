/*
 * Appends timestamped lines to a date-named text file through one shared instance, opening and
 * closing the file on each call under a per-instance lock.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// 解析コンポーネントのログ(共有インスタンス。書込み毎にファイルを閉じるので Dispose 後も使える)
    /// </summary>
    public class AnalyzeCompLogger : IDisposable
    {
        private static readonly AnalyzeCompLogger _instance = new AnalyzeCompLogger();
        private readonly object _syncobj = new object();

        public static AnalyzeCompLogger GetInstance() => _instance;

        public void WriteLog(string sender, string msg)
        {
            lock (_syncobj)
            {
                try
                {
                    // The directory is fetched and created on every call and joined by plain
                    // concatenation, so it must end with a separator.
                    string dir = WorkDirectoryConfig.GetSizCaLogDir();
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(dir + "AnalyzeCompLogger_" + new Translator().GetFileNameFromDate(DateTime.Now, ".txt"),
                        $"{DateTime.Now}:{sender}\t{msg}{Environment.NewLine}");
                }
                catch (Exception ex)
                {
                    // Errors go only to the console, so callers never see them.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
