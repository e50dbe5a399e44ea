/*
 * Turns a raw argument array into a lookup from option name to its value, for a fixed set of known
 * options. The factory combines a tool's own options with the shared ones, such as -ex, -index,
 * -getproperty, -getcolumn, -condition and -log. An individual tool can leave out some of the
 * shared options when it builds the parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.SytaTia.ML.Tools.CmdLine.NetCore
{
    /// <summary>
    /// コマンドラインクラス
    /// </summary>
    public class CmdLine
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="options">オプション</param>
        public CmdLine(string[] options)
        {
            Options = options;
        }

        /// <summary>コマンドラインオプション</summary>
        public string[] Options { get;  set; }
        /// <summary>解析結果</summary>
        public Dictionary<string, string> Result { get; set; }

        /// <summary>
        /// コマンドラインを解析する
        /// </summary>
        /// <param name="args">コマンドライン</param>
        public virtual void ParseCmdLine(string[] args)
        {
            // For each known option, the value is the argument right after its first occurrence,
            // with double quotes removed. For example, "-in a.csv -out b.csv" gives
            // Result["-in"]="a.csv", while an absent option, or one given last, maps to null.
            // ToDictionary throws if Options contains the same name twice.
            Result = Options.ToDictionary(c => c, c => args.SkipWhile(a => a != c).Skip(1).FirstOrDefault()?.Replace("\"", ""));
        }
    }


    /// <summary>
    /// コマンド引数管理クラスファクトリ
    /// </summary>
    public static class CmdLineFactory
    {
        /// <summary>
        /// ツール固有のコマンド引数提供クラスのインスタンス取得
        /// </summary>
        /// <param name="options">オプション</param>
        public static CmdLine GetCmdLineInstance(string[] options, string[] excludeoptions = null)
        {
            List<string> baseoptions = new List<string>()
            {
                CmdLineRrc.CMD_EX,
                CmdLineRrc.CMD_INDEX,
                CmdLineRrc.CMD_GETPROPERTY,
                CmdLineRrc.CMD_GETCOLUMN,
                CmdLineRrc.CMD_CONDITION,
                CmdLineRrc.CMD_LOG,
            };

            // List.Remove drops only the first matching entry, and names that are not in the list
            // are ignored.
            if(excludeoptions != null)
            {
                excludeoptions.ToList().ForEach(x => baseoptions.Remove(x));
            }
            // Tool options come first and shared options after them.
            return new CmdLine(options.Concat(baseoptions).ToArray());
        }
    }

    /// <summary>
    /// コマンドライン用リソースクラス
    /// </summary>
    public static class CmdLineRrc
    {
        /// <summary>
        /// 除外列指定コマンド
        /// </summary>
        public static readonly string CMD_EX = "-ex";

        /// <summary>
        /// インデックス列指定コマンド
        /// </summary>
        public static readonly string CMD_INDEX = "-index";

        /// <summary>
        /// プロパティ取得コマンド
        /// </summary>
        public static readonly string CMD_GETPROPERTY = "-getproperty";

        /// <summary>
        /// 列名取得コマンド
        /// </summary>
        public static readonly string CMD_GETCOLUMN = "-getcolumn";

        /// <summary>
        /// 前提条件チェックコマンド
        /// </summary>
        public static readonly string CMD_CONDITION = "-condition";

        /// <summary>
        /// ログファイル保存フォルダ
        /// </summary>
        public static readonly string CMD_LOG = "-log";
    }
}
