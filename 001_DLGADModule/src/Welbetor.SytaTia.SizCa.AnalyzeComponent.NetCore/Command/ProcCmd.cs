/*
 * Base for training and evaluation commands. Callers set labels, file names, workspace and
 * UpdateEvt, then call DoWork. Derived classes build arguments and call ProcStart, which launches
 * ExeName, streams each standard output line to the console and to UpdateEvt, and returns the exit
 * code. ImportProperty and ExportProperty let derived commands load and save their settings; in
 * this base class they do nothing. CancelWork signals the token source that a derived class
 * assigns to _cts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command
{
    /// <summary>
    /// コマンド基底クラス
    /// </summary>
    public abstract class ProcCmd
    {
        /// <summary>
        /// コマンドの実行形式
        /// </summary>
        public string ExeName { get; protected set; }
        
        /// <summary>
        /// コマンドのバージョン
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// コマンドの種類
        /// </summary>
        public CommandType CmdType { get; protected set; }
        /// <summary>
        /// インデックスであることを示すラベル
        /// </summary>
        public string IndexLabel { get; set; }
        /// <summary>
        /// 目的変数であることを示すラベル
        /// </summary>
        public string ExLabel { get; set; }
        /// <summary>
        /// 標準出力を取得するイベント
        /// </summary>
        public Action<string> UpdateEvt { get; set; }
        /// <summary>
        /// 入力ファイル
        /// </summary>
        public string InputFileName { get; set; }
        /// <summary>
        /// 出力ファイル1
        /// </summary>
        public string OutputFileName { get; set; }
        /// <summary>
        /// テスト用ファイル（ロジックチェック用）
        /// </summary>
        public string TestFileName { get; set; }
       /// <summary>
       /// コマンド実行状態
       /// </summary>
        public SizCaAnalyzeStatus Status { get; protected set; }

        /// <summary>
        /// 作業ディレクトリ
        /// </summary>
        public string WorkspaceDir { get; set; }

       
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ProcCmd()
        {
            // Labels start as empty strings rather than null, and Status stays NotExecute until a
            // derived command changes it.
            this.IndexLabel = "";
            this.ExLabel = "";
            this.Status = SizCaAnalyzeStatus.NotExecute;
        }
        /// <summary>
        /// コマンド実行
        /// </summary>
        /// <returns>実行結果リターンコード</returns>
        public abstract ReturnCode DoWork(bool isDllExecute=false);
        /// <summary>
        /// The default returns null; only derived commands that work on an in-memory table override
        /// this.
        /// </summary>
        public virtual SizCaDataTable Exec(SizCaDataTable dataset)
        {
            return null;
        }

        /// <summary>
        /// プロパティをインポートする
        /// </summary>
        /// <param name="path">プロパティのパス</param>
        public virtual void ImportProperty(string path)
		{
        }

        /// <summary>
        /// プロパティをエクスポートする
        /// </summary>
        /// <param name="path">プロパティのパス</param>
        public virtual void ExportProperty(string path)
        {
        }

        /// <summary>
        /// Does nothing while _cts is null, so calling it before a derived command creates its
        /// token source has no effect.
        /// </summary>
        public void CancelWork()
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }
        protected CancellationTokenSource _cts;
        /// <summary>
        /// プロセスを起動する
        /// </summary>
        /// <returns>実行結果リターンコード</returns>
        protected int ProcStart(string[] args)
        {
            var info = new ProcessStartInfo();
            info.FileName = this.ExeName;
            // The child process runs in the root directory from WorkDirectoryConfig, not in
            // WorkspaceDir, so relative paths in the arguments resolve against that root.
            info.WorkingDirectory = WorkDirectoryConfig.GetSizCaRootDir();
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // ArgumentList passes each element as a separate argument, so paths containing spaces
            // need no manual quoting.
            foreach (var a in args) info.ArgumentList.Add(a);
            var proc = new Process() { StartInfo = info };
            proc.OutputDataReceived += (sender, e) =>
            {
                // A null Data value marks the end of the output stream and is not forwarded.
                if (e.Data != null)
                {
                    Console.WriteLine(e.Data);
                    UpdateEvt?.Invoke(e.Data);
                }
            };
            proc.Start();
            
            // Asynchronous reading can only begin after Start. The parameterless WaitForExit also
            // waits until the redirected output is drained, so every UpdateEvt call has finished
            // before the exit code is returned.
            proc.BeginOutputReadLine();
            proc.WaitForExit();
            return proc.ExitCode;
        }

        /// <summary>formatを作るための簡略化メソッド</summary>
        /// <param name="title">CSV化する時のタイトル名</param>
        /// <param name="strs">CSVに書き込む内容</param>
        protected string GetCSVFormat(string title, string[] strs)
        {
            // Builds one CSV line. For title "A" and strs {"1","2"}, the builder holds "A,1,2,",
            // and removing the last character gives "A,1,2"; an empty strs gives just "A".
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0},", title));
            foreach (var s in strs)
            {
                sb.Append(string.Format("{0},", s));
            }
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }
        /// <summary>formatを作るための簡略化メソッド</summary>
        /// <param name="title">CSV化する時のタイトル名</param>
        /// <param name="vals">CSVに書き込む内容</param>
        protected string GetCSVFormat(string title, double[] vals)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0},", title));
            foreach (var s in vals)
            {
                // string.Format uses the current culture, so the decimal separator in the line
                // depends on it.
                sb.Append(string.Format("{0},", s));
            }
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }
    }
}
