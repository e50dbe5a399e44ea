/*
 * Trains and applies a one-class SVM on standardized sensor tables. PrepareAnalyze merges the
 * normal and abnormal tables and stores each column's mean and population standard deviation in
 * the standardize command. Both Preprocess overloads then scale data with those stored values, and
 * Train fits the model and ranks its own training output. Evaluate, ExportModel, ImportModel and
 * Dispose all use the model file named by the train command's OutputFileName. PrepareAnalyze
 * therefore has to run before Preprocess, and Train or ImportModel before Evaluate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    public class Beetle2 : SizCaTaskClassification
    {

        /// <summary>
        /// Holds the averages and standard deviations from PrepareAnalyze or ImportModel, and both
        /// Preprocess overloads reuse them.
        /// </summary>
        private ProcCmd_Standardize _stdcmd;
        /// <summary>
        /// Created in the constructor so that cancel, export, import and Dispose have an object
        /// before Train runs; Train replaces it with the command from CommandFactory.
        /// </summary>
        private ProcCmd _traincmd;
        public Beetle2(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            // id of your task
            Id = new Guid("9D54272E-AB62-44B6-A915-BBE941B1948C");
            // set Name of your task
            Name = Resource.NetStandard.Resource.Name_Rhinocerosbeetle;//lang
            Type = ComponentType.Item;
            Description = "新しい動物名が必要です";
            CanExport = true;

            _traincmd = new ProcCmd_OneClassSVMTrain();
            _stdcmd = new ProcCmd_Standardize();
            // Selected candidate of item task
            IsSelected = true;
        }

        #region Abstracted Method
        /// <summary>
        /// CanAnalyze
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override bool CanAnalyze(ref string msg)
        {
            // At least one normal table is required; abnormal tables are not checked here.
            if (InputDataList.Any(x => x.Value.RawDataType == RawDataTypes.normal))
            {
                var normal_files = InputDataList.Where(x => x.Value.RawDataType == RawDataTypes.normal);
                var cnt = normal_files.Count();
                for (int i = 0; i < cnt; i++)
                {
                    // m starts at i, so each normal table is compared with itself and with every
                    // later one. For three tables the pairs are (0,0), (0,1), (0,2), (1,1), (1,2),
                    // (2,2).
                    for (int j = normal_files.Count(), m = i; m < j; m++)
                    {
                        // all normal column order  and elements  is same
                        if (!normal_files.ElementAt(i).Value.ColumnNames.ToArray().IsMatchColNames(normal_files.ElementAt(m).Value.ColumnNames.ToArray()))
                        {
                            // The message names both tables of the first mismatching pair, so the
                            // user can see which two files differ.
                            msg = string.Format("{0}: {1}{2}{3}{4}", Resource.NetStandard.Resource.Msg_DifferentColumn,
                                            Environment.NewLine, normal_files.ElementAt(i).Value.FullFilePath,
                                            Environment.NewLine, normal_files.ElementAt(m).Value.FullFilePath);
                            return false;
                        }
                    }
                }

                // Runs only after every column check passes, so a column mismatch is reported
                // before an empty file.
                if (normal_files.Any(x => x.Value.RowCnt == 0))
                {
                    //not have data -> break and warning
                    msg = string.Format("{0}: {1}{2}", Resource.NetStandard.Resource.Msg_NotHaveData, Environment.NewLine,
                                        normal_files.FirstOrDefault(x => x.Value.RowCnt == 0).Value.FullFilePath);
                    return false;
                }
            }
            else
            {
                //msgbox -> not have normal file
                msg = Resource.NetStandard.Resource.Msg_NotHaveOKData;
                return false;
            }
            return true;
        }

        public override void AnalyzeCancel()
        {
            // Stops the training command first, then lets the base class cancel its own work.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }
        //model param 
        public override bool ExportModel(string path)
        {
            var ret = base.ExportModel(path);
            // Average has entries only after PrepareAnalyze or an import, so an untrained task
            // exports no preprocessing file.
            if (_stdcmd.Average.Any())
            {
                var fn = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
                _stdcmd.ExportProperty(fn);
            }

            // The model is written only when its file already exists on disk, which means Train or
            // ImportModel has produced it.
            if (File.Exists(_traincmd.OutputFileName))
            {
                var filepath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
                _traincmd.ExportProperty(filepath);
            }

            return ret;

        }

        public override bool ImportModel(string path)
        {
            var ret = base.ImportModel(path);

            // Each part of the import is optional; a missing preprocessing file or model folder is
            // skipped, and the base result is still returned.
            var prepfilepath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            if (File.Exists(prepfilepath))
            {
                // Labels and workspace are set before ImportProperty so that the loaded settings
                // are bound to this task's context.
                _stdcmd.IndexLabel = IndexLabel;
                _stdcmd.ExLabel = ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(prepfilepath);
            }

            var filepath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
            if (Directory.Exists(filepath))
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
            //observe cancel event
            _cts = new CancellationTokenSource();

            _status = SizCaAnalyzeStatus.NotExecute;
            // 1. Filtering the operation columns with selected in user control.
            var tempdata = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);
            // The columns of the first normal or abnormal table become UsingColumns, which
            // Preprocess later applies to every dataset.
            UsingColumns = tempdata.FirstOrDefault().ColumnNames;
            //remove colmn 
            var files = RemoveColumn(tempdata, UsingColumns);
            // Cancellation is checked only here, before the merge and the statistics.
            if (_cts.IsCancellationRequested)
            {
                return;
            }
            // y=(x-mean)/stdev
            _logger.WriteLog(Name, "Standardize Start");
            var mergepath = string.Empty;
            // Merging into one file makes the mean and standard deviation come from all rows of
            // all files together, not from each file on its own.
            files.MergeData(SizCaWorkSpace.WorkSpaceDir, ref mergepath);
            var data = new SizCaDataTable
            {
                FullFilePath = mergepath,
            };
            var msg = string.Empty;
            data.ReadFile(ref msg);
            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;
            _stdcmd.CalAvgStd(data);

            var sb = new StringBuilder();
            // ToList forces the Select to run, so each pair is appended, giving a log line such as
            // "A=1.5,B=2,".
            _stdcmd.Average.Select(a => sb.Append($"{a.Key}={a.Value},")).ToList();
            _logger.WriteLog(Name, sb.ToString());
            sb.Clear();
            _stdcmd.Stdevp.Select(a => sb.Append($"{a.Key}={a.Value},")).ToList();
            _logger.WriteLog(Name, sb.ToString());

            // Only the statistics in _stdcmd remain; the merged file and the column-filtered
            // intermediate files are deleted.
            if (File.Exists(mergepath))
            {
                File.Delete(mergepath);
            }
            files.ForEach(x =>
            {
                if (File.Exists(x.FullFilePath))
                {
                    File.Delete(x.FullFilePath);
                }
            });
        }

        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // 1. Filtering the operation file selected and operation columns with selected in user control.
            var files = RemoveColumn(dataset, UsingColumns);
            var flist = new List<SizCaFileInfo>();
            foreach (var file in files)
            {
                // The same command is reused for every file, so its input and output names are
                // reset on each pass.
                _stdcmd.InputFileName = file.FullFilePath;
                _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                _stdcmd.DoWork(false);

                if (InputDataList.ContainsKey(file.Id))
                {
                    _logger.WriteLog(Name, $"Standardize:{InputDataList[file.Id].FullFilePath}");
                }
                // Id, RawDataType and SamplingRate are carried over so that the standardized file
                // can be matched back to its source.
                flist.Add(new SizCaFileInfo
                {
                    Id = file.Id,
                    RawDataType = file.RawDataType,
                    SamplingRate = file.SamplingRate,
                    FileName = _stdcmd.OutputFileName,
                });
            }
            return flist.CreateDataTable();
        }

        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {

            // nu values: index 0 gives 0.01 and indices 1 to 9 give 0.05, 0.10, … 0.45. gamma
            // values: 0.00001 times 10^i for i from 0 to 5, which is 0.00001 up to 1.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVM1class, this);
            (_traincmd as ProcCmd_OneClassSVMTrain).NuList = Enumerable.Range(0, 10).Select(i => i == 0 ? 0.01 : Math.Round((0.05 + (i - 1) * 0.05), 3)).ToArray();
            (_traincmd as ProcCmd_OneClassSVMTrain).GammaList = Enumerable.Range(0, 6).Select(i => Math.Round((0.00001) * Math.Pow(10.0, (double)i), 5)).ToArray();
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");
            var traindataset = new List<SizCaFileInfo>();
            //traindataset -> training set
            var iret = Train(_traincmd, dataset, TrainingRate, ref traindataset);
            _logger.WriteLog(Name, "Training Finish");
            if (iret != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> evalset = new List<SizCaFileInfo>();
            // If the run is cancelled, evalset stays empty and CalTrainRes is given an empty list.
            if (!_cts.IsCancellationRequested)
            {
                evalset = Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, traindataset);
            }

            _logger.WriteLog(Name, "Caluculate Rank");
            // The factory tells CalTrainRes to read each evaluation file as SVM output.
            Func<OutputOperator> func = () => new SVMOutput();
            CalTrainRes(evalset, func);
            // After ranking, both the evaluation outputs and the training files are temporary, so
            // they are deleted.
            foreach (var item in evalset)
            {
                if (File.Exists(item.FileName))
                {
                    File.Delete(item.FileName);
                }
            }
            foreach (var file in traindataset)
            {
                if (File.Exists(file.FileName))
                {
                    File.Delete(file.FileName);
                }
            }
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // The model file from Train or ImportModel is applied to each table.
            var flist = Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);
            var dlist = new List<SizCaDataTable>();
            // Results are ordered by Id. Each SVM output is rewritten as a workspace CSV table
            // with the source Id and RawDataType, and the raw output file is then removed.
            foreach (var item in flist.OrderBy(x => x.Id))
            {
                var oput = new SVMOutput
                {
                    FileName = item.FileName,
                };
                oput.Read();
                var data = new SizCaDataTable();
                data.SetData(oput.Data);
                data.RawDataType = item.RawDataType;
                data.Id = item.Id;
                data.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                data.WriteFile();
                dlist.Add(data);
                if (File.Exists(oput.FileName))
                {
                    File.Delete(oput.FileName);
                }

            }
            return dlist;
        }

        public override SizCaDataTable Preprocess(SizCaDataTable dataset)
        {
            // Uses the statistics already stored in _stdcmd; nothing is recalculated for a single
            // table.
            return _stdcmd.Exec(dataset);
        }

        public override SizCaDataTable Evaluate(SizCaDataTable dataset)
        {
            return Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, dataset);
        }

        public override void Dispose()
        {
            base.Dispose();
            var fn = Path.GetFileNameWithoutExtension(_traincmd.OutputFileName);
            var dir = Path.GetDirectoryName(_traincmd.OutputFileName);
            try
            {
                // Matches every file next to the model that shares its base name, with any
                // extension; for example, a model "abc.xml" gives "abc.*".
                var paths = Directory.EnumerateFiles(dir, $"{fn}.*", SearchOption.TopDirectoryOnly);
                if (paths != null || paths.Any())
                {
                    foreach (var path in paths)
                    {
                        File.Delete(path);
                    }
                }
            }
            catch (Exception)
            {

            }

        }
        #endregion
    }
}
