/*
 * Builds a classifier. It standardizes the input tables and aligns each one to a reference file
 * made from the normal data. It converts the aligned tables back to values, summarizes them with
 * ProcCmd_AvgVar and standardizes the summaries a second time before the LDA train and evaluate
 * commands use them. PrepareAnalyze must run before Preprocess, because it sets UsingColumns, fits
 * _stdcmd1 and _stdcmd2 and creates the alignment reference file, and Preprocess reuses all three
 * without refitting. Train replaces _traincmd, and its model file is what Evaluate reads and
 * ExportModel writes out. ImportModel restores the same state from an exported folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using SResource = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    public class Deer : SizCaTaskClassification
    {
        /// <summary>
        /// _stdcmd1 holds statistics of the column-reduced raw data; it standardizes tables before
        /// alignment and converts aligned tables back to values. _stdcmd2 is fitted on the AvgVar
        /// summary and standardizes the final summary tables.
        /// </summary>
        private ProcCmd_Standardize _stdcmd1;
        private ProcCmd_Standardize _stdcmd2;
        /// <summary>
        /// Reference file given as StandardFileName to every alignment; null until PrepareAnalyze
        /// or ImportModel sets it, and ExportModel skips it while null.
        /// </summary>
        private string _dataalignstandardfileName;
        private ProcCmd _traincmd;
        /// <summary>
        /// These names are shared by ExportModel and ImportModel, so renaming one stops earlier
        /// exports from being read back.
        /// </summary>
        private const string DATAALIGNSTDFILENAME = "DataAlignStd.csv";
        private const string DATASTDFILENAME = "DataStd.csv";
        private const string DATAALIGNSRCFILENAME = "DataAlignSrc.csv";

        public Deer(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            Id = new Guid("{F720DF7A-023C-4F6A-AB7B-13934C92E6EE}");
            Name = SResource.Name_Deer;
            Type = ComponentType.Item;        //プラグインのカテゴリ
            Description = "動物の説明をここに指定してください";   //プラグインの説明文。プラグインに必要なメモリ量や拡張子などを必要に応じて記載して下さい。
            CanExport = true;                 //モデルのExport機能を使える場合、trueを指定して下さい。プラグインの挙動やノウハウが含まれるファイル内容を読み取れないようにすることが出来ます。

            _stdcmd1 = new ProcCmd_Standardize();
            _stdcmd2 = new ProcCmd_Standardize();
            // Gives AnalyzeCancel and ExportModel an object to use before Train replaces it with
            // one from CommandFactory.
            _traincmd = new ProcCmd_LDATrain();
            _dataalignstandardfileName = null;
            IsSelected = true;
        }

        public override void AnalyzeCancel()
        {
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        /// <summary>
        /// ファイルを作成
        /// </summary>
        /// <param name="path"></param>
        public override bool ExportModel(string path)
        {
            // The base result is returned unchanged; the writes below do not affect it, and a
            // failed copy of the reference file is caught and ignored.
            bool ret = base.ExportModel(path);

            string filename;
            // A standardization command with no averages, as before PrepareAnalyze or import, is
            // not written.
            if (_stdcmd1.Average.Any())
            {
                filename = path + System.IO.Path.DirectorySeparatorChar + DATAALIGNSTDFILENAME;
                _stdcmd1.ExportProperty(filename);
            }

            if (_stdcmd2.Average.Any())
            {
                filename = path + System.IO.Path.DirectorySeparatorChar + DATASTDFILENAME;
                _stdcmd2.ExportProperty(filename);
            }

            if (_dataalignstandardfileName != null)
            {
                filename = path + System.IO.Path.DirectorySeparatorChar + DATAALIGNSRCFILENAME;
                try
                {
                    System.IO.File.Copy(_dataalignstandardfileName, filename, true);
                }
                catch { }
            }

            // The model is exported only when the train output file exists on disk.
            if (System.IO.File.Exists(_traincmd.OutputFileName))
            {
                filename = path + System.IO.Path.DirectorySeparatorChar + MODELFILENAME;
                _traincmd.ExportProperty(filename);
            }

            return ret;
        }

        /// <summary>
        /// ファイル読込
        /// </summary>
        /// <param name="path"></param>
        public override bool ImportModel(string path)
        {
            bool ret = base.ImportModel(path);
            string filename;

            filename = path + System.IO.Path.DirectorySeparatorChar + DATAALIGNSTDFILENAME;
            if (System.IO.File.Exists(filename))
            {
                // Labels and workspace are set on the command before it reads its saved
                // properties.
                _stdcmd1.IndexLabel = IndexLabel;
                _stdcmd1.ExLabel = ExLabel;
                _stdcmd1.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd1.ImportProperty(filename);
            }

            filename = path + System.IO.Path.DirectorySeparatorChar + DATASTDFILENAME;
            if (System.IO.File.Exists(filename))
            {
                _stdcmd2.IndexLabel = IndexLabel;
                _stdcmd2.ExLabel = ExLabel;
                _stdcmd2.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd2.ImportProperty(filename);
            }

            filename = path + System.IO.Path.DirectorySeparatorChar + DATAALIGNSRCFILENAME;
            if (System.IO.File.Exists(filename))
            {
                // The GUID name is joined to WorkSpaceDir with no separator, so the file lands
                // inside the workspace only if WorkSpaceDir ends with one.
                var standardfilename = SizCaWorkSpace.WorkSpaceDir + Guid.NewGuid().ToString() + ".csv";
                // The field is set before the copy, so it holds this path even when the copy
                // fails.
                _dataalignstandardfileName = standardfilename;
                try
                {
                    System.IO.File.Copy(filename, standardfilename, true);
                }
                catch { }
            }

            filename = path + System.IO.Path.DirectorySeparatorChar + MODELFILENAME;
            if (System.IO.File.Exists(filename))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(filename);
            }
            return ret;
        }

        public override void PrepareAnalyze()
        {
            _logger.WriteLog(Name, "Call PrepareAnalyze()");
            // 解析のキャンセル用トークン
            _cts = new System.Threading.CancellationTokenSource();
            // 解析ステータスを初期化
            _status = SizCaAnalyzeStatus.NotExecute;
            // TempDataList is filled from InputDataList only when empty, so repeated calls reuse
            // the labelled tables.
            if (!TempDataList.Any())
            {
                foreach (var x in AddLabel(InputDataList.Values))
                {
                    TempDataList.Add(x.Id, x);
                }
            }

            // Only normal and abnormal tables decide which columns are dropped; prediction tables
            // are not examined.
            var inputRawDataList = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);
            // The exclusion list grows across all inputs, so a column dropped because of one table
            // is dropped for every table.
            var excludeColumns = new List<string> { IndexLabel, ExLabel };
            foreach (var input in inputRawDataList)
            {
                // 定常帯列を検出する
                foreach (var c in GetCertainColumn(new List<SizCaDataTable> { input }))
                {
                    if (!excludeColumns.Contains(c))
                        excludeColumns.Add(c);
                }

                // 相関データ列を検出する
                var remainColumns = input.ColumnNames.Where(c => !excludeColumns.Contains(c)).ToList();
                var tmpInput = RemoveColumn(input, remainColumns);

                // 外れ値を除去
                var ret = ReturnCode.UnknownError;
                // ret starts as UnknownError, so correlated columns are searched only when outlier
                // removal reports Success; otherwise this table adds no columns and only its
                // temporary input file is deleted.
                var tmpOutput = RemoveOutliers(tmpInput, ref ret);

                if (ret == ReturnCode.Success)
                {
                    // 相関係数が"相関あり"になる列同志を検出する
                    foreach (var c in GetSameCorColumn(tmpOutput, CorRate))
                    {
                        if (!excludeColumns.Contains(c))
                            excludeColumns.Add(c);
                    }
                    // 外れ値を除去したファイルを削除
                    if (System.IO.File.Exists(tmpOutput.FullFilePath))
                        System.IO.File.Delete(tmpOutput.FullFilePath);
                }

                // 計算したファイルを削除
                if (System.IO.File.Exists(tmpInput.FullFilePath))
                    System.IO.File.Delete(tmpInput.FullFilePath);
            }

            // 利用する列を取得
            UsingColumns = TempDataList.Values.FirstOrDefault().ColumnNames.Where(c => !excludeColumns.Contains(c)).ToList();
            // 利用しない列を除去
            var filestoBeRemoved = RemoveColumn(inputRawDataList, UsingColumns);
            // 平均分散計算
            CalAvgStd(filestoBeRemoved, ref _stdcmd1);
            // 標準化
            var filesStd = CalStandardize(filestoBeRemoved, _stdcmd1);
            // 列除去ファイルを削除
            filestoBeRemoved.ForEach(x => {
                // Column-reduced files are deleted once standardization has produced its own
                // files.
                if (System.IO.File.Exists(x.FullFilePath))
                    System.IO.File.Delete(x.FullFilePath);
            });
            // Cancellation is first checked here; returning now leaves _stdcmd2 and the reference
            // file from any earlier run untouched.
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            // アライメント前のファイルを、アライメントに使用する標準化ファイルにコピー
            _dataalignstandardfileName = SizCaWorkSpace.CreateTempFileName(".csv");
            try
            {
                // The reference is the first standardized normal table. With no normal table,
                // FirstOrDefault yields null, the exception is caught, and the field keeps a path
                // with no copied file.
                System.IO.File.Copy(filesStd.FirstOrDefault(x => x.RawDataType == RawDataTypes.normal).FullFilePath, _dataalignstandardfileName);
            }
            catch { }

            // アライメント処理
            var alignedfilenames = new List<SizCaFileInfo>();
            // ForAll runs the lambda on several threads, so adds to the shared list are locked;
            // results arrive in no fixed order, which is why they are ordered by Id before
            // conversion.
            var syncobj = new object();
            filesStd.AsParallel().ForAll(f => {
                // A file skipped on cancellation gets no aligned entry, and the method returns
                // after the standardized files are deleted.
                if (_cts.IsCancellationRequested) { return; }
                var dataalign = new ProcCmd_DataAlign();
                dataalign.InputFileName = f.FullFilePath;
                dataalign.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                dataalign.IndexLabel = IndexLabel;
                dataalign.ExLabel = ExLabel;
                dataalign.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                dataalign.StandardFileName = _dataalignstandardfileName;
                dataalign.DoWork(IsDllExecute);

                // This status callback can be raised from several threads at once.
                CallbackStatus(UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, string.Format("data aligned {0}", f.FullFilePath)));

                var ret = new SizCaFileInfo
                {
                    FileName = dataalign.OutputFileName,
                    Id = f.Id,
                    RawDataType = f.RawDataType,
                    SamplingRate = f.SamplingRate
                };
                // Id, data type and sampling rate are carried over so the aligned file can be
                // matched to its source.
                lock (syncobj) { alignedfilenames.Add(ret); }
            });
            // 標準ファイルを削除
            filesStd.ForEach(x => {
                if (System.IO.File.Exists(x.FullFilePath))
                    System.IO.File.Delete(x.FullFilePath);
            });
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            // 標準化値データに変換
            var filesStd2 = CalConvertStd2Value(alignedfilenames.CreateDataTable().OrderBy(f => f.Id), _stdcmd1);
            // アライン後のファイルを削除
            alignedfilenames.ForEach(x => {
                if (System.IO.File.Exists(x.FileName))
                    System.IO.File.Delete(x.FileName);
            });
            // 平均分散計算
            var cmd2 = new ProcCmd_AvgVar();
            cmd2.IndexLabel = IndexLabel;
            cmd2.ExLabel = ExLabel;
            cmd2.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
            cmd2.InputFileNames = filesStd2.Select(x => x.FullFilePath).ToList();
            cmd2.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
            cmd2.DoWork(IsDllExecute);

            var tmpTable = new SizCaDataTable();
            tmpTable.FullFilePath = cmd2.OutputFileName;
            var str = "";
            // ReadFile fills tmpTable from the summary file; the string it passes back is not
            // used.
            tmpTable.ReadFile(ref str);
            // 標準化値データを削除
            filesStd2.ForEach(x => {
                if (System.IO.File.Exists(x.FullFilePath))
                    System.IO.File.Delete(x.FullFilePath);
            });
            // tmpTable is read before its file is deleted, because CalAvgStd works on the table.
            CalAvgStd(new List<SizCaDataTable> { tmpTable }, ref _stdcmd2);
            // 標準化値のサマリーを削除
            if (System.IO.File.Exists(tmpTable.FullFilePath))
                System.IO.File.Delete(tmpTable.FullFilePath);
        }

        /// <summary>
        /// Repeats the chain from PrepareAnalyze using the fitted commands, columns and reference
        /// file, with no cancellation checks and no refitting.
        /// </summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // UsingColumns from PrepareAnalyze decides which columns are kept for every dataset.
            var filestoBeRemoved = RemoveColumn(dataset, UsingColumns);
            var filesStd = CalStandardize(filestoBeRemoved, _stdcmd1);
            var alignedfilenames = new List<SizCaFileInfo>();
            var syncobj = new object();
            filesStd.AsParallel().ForAll(f => {

                var dataalign = new ProcCmd_DataAlign();
                dataalign.InputFileName = f.FullFilePath;
                dataalign.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                dataalign.IndexLabel = IndexLabel;
                dataalign.ExLabel = ExLabel;
                dataalign.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                dataalign.StandardFileName = _dataalignstandardfileName;
                dataalign.DoWork(IsDllExecute);

                CallbackStatus(UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, string.Format("data aligned {0}", f.FullFilePath)));

                var ret = new SizCaFileInfo
                {
                    FileName = dataalign.OutputFileName
                    ,
                    Id = f.Id
                    ,
                    RawDataType = f.RawDataType
                    ,
                    SamplingRate = f.SamplingRate
                };
                lock (syncobj) { alignedfilenames.Add(ret); }
            });
            filesStd.ForEach(x => {
                if (System.IO.File.Exists(x.FullFilePath))
                    System.IO.File.Delete(x.FullFilePath);
            });

            // Aligned files are ordered by Id and converted back to values with the same _stdcmd1
            // used before alignment.
            var filesStd2 = CalConvertStd2Value(alignedfilenames.CreateDataTable().OrderBy(f => f.Id), _stdcmd1);
            alignedfilenames.ForEach(x => {
                if (System.IO.File.Exists(x.FileName))
                    System.IO.File.Delete(x.FileName);
            });

            var filestoBeCalAverage = new List<SizCaFileInfo>();
            // One summary is made per data type that has files. For example, three normal files
            // and one prediction file give two summaries, normal and prediction; abnormal is
            // skipped because its list is empty.
            foreach (var rawType in new List<RawDataTypes> { RawDataTypes.normal, RawDataTypes.abnormal, RawDataTypes.prediction })
            {
                var tmpLst = filesStd2.Where(x => x.RawDataType == rawType).Select(x => x.FullFilePath).ToList();
                if (tmpLst.Any())
                {
                    var cmd2 = new ProcCmd_AvgVar();
                    cmd2.IndexLabel = IndexLabel;
                    cmd2.ExLabel = ExLabel;
                    cmd2.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                    cmd2.InputFileNames = tmpLst;
                    cmd2.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                    cmd2.DoWork(IsDllExecute);
                    filestoBeCalAverage.Add(new SizCaFileInfo
                    {
                        FileName = cmd2.OutputFileName
                        ,
                        Id = IdGenerator.GetInstance().GetId()
                        ,
                        RawDataType = rawType
                        ,
                        SamplingRate = 1
                    });
                }
            }
            filesStd2.ForEach(x => {
                if (System.IO.File.Exists(x.FullFilePath))
                    System.IO.File.Delete(x.FullFilePath);
            });
            var filesStd3 = filestoBeCalAverage.CreateDataTable();
            // The summaries are standardized with _stdcmd2, and the tables from this step are the
            // method's result.
            var ret = CalStandardize(filesStd3, _stdcmd2);
            filestoBeCalAverage.ForEach(x => {
                if (System.IO.File.Exists(x.FileName))
                    System.IO.File.Delete(x.FileName);
            });

            return ret;
        }

        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // Each call makes a new train command with a fresh temporary XML output; this replaces
            // the object used by AnalyzeCancel, ExportModel and Evaluate.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.LDATrain, this);
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

            var filestoBeRemoved = new List<SizCaFileInfo>();
            // The base Train fills filestoBeRemoved with temporary files that Evaluate4Train then
            // uses and that are deleted at the end.
            var ret = Train(_traincmd, dataset, TrainingRate, ref filestoBeRemoved);
            _logger.WriteLog(Name, "Training Finish");

            // On failure the exception is thrown before evaluation, so the files in
            // filestoBeRemoved are not deleted by this method.
            if (ret != ReturnCode.Success)
                throw new Exception("unable to make model");

            List<SizCaFileInfo> results = new List<SizCaFileInfo>();
            // When cancelled, results stays empty and CalTrainRes receives an empty list.
            if (!_cts.IsCancellationRequested)
            {
                results = Evaluate4Train(_traincmd.OutputFileName, CommandType.LDAEvaluate, filestoBeRemoved);
            }
            _logger.WriteLog(Name, "Caluculate Rank");
            // CalTrainRes gets a factory, so it can create a new LDAOutput reader for each result.
            Func<OutputOperator> getObjFunc = () => { return new Welbetor.SytaTia.ML.Tools.FileIO.NetCore.LDAOutput(); };
            CalTrainRes(results, getObjFunc);
            foreach (var r in results)
            {
                if (System.IO.File.Exists(r.FileName))
                    System.IO.File.Delete(r.FileName);
            }

            foreach (var f in filestoBeRemoved)
            {
                if (System.IO.File.Exists(f.FileName))
                    System.IO.File.Delete(f.FileName);
            }
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Uses the model file from the last Train or from ImportModel.
            var ys = Evaluate(_traincmd.OutputFileName, CommandType.LDAEvaluate, filelist);
            var ret = new List<SizCaDataTable>();
            // Results are ordered by Id; each LDA output is read into a new table written to its
            // own temporary CSV, and the raw output file is then deleted.
            foreach (var y in ys.OrderBy(x => x.Id))
            {
                var tmp = new Welbetor.SytaTia.ML.Tools.FileIO.NetCore.LDAOutput();
                tmp.FileName = y.FileName;
                tmp.Read();
                var dtable = new SizCaDataTable();
                dtable.SetData(tmp.Data);
                dtable.RawDataType = y.RawDataType;
                dtable.Id = y.Id;
                dtable.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                dtable.WriteFile();
                ret.Add(dtable);
                if (System.IO.File.Exists(tmp.FileName))
                    System.IO.File.Delete(tmp.FileName);
            }
            return ret;
        }
    }
}
