/*
 * Prepares, preprocesses, trains and evaluates a classification component whose model is made of
 * two sets of standardization statistics, an alignment reference file and an SVM training command.
 * PrepareAnalyze picks the columns to keep from the normal and abnormal inputs and fills _stdcmd1
 * from them. It then aligns every file against the reference and fills _stdcmd2 from the averaged
 * aligned data. Preprocess replays the same chain on any dataset: filter columns, standardize with
 * _stdcmd1, align, convert back, average per raw-data type, then standardize with _stdcmd2.
 * PrepareAnalyze or ImportModel must run before Preprocess, and Train or ImportModel before
 * Evaluate; intermediate files are deleted after each stage.
 */
using System.Linq;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    public class Giraffe : SizCaTaskClassification
    {

        /// <summary>
        /// Statistics from the column-filtered normal and abnormal files; used to standardize
        /// before alignment and, through CalConvertStd2Value, to turn aligned data back into
        /// original units.
        /// </summary>
        private ProcCmd_Standardize _stdcmd1;
        /// <summary>
        /// Statistics from the single averaged file built at the end of PrepareAnalyze; Preprocess
        /// applies them as its last step.
        /// </summary>
        private ProcCmd_Standardize _stdcmd2;
        /// <summary>
        /// Path of the standardized normal file that every ProcCmd_DataAlign uses as
        /// StandardFileName; null until PrepareAnalyze or ImportModel sets it, and ExportModel
        /// skips the copy while it is null.
        /// </summary>
        private string? _dataalignstandardfileName;
        /// <summary>
        /// Train replaces this instance with the factory command, so ImportModel loads into the
        /// constructor's instance only if Train has not run.
        /// </summary>
        private ProcCmd _traincmd;
        /// <summary>
        /// ExportModel writes these names and ImportModel looks for the same ones, so renaming any
        /// of them stops older exports from loading.
        /// </summary>
        const string DATAALIGNSTDFILENAME = "DataAlignStd.csv";
        const string DATASTDFILENAME = "DataStd.csv";
        const string DATAALIGNSRCFILENAME = "DataAlignSrc.csv";

        public Giraffe(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum) 
        {
            Id = Guid.Parse("{4ECDBC87-411B-4712-93F1-61853F134F49}");
            Name = Resource.NetStandard.Resource.Name_Giraffe;
            Type = ComponentType.Item;
            Description = "動物の説明をここに指定してください";
            CanExport = true;

            // Empty commands are created here so that export, import and cancel can reach them
            // before any analysis has run.
            _stdcmd1 = new ProcCmd_Standardize();
            _stdcmd2 = new ProcCmd_Standardize();
            _traincmd = new ProcCmd_SVMTrainRBFGS1();
            _dataalignstandardfileName = null;

            IsSelected = true;
        }

        public override void AnalyzeCancel()
        {
            // The training command is cancelled before the base cancel runs.
            _traincmd.CancelWork();

            base.AnalyzeCancel();
        }

        public override bool ExportModel(string path)
        {
            // Only the base result is returned; the extra files below do not change it.
            bool ret = base.ExportModel(path);


            // Statistics are written only when Average holds values, that is after PrepareAnalyze
            // or an import filled them.
            if(_stdcmd1.Average.Any())
            {
                string filepath = path + Path.DirectorySeparatorChar + DATAALIGNSTDFILENAME;
                _stdcmd1.ExportProperty(filepath);
            }

            if(_stdcmd2.Average.Any())
            {
                string filepath = path + Path.DirectorySeparatorChar + DATASTDFILENAME;
                _stdcmd2.ExportProperty(filepath);
            }

            if (_dataalignstandardfileName != null)
            {
                string filepath = path + Path.DirectorySeparatorChar + DATAALIGNSRCFILENAME;
                // Copy errors are swallowed, so a missing reference file leaves the export without
                // it and still returns the base result.
                try
                {
                    File.Copy(_dataalignstandardfileName, filepath, true);
                }
                catch { }
            }

            // The model directory is written only when the training output file exists.
            if(File.Exists(_traincmd.OutputFileName))
            {
                string dir = path + Path.DirectorySeparatorChar + MODELDIRNAME;
                _traincmd.ExportProperty(dir);
            }


            return ret;
        }

        public override bool ImportModel(string path)
        {
            bool ret = base.ImportModel(path);

            string filepath = path + Path.DirectorySeparatorChar + DATAALIGNSTDFILENAME;
            // Each piece is optional; a missing file leaves the current state of that part
            // unchanged.
            if(File.Exists(filepath))
            {
                // Labels and workspace are set before ImportProperty so the imported state matches
                // this component's columns.
                _stdcmd1.IndexLabel = IndexLabel;
                _stdcmd1.ExLabel = ExLabel;
                _stdcmd1.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd1.ImportProperty(filepath);
            }

            filepath = path + Path.DirectorySeparatorChar + DATASTDFILENAME;
            if (File.Exists(filepath))
            {
                _stdcmd2.IndexLabel = IndexLabel;
                _stdcmd2.ExLabel = ExLabel;
                _stdcmd2.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd2.ImportProperty(filepath);
            }

            filepath = path + Path.DirectorySeparatorChar + DATAALIGNSRCFILENAME;
            if(File.Exists(filepath))
            {
                // The reference is copied into the workspace under a new GUID name, so later
                // alignment does not depend on the import folder.
                _dataalignstandardfileName = SizCaWorkSpace.WorkSpaceDir + Guid.NewGuid().ToString() + ".csv";
                try
                {
                    File.Copy(filepath, _dataalignstandardfileName, true);
                }
                catch { }
            }

            filepath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
            if(Directory.Exists(filepath))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(filepath);
            }

            return ret;
        }

        public override void PrepareAnalyze()
        {
            _logger.WriteLog(Name, "Call PrepareAnalyze()");
            // A fresh token source per run keeps an earlier cancellation from stopping this one.
            _cts = new CancellationTokenSource();
            _status = SizCaAnalyzeStatus.NotExecute;

            // TempDataList is filled from InputDataList only when it is empty; existing entries
            // are reused.
            if (!TempDataList.Any())
            {
                foreach (var x in AddLabel(InputDataList.Values))
                    TempDataList.Add(x.Id, x);
            }

            // Only normal and abnormal data feed the statistics; prediction data is left out.
            var targetList = TempDataList.Values.Where(x => x.RawDataType is RawDataTypes.normal or RawDataTypes.abnormal);

            // The exclusion list is shared across files, so a column dropped for any one file is
            // dropped for all. For example, if file 1 drops B and file 2 drops C, only A stays
            // from A, B, C.
            List<string> excludeColumns = new List<string> { IndexLabel, ExLabel };
            foreach (var file in targetList)
            {
                var file_l = new List<SizCaDataTable> { file };
                foreach (var p in GetCertainColumn(file_l))
                {
                    if (!excludeColumns.Contains(p))
                        excludeColumns.Add(p);
                }

                var remainColumns = file.ColumnNames.Where(c => !excludeColumns.Contains(c)).ToList();
                var removedColumnFile = RemoveColumn(file, remainColumns);

                // It starts as UnknownError, so the correlation step runs only if RemoveOutliers
                // reports Success.
                ReturnCode ret = ReturnCode.UnknownError;
                var extractFile = RemoveOutliers(removedColumnFile, ref ret);

                if (ret == ReturnCode.Success)
                {
                    // Columns that GetSameCorColumn returns for the outlier-filtered file under
                    // CorRate are added to the exclusions.
                    var l = GetSameCorColumn(extractFile, CorRate);
                    foreach (var p in l)
                    {
                        if (!excludeColumns.Contains(p))
                            excludeColumns.Add(p);
                    }

                    if (File.Exists(extractFile.FullFilePath)) File.Delete(extractFile.FullFilePath);
                }

                // The column-filtered copy is temporary and is removed whether or not outlier
                // removal succeeded.
                if (File.Exists(removedColumnFile.FullFilePath)) File.Delete(removedColumnFile.FullFilePath);
            }


            // The kept columns are taken from the first table in TempDataList minus every
            // exclusion.
            UsingColumns = TempDataList.Values.FirstOrDefault()!.ColumnNames.Where(c => !excludeColumns.Contains(c)).ToList();

            var removedColFiles = RemoveColumn(targetList, UsingColumns);

            // CalAvgStd fills _stdcmd1 through the ref argument before it is used to standardize.
            CalAvgStd(removedColFiles, ref _stdcmd1);

            var standardizedFiles = CalStandardize(removedColFiles, _stdcmd1);
            removedColFiles.ForEach(x => { if (File.Exists(x.FullFilePath)) File.Delete(x.FullFilePath); });

            // A cancel ends the run before a reference file is chosen.
            if (_cts.IsCancellationRequested) return;

            // The first standardized normal file becomes the alignment reference; any error while
            // copying it is swallowed.
            _dataalignstandardfileName = SizCaWorkSpace.CreateTempFileName(".csv");
            try
            {
                File.Copy(standardizedFiles.FirstOrDefault(x => x.RawDataType == RawDataTypes.normal)!.FullFilePath,
                                _dataalignstandardfileName);
            }
            catch 
            {
            }

            List<SizCaFileInfo> alignedfilenames = new List<SizCaFileInfo>();            
            object syncobj = new object();
            // Files are aligned in parallel, so results are added under a lock and arrive in no
            // fixed order; the OrderBy on Id below restores a stable order.
            standardizedFiles.AsParallel().ForAll(f =>
            {
                // Once cancelled, the remaining iterations do nothing.
                if (_cts.IsCancellationRequested)
                    return;

                ProcCmd_DataAlign cmd = new ProcCmd_DataAlign();
                cmd.InputFileName = f.FullFilePath;
                cmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                cmd.IndexLabel = IndexLabel;
                cmd.ExLabel = ExLabel;
                cmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                cmd.StandardFileName = _dataalignstandardfileName;
                cmd.DoWork(IsDllExecute);
                CallbackStatus(UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, $"data aligned {f.FullFilePath}"));

                SizCaFileInfo info = new SizCaFileInfo() { FileName = cmd.OutputFileName, Id = f.Id, RawDataType = f.RawDataType, SamplingRate = f.SamplingRate };
                lock (syncobj) {alignedfilenames.Add(info);}
            });
            standardizedFiles.ForEach(x => { if (File.Exists(x.FullFilePath)) File.Delete(x.FullFilePath); });
            if (_cts.IsCancellationRequested) return;


            // Aligned data is converted back from standardized form with the same _stdcmd1
            // statistics.
            var alignedrawfiles = CalConvertStd2Value(alignedfilenames.OrderBy(f => f.Id).CreateDataTable(), _stdcmd1);
            alignedfilenames.ForEach(x => { if (File.Exists(x.FileName)) File.Delete(x.FileName); });

            // Normal and abnormal aligned files are averaged together into one output, and its
            // statistics become _stdcmd2.
            ProcCmd_AvgVar avgvarcmd = new ProcCmd_AvgVar();
            avgvarcmd.IndexLabel = IndexLabel;
            avgvarcmd.ExLabel = ExLabel;
            avgvarcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
            avgvarcmd.InputFileNames = alignedrawfiles.Select(x => x.FullFilePath).ToList();
            avgvarcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
            avgvarcmd.DoWork(IsDllExecute);

            SizCaDataTable avgvarfile = new SizCaDataTable();
            avgvarfile.FullFilePath = avgvarcmd.OutputFileName;
            string err = "";
            // Any read error text placed in err is not checked.
            avgvarfile.ReadFile(ref err);

            alignedrawfiles.ForEach(x => { if (File.Exists(x.FullFilePath)) File.Delete(x.FullFilePath); });

            CalAvgStd(new List<SizCaDataTable> { avgvarfile }, ref _stdcmd2);

            if (File.Exists(avgvarfile.FullFilePath)) File.Delete(avgvarfile.FullFilePath);
        }

        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // UsingColumns from PrepareAnalyze or import decides the columns, so training and
            // prediction data keep the same layout.
            var excludedfiles = RemoveColumn(dataset, UsingColumns);
            var standardizedFiles = CalStandardize(excludedfiles, _stdcmd1);

            List<SizCaFileInfo> alignedfilenames = new List<SizCaFileInfo>();
            object syncobj = new object();

            // Same alignment as in PrepareAnalyze, but without cancellation checks.
            standardizedFiles.AsParallel().ForAll(f =>
            {
                ProcCmd_DataAlign cmd = new ProcCmd_DataAlign();
                cmd.InputFileName = f.FullFilePath;
                cmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                cmd.IndexLabel = IndexLabel;
                cmd.ExLabel = ExLabel;
                cmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                cmd.StandardFileName = _dataalignstandardfileName;
                cmd.DoWork(IsDllExecute);
                CallbackStatus(UpdateEvt, CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, $"data aligned {f.FullFilePath}"));

                SizCaFileInfo info = new SizCaFileInfo() { FileName = cmd.OutputFileName, Id = f.Id, RawDataType = f.RawDataType, SamplingRate = f.SamplingRate };
                lock (syncobj) { alignedfilenames.Add(info); }
            });
            standardizedFiles.ForEach(x => { if (File.Exists(x.FullFilePath)) File.Delete(x.FullFilePath); });

            var alignedrawfiles = CalConvertStd2Value(alignedfilenames.OrderBy(f => f.Id).CreateDataTable(), _stdcmd1);
            alignedfilenames.ForEach(x => { if (File.Exists(x.FileName)) File.Delete(x.FileName); });


            List<SizCaFileInfo> preprocessedfileInfo = new List<SizCaFileInfo>();

            // One averaged table is built per raw-data type that has files, with a new Id and
            // SamplingRate 1.0. For example, 4 normal and 2 prediction files give 2 tables.
            foreach (var raw in new List<RawDataTypes> { RawDataTypes.normal, RawDataTypes.abnormal, RawDataTypes.prediction })
            {
                var filePaths = alignedrawfiles.Where(x => x.RawDataType == raw).Select(x => x.FullFilePath).ToList();
                if (filePaths.Any() == false) continue;

                ProcCmd_AvgVar avgvarcmd = new ProcCmd_AvgVar();

                avgvarcmd.IndexLabel = IndexLabel;
                avgvarcmd.ExLabel = ExLabel;
                avgvarcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                avgvarcmd.InputFileNames = filePaths;
                avgvarcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                avgvarcmd.DoWork(IsDllExecute);

                preprocessedfileInfo.Add(new SizCaFileInfo() { FileName = avgvarcmd.OutputFileName, Id = IdGenerator.GetInstance().GetId(), RawDataType = raw, SamplingRate = 1.0 });
            }

            alignedrawfiles.ForEach(x => { if (File.Exists(x.FullFilePath)) File.Delete(x.FullFilePath); });

            var avgvarfiles = preprocessedfileInfo.CreateDataTable();

            // The averaged tables are standardized with _stdcmd2 and returned; the unstandardized
            // averages are deleted.
            var standardfiles = CalStandardize(avgvarfiles, _stdcmd2);

            preprocessedfileInfo.ForEach(x => { if (File.Exists(x.FileName)) File.Delete(x.FileName); });

            return standardfiles;
        }

        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // The new command replaces _traincmd, so later ExportModel and Evaluate use this
            // model.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainRBFGS1, this);
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

            List<SizCaFileInfo> evaluateFiles = new List<SizCaFileInfo>();
            // Train fills evaluateFiles through ref; any result other than Success throws.
            var ret = Train(_traincmd, dataset, TrainingRate, ref evaluateFiles);
            _logger.WriteLog(Name, $"Training Finish");
            if (ret != ReturnCode.Success) throw new Exception("unable to make model");

            List<SizCaFileInfo> trainresults = new List<SizCaFileInfo>();
            // After a cancel, evaluation is skipped and CalTrainRes receives an empty list.
            if (_cts.IsCancellationRequested == false)
            {
                trainresults = Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, evaluateFiles);                
            }

            _logger.WriteLog(Name, $"Caluculate Rank");
            Func<OutputOperator> outop = () => { return new SVMOutput(); };
            CalTrainRes(trainresults, outop);

            // Evaluation outputs and the evaluation inputs are temporary and are removed after
            // ranking.
            foreach (var x in trainresults)
                if (File.Exists(x.FileName)) File.Delete(x.FileName);

            foreach (var x in evaluateFiles)
                if (File.Exists(x.FileName)) File.Delete(x.FileName);
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // The model comes from _traincmd.OutputFileName, so Train or ImportModel must have set
            // it first.
            var evfiles = Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);

            List<SizCaDataTable> res = new List<SizCaDataTable>();

            // Results are processed in Id order, so the returned list is sorted by Id.
            foreach (var f in from x in evfiles orderby x.Id select x)
            {
                SVMOutput output = new SVMOutput();
                output.FileName = f.FileName;
                // Each SVM output is read and copied into a new CSV table that keeps its
                // RawDataType and Id; the raw output file is then deleted.
                output.Read();

                SizCaDataTable d = new SizCaDataTable();
                d.SetData(output.Data);
                d.RawDataType = f.RawDataType;
                d.Id = f.Id;
                d.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                d.WriteFile();

                res.Add(d);

                if (File.Exists(output.FileName)) File.Delete(output.FileName);
            }

            return res;
        }
    }
}
