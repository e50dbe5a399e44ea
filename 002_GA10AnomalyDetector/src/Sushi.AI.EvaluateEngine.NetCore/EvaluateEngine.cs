/*
 * Loads an exported model archive into a fresh workspace folder, builds evaluation tasks from its
 * task folders, scores a test CSV with each selected task, and on disposal releases the tasks and
 * deletes the folder.
 */
using System.IO.Compression;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;

namespace Sushi.AI.EvaluateEngine.NetCore
{
    /// <summary>
    /// 評価エンジン: 出力済みモデルを読み込み、テストデータの各行を評価する.
    /// </summary>
    public class EvaluateEngine : IDisposable
    {
        private SizCaTaskComposite _composite;
        private string _projectDir;

        public static EvaluateEngine CreateInstance() => new EvaluateEngine();

        /// <summary>
        /// モデル(zip)を作業領域に展開し、AnimalName.txt を持つタスクフォルダを読み込む.
        /// </summary>
        public SizCaTaskComposite LoadProject(string modelPath, bool fromGetModelTagnum)
        {
            // A new GUID folder per call keeps concurrent loads apart; the workspace path is
            // joined by concatenation.
            _projectDir = WorkDirectoryConfig.GetSizCaWorkSpace() + Guid.NewGuid().ToString();
            try
            {
                ZipFile.ExtractToDirectory(modelPath, _projectDir);
                // Only direct subfolders holding AnimalName.txt become tasks.
                var folders = Directory.GetDirectories(_projectDir).Where(d => File.Exists(Path.Combine(d, "AnimalName.txt"))).ToArray();
                _composite = SizCaTaskFactory.CreateAllTaskForEvaluate(folders, isDllExecute: true, fromGetModelTagnum);
            }
            catch (Exception e)
            {
                // On failure the error is printed and the previous composite, null on a first
                // call, is returned.
                Console.WriteLine(e.Message);
            }
            return _composite;
        }

        /// <summary>
        /// テストCSVを選択中の各タスクで評価し、入力列に ScoredLabel を加えて結果CSVに書く.
        /// </summary>
        /// <returns>0: 正常終了, -1: 入力読込失敗, -3: 評価失敗</returns>
        public int Evaluate(SizCaTaskComposite composite, string testCsv, string resultCsv)
        {
            var data = new SizCaDataTable { FullFilePath = testCsv, Id = IdGenerator.GetInstance().GetId() };
            string msg = "";
            // A null composite or a failed read returns -1 before any output is written.
            if (composite == null || !data.ReadFile(ref msg))
            {
                Console.WriteLine(msg);
                return -1;
            }
            try
            {
                var result = new SizCaDataTable();
                result.Copy(data);
                result.FullFilePath = resultCsv;
                foreach (var task in composite.ChildItems.Where(x => x.IsSelected))
                {
                    // Each selected task preprocesses the original input, not earlier results, and
                    // adds its ScoredLabel column to the copy.
                    result.AddColumn("ScoredLabel", task.Evaluate(task.Preprocess(data)).GetColumnValue("ScoredLabel"));
                }
                result.WriteFile();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return -3;
            }
        }

        /// <summary>
        /// タスクと展開したフォルダを解放する.
        /// </summary>
        public void Dispose()
        {
            _composite?.ChildItems.ForEach(x => x.Dispose());
            _composite?.Dispose();
            // Directory.Exists is false for a null path, so Dispose works even if LoadProject
            // never ran.
            if (Directory.Exists(_projectDir))
            {
                Directory.Delete(_projectDir, true);
            }
        }
    }
}
