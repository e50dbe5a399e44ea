/*
 * Provides the shared base for analysis task items: the default rates, model import and export
 * through a two-line version file, LDA-based model factors, and a set of preprocessing helpers.
 * Most helpers copy or filter input tables into temporary CSV files from SizCaWorkSpace, run a
 * ProcCmd command on them with DoWork, and wrap the outputs back into SizCaDataTable objects
 * through SizCaFileInfo.CreateDataTable. The helpers share state with the base component:
 * SizCaResult, InputDataList, IndexLabel, ExLabel, _cts and _status. Standardization needs a set
 * order: CalAvgStd computes the averages and Stdevp on one ProcCmd_Standardize, and that same
 * instance is then handed to CalStandardize or CalConvertStd2Value.
 */
using System.Collections.Concurrent;
using System.Text;
using Welbetor.SytaTia.ML.Tools.DataProcess.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Result;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks
{
    /// <summary>
    /// Subclasses supply training, evaluation and the model-specific parts of import and export.
    /// The helpers below do the column selection, splitting, outlier removal and standardization
    /// around those steps.
    /// </summary>
    public abstract class SizCaTaskItem : SizCaTaskComponent
    {
        // フィールド
        protected static readonly int CNT_MODELFACTOR_CAL = 3;
        protected static readonly double RATE_MODELFACTOR_CAL = 0.5;
        protected static readonly int CNT_SELECTCOLUMN = 3;
        /// <summary>
        /// These defaults are applied only by the two-argument constructor. The parameterless
        /// constructor leaves TrainingRate, CorRate, UsingColumns and IsDllExecute at whatever the
        /// base or the type defaults give, so UsingColumns stays null there.
        /// </summary>
        protected static readonly double INITIAL_TRAINING_RATE = 0.9;
        protected static readonly double INITIAL_COR_RATE = 0.95;
        protected static readonly string PREPROCINFOFILENAME = "PreprocInfo.csv";
        protected static readonly string MODELFILENAME = "ModelInfo.xml";
        protected static readonly string MODELDIRNAME = "ModelInfo";
        protected static readonly string EXPORTFILENAME = "ExportInfo.xml";

        public SizCaTaskItem() : base(false)
        {
        }

        /// <summary>
        /// fromGetModelTagnum only goes to the base constructor. isDllExecute is kept and passed on
        /// to the preprocessing commands' DoWork calls.
        /// </summary>
        public SizCaTaskItem(bool isDllExecute, bool fromGetModelTagnum) : base(fromGetModelTagnum)
        {
            UsingColumns = new List<string>();
            TrainingRate = SizCaTaskItem.INITIAL_TRAINING_RATE;
            CorRate = SizCaTaskItem.INITIAL_COR_RATE;
            IsDllExecute = isDllExecute;
        }

        /// <summary>
        /// Must be assigned before ClearResultDataList, ImportModel or CalculateModelFactor runs,
        /// because each of them dereferences it directly.
        /// </summary>
        public SizCaResult SizCaResult { get; set; }

        public List<string> UsingColumns { get; set; }

        /// <summary>
        /// Decides how most ProcCmd commands below run, through DoWork(IsDllExecute).
        /// CalStandardize is the exception: it calls DoWork with no argument.
        /// </summary>
        public bool IsDllExecute { get; protected set; }

        /// <summary>
        /// dataset is passed by ref, so an implementation can replace the caller's list of split
        /// files.
        /// </summary>
        public abstract ReturnCode Train(ProcCmd traincmd, IEnumerable<SizCaDataTable> datalist, double samplingrate, ref List<SizCaFileInfo> dataset);

        public abstract List<SizCaFileInfo> MergeTrainDataSet(List<SizCaFileInfo> dataSet);

        public abstract List<SizCaFileInfo> Evaluate4Train(string modelfile, CommandType cmdtype, List<SizCaFileInfo> dataset);

        public abstract List<SizCaFileInfo> Evaluate(string modelfile, CommandType cmdtype, IEnumerable<SizCaDataTable> datalist);

        public override void ClearInputDataList()
        {
            InputDataList.Clear();
        }

        public override void ClearResultDataList()
        {
            SizCaResult.ResultDataList.Clear();
        }

        /// <summary>
        /// Does nothing when no token source exists, so the status changes to Canceled only when
        /// there is a running analysis to signal.
        /// </summary>
        public override void AnalyzeCancel()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _status = SizCaAnalyzeStatus.Canceled;
            }
        }

        public override SizCaAnalyzeStatus GetAnalyzeStatus() => _status;

        /// <summary>
        /// When the directory does not exist, nothing is cleared or read, and the method still
        /// returns true. Read errors on the version file propagate as exceptions.
        /// </summary>
        public override bool ImportModel(string path)
        {
            if (Directory.Exists(path))
            {
                // Clearing comes before ImportResult so that imported results are not mixed with
                // data from an earlier run.
                ClearInputDataList();
                ClearResultDataList();

                // バージョンの読み込み
                string verFileName = $"{path}{Path.DirectorySeparatorChar}{SizCaTaskItem.VERSIONFILENAME}";
                using (StreamReader sr = new StreamReader(verFileName))
                {
                    // The first line holds the component ID and is skipped. Only the second line
                    // is kept as Version, matching the layout ExportModel writes.
                    sr.ReadLine(); // コンポーネントID
                    Version = sr.ReadLine();
                }

                // Runs after Version is set, so subclass import logic can rely on the loaded
                // version.
                ImportResult(path);
            }
            return true;
        }

        protected abstract void ImportResult(string path);

        /// <summary>
        /// Writes the version file into path without creating the directory, so path must already
        /// exist. ImportModel reads the same two lines back.
        /// </summary>
        public override bool ExportModel(string path)
        {
            // バージョンの出力
            string verFileName = $"{path}{Path.DirectorySeparatorChar}{SizCaTaskItem.VERSIONFILENAME}";
            using (StreamWriter sw = new StreamWriter(verFileName))
            {
                sw.WriteLine(Id.ToString()); // コンポーネントID
                sw.WriteLine(Version);
            }

            // モデルから情報を取得し、Export
            ExportResult(path);

            return true;
        }

        protected abstract void ExportResult(string path);


        /// <summary>
        /// モデル係数を作成する
        /// </summary>
        /// <param name="posdata"></param>
        /// <param name="negdata"></param>
        public override void CalculateModelFactor(SizCaDataTable posdata, SizCaDataTable negdata, string[] includeColumn)
        {
            // Cleared first so that a failed calculation leaves an empty factor set, never stale
            // factors.
            SizCaResult.ModelFactor.Clear();
            Dictionary<string, double> factordict = new Dictionary<string, double>();
            // Builds one array of doubles per included column, indexed [column][row]. Conversion
            // errors here fall outside the try block and propagate.
            var posutilitydata = includeColumn.Select(s => posdata.GetColumnValue(s).Select(d => Convert.ToDouble(d)).ToArray()).ToArray();
            var negutilitydata = includeColumn.Select(s => negdata.GetColumnValue(s).Select(d => Convert.ToDouble(d)).ToArray()).ToArray();
            try
            {
                // Any exception from LDA or from building the dictionary is swallowed, and
                // ModelFactor then stays empty. Duplicate names in includeColumn make ToDictionary
                // throw, so they also end with no factors.
                var selectval = Function.LDA(posutilitydata, negutilitydata);
                // Pairs each column with the LDA value at the same position. For example, columns
                // {A, B} with values {0.3, -1.2} give A=0.3 and B=-1.2, and these are added to
                // ModelFactor in includeColumn order.
                factordict = includeColumn.Zip(selectval, (k, v) => new { k, v }).ToDictionary(a => a.k, a => a.v);
            }
            catch
            {
            }
            if (factordict.Count > 0)
            {
                foreach (var fc in includeColumn)
                {
                    SizCaResult.ModelFactor.Add(fc, factordict[fc]);
                }
            }
        }

        /// <summary>
        /// Exporting estimation data is unsupported at this level: this returns false, and
        /// IsSupportExport2EstimationData reports false for every type.
        /// </summary>
        public override bool Export2EstimationData(ExportTypes type, string saveFilePath)
        {
            return false;
        }

        public override bool IsSupportExport2EstimationData(ExportTypes type)
        {
            return false;
        }

        /// <summary>
        /// ロジックよりサンプリングしたデータファイルを作成する
        /// </summary>
        /// <param name="dataList"></param>
        /// <returns></returns>
        public IEnumerable<string> GetCertainColumn(IEnumerable<SizCaDataTable> dataList)
        {
            // -- 1 -- 
            // データを結合する。
            // ランダムサンプリングを行い、提供データ数を小さくする
            List<SizCaDataTable> sizcatablelist = new List<SizCaDataTable>();
            // Builds a new table per input with the same header, Id, RawDataType and SamplingRate.
            // The random sampling below then runs on that table, not on the caller's table.
            foreach (var dt in dataList)
            {
                SizCaDataTable newdt = new SizCaDataTable();
                newdt.SetHeader(dt.ColumnNames);
                newdt.Id = dt.Id;
                newdt.RawDataType = dt.RawDataType;
                newdt.SamplingRate = dt.SamplingRate;
                foreach (var row in dt.Rows)
                {
                    newdt.AddRowValues(row);
                }

                // ランダムサンプリング
                newdt.RandomSampling(0.1);

                sizcatablelist.Add(newdt);
            }
            string targetfile = "";
            // Merges the sampled tables into one file in the workspace directory and returns its
            // path through targetfile.
            sizcatablelist.MergeData(this.SizCaWorkSpace.WorkSpaceDir, ref targetfile);

            // 作成したファイルに対して、GetCertainColumn実施 -- 2 --
            ProcCmd_ExcludeVar0 procCmd_ExcludeVar0 = new ProcCmd_ExcludeVar0();
            procCmd_ExcludeVar0.InputFileName = targetfile;
            procCmd_ExcludeVar0.OutputFileName = this.SizCaWorkSpace.CreateTempFileName(".csv");
            procCmd_ExcludeVar0.IndexLabel = IndexLabel;
            procCmd_ExcludeVar0.ExLabel = ExLabel;
            procCmd_ExcludeVar0.UpdateEvt = (s) => CallbackStatus(UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, s));
            procCmd_ExcludeVar0.DoWork(IsDllExecute);

            // 作成したファイルの含まない項目をすべて除外 -- 3 --
            CSVReader csvReader = new CSVReader();
            var csvdata = csvReader.ReadDSDataTable(procCmd_ExcludeVar0.OutputFileName, 10);
            // Returns the columns of the first input table that the command dropped, so the result
            // is a list of columns to remove. dataList must be non-empty, since its first table is
            // the reference.
            var removecolumns = dataList.FirstOrDefault().ColumnNames.Where(s => !csvdata.ColumnNames.Contains(s)).ToArray();

            // 一時ファイルを削除
            if (File.Exists(targetfile))
            {
                File.Delete(targetfile);
            }
            if (File.Exists(procCmd_ExcludeVar0.OutputFileName))
            {
                File.Delete(procCmd_ExcludeVar0.OutputFileName);
            }
            return removecolumns;
        }

        /// <summary>
        /// 指定したカラムのみにしたデータを作成する
        /// </summary>
        /// <param name="dataList"></param>
        /// <param name="usingcolumns"></param>
        public void RemoveColumn(IEnumerable<SizCaDataTable> dataList, List<string> usingcolumns, ref List<string> destfileNames)
        {
            List<string> destfile = new List<string>();
            foreach (SizCaDataTable dt in dataList)
            {
                ProcCmd_SplitColumn procCmd_SplitColumn = new ProcCmd_SplitColumn();
                destfile.Add(this.SizCaWorkSpace.CreateTempFileName(".csv"));
                procCmd_SplitColumn.InputFileName = dt.FullFilePath;
                procCmd_SplitColumn.OutputFileName = destfile.Last();
                // IndexLabel and ExLabel are always appended to the kept columns, so the index and
                // label columns survive the split even when usingcolumns omits them.
                procCmd_SplitColumn.IncludeColumns = usingcolumns.Concat(new string[] { IndexLabel, ExLabel }).ToList();
                procCmd_SplitColumn.UpdateEvt = (s) => CallbackStatus(UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, s));
                procCmd_SplitColumn.DoWork(IsDllExecute);
            }

            destfileNames = destfile;
        }

        public List<SizCaDataTable> RemoveColumn(IEnumerable<SizCaDataTable> datalist, List<string> usingColumns)
        {
            // 入力データの指定したカラムのみのデータファイルを作る
            List<string> destfileNames = datalist.Select(_ => this.SizCaWorkSpace.CreateTempFileName(".csv")).ToList();
            RemoveColumn(datalist, usingColumns, ref destfileNames);

            // 返却用のリストの作成
            List<SizCaFileInfo> fileInfoList = new List<SizCaFileInfo>();
            // Pairs each input's Id, RawDataType and SamplingRate with the output file at the same
            // index. This relies on the ref overload producing names in input order.
            for (int i = 0; i < datalist.Count(); i++)
            {
                fileInfoList.Add(new SizCaFileInfo()
                {
                    Id = datalist.ElementAt(i).Id,
                    FileName = destfileNames[i],
                    RawDataType = datalist.ElementAt(i).RawDataType,
                    SamplingRate = datalist.ElementAt(i).SamplingRate
                });
            }

            // 呼び出し元へ返却
            return fileInfoList.CreateDataTable();
        }

        /// <summary>
        /// Wraps the single table in a one-element list, reuses the list overload, and returns the
        /// table built from the only file info.
        /// </summary>
        public SizCaDataTable RemoveColumn(SizCaDataTable data, List<string> usingColumns)
        {
            // 入力データの指定したカラムのみのデータファイルを作る
            List<SizCaDataTable> datalist = new List<SizCaDataTable>() { data };
            List<string> destfileNames = new List<string>() { this.SizCaWorkSpace.CreateTempFileName(".csv") };
            RemoveColumn(new List<SizCaDataTable>() { data }, usingColumns, ref destfileNames);

            // 返却用のリストの作成
            List<SizCaFileInfo> fileInfoList = new List<SizCaFileInfo>();
            for (int i = 0; i < datalist.Count(); i++)
            {
                fileInfoList.Add(new SizCaFileInfo()
                {
                    Id = datalist.ElementAt(i).Id,
                    FileName = destfileNames[i],
                    RawDataType = datalist.ElementAt(i).RawDataType,
                    SamplingRate = datalist.ElementAt(i).SamplingRate
                });
            }
            // 呼び出し元へ返却
            return fileInfoList.FirstOrDefault().CreateDataTable();
        }

        /// <summary>
        /// Returns column names judged redundant by correlation. Strictly above val counts as
        /// redundant, and an undefined correlation also counts.
        /// </summary>
        public IEnumerable<string> GetSameCorColumn(SizCaDataTable data, double val)
        {
            // 一時ファイルの名称
            string tempcsv4cor = this.SizCaWorkSpace.CreateTempFileName(".csv");

            // 入力データファイルに対して相関検査を行う
            ProcCmd_Cor procCmd_Cor = new ProcCmd_Cor();
            // The correlation output has a leading label column followed by one column per
            // variable. That is why the matrix is (ColumnCnt - 1) square and cells are read at y +
            // 1.
            procCmd_Cor.InputFileName = data.FullFilePath;
            procCmd_Cor.OutputFileName = tempcsv4cor;
            procCmd_Cor.IndexLabel = IndexLabel;
            procCmd_Cor.ExLabel = ExLabel;
            procCmd_Cor.DoWork(IsDllExecute);

            // 作成したデータファイルを読み、二次元配列化する
            CSVReader csvReader = new CSVReader();
            var cor_csvdata = csvReader.ReadDSDataTable(procCmd_Cor.OutputFileName, 10);
            double[][] cordata = new double[cor_csvdata.ColumnCnt - 1][];
            for (int x = 0; x < cor_csvdata.ColumnCnt - 1; x++)
            {
                cordata[x] = new double[cor_csvdata.ColumnCnt - 1];
                for (int y = 0; y < cor_csvdata.ColumnCnt - 1; y++)
                {
                    // "NA" becomes NaN. Any other unparsable text becomes 0, because TryParse
                    // writes 0 on failure and overwrites the NaN starting value, so such cells
                    // count as uncorrelated.
                    if (cor_csvdata.Rows[x][y + 1] == "NA")
                    {
                        cordata[x][y] = Double.NaN;
                    }
                    else
                    {
                        double temp = Double.NaN;
                        Double.TryParse(cor_csvdata.Rows[x][y + 1], out temp);
                        cordata[x][y] = temp;
                    }
                }
            }
            // 相関データファイルから、同じ項目の一つ以下の項目を指定する
            List<string> sameColumns = new List<string>();
            // Scans the upper triangle and, for each correlated pair, marks the later column so
            // the first of a group is kept. For example, with r(A,B)=0.97, r(A,C)=0.2, r(B,C)=0.1
            // and val 0.95, the result is {B}.
            for (int x = 0; x < cordata.Length; x++)
            {
                // NAの場合、同じ変化をしているものとする
                if (double.IsNaN(cordata[x][0]))
                {
                    if (!sameColumns.Any(c => c == cor_csvdata.ColumnNames.ElementAt(x + 1)))
                    {
                        sameColumns.Add(cor_csvdata.ColumnNames.ElementAt(x + 1));
                    }
                    continue;
                }

                // Rows of columns that are already marked are still scanned, so a marked column
                // can still cause later columns to be marked. The Any checks keep names unique.
                for (int y = x + 1; y < cordata.Length; y++)
                {
                    // NAの場合、同じ変化をしているものとする
                    if (double.IsNaN(cordata[x][y]))
                    {
                        if (!sameColumns.Any(c => c == cor_csvdata.ColumnNames.ElementAt(y + 1)))
                        {
                            sameColumns.Add(cor_csvdata.ColumnNames.ElementAt(y + 1));
                        }
                        continue;
                    }

                    if (Math.Abs(cordata[x][y]) > val)
                    {
                        if (!sameColumns.Any(c => c == cor_csvdata.ColumnNames.ElementAt(y + 1)))
                        {
                            sameColumns.Add(cor_csvdata.ColumnNames.ElementAt(y + 1));
                        }
                    }
                }
            }

            // 一時ファイルを削除
            if (File.Exists(procCmd_Cor.OutputFileName))
            {
                File.Delete(procCmd_Cor.OutputFileName);
            }
            return sameColumns;
        }

        // 教師データと検査データに分ける
        public List<SizCaFileInfo> CreateDataSet(IEnumerable<SizCaDataTable> dataList, double samplingrate)
        {
            List<SizCaFileInfo> fileDataList = new List<SizCaFileInfo>();
            // Rates above 0.99 skip the split entirely and put every row into teacher data. For
            // example, 1.0 gives one teacher file per input.
            if (samplingrate <= 0.99)
            {
                foreach (var dt in dataList)
                {
                    // Seeding with the row count makes the split repeatable: tables with the same
                    // row count get the same index selection.
                    Random rnd = new Random(dt.RowCnt);
                    int[] randomidx = SizCaDataTableExtensions.GetRandomIndex(dt.RowCnt, samplingrate, rnd);
                    SizCaDataTable newdt1 = new SizCaDataTable();
                    SizCaDataTable newdt2 = new SizCaDataTable();
                    newdt1.SetHeader(dt.ColumnNames);
                    newdt2.SetHeader(dt.ColumnNames);
                    newdt1.Id = dt.Id;
                    newdt2.Id = dt.Id;
                    newdt1.RawDataType = dt.RawDataType;
                    newdt2.RawDataType = dt.RawDataType;
                    newdt1.FullFilePath = this.SizCaWorkSpace.CreateTempFileName(".csv");
                    newdt2.FullFilePath = this.SizCaWorkSpace.CreateTempFileName(".csv");
                    for (int j = 0; j < dt.RowCnt; j++)
                    {
                        // Rows whose index was drawn go to the teacher table, and the rest go to
                        // the validation table. Each input therefore yields a teacher entry
                        // followed by a validation entry.
                        if (randomidx.Contains(j))
                        {
                            newdt1.AddRowValues(dt.GetRowValue(j).Values);
                        }
                        else
                        {
                            newdt2.AddRowValues(dt.GetRowValue(j).Values);
                        }
                    }
                    // Each part is written to its own temporary file before its file info is
                    // created. These tables and infos carry Id and RawDataType but not
                    // SamplingRate.
                    newdt1.WriteFile();
                    newdt2.WriteFile();
                    SizCaFileInfo s1 = new SizCaFileInfo() { Id = newdt1.Id, FileName = newdt1.FullFilePath, RawDataType = newdt1.RawDataType, TrainingDataType = TrainingDataType.Teacher };
                    SizCaFileInfo s2 = new SizCaFileInfo() { Id = newdt2.Id, FileName = newdt2.FullFilePath, RawDataType = newdt2.RawDataType, TrainingDataType = TrainingDataType.Validation };
                    fileDataList.Add(s1);
                    fileDataList.Add(s2);

                }
            }
            else
            {
                // 教師データのみとする
                foreach (var dt in dataList)
                {
                    SizCaDataTable newdt = new SizCaDataTable();
                    newdt.SetHeader(dt.ColumnNames);
                    newdt.Id = dt.Id;
                    newdt.RawDataType = dt.RawDataType;
                    newdt.FullFilePath = this.SizCaWorkSpace.CreateTempFileName(".csv");
                    for (int j = 0; j < dt.RowCnt; j++)
                    {
                        newdt.AddRowValues(dt.GetRowValue(j).Values);
                    }
                    newdt.WriteFile();
                    SizCaFileInfo s1 = new SizCaFileInfo() { Id = newdt.Id, FileName = newdt.FullFilePath, RawDataType = newdt.RawDataType, TrainingDataType = TrainingDataType.Teacher };
                    fileDataList.Add(s1);
                }
            }
            return fileDataList;
        }

        public List<SizCaDataTable> RemoveOutliers(IEnumerable<SizCaDataTable> dataList)
        {
            // 外れ値データを削除する
            List<SizCaFileInfo> destfileNames = new List<SizCaFileInfo>();
            foreach (SizCaDataTable dt in dataList)
            {
                ProcCmd_RemoveOutliers procCmd_RemoveOutlier = new ProcCmd_RemoveOutliers();
                procCmd_RemoveOutlier.InputFileName = dt.FullFilePath;
                procCmd_RemoveOutlier.OutputFileName = this.SizCaWorkSpace.CreateTempFileName(".csv");
                procCmd_RemoveOutlier.IndexLabel = IndexLabel;
                procCmd_RemoveOutlier.ExLabel = ExLabel;

                // When the command does not succeed, the original input file is used instead. The
                // result then always has one table per input, in input order.
                ReturnCode retCode = procCmd_RemoveOutlier.DoWork(IsDllExecute);
                if (retCode == ReturnCode.Success)
                {
                    destfileNames.Add(new SizCaFileInfo() { Id = dt.Id, FileName = procCmd_RemoveOutlier.OutputFileName, RawDataType = dt.RawDataType, SamplingRate = dt.SamplingRate });
                }
                else
                {
                    destfileNames.Add(new SizCaFileInfo() { Id = dt.Id, FileName = procCmd_RemoveOutlier.InputFileName, RawDataType = dt.RawDataType, SamplingRate = dt.SamplingRate });
                }
            }
            return destfileNames.CreateDataTable();
        }


        public SizCaDataTable RemoveOutliers(SizCaDataTable data, ref ReturnCode returnCode)
        {
            // Starts as UnknownError, and the command's own code then replaces it. The caller
            // therefore sees DoWork's result, while the returned table falls back to the input
            // file on failure.
            returnCode = ReturnCode.UnknownError;

            ProcCmd_RemoveOutliers procCmd_RemoveOutlier = new ProcCmd_RemoveOutliers();
            procCmd_RemoveOutlier.InputFileName = data.FullFilePath;
            procCmd_RemoveOutlier.OutputFileName = this.SizCaWorkSpace.CreateTempFileName(".csv");
            procCmd_RemoveOutlier.IndexLabel = IndexLabel;
            procCmd_RemoveOutlier.ExLabel = ExLabel;
            returnCode = procCmd_RemoveOutlier.DoWork(IsDllExecute);

            SizCaFileInfo filedata = null;
            if (returnCode == ReturnCode.Success)
            {
                // Unlike the list overload, this also carries TrainingRate over to the new table.
                filedata = new SizCaFileInfo()
                {
                    Id = data.Id,
                    FileName = procCmd_RemoveOutlier.OutputFileName,
                    RawDataType = data.RawDataType,
                    SamplingRate = data.SamplingRate,
                    TrainingRate = data.TrainingRate
                };
            }
            else
            {
                filedata = new SizCaFileInfo()
                {
                    Id = data.Id,
                    FileName = procCmd_RemoveOutlier.InputFileName,
                    RawDataType = data.RawDataType,
                    SamplingRate = data.SamplingRate,
                    TrainingRate = data.TrainingRate
                };
            }
            return filedata.CreateDataTable();
        }

        public void SetAccuracy4Rank(double n, double totalcnt, int dim, out double ac)
        {
            // Computes the plain hit ratio. For example, n=45 and totalcnt=50 give 0.9, while
            // totalcnt=0 gives Infinity, or NaN when n is also 0.
            ac = n / totalcnt;
        }

        /// <summary>
        /// The base version returns null. Subclasses that evaluate a single table override it.
        /// </summary>
        public virtual SizCaDataTable Evaluate(string modelfile, CommandType cmdtype, SizCaDataTable dataset)
        {
            return null;
        }

        public void CalAvgStd(IEnumerable<SizCaDataTable> dataset, ref ProcCmd_Standardize stdcmd)
        {
            string datasetpath = "";
            // Statistics come from all datasets merged into one file, so the averages and Stdevp
            // are computed over the combined data, not per table.
            dataset.MergeData(this.SizCaWorkSpace.WorkSpaceDir, ref datasetpath);
            SizCaDataTable stddt = new SizCaDataTable();
            stddt.FullFilePath = datasetpath;
            string errMsg = "";
            stddt.ReadFile(ref errMsg);

            // The labels are set before CalAvgStd, so the command has IndexLabel and ExLabel when
            // it computes the statistics.
            stdcmd.IndexLabel = IndexLabel;
            stdcmd.ExLabel = ExLabel;

            // ファイルよりCALCを実施
            stdcmd.CalAvgStd(stddt);

            // 取得した平均・分散を出力
            StringBuilder sb = new StringBuilder();
            // Logs the averages as one "column=value," line, then Stdevp in the same format on a
            // second line.
            foreach (var a in stdcmd.Average)
            {
                sb.Append($"{a.Key}={a.Value},");
            }
            _logger.WriteLog(Name, sb.ToString());
            sb.Clear();
            foreach (var a in stdcmd.Stdevp)
            {
                sb.Append($"{a.Key}={a.Value},");
            }
            _logger.WriteLog(Name, sb.ToString());

            // The merged file is only an intermediate. It is removed once the statistics have been
            // stored on stdcmd.
            if (File.Exists(datasetpath))
            {
                // 結合した一時ファイルを削除
                File.Delete(datasetpath);
            }
        }

        // 標準化を実施する
        public List<SizCaDataTable> CalStandardize(IEnumerable<SizCaDataTable> dataset, ProcCmd_Standardize stdcmd)
        {
            List<SizCaFileInfo> fileInfo = new List<SizCaFileInfo>();
            foreach (var data in dataset)
            {
                // One stdcmd instance is reused for every table, so its input and output file
                // names are overwritten on each pass. Only the statistics carry over between
                // tables.
                stdcmd.InputFileName = data.FullFilePath;
                stdcmd.OutputFileName = this.SizCaWorkSpace.CreateTempFileName(".csv");
                stdcmd.DoWork();
                // Logs the registered input's file path when the Id is in InputDataList, and the
                // RawDataType otherwise.
                if (InputDataList.ContainsKey(data.Id))
                {
                    // 呼び出し元は上位の端子が存在するので、そちらにて描画するようにする
                    _logger.WriteLog(Name, $"Standardize:{InputDataList[data.Id].FullFilePath}");
                }
                else
                {
                    _logger.WriteLog(Name, $"Standardize:{data.RawDataType}");
                }

                SizCaFileInfo temp = new SizCaFileInfo();
                temp.Id = data.Id;
                temp.RawDataType = data.RawDataType;
                temp.SamplingRate = data.SamplingRate;
                temp.FileName = stdcmd.OutputFileName;
                fileInfo.Add(temp);
            }
            return fileInfo.CreateDataTable();
        }


        // 正規化（標準化）した値を値に戻す
        public List<SizCaDataTable> CalConvertStd2Value(IEnumerable<SizCaDataTable> dataset, ProcCmd_Standardize stdcmd)
        {
            List<SizCaDataTable> fileInfo = new List<SizCaDataTable>();
            foreach (var dt in dataset)
            {
                SizCaDataTable sizCaDataTable = new SizCaDataTable();
                sizCaDataTable.SetHeader(dt.ColumnNames);
                sizCaDataTable.FullFilePath = this.SizCaWorkSpace.CreateTempFileName(".csv");
                sizCaDataTable.Id = dt.Id;
                sizCaDataTable.RawDataType = dt.RawDataType;
                sizCaDataTable.SamplingRate = dt.SamplingRate;

                // Maps each column name to its position so that each row's values can be read by
                // name.
                Dictionary<string, int> colidx = new Dictionary<string, int>();
                foreach (var c in dt.ColumnNames)
                {
                    colidx.Add(c, dt.GetColumnIndex(c));
                }
                foreach (var row in dt.Rows)
                {
                    List<object> r = new List<object>();
                    foreach (var c in dt.ColumnNames)
                    {
                        // Reverses standardization as value = average + z * Stdevp. For example,
                        // average 10, Stdevp 2 and z 1.5 give 13. Columns without statistics, such
                        // as the index or label, are copied unchanged.
                        if (stdcmd.Average.Keys.Contains(c))
                        {
                            // The cast requires each standardized cell to hold a boxed double. Any
                            // other stored type throws InvalidCastException.
                            r.Add(stdcmd.Average[c] + (double)row[colidx[c]] * stdcmd.Stdevp[c]);
                        }
                        else
                        {
                            r.Add(row[colidx[c]]);
                        }
                    }

                    sizCaDataTable.AddRowValues(r);
                }

                // 生成したデータをファイル出力
                sizCaDataTable.WriteFile();

                // 呼び出し元へ返却
                fileInfo.Add(sizCaDataTable);
            }
            return fileInfo;

        }
    }
}
