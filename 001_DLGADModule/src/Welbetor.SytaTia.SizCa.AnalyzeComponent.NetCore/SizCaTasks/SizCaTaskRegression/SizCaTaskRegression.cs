/*
 * Runs a regression analysis task and saves or reloads its results. CanAnalyze checks that the
 * training inputs share the same columns and have rows. PrepareAnalyze builds labelled temporary
 * copies of the inputs and the list of used columns. Analyze then runs preprocessing, training and
 * evaluation in turn, checks a shared cancellation token between stages, and reports progress
 * through status callbacks. ExportResult and ImportResult round-trip the input files, result
 * files, metrics, model factors and status through one XML file. PrepareAnalyze must run before
 * Analyze, because Analyze reads _cts, which PrepareAnalyze creates and Analyze sets back to null
 * when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;
using Welbetor.SytaTia.ML.Tools.DataProcess.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Eva;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Result;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskRegression
{
    /// <summary>
    /// Base for regression tasks; the evaluation, merging and error-metric helpers below all write
    /// into the shared SizCaResultRegression.
    /// </summary>
    public abstract class SizCaTaskRegression : SizCaTaskItem
    {

        /// <summary>
        /// The same instance is assigned to the base SizCaResult in both constructors, so results
        /// written through either reference are seen through the other.
        /// </summary>
        public SizCaResultRegression SizCaResultRegression { get; protected set; } = new SizCaResultRegression();

        public SizCaTaskRegression() : base()
        {
            this.SizCaResult = this.SizCaResultRegression;
        }

        public SizCaTaskRegression(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            this.SizCaResult = this.SizCaResultRegression;
        }



        public override void ClearInputDataList()
        {
            this.InputDataList.Clear();
        }

        public override bool CanAnalyze(ref string msg)
        {
            // Only inputs tagged as training are checked; prediction inputs take no part in
            // validation.
            if (this.InputDataList.Any(x => x.Value.RawDataType == RawDataTypes.training))
            {
                var data = this.InputDataList.Where(x => x.Value.RawDataType == RawDataTypes.training);
                //コラム名称が一致しているか確認
                var cnt = data.Count();
                // Compares every pair of training files, including each file with itself; for 3
                // files the pairs are (0,0),(0,1),(0,2),(1,1),(1,2),(2,2), and the first mismatch
                // names both file paths.
                for (int idx = 0; idx < cnt; idx++)
                {
                    for (int itr = idx; itr < cnt; itr++)
                    {
                        if(data.ElementAt(idx).Value.ColumnNames.ToArray().IsMatchColNames(data.ElementAt(itr).Value.ColumnNames.ToArray()) == false)
                        {
                            msg = $"{Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.Msg_DifferentColumn}: {Environment.NewLine}{data.ElementAt(idx).Value.FullFilePath}{Environment.NewLine}{data.ElementAt(itr).Value.FullFilePath}";
                            return false;  
                        }
                    }

                }

                //teacherの目的変数の列が含まれていないデータを検出

                if (data.Select(x => x.Value.ColumnNames).Where(l => !l.Exists(s => s == DefineString.DEFAULT_REGRESSION_EXLABEL)).Count() > 0)
                {
                    // Reached when at least one training file lacks the default regression target
                    // column; unlike the other failures, this message names no file.
                    msg = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.Msg_DifferentColumn;
                    return false;
                }

                // Rejects training files with zero rows; the message names the first such file
                // only.
                if (data.Any(x => x.Value.RowCnt == 0))
                {
                    msg = $"{Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.Msg_NotHaveData}: {System.Environment.NewLine}{(data.Where(x => x.Value.RowCnt == 0).FirstOrDefault()).Value.FullFilePath}";
                    return false;
                }
            }
            else
            {
                // No training input at all counts as having no data.
                msg = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.Msg_NotHaveData;
                if (this.InputDataList.Any(x => x.Value.RawDataType == RawDataTypes.training))
                {
                    msg = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.Msg_NotHaveData;
                }
                return false;
            }

            return true;
        }


        public override void PrepareAnalyze()
        {
            // A fresh token source replaces any earlier one, so a cancel from a previous run
            // cannot leak into this one.
            _logger.WriteLog(Name, "Call PrepareAnalyze()");

            _cts = new CancellationTokenSource();

            _status = SizCaAnalyzeStatus.NotExecute;

            // The labelled copies are built only when TempDataList is empty, so a second call
            // before Analyze reuses the copies already written.
            if (!this.TempDataList.Any())
            {
                var templst = this.AddLabel(this.InputDataList.Values);

                foreach (var temp in templst)
                {
                    this.TempDataList.Add(temp.Id, temp);
                }
            }

            // Columns returned by GetCertainColumn over training and prediction tables are dropped
            // from the feature list.
            var excludeList = GetCertainColumn(this.TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.training || x.RawDataType == RawDataTypes.prediction));

            var excludeColumns = excludeList.Concat(new string[] { IndexLabel, ExLabel });

            // Feature columns are taken from the first temporary table, minus the excluded columns
            // and the index and target labels, so TempDataList must hold at least one table here.
            UsingColumns = this.TempDataList.Values.FirstOrDefault().ColumnNames.Where(c => !excludeColumns.Contains(c)).ToList();

            //レグレッションでトレーニングと入力で異なる可能性のある列名を検出
            if (excludeList.Any())
            {
                var diffcolumn = new StringBuilder();
                // Joins the removed names with a trailing comma, so {"X","Y"} yields "remove
                // column X,Y,".
                excludeList.ToList().ForEach(s => diffcolumn.Append(string.Format("{0},", s)));
                CallbackStatus(this.UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, string.Format("remove column {0}", diffcolumn.ToString())));
            }


        }


        public override void Analyze()
        {
            _logger.WriteLog(Name, "Call Analyze()");

            // The start event goes out before the try block, so every call reports Start even if
            // the token is already cancelled.
            this.CallbackStatus(this.StartEvt, CreateStatusChangedEvent(NotifyType.Start, SizCaAnalyzeStatus.Preprocess, "Start calculation."));
            try
            {
                if (this._cts.IsCancellationRequested == false)
                {
                    this.CallbackStatus(this.UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, "Start Preprocessing..."));
                    // Preprocess returns new tables, which replace the temporary list entry by
                    // entry under their own Ids.
                    var templist = Preprocess(this.TempDataList.Values);

                    this.TempDataList.Clear();
                    foreach (var temp in templist)
                    {
                        this.TempDataList.Add(temp.Id, temp);
                    }

                    if (this._cts.IsCancellationRequested == false)
                    {
                        this.CallbackStatus(this.UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Training, "Start Training..."));
                        // Training runs only when no cancel arrived during preprocessing.
                        this.Train(TempDataList.Values);
                    }

                    if (this._cts.IsCancellationRequested == false)
                    {
                        // Earlier results are cleared only when evaluation will actually run, and
                        // the new ones are keyed by source Id.
                        SizCaResultRegression.ResultDataList.Clear();
                        this.CallbackStatus(this.UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Evaluating, "Start Evaluating..."));
                        var evaluatedfiles = Evaluate(TempDataList.Values);
                        foreach (var temp in evaluatedfiles)
                        {
                            this.SizCaResultRegression.ResultDataList.Add(temp.Id, temp);
                        }
                    }

                    // Set even when a stage was skipped by cancellation; the check after the
                    // finally block turns it into Canceled.
                    _status = SizCaAnalyzeStatus.Success;
                }
            }

            catch (Exception e)
            {
                // Any exception from a stage is reported through the exception event and ends the
                // run as Fail.
                this.CallbackStatus(this.ExceptionEvt, CreateStatusChangedEvent(NotifyType.Exception, SizCaAnalyzeStatus.Fail, e.Message));
                _status = SizCaAnalyzeStatus.Fail;
            }
            finally
            {
                // The temporary tables are cleared on success, failure and cancel alike.
                this.ClearTempDataList();
            }

            // Cancellation takes priority over both Success and Fail.
            if (this._cts.IsCancellationRequested == true)
            {
                this._status = SizCaAnalyzeStatus.Canceled;
            }

            // With the token source gone, AnalyzeCancel does nothing until PrepareAnalyze creates
            // a new one.
            this._cts = null;
            // The End notification carries Executed whatever the outcome; callers read the real
            // outcome from GetAnalyzeStatus.
            this.CallbackStatus(this.UpdateEvt, CreateStatusChangedEvent(NotifyType.End, SizCaAnalyzeStatus.Executed, "End Caluculation."));
        }


        public override void AnalyzeCancel()
        {
            // Cancel only has an effect during a prepared run; the stage checks in Analyze see the
            // token, and the status shows Canceled at once.
            if (_cts != null)
            {
                this._cts.Cancel();
                _status = SizCaAnalyzeStatus.Canceled;
            }

        }


        public override SizCaAnalyzeStatus GetAnalyzeStatus()
        {
            return _status;
        }


        protected override void ExportResult(string path)
        {
            // Collects everything ImportResult needs to rebuild this task into one object, which
            // is serialized to XML at the end.
            var exportInfo = new SizCaExportInfoRegression();
            if (InputDataList.Any())
            {
                exportInfo.InputFileList = InputDataList.Values.Select(x => new SizCaFileInfo()
                {
                    Id = x.Id,
                    FileName = x.FullFilePath,
                    RawDataType = x.RawDataType,
                    SamplingRate = x.SamplingRate
                }).ToList();
            }

            if (SizCaResultRegression.ResultDataList.Any())
            {
                exportInfo.ResultFileList = this.SizCaResultRegression.ResultDataList.Values.Select(x => new SizCaFileInfo()
                {
                    Id = x.Id,
                    FileName = x.FullFilePath,
                    RawDataType = x.RawDataType,
                    SamplingRate = x.SamplingRate
                }).ToList();
            }

            // The teacher and validation result tables are appended to the same result list,
            // tagged by TrainingDataType so that ImportResult can route them back to their own
            // fields.
            if (this.SizCaResultRegression.TeacherTrainingResultData != null)
            {
                exportInfo.ResultFileList.Add(new SizCaFileInfo()
                {
                    Id = this.SizCaResultRegression.TeacherTrainingResultData.Id,
                    FileName = this.SizCaResultRegression.TeacherTrainingResultData.FullFilePath,
                    RawDataType = this.SizCaResultRegression.TeacherTrainingResultData.RawDataType,
                    TrainingDataType = TrainingDataType.Teacher

                });
            }

            if (this.SizCaResultRegression.TeacherValidationResultData != null)
            {
                exportInfo.ResultFileList.Add(new SizCaFileInfo()
                {
                    Id = this.SizCaResultRegression.TeacherValidationResultData.Id,
                    FileName = this.SizCaResultRegression.TeacherValidationResultData.FullFilePath,
                    RawDataType = this.SizCaResultRegression.TeacherValidationResultData.RawDataType,
                    TrainingDataType = TrainingDataType.Validation

                });
            }

            if (UsingColumns.Any())
            {
                exportInfo.UsingColumns = UsingColumns;
            }

            // Empty labels are not written, so the export object keeps its own default for them.
            if (IndexLabel != "")
            {
                exportInfo.IndexLabel = IndexLabel;
            }

            if (ExLabel != "")
            {
                exportInfo.ExLabel = ExLabel;
            }


            // Metrics are copied whether or not training produced them.
            exportInfo.SelfRMSE = this.SizCaResultRegression.TeacherRMSE;
            exportInfo.ValiRMSE = this.SizCaResultRegression.ValidationRMSE;

            exportInfo.SelfMAE = this.SizCaResultRegression.TeacherMAE;
            exportInfo.ValiMAE = this.SizCaResultRegression.ValidationMAE;

            exportInfo.SelfR2 = this.SizCaResultRegression.TeacherR2;
            exportInfo.ValiR2 = this.SizCaResultRegression.ValidationR2;

            if (this.SizCaResultRegression.ModelFactor.Any())
            {
                // The factor names and values are stored as two parallel lists; a Dictionary
                // enumerates Keys and Values in matching order, so ImportResult can pair them
                // again by position.
                exportInfo.ModelFactorColumn = this.SizCaResultRegression.ModelFactor.Keys.ToList();
                exportInfo.ModelFactorValue = this.SizCaResultRegression.ModelFactor.Values.ToList();
            }


            
            exportInfo.Status = this._status;

            // The file name is fixed, so each export to the same folder overwrites the previous
            // one.
            string filename = path + Path.DirectorySeparatorChar + SizCaTaskItem.EXPORTFILENAME;


            new Welbetor.SytaTia.ML.Tools.FileIO.NetCore.XmlWriter().Write(filename, exportInfo);




        }

        protected override void ImportResult(string path)
        {
            // Reads the fixed file name that ExportResult writes in the same folder.
            var resultPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.EXPORTFILENAME;


            var importInfo = new Welbetor.SytaTia.ML.Tools.FileIO.NetCore.XmlReader().Read<SizCaExportInfoRegression>(resultPath);

            if (importInfo.InputFileList.Any())
            {
                foreach (var info in importInfo.InputFileList)
                {
                    // Files that no longer exist on disk are skipped, so the rebuilt lists can be
                    // shorter than the exported ones.
                    if (File.Exists(info.FileName))
                    {
                        var datatable = info.CreateDataTable();
                        InputDataList.Add(datatable.Id, datatable);
                    }
                }

            }

            if (importInfo.ResultFileList.Any())
            {
                foreach (var info in importInfo.ResultFileList)
                {
                    if (File.Exists(info.FileName))
                    {
                        var datatable = info.CreateDataTable();
                        
                        // A training-type entry tagged Teacher becomes the teacher training
                        // result, one tagged Validation becomes the validation result, and any
                        // other entry goes to ResultDataList under its own Id.
                        if (info.TrainingDataType == TrainingDataType.Teacher && info.RawDataType == RawDataTypes.training) //トレーニング誤差を教師データで算出した場合
                        {
                            this.SizCaResultRegression.TeacherTrainingResultData = datatable;
                        }
                        else if(info.TrainingDataType == TrainingDataType.Validation && info.RawDataType == RawDataTypes.training) //トレーニング誤差を検証データで算出した場合
                        {
                            this.SizCaResultRegression.TeacherValidationResultData = datatable;
                        }
                        else
                        {
                            
                            SizCaResultRegression.ResultDataList.Add(datatable.Id, datatable);
                        }
                    }

                }
            }

            // An empty imported list leaves the current UsingColumns unchanged; the same holds for
            // empty labels below.
            if (importInfo.UsingColumns.Any())
            {
                UsingColumns = importInfo.UsingColumns;
            }

            if (importInfo.IndexLabel != "")
            {
                IndexLabel = importInfo.IndexLabel;
            }

            if (importInfo.ExLabel != "")
            {
                ExLabel = importInfo.ExLabel;
            }

            

            SizCaResultRegression.TeacherRMSE = importInfo.SelfRMSE;
            SizCaResultRegression.TeacherR2 = importInfo.SelfR2;
            SizCaResultRegression.TeacherMAE = importInfo.SelfMAE;

            SizCaResultRegression.ValidationRMSE = importInfo.ValiRMSE;
            SizCaResultRegression.ValidationR2 = importInfo.ValiR2;
            SizCaResultRegression.ValidationMAE = importInfo.ValiMAE;

            // Zip pairs the names with the values by position and stops at the shorter list;
            // ToDictionary throws if a factor name occurs twice.
            SizCaResultRegression.ModelFactor = importInfo.ModelFactorColumn.Zip(importInfo.ModelFactorValue, (k, v) => new {k, v}).ToDictionary(a => a.k, a => a.v);

            // Restores the saved status, so GetAnalyzeStatus reports the outcome of the exported
            // run.
            this._status = importInfo.Status;



        }

        public override bool Export2EstimationData(ExportTypes type, string saveFilePath)
        {
            // Estimation export is not supported for regression, whatever the type.
            return false;
        }

        public override bool IsSupportExport2EstimationData(ExportTypes type)
        {
            return false;
        }

        public void MergeData(IEnumerable<SizCaDataTable> dataList, ref string fileName)
        {
            // The merged file is created in the workspace directory, and its path is returned
            // through fileName.
            dataList.MergeData(SizCaWorkSpace.WorkSpaceDir, ref fileName);
        }

        public void MergeData(IEnumerable<string> filelist, ref string fileName)
        {
            // An empty list leaves fileName unchanged.
            if (filelist.Any())
            {
                var dataList = new List<SizCaDataTable>();

                foreach (var f in filelist)
                {
                    var data = new SizCaDataTable();
                    data.FullFilePath = f;
                    var msg = "";
                    // Read errors are collected in msg and not checked, so every path still goes
                    // into the merge.
                    data.ReadFile(ref msg);
                    dataList.Add(data);
                }


                this.MergeData(dataList, ref fileName);

            }
        }

        public void MergeData( DSDataTable adddata, ref SizCaDataTable destdata)
        {
            // The header is taken from the first source only when the destination has none yet;
            // later sources must use the same column order, because rows are appended as they are.
            if (destdata.ColumnCnt == 0)
            {
                destdata.SetHeader(adddata.ColumnNames, true);
            }            

            foreach(var rowvals in adddata.Rows)
            {
                destdata.AddRowValues(rowvals);
            }


         }

        public override ReturnCode Train(ProcCmd traincmd, IEnumerable<SizCaDataTable> datalist, double samplingrate, ref List<SizCaFileInfo> dataset)
        {
            dataset = new List<SizCaFileInfo>();

            // Only training-type tables are sampled and split; the split comes back through
            // dataset so that Evaluate4Train can use the same partition.
            var trainlist = datalist.Where(x => x.RawDataType == RawDataTypes.training).GetSamplingData();

            dataset.Clear();
            dataset = CreateDataSet(trainlist, samplingrate);

            string mergeTrainFile = this.SizCaWorkSpace.CreateTempFileName(".csv");
            // Only the teacher part of the split is merged into a single temporary CSV, which
            // becomes the training command's input.
            dataset.Where(x => x.TrainingDataType == TrainingDataType.Teacher).MergeData(this.SizCaWorkSpace.WorkSpaceDir, ref mergeTrainFile);

            traincmd.InputFileName = mergeTrainFile;
            var ret = traincmd.DoWork(IsDllExecute);

            // The merged training file is deleted once the command returns; the model output is
            // left to the command.
            if (File.Exists(mergeTrainFile))
            {
                File.Delete(mergeTrainFile);
            }

            return ret;
        }

        public void CalModelFactor(IEnumerable<SizCaDataTable> datalist, double samplingrate, ref List<SizCaFileInfo> dataset)
        {
            dataset = new List<SizCaFileInfo>();

            var trainlist = datalist.Where(x => x.RawDataType == RawDataTypes.training).GetSamplingData();

            dataset.Clear();
            // Uses a sampling rate of 1.0, and only the first entry of the split is used, so
            // dataset must not be empty.
            dataset = CreateDataSet(trainlist, 1.0);


            string filepath = dataset[0].FileName;

            // A random forest training run is used only to obtain feature importances, with the
            // task's index and target labels.
            var utility = CommandFactory.CreateTrainCommand(CommandType.RandomForestTrain, this) as ProcCmd_RFTrain;
            utility.InputFileName = dataset[0].FileName;
            utility.OutputFileName = "";
            utility.IndexLabel = IndexLabel;
            utility.ExLabel = ExLabel;

            if (utility.DoWork(IsDllExecute) == ReturnCode.Success)
            {
                // Earlier factors are cleared only on success, so a failed run keeps the previous
                // ones.
                SizCaResultRegression.ModelFactor.Clear();

                var reader = new CSVReader();
                // Reads the importance file from the workspace directory; column 0 holds the
                // feature name and column 1 its value.
                var importance = reader.ReadDSDataTable(SizCaWorkSpace.WorkSpaceDir + "RandomForestImportance.csv", 10, false);
                for (int i = 0; i < importance.Rows.Count(); i++)
                {
                    SizCaResultRegression.ModelFactor.Add(importance.Rows.ElementAt(i)[0], Convert.ToDouble(importance.Rows.ElementAt(i)[1]));
                }
            }


            // The split input file is deleted whether or not training succeeded.
            if (File.Exists(filepath))
            {
                File.Delete(filepath);
            }

        }

        public override List<SizCaFileInfo> MergeTrainDataSet(List<SizCaFileInfo> dataSet)
        {


            // Splits the training entries into teacher and validation groups; each group is merged
            // into one workspace file.
            var tlist = dataSet.Where(x => x.TrainingDataType == TrainingDataType.Teacher && x.RawDataType == RawDataTypes.training);
            var vlist = dataSet.Where(x => x.TrainingDataType == TrainingDataType.Validation && x.RawDataType == RawDataTypes.training);

            IEnumerable<SizCaFileInfo>[] infos = { tlist, vlist };

            var newdataset = new List<SizCaFileInfo>();
            foreach (var info in infos)
            {
                string filename = "";
                info.MergeData(this.SizCaWorkSpace.WorkSpaceDir, ref filename);
                // A group yields an entry only when the merge returned a file name, so the result
                // holds zero to two entries, teacher first.
                if (filename != "")
                {
                    newdataset.Add(new SizCaFileInfo()
                    {
                        FileName = filename,
                        RawDataType = info.FirstOrDefault().RawDataType,
                        TrainingDataType = info.FirstOrDefault().TrainingDataType
                    });
                }
            }

            return newdataset;
        }

        public override List<SizCaFileInfo> Evaluate4Train(string modelfile, CommandType cmdtype, List<SizCaFileInfo> dataset)
        {

            // Guards the shared result list, because the parallel workers add to it at the same
            // time.
            var syncobj = new object();

            var trainfiles = this.MergeTrainDataSet(dataset);

            var evaluatedfiles = new List<SizCaFileInfo>();


            trainfiles.AsParallel().ForAll(src =>
            {

                // Each worker checks the token before starting, so a cancel skips files that have
                // not started yet.
                if (this._cts.IsCancellationRequested)
                {
                    return;
                }



                // Each merged file is evaluated into its own new temporary output file with the
                // given model.
                var utility = CommandFactory.CreateEvaCommand(src.FileName, this.SizCaWorkSpace.CreateTempFileName(), modelfile, cmdtype, this);
                utility.IndexLabel = IndexLabel;
                utility.ExLabel = ExLabel;
                

                utility.DoWork(IsDllExecute);



                lock (syncobj)
                {
                    evaluatedfiles.Add(new SizCaFileInfo()
                    {
                        FileName = utility.OutputFileName,
                        RawDataType = src.RawDataType,
                        TrainingDataType = src.TrainingDataType
                    });
                }

            });

            // Parallel completion order varies, so sorting by TrainingDataType makes the order of
            // the results the same on every run.
            evaluatedfiles = evaluatedfiles.OrderBy(x => x.TrainingDataType).ToList();

            OutputOperator output = null;
            foreach (var info in evaluatedfiles)
            {
                var datatable = new SizCaDataTable();

                // The command type selects the parser for the output; both ESVM variants share one
                // parser, and an unknown type leaves output null, so nothing is read.
                switch (cmdtype)
                {
                    case CommandType.LDAEvaluate:
                        output = new LDAOutput() { FileName = info.FileName };
                        break;

                    case CommandType.SVMEvaluate:
                        output = new SVMOutput() { FileName = info.FileName };
                        break;

                    case CommandType.ESVMEvaluate:
                        output = new SVM_EOutput() { FileName = info.FileName };
                        break;

                    case CommandType.ESVMEvaluate2:
                        output = new SVM_EOutput() { FileName = info.FileName };
                        break;

                    case CommandType.ESVREvaluate:
                        output = new SVROutput() { FileName = info.FileName };
                        break;

                    case CommandType.RandomForestEvaluate:
                        output = new RF_Output() { FileName = info.FileName };
                        break;
                    default:
                        break;

                }


                if (output != null)
                {
                    output.Read();

                    if (output.Data != null)
                    {
                        datatable.SetData(output.Data);

                        datatable.RawDataType = info.RawDataType;
                        datatable.Id = info.Id;
                        datatable.FullFilePath = this.SizCaWorkSpace.CreateTempFileName();

                        // For the teacher result, the true target values from the merged teacher
                        // file are appended as a column before it is stored as
                        // TeacherTrainingResultData.
                        if (datatable.RawDataType == RawDataTypes.training && info.TrainingDataType == TrainingDataType.Teacher)
                        {
                            var y = trainfiles.Where(f => f.TrainingDataType == TrainingDataType.Teacher).FirstOrDefault().CreateDataTable().GetColumnValue(DefineString.DEFAULT_REGRESSION_EXLABEL);

                            datatable.AddColumn(DefineString.DEFAULT_REGRESSION_EXLABEL, y);
                            this.SizCaResultRegression.TeacherTrainingResultData = datatable;
                        }

                        // The same is done for validation, using the merged validation file.
                        if (datatable.RawDataType == RawDataTypes.training && info.TrainingDataType == TrainingDataType.Validation)
                        {
                            var y = trainfiles.Where(f => f.TrainingDataType == TrainingDataType.Validation).FirstOrDefault().CreateDataTable().GetColumnValue(DefineString.DEFAULT_REGRESSION_EXLABEL);

                            datatable.AddColumn(DefineString.DEFAULT_REGRESSION_EXLABEL, y);
                            this.SizCaResultRegression.TeacherValidationResultData = datatable;
                        }

                        // The enriched table is saved to a new temporary path set above, not over
                        // the raw evaluation output.
                        datatable.WriteFile();
                    }
                }


            }


            // The merged inputs are deleted only here, after the loop above has re-read them for
            // the target column; the evaluation outputs remain for the caller.
            foreach (var info in trainfiles)
            {
                if (File.Exists(info.FileName))
                {
                    File.Delete(info.FileName);
                }
            }


            return evaluatedfiles;
        }

        public override List<SizCaFileInfo> Evaluate(string modelfile, CommandType cmdtype, IEnumerable<SizCaDataTable> datalist)
        {
            var syncobj = new object();
            var evaluatedfiles = new List<SizCaFileInfo>();

            // Runs the evaluation command on each table in parallel, with no cancellation check;
            // results arrive in completion order, not input order.
            datalist.AsParallel().ForAll(src =>
            {
                var utility = CommandFactory.CreateEvaCommand(src.FullFilePath, this.SizCaWorkSpace.CreateTempFileName(), modelfile, cmdtype, this);
                utility.IndexLabel = IndexLabel;
                utility.ExLabel = ExLabel;

                utility.DoWork(IsDllExecute);

                lock (syncobj)
                {
                    // Each result carries the source Id, type and sampling rate, so that Analyze
                    // can key ResultDataList by Id.
                    evaluatedfiles.Add(new SizCaFileInfo()
                    {
                        FileName = utility.OutputFileName,
                        Id = src.Id,
                        RawDataType = src.RawDataType,
                        SamplingRate = src.SamplingRate
                    });
                }


            });

            return evaluatedfiles;
        }

        public void CalTrainRes(List<SizCaFileInfo> evaluatedfiles, List<SizCaFileInfo> trainingfiles, Func<OutputOperator> makefunc)
        {
            SizCaDataTable regresultTable = new SizCaDataTable();

            // Nothing is computed once a cancel has been requested; evaluated files missing on
            // disk are skipped.
            if (_cts.IsCancellationRequested == false)
            {
                foreach (var evainfo in evaluatedfiles)
                {
                    if (File.Exists(evainfo.FileName))
                    {
                        // makefunc supplies a new parser for each file, so the caller decides
                        // which output format is read.
                        var output = makefunc.Invoke();
                        output.FileName = evainfo.FileName;
                        output.Read();

                        var errMsg = "";
                        if (regresultTable.ColumnCnt == 0)
                        {
                            regresultTable.SetHeader(output.Data.ColumnNames, true);
                        }

                        //LDAの識別結果列を求める
                        int scindex = output.Data.GetColumnIndex("ScoredLabel");

                        //識別結果が正の行を抽出

                        foreach (var rowvals in output.Data.Rows.Where(x =>
                        {
                            // TryParse sets 0 on failure, so rows with a non-numeric ScoredLabel
                            // fail the "> 0" test and are left out.
                            double ret = double.NaN;
                            double.TryParse(x[scindex], out ret);
                            return ret > 0;
                        }))
                        {
                            regresultTable.AddRowValues(rowvals);

                        }


                        //レグレッションでの誤差を求める 教師データの時、誤差はテストを検証データの時は検証を求める
                        if (evainfo.TrainingDataType == TrainingDataType.Teacher)
                        {
                            // Rebuilds the full teacher set by folding each teacher file into one
                            // temporary file; with files A, B and C, savefile holds A, then A+B,
                            // then A+B+C.
                            SizCaDataTable teacherTable = new SizCaDataTable();

                            string savefile = "";
                            foreach (var info in trainingfiles)
                            {
                                if (info.TrainingDataType == TrainingDataType.Teacher)
                                {
                                    SizCaDataTable work = new SizCaDataTable();
                                    work.FullFilePath = info.FileName;
                                    work.ReadFile(ref errMsg);

                                    if (savefile.Equals(""))
                                    {
                                        savefile = SizCaWorkSpace.CreateTempFileName();

                                        // The first file is copied and written, so that later
                                        // merges have a file on disk to read from.
                                        teacherTable.Copy(work);
                                        teacherTable.FullFilePath = savefile;
                                        teacherTable.WriteFile();
                                    }
                                    else
                                    {
                                        teacherTable.ReadFile(ref errMsg);

                                        var list = new List<SizCaDataTable>();
                                        list.Add(teacherTable);
                                        list.Add(work);

                                        // Merges the accumulated table with the next file;
                                        // MergeData returns the new path through savefile, and the
                                        // table is re-read from it.
                                        this.MergeData(list, ref savefile);

                                        teacherTable.FullFilePath = savefile;
                                        teacherTable.ReadFile(ref errMsg);
                                    }



                                }
                            }

                            var result = output.Data.GetColumnValue("ScoredLabel").Select(x => {
                                double ret = double.NaN;
                                try
                                {
                                    ret = Convert.ToDouble(x);
                                    
                                }
                                catch
                                {
                                    return ret;
                                }

                                return ret; 
                            }).Where(x => !double.IsNaN(x));

                            // Targets are read from the ExLabel column; the arrays are compared by
                            // position, so the i-th prediction is matched with the i-th target
                            // row.
                            var answer = teacherTable.GetColumnValue(ExLabel).Select(x => Convert.ToDouble(x));

                            // The teacher metrics are overwritten for each teacher evaluation file
                            // in the list.
                            SizCaResultRegression.TeacherRMSE = Function.RMSE(result.ToArray(), answer.ToArray());
                            SizCaResultRegression.TeacherMAE = Function.MAE(result.ToArray(), answer.ToArray());
                            SizCaResultRegression.TeacherR2 = Function.R2(result.ToArray(), answer.ToArray());

                        }
                        else if (evainfo.TrainingDataType == TrainingDataType.Validation)
                        {
                            // Same fold as the teacher branch, applied to the validation files.
                            SizCaDataTable valiTable = new SizCaDataTable();

                            string savefile = "";

                            foreach (var info in trainingfiles)
                            {
                                if (info.TrainingDataType == TrainingDataType.Validation)
                                {
                                    SizCaDataTable work = new SizCaDataTable();
                                    work.FullFilePath = info.FileName;
                                    work.ReadFile(ref errMsg);

                                    if (savefile.Equals(""))
                                    {
                                        savefile = SizCaWorkSpace.CreateTempFileName();

                                        valiTable.Copy(work);
                                        valiTable.FullFilePath = savefile;
                                        valiTable.WriteFile();
                                    }
                                    else
                                    {
                                        valiTable.ReadFile(ref errMsg);
                                        var list = new List<SizCaDataTable>();
                                        list.Add(valiTable);
                                        list.Add(work);

                                        this.MergeData(list, ref savefile);

                                        valiTable.FullFilePath = savefile;
                                        valiTable.ReadFile(ref errMsg);
                                    }



                                }
                            }

                            {
                                // Predictions are parsed the same way as in the teacher branch.
                                var result = output.Data.GetColumnValue("ScoredLabel").Select(x => {
                                    double ret = double.NaN;
                                    try
                                    {
                                        ret = Convert.ToDouble(x);

                                    }
                                    catch
                                    {
                                        return ret;
                                    }

                                    return ret;
                                }).Where(x => !double.IsNaN(x));
                                {
                                    var answer = valiTable.GetColumnValue(ExLabel).Select(x => Convert.ToDouble(x));

                                    // Validation metrics come from the validation predictions
                                    // against the merged validation targets.
                                    SizCaResultRegression.ValidationRMSE = Function.RMSE(result.ToArray(), answer.ToArray());
                                    SizCaResultRegression.ValidationMAE = Function.MAE(result.ToArray(), answer.ToArray());
                                    SizCaResultRegression.ValidationR2 = Function.R2(result.ToArray(), answer.ToArray());
                                }
                            }



                        }

                    }
                }





            }



        }




        public override List<SizCaDataTable> AddLabel(IEnumerable<SizCaDataTable> src)
        {

           

            // Returns new tables written to new temporary files; the source tables are left
            // unchanged.
            var ret = new List<SizCaDataTable>();
            foreach(var d in src)
            {
                var work = new SizCaDataTable();
                // Copies the header and every row into a new table, so added columns never touch
                // the source.
                work.SetHeader(d.ColumnNames, true);

                _logger.WriteLog(Name, string.Format("Add ex column={0}, fileName={1}", ExLabel, d.FullFilePath));

                foreach (var rowvals in d.Rows)
                {
                    work.AddRowValues(rowvals);
                }

                // An index column is added only when IndexLabel is the default; for 3 rows it
                // holds 0, 1, 2.
                if(IndexLabel == DefineString.DEFAULT_INDEXLABEL)
                {
                    var indexs = new List<object>();
                    for (int index = 0; index < d.RowCnt; index++)
                    {

                        indexs.Add(index);

                    }
                    _logger.WriteLog(Name, string.Format("Add index column={0}, fileName={1}", IndexLabel, d.FullFilePath));
                    work.AddColumn(IndexLabel, indexs);

                }
                // Id, type and sampling rate are carried over, so PrepareAnalyze can key the copy
                // by the source Id.
                work.Id = d.Id;
                work.RawDataType = d.RawDataType;
                work.SamplingRate = d.SamplingRate;
                work.FullFilePath = SizCaWorkSpace.CreateTempFileName();

                work.WriteFile();

                ret.Add(work);
            }

            return ret;
        }



    }
}
