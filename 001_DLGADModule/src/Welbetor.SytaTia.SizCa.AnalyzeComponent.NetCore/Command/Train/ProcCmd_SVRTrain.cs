/*
 * Trains epsilon-SVR models by grid search over C, gamma and epsilon, then copies the model with
 * the lowest Accuracy value to OutputFileName. DoWork reads the input CSV and derives the epsilon
 * candidates from the range of the target column. It splits the rows into train/test CSV files in
 * the workspace, either one holdout pair or one pair per fold. It then builds one SVRModelData per
 * parameter combination, trains them in parallel, scores them against the test files and writes a
 * result listing. InputFileName and TestFileName are shared state: the dataset methods set them
 * and CreateSearchItem reads them, so splitting must happen before items are created.
 * ImportProperty and ExportProperty move a model XML together with its companion .txt file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

#pragma warning disable CA2211 // 非定数フィールドは表示されません
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train
{
    public class ProcCmd_SVRTrain : ProcCmd
    {
        /// <summary>
        /// Every model built during the current DoWork run, across all folds; it feeds the result
        /// listing and the final file cleanup, and DoWork resets it at the start of each run.
        /// </summary>
        private List<SVRModelData> _executeitems;

        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public ProcCmd_SVRTrain()
        {
            this.Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.YKSTrain.NetCore.exe";
            this.CmdType = CommandType.SVRTrain;
            _executeitems = new List<SVRModelData>();
        }

        /// <summary>
        /// 検証方法
        /// </summary>
        public ValidationType ValiType { get; set; }
        /// <summary>
        /// 訓練アルゴリズム実行処理
        /// </summary>
        /// <param name="isDllExecute">外部ツール実行なしフラグ</param>
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            // The cancellation checks below read this new token source, so each run starts
            // uncanceled.
            _cts = new System.Threading.CancellationTokenSource();
            this.Status = SizCaAnalyzeStatus.Executing;
            ReturnCode ret = ReturnCode.UnknownError;
            try
            {
                _executeitems = new List<SVRModelData>();
                // CSV読み込み
                CSVReader csv = new CSVReader();
                DSDataTable data = csv.ReadDSDataTable(InputFileName, 10, false);
                IEnumerable<string> targetdata = data.GetColumnValue(ExLabel);
                // epsMax is a tenth of the target column's range, e.g. targets from 2 to 12 give
                // 1.0 and epsilon candidates 0.1, 0.05 and 0.01. An empty column makes Max throw,
                // and a non-numeric value makes double.Parse throw; either reaches the catch
                // below.
                double epsMax = Math.Abs(targetdata.Max(double.Parse) - targetdata.Min(double.Parse)) * 0.1;

                #region データセット作成
                // ひとまず訓練モデルを作る
                if (this.ValiType == ValidationType.Holdout)
                {
                    // Writes the train/test CSV files and sets InputFileName and TestFileName,
                    // which CreateSearchItem copies and references, so this call must come first.
                    this.CreateDataSetForRegression(data);

                    //gereate grid search
                    double[] epslist = { 0.1 * epsMax, 0.05 * epsMax, 0.01 * epsMax };
                    // 5 C values × 5 gamma values × 3 epsilon values give 75 models.
                    double[] clist = { 0.01, 0.1, 1, 10, 100, };
                    double[] gammalist = { 0.01, 0.1, 1, 10, 100, };

                    List<SVRModelData> gridmodels = CreateSearchItem(clist, gammalist, epslist);
                    // Models are listed before training, so ones that fail to train still appear
                    // in the result file and in cleanup.
                    gridmodels.ForEach(item => _executeitems.Add(item));
                    // Returns only after every model's training call has returned.
                    this.GridSearch(ref gridmodels, isDllExecute);
                    // On cancellation nothing is selected or written, ret stays UnknownError and
                    // the finally block marks the run Canceled.
                    if (_cts.IsCancellationRequested == false)
                    {
                        gridmodels.ForEach(x =>
                        {
                            x.CalAccuracy(this.TestFileName, this.IndexLabel, this.ExLabel);
                        });
                        var successmodels = gridmodels.Where(x => x.IsSuccess);
                        // Takes the first successful model whose Accuracy equals the smallest one,
                        // so ties go to the earliest item in grid order (C outermost, then gamma,
                        // then epsilon).
                        var gridmodel = successmodels.FirstOrDefault(x => x.Accuracy == successmodels.Min(a => a.Accuracy));
                        var gridoutput = new SVRModelDataOutput();
                        // A fresh Guid in the name keeps repeated runs from overwriting each
                        // other's listings, which cover all models.
                        gridoutput.WriteFile(this.WorkspaceDir + Path.DirectorySeparatorChar.ToString() + "gsresult_" + Guid.NewGuid().ToString() + ".csv", this._executeitems);
                        gridoutput.CopyModelFile(gridmodel, this.OutputFileName);
                        // Runs after WriteFile and CopyModelFile, which have already used the
                        // model list and the chosen model.
                        gridoutput.DeleteFile(this._executeitems);
                        ret = ReturnCode.Success;
                    }
                }
                else if (this.ValiType == ValidationType.NCrossValidation)
                {
                    int valicnt = ConstParam.FoldNum;
                    string[] inputfiles = new string[valicnt];
                    string[] testfiles = new string[valicnt];
                    // データセットの作成
                    this.CreateDataSetForCrossValidation(data, ref inputfiles, ref testfiles, valicnt);

                    // 下はそれぞれ、valinum個のモデルを作る
                    // グリッドサーチのリストを作成
                    double[] epslist = { 0.1 * epsMax, 0.05 * epsMax, 0.01 * epsMax };
                    double[] clist = { 0.01, 0.1, 1, 10, 100, };
                    double[] gammalist = { 0.01, 0.1, 1, 10, 100, };
                    List<SVRModelData>[] gridsearch = new List<SVRModelData>[valicnt];
                    for (int valiidx = 0; valiidx < valicnt; valiidx++)
                    {
                        // Reassigned per fold because CreateSearchItem reads both properties;
                        // after the loop they hold the last fold's files.
                        this.InputFileName = inputfiles[valiidx];
                        this.TestFileName = testfiles[valiidx];
                        // Every fold's list is built in the same C, gamma, epsilon order, so index
                        // gridnum means the same parameters in every fold, which the averaging
                        // loop depends on.
                        gridsearch[valiidx] = this.CreateSearchItem(clist, gammalist, epslist);
                        gridsearch[valiidx].ForEach(item => _executeitems.Add(item));
                        // Folds are trained one after another; the models within a fold train in
                        // parallel.
                        this.GridSearch(ref gridsearch[valiidx], isDllExecute);
                    }

                    //モデルごとの平均RMSE計算
                    List<RMSEList> svrRMSEs = new List<RMSEList>();
                    if (_cts.IsCancellationRequested == false)
                    {
                        // Collects, for each parameter combination, its result from every fold.
                        for (int gridnum = 0; gridnum < gridsearch[0].Count(); gridnum++)
                        {
                            RMSEList RMSEs = new RMSEList(valicnt);
                            for (int valiidx = 0; valiidx < valicnt; valiidx++)
                            {
                                // Uses testfiles[valiidx] because TestFileName now points only at
                                // the last fold's test file.
                                gridsearch[valiidx][gridnum].CalAccuracy(testfiles[valiidx], this.IndexLabel, this.ExLabel);
                                var RMSE = gridsearch[valiidx][gridnum].Accuracy;
                                var result = gridsearch[valiidx][gridnum].IsSuccess;
                                var model = gridsearch[valiidx][gridnum];
                                RMSEs.setModel(valiidx, RMSE, result, model);
                            }
                            svrRMSEs.Add(RMSEs);
                        }
                        //計算完了した結果から成功したモデルを抽出
                        RMSEList[] successModel = svrRMSEs.Where(x => x.allSuccess()).ToArray();
                        int successCount = successModel.Count();
                        double[] average = new double[successCount];
                        for (int i = 0; i < successCount; i++)
                        {
                            average[i] = successModel[i].averageRMSE();
                        }
                        // Index of the smallest mean, first on ties: means [0.8, 0.5, 0.5] give
                        // index 1. If no combination succeeded, average is empty and Min throws,
                        // which the catch turns into Fail.
                        int averageIndex = Array.IndexOf(average, average.Min());
                        // getModel returns the fold-0 model of that combination, i.e. the one
                        // trained on the first fold's training file.
                        var gridmodel = successModel[averageIndex].getModel();
                        var gridoutput = new SVRModelDataOutput();
                        gridoutput.WriteFile(this.WorkspaceDir + Path.DirectorySeparatorChar.ToString() + "gsresult_" + Guid.NewGuid().ToString() + ".csv", this._executeitems);
                        gridoutput.CopyModelFile(gridmodel, this.OutputFileName);
                        gridoutput.DeleteFile(this._executeitems);
                        // 一時データを削除する
                        for (int i = 0; i < valicnt; i++)
                        {
                            // Removes the per-fold split files once the chosen model has been
                            // copied.
                            File.Delete(inputfiles[i]);
                            File.Delete(testfiles[i]);
                        }
                        ret = ReturnCode.Success;
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The exception is rethrown after marking the run failed; the finally block still
                // runs and changes the status to Canceled if cancellation was requested.
                this.Status = SizCaAnalyzeStatus.Fail;
                throw ex;
            }
            finally
            {
                if (_cts.IsCancellationRequested)
                    this.Status = SizCaAnalyzeStatus.Canceled;
            }
            return ret;
        }

        /// <summary>
        /// Takes a directory holding a model XML and a .txt file and uses only the first of each.
        /// It copies the .txt into the workspace and points the XML's model-property element at the
        /// copy. The rewritten XML is saved in the workspace and OutputFileName is set to it. If
        /// that element is missing, nothing is written and OutputFileName stays unchanged.
        /// </summary>
        public override void ImportProperty(string path)
        {
            if (Directory.Exists(path))
            {
                var modelfile = Directory.GetFiles(path, "*.xml").FirstOrDefault();
                var trainfile = Directory.GetFiles(path, "*.txt").FirstOrDefault();
                if (!Directory.Exists(this.WorkspaceDir))
                {
                    Directory.CreateDirectory(WorkspaceDir);
                }
                var outmodelname = this.WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(modelfile);
                // Despite its name, this is the workspace path for the copied .txt file.
                var outModelFile = this.WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(trainfile);
                try
                {
                    // Copy failures are ignored, and the XML is still rewritten to reference this
                    // target path.
                    File.Copy(trainfile, outModelFile, overwrite: true);
                }
                catch { }

                XmlReader reader = new XmlReader();
                var property = reader.Read<SVMModelFileProperty>(modelfile);
                var pel = property.ChildItems.FirstOrDefault(p => p.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
                if (pel != null)
                {
                    pel.Value = outModelFile;
                    var writer = new XmlWriter();
                    writer.Write<SVMModelFileProperty>(outmodelname, property);
                    OutputFileName = outmodelname;
                }
            }
        }
        /// <summary>
        /// Copies OutputFileName and the sibling .txt with the same base name into path, e.g.
        /// "w/abc.xml" also brings "w/abc.txt". This is the pair of files that ImportProperty
        /// expects. Does nothing when OutputFileName does not exist, and ignores copy errors.
        /// </summary>
        public override void ExportProperty(string path)
        {
            if (File.Exists(OutputFileName))
            {
                var filename = Path.GetFileName(OutputFileName);
                var dir = Path.GetDirectoryName(OutputFileName);
                var rawfilename = Path.GetFileNameWithoutExtension(filename) + ".txt";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                try
                {
                    File.Copy(OutputFileName, path + Path.DirectorySeparatorChar + filename, overwrite: true);
                    File.Copy(dir + Path.DirectorySeparatorChar + rawfilename, path + Path.DirectorySeparatorChar + rawfilename, overwrite: true);
                }
                catch { }
            }
        }

        /// <summary>
        /// GridSearch実行
        /// </summary>
        /// <param name="models"></param>
        private void GridSearch(ref List<SVRModelData> models, bool isDllExecute)
        {
            // PLINQ trains the items in parallel. Exceptions from Train are swallowed so one
            // failing model does not stop the rest, and the cancellation check only ends that
            // item's lambda.
            models.AsParallel().ForAll(
                item =>
                {
                    try
                    {
                        item.Train(UpdateEvt, isDllExecute);
                        if (_cts.IsCancellationRequested == true)
                            return;
                    }
                    catch { }
                }
            );
        }
        /// <summary>
        /// グリッドサーチ用のアイテム作成
        /// </summary>
        /// <param name="clist"></param>
        /// <param name="gammalist"></param>
        /// <param name="epsilonlist"></param>
        /// <returns></returns>
        private List<SVRModelData> CreateSearchItem(double[] clist, double[] gammalist, double[] epsilonlist)
        {
            // The nested loops create one item per combination in C, gamma, epsilon order. Each
            // item gets fresh Guid paths for its training copy, model XML and two evaluation
            // outputs, while Nu, Coef and Degree are fixed. The current InputFileName is copied as
            // training data and TestFileName is used for test evaluation.
            var rt = new List<SVRModelData>();
            foreach (double c in clist)
            {
                foreach (double gam in gammalist)
                {
                    foreach (double eps in epsilonlist)
                    {
                        var m = new SVRModelData();
                        m.TrainFileName = this.WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv";
                        m.ModelFileName = this.WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".xml";
                        m.SVMType = "EPSILON_SVR";
                        m.KernelType = "RBF";
                        m.C = c;
                        m.Gamma = gam;
                        m.Nu = 0.1;
                        m.Eps = eps;
                        m.Coef = 0;
                        m.Degree = 3;
                        m.EvaluatedFileName = this.WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv";
                        m.EvaluatedTestFileName = this.WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv";
                        // Numbers are turned into text with ToString in the current culture.
                        m.TrainArgs = new[] {
                                        "-trainfile", m.TrainFileName,
                                        "-svmtype", m.SVMType,
                                        "-kernel", m.KernelType,
                                        "-c", m.C.ToString(),
                                        "-gamma", m.Gamma.ToString(),
                                        "-nu", m.Nu.ToString(),
                                        "-eps", m.Eps.ToString(),
                                        "-coef", m.Coef.ToString(),
                                        "-degree", m.Degree.ToString(),
                                        "-modelfile", m.ModelFileName,
                                        "-index", this.IndexLabel,
                                        "-ex", this.ExLabel };
                        m.EvaArgs = new[] {
                                        "-evafile", m.TrainFileName,
                                        "-modelfile", m.ModelFileName,
                                        "-out", m.EvaluatedFileName,
                                        "-index", this.IndexLabel,
                                        "-ex", this.ExLabel };
                        m.EvaTestArgs = new[] {
                                        "-evafile", this.TestFileName,
                                        "-modelfile", m.ModelFileName,
                                        "-out", m.EvaluatedTestFileName,
                                        "-index", this.IndexLabel,
                                        "-ex", this.ExLabel };
                        // The directory is WorkspaceDir, created here if it does not exist yet.
                        if (!Directory.Exists(Path.GetDirectoryName(m.TrainFileName)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(m.TrainFileName));
                        }
                        try
                        {
                            // Copy without overwrite works because the Guid name is new; any
                            // failure is ignored and the item is still added.
                            File.Copy(this.InputFileName, m.TrainFileName);
                        }
                        catch { }
                        rt.Add(m);
                    }
                }
            }
            return rt;
        }

        /// <summary>
        /// テンポラリファイル作成
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public string CreateTempFileName(string extension = ".csv")
        {
            if (!Directory.Exists(WorkspaceDir))
            {
                Directory.CreateDirectory(WorkspaceDir);
            }
            // No separator is inserted here, so the file lands inside WorkspaceDir only when that
            // path ends with one; e.g. "ws/" gives "ws/" followed by the Guid and ".csv".
            return WorkspaceDir + Guid.NewGuid().ToString() + extension;
        }
        /// <summary>
        /// ランダムにインデックスを返すメソッド
        /// </summary>
        /// <param name="datacnt">データ数</param>
        /// <param name="rate">検証データ数</param>
        /// <param name="rand">乱数</param>
        /// <returns>ホールドアウト検証の検証データに相当するインデックス</returns>
        public int[][] GetRandomIndex4CrossVali(int datacnt, double rate, Random rand, int valiNum)
        {
            double num = datacnt * rate;
            // E.g. datacnt 3 and rate 0.9 give 2.7; 3.7 exceeds 3, so num becomes 2.
            if (num + 1 > datacnt)
            {
                num = datacnt - 1.0;
            }
            int[][] rt = new int[valiNum][];
            List<int> existList = new List<int>();
            for (int valicnt = 0; valicnt < valiNum; valicnt++)
            {
                rt[valicnt] = new int[(int)num];
                int j = 0;
                while (j < (int)num)
                {
                    int tmpidx = rand.Next(datacnt);
                    if (existList.Contains(tmpidx) == false)
                    {
                        rt[valicnt][j] = tmpidx;
                        existList.Add(tmpidx);
                        j++;
                    }
                }
            }
            return rt;
        }
        /// <summary>
        /// ホールドアウト検証のデータセットを作成
        /// </summary>
        /// <param name="traindatalist">全データ</param>
        /// <returns></returns>
        public void CreateDataSetForRegression(DSDataTable traindatalist)
        {
            DSDataTable trainData = new DSDataTable();
            trainData.SetHeader(traindatalist.ColumnNames);
            DSDataTable testData = new DSDataTable();
            testData.SetHeader(traindatalist.ColumnNames);
            int rowCnt = traindatalist.RowCnt;
            // Seeding with the row count makes the split repeatable for a given number of rows.
            // Rows whose index is in trainidx go to training and all others go to test.
            int[] trainidx = SizCaDataTableExtensions.GetRandomIndex(rowCnt, 0.9, new System.Random(rowCnt));
            for (int i = 0; i < rowCnt; i++)
            {
                if (trainidx.Contains(i))
                {
                    trainData.AddValues(traindatalist.GetRowValue(i).Values);
                }
                else
                {
                    testData.AddValues(traindatalist.GetRowValue(i).Values);
                }
            }
            var inputfile = this.CreateTempFileName();
            trainData.WriteCSVFile(inputfile);
            this.InputFileName = inputfile;
            var testfile = this.CreateTempFileName();
            testData.WriteCSVFile(testfile);
            this.TestFileName = testfile;
        }
        /// <summary>
        /// 交差検証のためのデータセットを作成
        /// </summary>
        /// <param name="traindata">データセット</param>
        /// <param name="inputfiles">inputfiles</param>
        /// <param name="testfiles">testfiles</param>
        /// <param name="valiNum">検証数</param>
        public void CreateDataSetForCrossValidation(DSDataTable traindata, ref string[] inputfiles, ref string[] testfiles, int valiNum)
        {
            int rowCnt = traindata.RowCnt;
            DSDataTable trainData = new DSDataTable();
            DSDataTable testData = new DSDataTable();
            // Each row in a fold's index set goes to that fold's test file; every other row goes
            // to its training file.
            int[][] testidx = this.GetRandomIndex4CrossVali(rowCnt, 0.2, new System.Random(rowCnt), valiNum);
            for (int num = 0; num < valiNum; num++)
            {
                // Headers are set again at the start of every fold, after the Clear calls at the
                // end of the previous one.
                trainData.SetHeader(traindata.ColumnNames);
                testData.SetHeader(traindata.ColumnNames);
                for (int i = 0; i < rowCnt; i++)
                {
                    if (testidx[num].Contains(i))
                    {
                        testData.AddValues(traindata.GetRowValue(i).Values);
                    }
                    else
                    {
                        trainData.AddValues(traindata.GetRowValue(i).Values);
                    }
                }
                var inputfile = this.CreateTempFileName();
                trainData.WriteCSVFile(inputfile);
                inputfiles[num] = inputfile;
                var testfile = this.CreateTempFileName();
                testData.WriteCSVFile(testfile);
                testfiles[num] = testfile;
                // Both tables are emptied so the next fold starts without this fold's rows.
                trainData.Clear();
                testData.Clear();
            }
        }
        /// <summary>
        /// 検証方法種別定義
        /// </summary>
        public enum ValidationType
        {
            /// <summary>
            /// ホールドアウト検証
            /// </summary>
            Holdout,
            /// <summary>
            /// n分割交差検証
            /// </summary>
            NCrossValidation
        }
    }

    /// <summary>
    /// Holds one parameter combination's per-fold Accuracy values, success flags and models,
    /// indexed by fold number.
    /// </summary>
    public class RMSEList
    {
        public double[] RMSE;
        public SVRModelData[] SVRModels;
        public bool[] IsSuccess;
        public RMSEList(int valiNum)
        {
            this.RMSE = new double[valiNum];
            this.IsSuccess = new bool[valiNum];
            this.SVRModels = new SVRModelData[valiNum];
        }
        public void setModel(int modelNum, double rmse, bool success, SVRModelData model)
        {
            this.RMSE[modelNum] = rmse;
            this.IsSuccess[modelNum] = success;
            this.SVRModels[modelNum] = model;
        }
        public bool allSuccess()
        {
            // False when the array is null; an empty array yields true, because All is true for no
            // elements.
            bool succeeded = false;
            if (IsSuccess != null)
            {
                succeeded = IsSuccess.All(value => value);
            }
            return succeeded;
        }
        public double averageRMSE()
        {
            // Returns −1 when the array is null; for an empty array, Average throws.
            double average = -1;
            if (this.RMSE != null)
            {
                average = this.RMSE.Average();
            }
            return average;
        }
        public SVRModelData getModel()
        {
            SVRModelData model = new SVRModelData();
            if (SVRModels != null)
            {
                // Always the fold-0 model; a new empty SVRModelData is returned only when the
                // array is null.
                model = SVRModels[0];
            }
            return model;
        }
    }
}
