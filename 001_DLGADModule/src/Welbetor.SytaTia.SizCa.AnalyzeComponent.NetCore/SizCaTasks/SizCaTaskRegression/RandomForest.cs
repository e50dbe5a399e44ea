/*
 * Builds a random forest regression model with no standardization step. Preprocess only drops the
 * columns not in UsingColumns and passes the remaining files on unchanged. Train gets a random
 * forest command from the factory, trains into a temporary .sav file, scores the training data
 * through RF_Output, computes ranks, deletes temp files and computes model factors. Evaluate runs
 * the random forest evaluation on that .sav file and copies each result into a new CSV-backed
 * table. Export, import and PrepareAnalyze only call the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskRegression
{
    public class RandomForest : SizCaTaskRegression
    {
        private ProcCmd_Standardize _stdcmd;
        /// <summary>
        /// Typed as the base command so the field can hold the factory result cast in Train.
        /// </summary>
        private ProcCmd _traincmd;

        /// <summary>
        /// RandomForest
        /// </summary>
        public RandomForest(bool isDllExecute)
            : base(isDllExecute)
        {
            Id = new Guid("D58CD498-1B10-455E-871C-A13B6BDA08F2");
            Name = "レッサーパンダ";
            Type = ComponentType.Item;
            Description = "RandomForest";
            CanExport = true;

            // Train replaces this instance; before that, AnalyzeCancel cancels this one.
            _traincmd = new ProcCmd_RFTrain();
            _stdcmd = new ProcCmd_Standardize();

            IsSelected = true;
        }

        public string ModelPathName
        {
            get;
            set;
        }

        /// <summary>
        /// Cancel
        /// </summary>
        public override void AnalyzeCancel()
        {
            // Cancels the training command first, then the base cancellation.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        /// <summary>
        /// Export
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool ExportModel(string path)
        {
            return base.ExportModel(path);
        }

        /// <summary>
        /// Import
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool ImportModel(string path)
        {
            return base.ImportModel(path);
        }

        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();
        }

        /// <summary>
        /// Preprocessing
        /// </summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            List<SizCaDataTable> datalistremoved = RemoveColumn(dataset, UsingColumns);
            List<SizCaFileInfo> filelist = new List<SizCaFileInfo>();
            foreach (SizCaDataTable data in datalistremoved)
            {
                SizCaFileInfo fi = new SizCaFileInfo();
                fi.Id = data.Id;
                fi.RawDataType = data.RawDataType;
                fi.SamplingRate = data.SamplingRate;
                // The file is the column-filtered table's own file, not a scaled copy.
                fi.FileName = data.FullFilePath;
                filelist.Add(fi);
            }
            return filelist.CreateDataTable();
        }

        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // A fresh command replaces the constructor's, so OutputFileName below belongs to this
            // training run.
            _traincmd = (CommandFactory.CreateTrainCommand(CommandType.RandomForestTrain, this)
                as ProcCmd_RFTrain);

            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".sav");

            List<SizCaFileInfo> datasetFileList = new List<SizCaFileInfo>();

            // Fills datasetFileList with the training files used, which the cleanup below and
            // CalModelFactor then use.
            var ret = Train(_traincmd, dataset, TrainingRate, ref datasetFileList);

            _logger.WriteLog(Name, "Training Finish");

            if (ret != ReturnCode.Success)
            {
                // A failed training run throws before evaluation and temp cleanup.
                throw new Exception("unable to make model");
            }

            //Evaluate with Training Data
            List<SizCaFileInfo> evaluatedFileList = new List<SizCaFileInfo>();
            // If cancelled, evaluation is skipped and CalTrainRes gets an empty list.
            if (!_cts.IsCancellationRequested)
            {
                evaluatedFileList = base.Evaluate4Train(_traincmd.OutputFileName, CommandType.RandomForestEvaluate, datasetFileList);
            }

            //Rank Calculate
            _logger.WriteLog(Name, "Caluculate Rank");
            // CalTrainRes creates an RF_Output reader per result file through this factory.
            Func<OutputOperator> createOutputOperator = () => { return new RF_Output(); };
            CalTrainRes(evaluatedFileList, datasetFileList, createOutputOperator);

            //Temporary file cleanup
            foreach (var item in evaluatedFileList) { if (File.Exists(item.FileName)) { File.Delete(item.FileName); } }
            // Deletes the temp files before CalModelFactor gets datasetFileList by ref.
            foreach (var item in datasetFileList) { if (File.Exists(item.FileName)) { File.Delete(item.FileName); } }

            CalModelFactor(dataset, TrainingRate, ref datasetFileList);
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Uses the .sav model from Train; the results are sorted by Id, so the output tables
            // follow input Id order.
            List<SizCaFileInfo> tempfilelist = Evaluate(_traincmd.OutputFileName, CommandType.RandomForestEvaluate, filelist);
            List<SizCaDataTable> datalist = new List<SizCaDataTable>();
            foreach (var item in tempfilelist.OrderBy(x => x.Id))
            {
                var output = new RF_Output();
                output.FileName = item.FileName;
                output.Read();

                SizCaDataTable data = new SizCaDataTable();
                data.SetData(output.Data);
                data.RawDataType = item.RawDataType;
                data.Id = item.Id;

                // Each result gets its own temporary CSV before its evaluation file is deleted.
                data.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                data.WriteFile();
                datalist.Add(data);

                if (File.Exists(output.FileName))
                {
                    File.Delete(output.FileName);
                }
            }
            return datalist;
        }

        [Obsolete]
        public override void CalculateRank()
        {
            // Ranking is done in Train, so this always throws.
            throw new NotSupportedException();
        }
    }
}
