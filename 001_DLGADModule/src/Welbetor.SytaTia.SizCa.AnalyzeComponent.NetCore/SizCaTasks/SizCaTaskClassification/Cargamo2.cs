/*
 * Builds a classification component that standardizes the selected columns and then trains and
 * evaluates a model through the commands for CommandType.SVMTrainRBFGS1 and
 * CommandType.SVMEvaluate. PrepareAnalyze runs over the normal and abnormal tables only. It drops
 * outliers and the columns reported by GetSameCorColumn, then stores per-column averages and
 * population deviations in _stdcmd. Preprocess reuses those statistics to write a standardized
 * copy of every table, so PrepareAnalyze (or ImportModel) must run first. Train replaces _traincmd
 * and produces the model file that Evaluate, ExportModel and AnalyzeCancel then use. ExportModel
 * and ImportModel save and restore the state of both commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    /// <summary>
    /// サンプル
    /// </summary>
    public class Cargamo2 : SizCaTaskClassification
    {
        /// <summary>
        /// Shared state that holds the averages and deviations from PrepareAnalyze or ImportModel;
        /// Preprocess applies them to every table, and ExportModel writes them out.
        /// </summary>
        ProcCmd_Standardize _stdcmd;

        /// <summary>
        /// Train replaces this command on each call; its OutputFileName is the model file used by
        /// Evaluate and ExportModel.
        /// </summary>
        ProcCmd _traincmd;

        public Cargamo2(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            Id = new Guid("{09A1C5B7-F632-4364-97E6-56DBAD28074B}");
            Name = Resource.NetStandard.Resource.Name_Cargamo2;
            Type = ComponentType.Item;
            Description = "動物の説明をここに指定してください";
            CanExport = true;

            // Created here so cancel, export and import have a command object to work on before
            // Train first runs.
            _traincmd = new ProcCmd_SVMTrainRBFGS1();
            _stdcmd = new ProcCmd_Standardize();

            IsSelected = true;
        }

        public override void AnalyzeCancel()
        {
            // Cancels whichever command instance _traincmd currently holds, then lets the base
            // class cancel its own work.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        public override bool ExportModel(string path)
        {
            var rst = base.ExportModel(path);

            //statndardize
            if (_stdcmd.Average.Any())
            {
                var filepath = $"{path}{Path.DirectorySeparatorChar}{PREPROCINFOFILENAME}";
                _stdcmd.ExportProperty(filepath);
            }

            //train
            if (File.Exists(_traincmd.OutputFileName))
            {
                var dirpath = $"{path}{Path.DirectorySeparatorChar}{MODELDIRNAME}";
                _traincmd.ExportProperty(dirpath);
            }

            return rst;
        }

        public override bool ImportModel(string path)
        {
            var rst = base.ImportModel(path);

            //standardize
            var stdfilepath = $"{path}{Path.DirectorySeparatorChar}{PREPROCINFOFILENAME}";
            if (File.Exists(stdfilepath))
            {
                // The labels and workspace are set before ImportProperty so the restored command
                // uses this component's index and excluded columns.
                _stdcmd.IndexLabel = IndexLabel;
                _stdcmd.ExLabel = ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(stdfilepath);
            }

            //train
            var traindirpath = $"{path}{Path.DirectorySeparatorChar}{MODELDIRNAME}";
            if (Directory.Exists(traindirpath))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(traindirpath);
            }

            return rst;
        }

        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();

            // Statistics come only from normal and abnormal data; prediction tables play no part
            // in choosing columns or computing averages.
            var ds = TempDataList.Values.Where(
                x => x.RawDataType == RawDataTypes.normal
                || x.RawDataType == RawDataTypes.abnormal
                );

            // The tables are cut down to the current UsingColumns and cleared of outliers, then
            // merged into one temporary file and read back, so the correlation check covers all
            // rows together.
            var inputlist = RemoveColumn(ds, UsingColumns);
            var removelist = RemoveOutliers(inputlist);
            var ofile = "";
            removelist.MergeData(SizCaWorkSpace.WorkSpaceDir, ref ofile);
            SizCaDataTable data = new ();
            data.FullFilePath = ofile;
            string err = "";
            bool rst = data.ReadFile(ref err);

            var samecor = GetSameCorColumn(data, CorRate);
            // The columns reported by GetSameCorColumn for CorRate, plus the index and excluded
            // label columns, are removed from UsingColumns; the column names come from the first
            // table.
            var removecolumn = samecor.Concat(new string[] { IndexLabel, ExLabel });
            UsingColumns = removelist.FirstOrDefault().ColumnNames.Where(
                c => !removecolumn.Contains(c)).ToList();

            //TempFile delete
            if (File.Exists(ofile))
            {
                File.Delete(ofile);
            }

            // A second merge uses the reduced column set, so CalAvgStd sees every remaining row in
            // one table.
            var inputlist2 = RemoveColumn(removelist, UsingColumns);
            var ofile2 = "";
            inputlist2.MergeData(SizCaWorkSpace.WorkSpaceDir, ref ofile2);
            SizCaDataTable data2 = new();
            data2.FullFilePath = ofile2;
            err = "";
            rst = data2.ReadFile(ref err);
            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;
            _stdcmd.CalAvgStd(data2);
            // Logs pairs such as "A=1.5,B=2," each with a trailing comma; the same format is then
            // used for the population deviations.
            StringBuilder sb = new StringBuilder();
            foreach (var a in _stdcmd.Average)
            {
                sb.Append($"{a.Key}={a.Value},");
            }
            _logger.WriteLog(Name, sb.ToString());
            sb.Clear();
            foreach (var a in _stdcmd.Stdevp)
            {
                sb.Append($"{a.Key}={a.Value},");
            }
            _logger.WriteLog(Name, sb.ToString());

            //TempFile delete
            inputlist.ForEach(
                x =>
                {
                    if (File.Exists(x.FullFilePath))
                    {
                        File.Delete(x.FullFilePath);
                    }
                });
            removelist.ForEach(
                x =>
                {
                    if (File.Exists(x.FullFilePath))
                    {
                        File.Delete(x.FullFilePath);
                    }
                });
            inputlist2.ForEach(
                x =>
                {
                    if (File.Exists(x.FullFilePath))
                    {
                        File.Delete(x.FullFilePath);
                    }
                });


            if (File.Exists(ofile2))
            {
                File.Delete(ofile2);
            }
        }

        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // Columns are trimmed for every table, but outliers are removed only from normal and
            // abnormal data. Prediction tables are appended afterwards unchanged, so training
            // tables come first in the result.
            var inputlist = RemoveColumn(dataset, UsingColumns);
            var fileinfolist = new List<SizCaDataTable>();
            var removelist = RemoveOutliers(inputlist.Where(x =>
            x.RawDataType == RawDataTypes.normal
            || x.RawDataType == RawDataTypes.abnormal
            ));
            var predictionlist = inputlist.Where(
                x =>
                x.RawDataType == RawDataTypes.prediction);

            foreach (var l in removelist)
            {
                fileinfolist.Add(l);
            }

            foreach (var p in predictionlist)
            {
                fileinfolist.Add(p);
            }

            List<SizCaFileInfo> retlist = new();

            foreach (var info in fileinfolist)
            {
                // The single _stdcmd is reused, with its input and output paths overwritten on
                // each pass. Each call writes one new temporary CSV.
                _stdcmd.InputFileName = info.FullFilePath;
                _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                _stdcmd.DoWork(false);

                // The log line is written only for ids also present in InputDataList.
                if (InputDataList.ContainsKey(info.Id))
                {
                    _logger.WriteLog(Name, $"Standardize:{InputDataList[info.Id].FullFilePath}");
                }

                var retinfo = new SizCaFileInfo
                {
                    Id = info.Id,
                    RawDataType = info.RawDataType,
                    SamplingRate = info.SamplingRate,
                    FileName = _stdcmd.OutputFileName
                };

                retlist.Add(retinfo);

            }

            // The returned tables point at the standardized temporary files, not at the original
            // inputs.
            return retlist.CreateDataTable();
        }

        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // A fresh command is built on every run. TrainingRate is passed to the base Train,
            // which fills testlist through ref.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainRBFGS1, this);
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");
            List<SizCaFileInfo> testlist = new List<SizCaFileInfo>();
            var rst = Train(_traincmd, dataset, TrainingRate, ref testlist);

            _logger.WriteLog(Name, "Training Finish");

            if (rst != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> roclist = new List<SizCaFileInfo>();

            // If cancellation was requested, roclist stays empty, yet CalTrainRes is still called
            // with it.
            if (!_cts.IsCancellationRequested)
            {
                roclist = Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, testlist);
            }

            _logger.WriteLog(Name, "Caluculate Rank");

            Func<OutputOperator> outop = () => new SVMOutput();
            CalTrainRes(roclist, outop);

            // The evaluation outputs and test files are deleted only after CalTrainRes has used
            // them.
            foreach (var d in roclist)
            {
                if (File.Exists(d.FileName))
                {
                    File.Delete(d.FileName);
                }
            }

            foreach (var t in testlist)
            {
                if (File.Exists(t.FileName))
                {
                    File.Delete(t.FileName);
                }
            }
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Uses the model file from the last Train or import; the results are processed in Id
            // order.
            List<SizCaFileInfo> rets = Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);
            List<SizCaDataTable> res = new();
            foreach (var r in rets.OrderBy(x => x.Id))
            {
                var output = new SVMOutput();
                output.FileName = r.FileName;
                // Each raw output is read, rewritten as a new temporary CSV table and then
                // deleted; the caller receives only the CSV tables.
                output.Read();
                SizCaDataTable retdt = new SizCaDataTable();
                retdt.SetData(output.Data);
                retdt.RawDataType = r.RawDataType;
                retdt.Id = r.Id;
                retdt.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                retdt.WriteFile();
                res.Add(retdt);

                if (File.Exists(output.FileName))
                {
                    File.Delete(output.FileName);
                }
            }

            return res;
        }
    }
}
