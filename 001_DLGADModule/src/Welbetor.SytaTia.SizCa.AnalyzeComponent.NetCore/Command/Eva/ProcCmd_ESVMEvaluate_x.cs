/*
 * Evaluates one input CSV against several SVM models and merges their predictions. The model paths
 * come from the XML list named by ModelFileName, and the input is copied into the workspace once
 * per model. Each copy is scored in parallel by a ProcCmd_SVMEvaluate, and its output path is
 * gathered under a lock. The ScoredLabel columns of those outputs are then combined row by row
 * into four columns, which are appended to the input table and written to OutputFileName. A
 * failure sets returnCode but does not stop the later steps.
 */
using System.IO;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Eva;

public class ProcCmd_ESVMEvaluate_x : ProcCmd
{
    /// <summary>
    /// Per-model output paths, added by the parallel workers in completion order rather than model
    /// order; cleared at the start of each DoWork so a reused instance does not merge old results.
    /// </summary>
    private List<string> _subEvaFileNames;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public ProcCmd_ESVMEvaluate_x()
    {
        Version = "1.0.0.0";
        ExeName = "Welbetor.AIIBiz.ML.Tools.LANNOVEXEvaluate.NetCore.exe";
        CmdType = CommandType.ESVMEvaluate;
        _subEvaFileNames = new List<string>();
    }

    /// <summary>
    /// モデル
    /// </summary>
    public string ModelFileName { get; set; }

    /// <summary>
    /// 処理を実行する
    /// </summary>
    /// <returns>処理終了コード</returns>
    public override ReturnCode DoWork(bool isDllExecute = false)
    {
        _subEvaFileNames.Clear();
        ReturnCode returnCode = ReturnCode.Success;

        // The file named by ModelFileName holds a list of model paths; an empty list skips all
        // work and returns Success without writing any output.
        var modelFiles = new XmlReader().Read<List<string>>(ModelFileName);

        if (modelFiles.Any())
        {
            var files = modelFiles.Select(a =>
            {
                // WorkspaceDir is concatenated without a separator, so it must already end with
                // one; the GUID name keeps the per-model copies apart.
                var workspaceCsvPath = WorkspaceDir + Guid.NewGuid().ToString() + ".csv";

                try
                {
                    File.Copy(InputFileName, workspaceCsvPath);
                }
                catch
                {
                    // A failed copy only records FileCopyError; the path is still returned and
                    // still handed to evaluation.
                    returnCode = ReturnCode.FileCopyError;
                }

                return workspaceCsvPath;
            }).Zip(modelFiles, (a, b) => (a, b)).ToList();

            object syncobj = new object();
            files.AsParallel().ForAll(s =>
            {
                var procCmd = new ProcCmd_SVMEvaluate() { InputFileName = s.Item1 };

                procCmd.OutputFileName = WorkspaceDir + Guid.NewGuid().ToString() + ".csv";
                procCmd.ModelFileName = s.Item2;
                procCmd.IndexLabel = IndexLabel;
                procCmd.ExLabel = ExLabel;
                procCmd.WorkspaceDir = WorkspaceDir;
                procCmd.UpdateEvt = new Action<string>(s => { UpdateEvt.Invoke(s); });

                if (procCmd.DoWork(isDllExecute) != ReturnCode.Success)
                {
                    // One failing model marks the whole run as failed, but its output path is
                    // still recorded and read below.
                    returnCode = ReturnCode.ProcessExitCodeIsNot0;
                }

                lock (syncobj)
                {
                    _subEvaFileNames.Add(procCmd.OutputFileName);
                }
            });

            foreach(var s in files)
            {
                if (File.Exists(s.Item1))
                {
                    File.Delete(s.Item1);
                }
            }

            if (_subEvaFileNames.Any())
            {
                List<List<double>> scoredlabels = new List<List<double>>();

                foreach (var fileName in _subEvaFileNames)
                {
                    var output = new SVMOutput() { FileName = fileName };
                    output.Read();
                    // Outputs with no data or no ScoredLabel column are skipped, so scoredlabels
                    // can hold fewer lists than there are models.
                    if (output.Data != null && output.Data.ColumnNames.Any(s => s == "ScoredLabel"))
                    {
                        var data = output.Data.GetColumnValue("ScoredLabel").Select(x =>
                        {
                            try
                            {
                                return Convert.ToDouble(x);
                            }
                            catch
                            {
                                return double.NaN;
                            }
                        });
                        scoredlabels.Add(data.ToList());
                    }
                }

                // Each aggregate works per row index across models, with the row count taken from
                // the first list. For model scores 1, -2 and 4 on one row, this gives sum 3, mean
                // 1, median 1 and vote score 1/3.
                var res1 = CalScoredLabel1(scoredlabels);
                var res2 = CalScoredLabel2(scoredlabels);
                var res3 = CalScoredLabel3(scoredlabels);
                var res4 = CalScoredLabel4(scoredlabels);

                var inputData = new SizCaDataTable();
                inputData.FullFilePath = InputFileName;
                string strMessage = "";
                // The original input is read back so the four columns are appended to its full
                // contents; strMessage is not checked.
                inputData.ReadFile(ref strMessage);

                SizCaDataTable outputTable = new SizCaDataTable();
                outputTable.Copy(inputData);
                outputTable.AddColumn("ScoredLabel", res1);
                outputTable.AddColumn("ScoredLabel2", res2);
                outputTable.AddColumn("ScoredLabel3", res3);
                outputTable.AddColumn("ScoredLabel4", res4);
                outputTable.FullFilePath = OutputFileName;
                outputTable.WriteFile();

                _subEvaFileNames.ForEach((x) =>
                {
                    if (File.Exists(x))
                    {
                        File.Delete(x);
                    }
                });
            }
        }

        // Success unless a copy or an evaluation failed; if both kinds fail, the value written
        // last is kept.
        return returnCode;
    }

