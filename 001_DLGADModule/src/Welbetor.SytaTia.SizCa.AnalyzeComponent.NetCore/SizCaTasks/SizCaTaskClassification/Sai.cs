/*
 * Builds a classification component that picks feature columns, learns two rounds of
 * standardization statistics from labelled normal and abnormal data, and trains and evaluates a
 * model through an ESVM train command. PrepareAnalyze must run before Preprocess, because it fills
 * UsingColumns, the statistics in _stdcmd1, the time-alignment reference file and the statistics
 * in _stdcmd2, and Preprocess reads all of them. Preprocess keeps the chosen columns and
 * standardizes them, aligns each table to the reference in parallel, and passes the result through
 * CalConvertStd2Value. It then averages the tables by data type and standardizes again. Train
 * builds and scores the model and splits rows by the sign of the score, while ExportModel and
 * ImportModel save and restore the same state. Each step deletes its intermediate CSV files as
 * soon as the next step has read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Collections;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    public class Sai : SizCaTaskClassification
    {
        #region CONST
        /// <summary>
        /// File names inside the export directory; ExportModel and ImportModel must use the same
        /// names so that a model saved by one can be restored by the other.
        /// </summary>
        private const string DATAALIGNSTDFILENAME = "DataAlignStd.csv";
        private const string DATASTDFILENAME = "DataStd.csv";

        private const string DATAALIGNSRCFILENAME = "DataAlignSrc.csv";
        #endregion

        #region private member
        /// <summary>
        /// Holds the means and deviations of the column-reduced normal and abnormal tables; it
        /// standardizes the data before time alignment and is used again in CalConvertStd2Value
        /// after alignment.
        /// </summary>
        private ProcCmd_Standardize _stdcmd1;
        /// <summary>
        /// Holds statistics computed from the averaged, aligned table in PrepareAnalyze, and
        /// Preprocess applies them as its last step.
        /// </summary>
        private ProcCmd_Standardize _stdcmd2;
        /// <summary>
        /// Path of the standardized normal table that every table is aligned to; it stays null
        /// until PrepareAnalyze or ImportModel sets it, and while it is null ExportModel skips the
        /// copy.
        /// </summary>
        private string _dataalignstandardfileName;
        /// <summary>
        /// Starts as an ESVM train command so that AnalyzeCancel, ExportModel and ImportModel have
        /// an object to call before Train replaces it with one from the factory.
        /// </summary>
        private ProcCmd _traincmd;
        #endregion

        #region public method
        public Sai(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            Id = Guid.Parse("{E8074740-E47E-4F47-8334-A4EF11EB7BD8}");
            Name = Resource.NetStandard.Resource.Name_Sai;
            Type = ComponentType.Item;
            Description = "動物の説明をここに指定してください";
            CanExport = true;

            // Both standardizers start without statistics, and ExportModel uses Average.Any() to
            // tell whether they have been filled.
            _stdcmd1 = new ProcCmd_Standardize();
            _stdcmd2 = new ProcCmd_Standardize();
            _traincmd = new ProcCmd_ESVMTrain();
            _dataalignstandardfileName = null;

            IsSelected = false;
        }

        public override void AnalyzeCancel()
        {
            // The training command is stopped before the base cancellation runs; this works even
            // before Train because the constructor already created _traincmd.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        public override bool ExportModel(string path)
        {
            // The base export runs first, and then each extra file is written only if its state
            // exists: statistics when Average has entries, the reference CSV when its path is set,
            // and the model when the training output file exists.
            bool ret = base.ExportModel(path);

            if (_stdcmd1.Average.Any())
            {
                string filename = path + System.IO.Path.DirectorySeparatorChar + DATAALIGNSTDFILENAME;
                _stdcmd1.ExportProperty(filename);
            }

            if (_stdcmd2.Average.Any())
            {
                string filename = path + System.IO.Path.DirectorySeparatorChar + DATASTDFILENAME;
                _stdcmd2.ExportProperty(filename);
            }

            if (_dataalignstandardfileName != null)
            {
                string filename = path + System.IO.Path.DirectorySeparatorChar + DATAALIGNSRCFILENAME;
                try
                {
                    // A failed copy is ignored, so the return value reflects only the base export.
                    File.Copy(_dataalignstandardfileName, filename, true);
                }
                catch
                {
                }
            }

            if (System.IO.File.Exists(_traincmd.OutputFileName))
            {
                // The model goes into the MODELDIRNAME subpath, which ImportModel checks for as a
                // directory.
                string filename = path + System.IO.Path.DirectorySeparatorChar + MODELDIRNAME;
                _traincmd.ExportProperty(filename);
            }

            return ret;
        }

        public override bool ImportModel(string path)
        {
            // Each file is restored only if it is present, and each command gets the labels and
            // workspace directory before ImportProperty reads its file.
            bool ret = base.ImportModel(path);

            string filename;
            filename = path + System.IO.Path.DirectorySeparatorChar + DATAALIGNSTDFILENAME;
            if (System.IO.File.Exists(filename))
            {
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
                // The saved reference CSV is copied into the workspace under a new GUID name, so
                // later alignment reads this local copy.
                var dataalignstandardfileName = SizCaWorkSpace.WorkSpaceDir + System.Guid.NewGuid().ToString() + ".csv";
                _dataalignstandardfileName = dataalignstandardfileName;
                try
                {
                    File.Copy(filename, dataalignstandardfileName, true);
                }
                catch
                {
                }
            }

            filename = path + System.IO.Path.DirectorySeparatorChar + MODELDIRNAME;
            if (System.IO.Directory.Exists(filename))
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
            // Each run gets a new cancellation source and resets the status, so a cancel from an
            // earlier run does not carry over.
            _cts = new CancellationTokenSource();
            _status = SizCaAnalyzeStatus.NotExecute;

            // Labelled input tables are built only when TempDataList is empty, so repeated calls
            // reuse the tables from the first call.
            if (!TempDataList.Any())
            {
                foreach (var data in AddLabel(InputDataList.Values))
                {
                    TempDataList.Add(data.Id, data);
                }
            }

            // Only normal and abnormal tables feed the column choice and the statistics;
            // prediction tables are left out.
            var tmp = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);

            // The exclusion list starts with the index and ex label columns and only grows, and
            // the Contains checks keep out duplicates.
            List<string> excludeColumns = new() { IndexLabel, ExLabel };
            //定常帯列を検出する
            foreach (var srcdata in tmp)
            {
                // Columns are checked one table at a time, so a column flagged in any single table
                // is excluded for all of them; for example, if table A flags X and table B does
                // not, X is still dropped.
                var infile = new List<SizCaDataTable> { srcdata };

                foreach (var col in GetCertainColumn(infile))
                {
                    if (!excludeColumns.Contains(col))
                    {
                        excludeColumns.Add(col);
                    }
                }

                //外れ値を取り除く処理
                var list = srcdata.ColumnNames.Where(c => !excludeColumns.Contains(c)).ToList();
                // RemoveColumn gets the names of the columns still kept and writes a reduced copy
                // to a file, which is deleted further down.
                var data = RemoveColumn(srcdata, list);
                ReturnCode rc = ReturnCode.UnknownError;
                // rc starts as UnknownError, so the correlation scan runs only when outlier
                // removal reports Success; otherwise this table adds no correlated columns.
                var outdata = RemoveOutliers(data, ref rc);
                if (rc == ReturnCode.Success)
                {
                    //外れ値が除かれたファイルで相関系数が高いものを抽出
                    foreach (var col in GetSameCorColumn(outdata, CorRate))
                    {
                        if (!excludeColumns.Contains(col))
                        {
                            excludeColumns.Add(col);
                        }
                    }
                    // The outlier-free file is needed only for the correlation scan and is removed
                    // right after it.
                    if (System.IO.File.Exists(outdata.FullFilePath))
                    {
                        System.IO.File.Delete(outdata.FullFilePath);
                    }
                }
                // The reduced copy is removed whether or not outlier removal succeeded.
                if (System.IO.File.Exists(data.FullFilePath))
                {
                    System.IO.File.Delete(data.FullFilePath);
                }
            }

            // 異常検知に使用する列
            UsingColumns = TempDataList.Values.FirstOrDefault().ColumnNames.Where(c => !excludeColumns.Contains(c)).ToList();

            // UsingColumns comes from the column names of the first TempDataList table minus the
            // exclusions, and the same set is kept here and later in Preprocess.
            var resetData = RemoveColumn(tmp, UsingColumns);

            // Statistics are written into _stdcmd1 by reference and are then used for the
            // standardization that follows.
            CalAvgStd(resetData, ref _stdcmd1);

            //標準化
            var stdreset = CalStandardize(resetData, _stdcmd1);
            resetData.ForEach(x => {
                if (System.IO.File.Exists(x.FullFilePath))
                {
                    System.IO.File.Delete(x.FullFilePath);
                }
            });

            // Cancellation is checked only between steps; returning here leaves the reference path
            // and _stdcmd2 as they were before this run.
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            // The reference is a copy of the first standardized normal table; every later
            // alignment, including that of prediction data in Preprocess, uses it.
            _dataalignstandardfileName = SizCaWorkSpace.CreateTempFileName(".csv");
            try
            {
                File.Copy(stdreset.FirstOrDefault(x => x.RawDataType == RawDataTypes.normal).FullFilePath, _dataalignstandardfileName);
            }
            catch
            {
            }

            //時刻合わせ
            List<SizCaFileInfo> alignedfilenames = new List<SizCaFileInfo>();
            object syncobj = new object();
            // Tables are aligned in parallel and finish in any order, so adds to the shared list
            // are made under the lock and the list is sorted by Id further down.
            stdreset.AsParallel().ForAll(f =>
            {
                // After a cancel, the alignments not yet started are skipped.
                if (_cts.IsCancellationRequested)
                {
                    return;
                }

                var cmd = new ProcCmd_DataAlign
                {
                    InputFileName = f.FullFilePath,
                    OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv"),
                    IndexLabel = IndexLabel,
                    ExLabel = ExLabel,
                    WorkspaceDir = SizCaWorkSpace.WorkSpaceDir,
                    StandardFileName = _dataalignstandardfileName,
                };
                cmd.DoWork(IsDllExecute);

                // Progress is reported once per table from the worker threads.
                CallbackStatus(UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, string.Format("data aligned {0}", f.FullFilePath)));
                SizCaFileInfo info = new SizCaFileInfo
                {
                    FileName = cmd.OutputFileName,
                    Id = f.Id,
                    RawDataType = f.RawDataType,
                    SamplingRate = f.SamplingRate
                };
                lock (syncobj)
                {
                    alignedfilenames.Add(info);
                }
            });
            // ForAll blocks until every alignment has finished, so the standardized inputs can be
            // deleted here.
            stdreset.ForEach(x => {
                if (System.IO.File.Exists(x.FullFilePath))
                {
                    System.IO.File.Delete(x.FullFilePath);
                }
            });

            if (_cts.IsCancellationRequested)
            {
                return;
            }

            // Sorting by Id gives a fixed order before the values are converted with the _stdcmd1
            // statistics.
            var alignstdreset = CalConvertStd2Value(alignedfilenames.OrderBy(f => f.Id).CreateDataTable(), _stdcmd1);
            alignedfilenames.ForEach(x => {
                if (System.IO.File.Exists(x.FileName))
                {
                    System.IO.File.Delete(x.FileName);
                }
            });

            //ファイルをまとめる
            var avgcmd = new ProcCmd_AvgVar();
            avgcmd.IndexLabel = IndexLabel;
            avgcmd.ExLabel = ExLabel;
            avgcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
            avgcmd.InputFileNames = alignstdreset.Select(x => x.FullFilePath).ToList();
            avgcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
            // All aligned normal and abnormal tables go into a single ProcCmd_AvgVar run;
            // Preprocess instead runs it once for each data type.
            avgcmd.DoWork(IsDllExecute);

            //平均と標準偏差を保存
            var dataTable = new SizCaDataTable();
            dataTable.FullFilePath = avgcmd.OutputFileName;
            string readedMsg = "";
            // The averaged output is read into memory first, so its statistics can still be
            // computed after the aligned inputs are deleted.
            dataTable.ReadFile(ref readedMsg);
            alignstdreset.ForEach(x => {
                if (System.IO.File.Exists(x.FullFilePath))
                {
                    System.IO.File.Delete(x.FullFilePath);
                }
            });

            // These statistics come from one combined table, and Preprocess applies them to each
            // per-type averaged table.
            CalAvgStd(new List<SizCaDataTable> { dataTable }, ref _stdcmd2);
            if (System.IO.File.Exists(dataTable.FullFilePath))
            {
                System.IO.File.Delete(dataTable.FullFilePath);
            }
        }

        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // Uses the same pipeline as PrepareAnalyze but relies on the stored columns,
            // statistics and reference file, and has no cancellation checks.
            var resetData = RemoveColumn(dataset, UsingColumns);
            var stdreset = CalStandardize(resetData, _stdcmd1);

            //時刻合わせ
            List<SizCaFileInfo> alignedfilenames = new List<SizCaFileInfo>();
            object syncobj = new object();
            // Uses the same parallel, lock-protected alignment as PrepareAnalyze, and the sort by
            // Id below restores a fixed order.
            stdreset.AsParallel().ForAll(f =>
            {
                var cmd = new ProcCmd_DataAlign
                {
                    InputFileName = f.FullFilePath,
                    OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv"),
                    IndexLabel = IndexLabel,
                    ExLabel = ExLabel,
                    WorkspaceDir = SizCaWorkSpace.WorkSpaceDir,
                    StandardFileName = _dataalignstandardfileName,
                };
                cmd.DoWork(IsDllExecute);

                CallbackStatus(UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, string.Format("data aligned {0}", f.FullFilePath)));
                SizCaFileInfo info = new SizCaFileInfo
                {
                    FileName = cmd.OutputFileName,
                    Id = f.Id,
                    RawDataType = f.RawDataType,
                    SamplingRate = f.SamplingRate
                };
                lock (syncobj)
                {
                    alignedfilenames.Add(info);
                }
            });
            stdreset.ForEach(x => {
                if (System.IO.File.Exists(x.FullFilePath))
                {
                    System.IO.File.Delete(x.FullFilePath);
                }
            });
            var alignstdreset = CalConvertStd2Value(alignedfilenames.OrderBy(f => f.Id).CreateDataTable(), _stdcmd1);
            alignedfilenames.ForEach(x => {
                if (System.IO.File.Exists(x.FileName))
                {
                    System.IO.File.Delete(x.FileName);
                }
            });

            List<SizCaFileInfo> avginfos = new List<SizCaFileInfo>();
            // Produces one averaged table for each data type that is present and skips empty
            // types, so the result has up to three tables in the order normal, abnormal,
            // prediction; a dataset with only prediction tables yields one table.
            foreach (var item in new List<RawDataTypes> { RawDataTypes.normal, RawDataTypes.abnormal, RawDataTypes.prediction })
            {
                List<string> inputfiles = alignstdreset.Where(x => x.RawDataType == item).Select(x => x.FullFilePath).ToList();
                if (inputfiles.Any())
                {
                    //ファイルをまとめる
                    var avgcmd = new ProcCmd_AvgVar();
                    avgcmd.IndexLabel = IndexLabel;
                    avgcmd.ExLabel = ExLabel;
                    avgcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                    avgcmd.InputFileNames = inputfiles;
                    avgcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                    avgcmd.DoWork(IsDllExecute);
                    // The averaged table gets a new Id from IdGenerator and a sampling rate of
                    // 1.0, not values taken from an input table.
                    avginfos.Add(new SizCaFileInfo
                    {
                        FileName = avgcmd.OutputFileName,
                        Id = IdGenerator.GetInstance().GetId(),
                        RawDataType = item,
                        SamplingRate = 1.0
                    });
                }
            }
            alignstdreset.ForEach(x => {
                if (System.IO.File.Exists(x.FullFilePath))
                {
                    System.IO.File.Delete(x.FullFilePath);
                }
            });

            var avgdatatables = avginfos.CreateDataTable();
            // The final standardization uses the _stdcmd2 statistics learned from the combined
            // average in PrepareAnalyze.
            var result = CalStandardize(avgdatatables, _stdcmd2);
            avginfos.ForEach(x => {
                if (System.IO.File.Exists(x.FileName))
                {
                    System.IO.File.Delete(x.FileName);
                }
            });

            return result;
        }

        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // Each call replaces the training command, so Evaluate and ExportModel use the model
            // from the most recent Train.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.ESVMTrain, this);
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");
            var infolist = new List<SizCaFileInfo>();
            // infolist is filled by reference with the training split files, and any result other
            // than Success throws before evaluation.
            var rc = this.Train(_traincmd, dataset, TrainingRate, ref infolist);
            _logger.WriteLog(Name, "Training Finish");
            if (rc != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> bindlist = new List<SizCaFileInfo>();
            // When cancelled, evaluation is skipped and bindlist stays empty.
            if (!_cts.IsCancellationRequested)
            {
                //検証
                bindlist = this.Evaluate4Train(_traincmd.OutputFileName, CommandType.ESVMEvaluate, infolist);
            }

            _logger.WriteLog(Name, "Caluculate Rank");
            SizCaDataTable normalrawdata = new SizCaDataTable();
            SizCaDataTable abnormalrawdata = new SizCaDataTable();
            if (!_cts.IsCancellationRequested)
            {
                foreach (var f in bindlist)
                {
                    CalAccuracy(f);
                }

                foreach (var table in bindlist.CreateDataTable())
                {
                    // The header is set once, from the first evaluated table, and both row
                    // collections get the same header.
                    if (normalrawdata.ColumnCnt == 0)
                    {
                        normalrawdata.SetHeader(table.ColumnNames, true);
                    }
                    if (abnormalrawdata.ColumnCnt == 0)
                    {
                        abnormalrawdata.SetHeader(table.ColumnNames, true);
                    }
                    // Rows are split by the sign of ScoredLabel: 0.7 goes to the normal rows, -1
                    // to the abnormal rows, and exactly 0 goes to neither.
                    int scindex = table.GetColumnIndex("ScoredLabel");
                    foreach (var row in table.Rows.Where(x => Convert.ToDouble(x[scindex]) > 0))
                    {
                        normalrawdata.AddRowValues(row);
                    }
                    foreach (var row in table.Rows.Where(x => Convert.ToDouble(x[scindex]) < 0))
                    {
                        abnormalrawdata.AddRowValues(row);
                    }
                }
            }

            //モデルの結果を算出
            CalculateRank();

            //特徴量の重要度を算出
            var excludecolumn = new string[] { IndexLabel, ExLabel, "ScoredLabel" };
            // Feature columns are the header minus the index, ex label and score columns; after a
            // cancel both tables have no header, so this array is empty.
            CalculateModelFactor(normalrawdata, abnormalrawdata, normalrawdata.ColumnNames.Where(s => !excludecolumn.Contains(s)).ToArray());

            // Evaluation and training files are deleted at the end, even when the run was
            // cancelled.
            foreach (var file in bindlist)
            {
                if (System.IO.File.Exists(file.FileName))
                {
                    System.IO.File.Delete(file.FileName);
                }
            }

            foreach (var file in infolist)
            {
                if (System.IO.File.Exists(file.FileName))
                {
                    System.IO.File.Delete(file.FileName);
                }
            }
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Uses the model file of the last Train or ImportModel, and returns the results sorted
            // by Id.
            var infolist = this.Evaluate(_traincmd.OutputFileName, CommandType.ESVMEvaluate, filelist);
            return infolist.OrderBy(f => f.Id).CreateDataTable();
        }
        #endregion
    }
}
