/*
 * Chooses the root directory for the tools by operating system and builds the workspace and log
 * directory paths from it. Each path ends in a directory separator, so a file name can be appended
 * directly.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    /// <summary>
    /// ワークディレクトリ取得クラス
    /// </summary>
    public static class WorkDirectoryConfig
    {
        /// <summary>
        /// Windows環境ルートディレクトリ
        /// </summary>
        private static string WINDOWS_WORK_DIRECTORY = @"C:\SizCaRoot\";
        /// <summary>
        /// Linux環境ルートディレクトリ
        /// </summary>
        private static string LINUX_WORK_DIRECTORY = @"/usr/local/SizCa/";

        /// <summary>
        /// 一時ファイルを削除するか
        /// </summary>
        public static bool IsDeleteTempFiles { set; get; }

        /// <summary>
        /// 使用環境のルートディレクトリを取得
        /// </summary>
        /// <returns>使用環境のルートディレクトリ</returns>
        public static string GetSizCaRootDir()
        {
            // Windows is tested first. Any platform that is neither Windows nor Linux gets an
            // exception instead of a path.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return WINDOWS_WORK_DIRECTORY;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return LINUX_WORK_DIRECTORY;
            }

            throw new Exception("This application supports Windows and Linux. This PC is neither Windows nor Linux.");
        }

        /// <summary>
        /// 使用環境のワークスペースを取得
        /// </summary>
        /// <returns>使用環境のワークスペース</returns>
        public static string GetSizCaWorkSpace()
        {
            // On Windows this gives C:\SizCaRoot\workspace\ and on Linux
            // /usr/local/SizCa/workspace/, ready for a file name to be appended.
            return GetSizCaRootDir() + @"workspace" + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// 使用環境のログを格納しているディレクトリ
        /// </summary>
        /// <returns>使用環境のログを格納しているディレクトリ</returns>
        public static string GetSizCaLogDir()
        {
            return GetSizCaRootDir() + @"Log" + Path.DirectorySeparatorChar;
        }
    }
}