    /// <summary>
    /// モデルファイル名を読み込む
    /// </summary>
    public override void ImportProperty(string path)
    {
        ModelFileName = path;
    }

    /// <summary>
    /// 指標１を算出する
    /// </summary>
    /// <param name="scoredlabels">scoredlabel2次元配列</param>
    /// <returns>指標1</returns>
    private List<object> CalScoredLabel1(List<List<double>> scoredlabels)
    {
        // 横方向へ算出する

        // scoredlabel軸数を求める
        int scoredlabelCount = scoredlabels.FirstOrDefault()?.Count ?? 0;

        // 返却用リスト
        var scoreds = new List<object>();

        // リストを作成する
        for (int i = 0; i < scoredlabelCount; i++)
        {
            // インデックスと同じのリストを作る
            double sum = scoredlabels.Select(x => x[i]).ToList().Sum();

            // 加算済みscoredlabelに追加する
            scoreds.Add(sum);
        }

        // A single NaN score makes that row's sum NaN.
        return scoreds;
    }

    /// <summary>
    /// 指標2を算出する
    /// </summary>
    /// <param name="scoredlabels">scoredlabel2次元配列</param>
    /// <returns>指標2</returns>
    private List<object> CalScoredLabel2(List<List<double>> scoredlabels)
    {
        // 横方向へ算出する

        // scoredlabel軸数を求める
        int scoredlabelCount = scoredlabels.FirstOrDefault()?.Count ?? 0;

        // 返却用リスト
        var scoreds = new List<object>();

        // リストを作成する
        for (int i = 0; i < scoredlabelCount; i++)
        {
            // インデックスと同じのリストを作る
            double average = scoredlabels.Select(x => x[i]).ToList().Average();

            // 加算済みscoredlabelに追加する
            scoreds.Add(average);
        }

        // Average never sees an empty list, because the loop runs only when at least one list was
        // added.
        return scoreds;
    }

    /// <summary>
    /// 指標3を算出する
    /// </summary>
    /// <param name="scoredlabels">scoredlabel2次元配列</param>
    /// <returns>指標3</returns>
    private List<object> CalScoredLabel3(List<List<double>> scoredlabels)
    {
        // 横方向へ算出する

        // scoredlabel軸数を求める
        int scoredlabelCount = scoredlabels.FirstOrDefault()?.Count ?? 0;

        // 返却用リスト
        var scoreds = new List<object>();

        // リストを作成する
        for (int i = 0; i < scoredlabelCount; i++)
        {
            // インデックスと同じのリストを作る
            List<double> sorts = scoredlabels.Select(x => x[i]).ToList().OrderBy(x => x).ToList();

            // 中央値を取得する
            double median = sorts.ElementAt(sorts.Count / 2);

            // 加算済みscoredlabelに追加する
            scoreds.Add(median);
        }

        // With an even count the upper middle value is taken: sorted 1, 2, 3, 4 gives index 2 and
        // value 3. OrderBy places NaN before all numbers.
        return scoreds;
    }

    /// <summary>
    /// 指標4を算出する
    /// </summary>
    /// <param name="scoredlabels">scoredlabel2次元配列</param>
    /// <returns>指標4</returns>
    private List<object> CalScoredLabel4(List<List<double>> scoredlabels)
    {
        // 横方向へ算出する

        // scoredlabel軸数を求める
        int scoredlabelCount = scoredlabels.FirstOrDefault()?.Count ?? 0;

        // 返却用リスト
        var scoreds = new List<object>();

        // リストを作成する
        for (int i = 0; i < scoredlabelCount; i++)
        {
            // インデックスと同じのリストを作る
            List<double> items = scoredlabels.Select(x => x[i]).Where(x => !double.IsNaN(x)).ToList();

            // 指標4を求める
            double scoredlabel = (2 * ((double)items.Count(d => d > 0) / items.Count)) - 1;

            // 加算済みscoredlabelに追加する
            scoreds.Add(scoredlabel);
        }

        // Share of positive scores mapped onto -1..1, ignoring NaN: 3 positives of 4 gives 2 ×
        // 0.75 − 1 = 0.5. Zero counts as non-positive, and a row of only NaN gives 0.0 / 0, which
        // is NaN.
        return scoreds;
    }
}
