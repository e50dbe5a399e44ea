/*
 * Three classification components that each pair one preprocessing step with an SVM training
 * command. Koala standardizes every table with a mean and deviation taken from that same table.
 * Morumoto fits one mean and deviation in PrepareAnalyze over the merged normal and abnormal data,
 * and Nishikiebi fits one max and min the same way; each then reuses those values on every table
 * in Preprocess. The expected order is PrepareAnalyze, Preprocess, Train, then Evaluate: Train
 * leaves the model in a temp .xml that Evaluate and ExportModel read through the _traincmd field.
 * ImportModel restores the same fields from an export folder, so a loaded model can be evaluated
 * without retraining.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using MathNet.Numerics.LinearAlgebra;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    #region 晒し動物
    /// <summary>
    /// SizCaTaskClassification Koala (SVMTrainRBFGS1)
    /// </summary>
    public class Koala : SizCaTaskClassification // SVMTrainRBFGS1
    {
        /// <summary>
        /// Training command shared by cancel, export, import and evaluation. The instance made in
        /// the constructor is used until Train replaces it with one from CommandFactory, and
        /// Evaluate passes its OutputFileName as the model file.
        /// </summary>
        private ProcCmd _traincmd;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Koala(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            // Fixed GUID that tells this component apart from the other two classes in this file,
            // each of which sets its own.
            this.Id = new Guid("{637612D8-DF9A-42DA-9467-4F04F63676E0}");
            this.Name = Resource.NetStandard.Resource.Name_Koala;
            this.Type = ComponentType.Item;
            this.Description = "新しい動物名が必要です";
            this.CanExport = true;
            // Same command type that Train later asks the factory for, so cancel and import work
            // on a matching command before any training has run.
            this._traincmd = new ProcCmd_SVMTrainRBFGS1();
            this.IsSelected = false;
        }
        #region ワーク中止
        /// <summary>
        /// 解析処理を中止する
        /// </summary>
        public override void AnalyzeCancel()
        {
            // The training command's work is cancelled before the base cancellation runs. Train
            // checks _cts.IsCancellationRequested afterwards and skips evaluation on the training
            // data when it is set.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }
        #endregion

        #region モデルのエクスポート
        /// <summary>
        /// モデルのエクスポート
        /// </summary>
        /// <param name="path">エクスポート先</param>
        public override bool ExportModel(string path)
        {
            // The base result is returned unchanged, so the model export below never alters the
            // returned status.
            var retstat = base.ExportModel(path);

            // The model folder is written only when a trained or imported model file exists. Koala
            // writes no preprocessing file because its standardization values are computed per
            // table in Preprocess and are not stored on the component.
            if (File.Exists(_traincmd.OutputFileName))
            {
                // Example: a path of "out" gives "out" + separator + MODELDIRNAME as the folder
                // handed to ExportProperty.
                var outPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
                _traincmd.ExportProperty(outPath);
            }
            return retstat;
        }
        #endregion

        #region モデルのインポート
        /// <summary>
        /// モデルのインポート
        /// </summary>
        /// <param name="path">インポート先</param>
        public override bool ImportModel(string path)
        {
            var retstat = base.ImportModel(path);
            var fpath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            var mpath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;

            // The labels and workspace directory are set on the command before ImportProperty is
            // called, and only when the model folder is present. Otherwise the command keeps
            // whatever it held before.
            if (Directory.Exists(mpath))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(mpath);
            }
            return retstat;
        }
        #endregion

        /// <summary>
        /// Only the base preparation runs, since Koala has no dataset-wide statistics to fit before
        /// Preprocess.
        /// </summary>
        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();
        }

        /// <summary>
        /// 前処理
        /// </summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            //タグのみにしておく
            var datalist = RemoveColumn(dataset, UsingColumns);

            // 変換ファイルを保存するListを用意する
            var convList = new List<SizCaFileInfo>();

            // Each table gets a fresh ProcCmd_Standardize whose averages and deviations come from
            // CalAvgStd on that same table. No two files share scaling values, and nothing fitted
            // here survives the loop.
            foreach (var data in datalist)
            {
                var stdcmd = new ProcCmd_Standardize();
                stdcmd.IndexLabel = IndexLabel;
                stdcmd.ExLabel = ExLabel;
                stdcmd.CalAvgStd(data);

                // 入出力ファイルの設定
                stdcmd.InputFileName = data.FullFilePath;
                // Each standardized copy goes to a new temp file, so the caller's input files are
                // not overwritten.
                stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName();
                stdcmd.DoWork();
                // The log shows the original input path looked up by Id, not the column-reduced
                // temp file, so every data.Id is expected to be present in InputDataList.
                _logger.WriteLog(Name, string.Format("Standardize:{0}", InputDataList[data.Id].FullFilePath));

                // 結果をリストに格納する
                var info = new SizCaFileInfo();
                // Id, RawDataType and SamplingRate are carried over so the converted file can be
                // matched to its source. FileName points at the standardized output.
                info.Id = data.Id;
                info.RawDataType = data.RawDataType;
                info.SamplingRate = data.SamplingRate;
                info.FileName = stdcmd.OutputFileName;

                convList.Add(info);
            }
            // 標準化後のList返却
            return convList.CreateDataTable();
        }

        /// <summary>
        /// トレーニング
        /// </summary>
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // A new command from the factory replaces the field on every run. The previous model
            // file is then no longer referenced by this component.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainRBFGS1, this);
            // A fresh temp .xml receives the model. ExportModel checks it with File.Exists, and
            // Evaluate passes it as the model to apply.
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

            // SVM Train
            var trainedfileList = new List<SizCaFileInfo>();
            // The base Train overload fills trainedfileList through the ref parameter with the
            // files it trained on. Those files are evaluated and deleted below.
            var retTran = this.Train(_traincmd, dataset, TrainingRate, ref trainedfileList);

            _logger.WriteLog(Name, "Training Finish");
            // Any code other than Success throws, so neither the evaluation on training data nor
            // the rank calculation runs.
            if (retTran != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> outfileList = new List<SizCaFileInfo>();
            // When cancellation is requested, outfileList stays empty and CalTrainRes below
            // receives an empty list.
            if (!_cts.IsCancellationRequested)
            {
                // TrainingData で評価
                outfileList = this.Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, trainedfileList);
            }

            _logger.WriteLog(Name, "Caluculate Rank");
            // CalTrainRes is given a factory instead of a reader, so it can create an SVMOutput
            // for each result file.
            Func<OutputOperator> makeOut = () => new SVMOutput();
            this.CalTrainRes(outfileList, makeOut);

            // Evaluation outputs are temp files and are removed once the results have been
            // calculated. The existence check skips entries that are already gone.
            foreach (var outfile in outfileList)
            {
                if (File.Exists(outfile.FileName))
                    File.Delete(outfile.FileName);
            }
            // The training input files from the base Train are deleted too, so only the model file
            // remains after training.
            foreach (var infofile in trainedfileList)
            {
                if (File.Exists(infofile.FileName))
                    File.Delete(infofile.FileName);
            }
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Uses the model from the last Train or import. Each file in filelist yields one
            // output entry carrying its Id and RawDataType.
            var outfilelist = this.Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);

            var retlist = new List<SizCaDataTable>();
            // Sorting by Id makes the returned order follow Id, whatever order the evaluation
            // produced.
            foreach (var file in outfilelist.OrderBy(x => x.Id))
            {
                // Each raw SVM output is read, copied into a new SizCaDataTable written to its own
                // temp file, and then deleted. The returned tables' files are left for the caller.
                var output = new SVMOutput();
                output.FileName = file.FileName;
                output.Read();
                var datatable = new SizCaDataTable();
                datatable.SetData(output.Data);
                datatable.RawDataType = file.RawDataType;
                datatable.Id = file.Id;
                datatable.FullFilePath = this.SizCaWorkSpace.CreateTempFileName();
                datatable.WriteFile();
                retlist.Add(datatable);
                if (File.Exists(output.FileName))
                    File.Delete(output.FileName);
            }
            return retlist;
        }
    }
    #endregion

    #region きのこ
    /// <summary>
    /// SizCaTaskClassification Morumoto (SVMTrainLINEARGS1)
    /// </summary>
    public class Morumoto : SizCaTaskClassification //SVMTrainLINEARGS1
    {
        /// <summary>
        /// Standardization command shared by four steps: PrepareAnalyze fits Average and Stdevp,
        /// import restores them, Preprocess applies them and export saves them. Preprocess needs
        /// one of the first two to have run.
        /// </summary>
        private ProcCmd_Standardize _stdcmd;
        private ProcCmd _traincmd;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Morumoto(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            this.Id = new Guid("{01D5C7D1-84AA-4DDD-A619-3E5446EADC1B}");
            this.Name = Resource.NetStandard.Resource.Name_Morumoto;
            this.Type = ComponentType.Item;
            this.Description = "新しい動物名が必要です";
            this.CanExport = true;
            // Same command type that Train requests from the factory.
            this._traincmd = new ProcCmd_SVMTrainLINEARGS1();
            this._stdcmd = new ProcCmd_Standardize();
            this.IsSelected = false;
        }
        #region ワーク中止
        /// <summary>
        /// 解析処理を中止する
        /// </summary>
        public override void AnalyzeCancel()
        {
            // Same cancellation order as Koala: the training command is stopped first, then the
            // base.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }
        #endregion

        #region モデルのエクスポート
        /// <summary>
        /// モデルのエクスポート
        /// </summary>
        /// <param name="path">エクスポート先</param>
        public override bool ExportModel(string path)
        {
            var retstat = base.ExportModel(path);

            // An empty Average means the statistics were neither fitted nor imported, and then no
            // preprocessing file is written.
            if (_stdcmd.Average.Any())
            {
                var prepPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
                _stdcmd.ExportProperty(prepPath);
            }
            if (File.Exists(_traincmd.OutputFileName))
            {
                var outPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
                _traincmd.ExportProperty(outPath);
            }
            return retstat;
        }
        #endregion

        #region モデルのインポート
        /// <summary>
        /// モデルのインポート
        /// </summary>
        /// <param name="path">インポート先</param>
        public override bool ImportModel(string path)
        {
            var retstat = base.ImportModel(path);
            var fpath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            var mpath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;

            // Restoring the statistics from the preprocessing file lets Preprocess scale new data
            // for an imported model without calling PrepareAnalyze.
            if (File.Exists(fpath))
            {
                _stdcmd.IndexLabel = IndexLabel;
                _stdcmd.ExLabel = ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(fpath);
            }
            // The model is restored only if the model folder exists. The labels and workspace are
            // set on the command before ImportProperty is called.
            if (Directory.Exists(mpath))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(mpath);
            }
            return retstat;
        }
        #endregion

        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();
            // Only tables whose RawDataType is normal or abnormal feed the statistics. Tables of
            // any other type are left out.
            var temps = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);
            //タグのみにしておく
            var rawList = RemoveColumn(temps, UsingColumns);

            // On cancellation the method returns before merging, and _stdcmd keeps whatever
            // statistics it already had.
            if (_cts.IsCancellationRequested)
                return;

            _logger.WriteLog(Name, "Standardize Start");
            var outfile = "";
            // All filtered tables are merged into one file whose path comes back through outfile.
            // The averages and deviations are therefore computed once over the combined data, not
            // per file.
            rawList.MergeData(SizCaWorkSpace.WorkSpaceDir, ref outfile);

            var data = new SizCaDataTable();
            data.FullFilePath = outfile;
            string errstr = "";
            data.ReadFile(ref errstr);
            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;
            // The labels are set just before CalAvgStd, the same way import sets them before
            // ImportProperty.
            _stdcmd.CalAvgStd(data);

            StringBuilder sb = new StringBuilder();
            // ToList forces the lazy Select so that every Append actually runs; without it nothing
            // would be written. Example: Average {A:1.5, B:2} logs "A=1.5,B=2,".
            _stdcmd.Average.Select(a => sb.Append($"{a.Key}={a.Value},")).ToList();
            _logger.WriteLog(Name, sb.ToString());
            // The builder is cleared so the second log line holds only the Stdevp pairs.
            sb.Clear();
            _stdcmd.Stdevp.Select(a => sb.Append($"{a.Key}={a.Value},")).ToList();
            _logger.WriteLog(Name, sb.ToString());

            // The merged file and the column-reduced copies are deleted. Only the statistics held
            // in _stdcmd remain from this step.
            if (File.Exists(outfile))
                File.Delete(outfile);
            rawList.ForEach(x => { if (File.Exists(x.FullFilePath)) File.Delete(x.FullFilePath); });
        }

        /// <summary>
        /// 前処理
        /// </summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            //タグのみにしておく
            var datalist = RemoveColumn(dataset, UsingColumns);

            // 変換ファイルを保存するListを用意する
            var convList = new List<SizCaFileInfo>();

            // Unlike Koala, one shared _stdcmd with its fitted statistics scales every table, and
            // only the file names change per iteration. Because the tables share one command, they
            // are processed one after another.
            foreach (var data in datalist)
            {
                // 入出力ファイルの設定
                _stdcmd.InputFileName = data.FullFilePath;
                _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName();
                _stdcmd.DoWork();
                // Logs the original input path looked up by Id, so every data.Id is expected to be
                // a key of InputDataList.
                _logger.WriteLog(Name, string.Format("Standardize:{0}", InputDataList[data.Id].FullFilePath));

                // 結果をリストに格納する
                var info = new SizCaFileInfo();
                info.Id = data.Id;
                info.RawDataType = data.RawDataType;
                info.SamplingRate = data.SamplingRate;
                info.FileName = _stdcmd.OutputFileName;

                convList.Add(info);
            }
            // 標準化後のList返却
            return convList.CreateDataTable();
        }

        /// <summary>
        /// トレーニング
        /// </summary>
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // Same flow as Koala.Train, using the SVMTrainLINEARGS1 command type. The new command
            // replaces the field, and its temp .xml becomes the model.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainLINEARGS1, this);
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

            // SVM Train
            var trainedfileList = new List<SizCaFileInfo>();
            var retTran = this.Train(_traincmd, dataset, TrainingRate, ref trainedfileList);

            _logger.WriteLog(Name, "Training Finish");
            // Any code other than Success throws before evaluation and ranking.
            if (retTran != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> outfileList = new List<SizCaFileInfo>();
            // When cancellation is requested, evaluation on the training data is skipped and
            // CalTrainRes receives an empty list.
            if (!_cts.IsCancellationRequested)
            {
                // TrainingData で評価
                outfileList = this.Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, trainedfileList);
            }
            _logger.WriteLog(Name, "Caluculate Rank");
            Func<OutputOperator> makeOut = () => new SVMOutput();
            this.CalTrainRes(outfileList, makeOut);

            // The evaluation outputs and training inputs are temp files and are deleted after the
            // ranks are calculated.
            foreach (var outfile in outfileList)
            {
                if (File.Exists(outfile.FileName))
                    File.Delete(outfile.FileName);
            }
            foreach (var infofile in trainedfileList)
            {
                if (File.Exists(infofile.FileName))
                    File.Delete(infofile.FileName);
            }
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Applies the model held in _traincmd.OutputFileName. Results are then sorted by Id
            // and rewritten as temp-file tables, as in Koala.
            var outfilelist = this.Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);

            var retlist = new List<SizCaDataTable>();
            foreach (var file in outfilelist.OrderBy(x => x.Id))
            {
                // Each output is read into a new table, written to a new temp file and then
                // deleted. The caller owns the files of the returned tables.
                var output = new SVMOutput();
                output.FileName = file.FileName;
                output.Read();
                var datatable = new SizCaDataTable();
                datatable.SetData(output.Data);
                datatable.RawDataType = file.RawDataType;
                datatable.Id = file.Id;
                datatable.FullFilePath = this.SizCaWorkSpace.CreateTempFileName();
                datatable.WriteFile();
                retlist.Add(datatable);
                if (File.Exists(output.FileName))
                    File.Delete(output.FileName);
            }
            return retlist;
        }
    }
    #endregion
    #region にしきえび
    /// <summary>
    /// SizCaTaskClassification Nishikiebi (SVMTrainLINEARGS1)
    /// </summary>
    public class Nishikiebi : SizCaTaskClassification //SVMTrainLINEARGS1
    {
        /// <summary>
        /// Normalization command holding Max and Min, which PrepareAnalyze fits or ImportModel
        /// restores. Preprocess applies them to every table, and ExportModel saves them.
        /// </summary>
        private ProcCmd_Normalize _norcmd;
        private ProcCmd _traincmd;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Nishikiebi(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            this.Id = new Guid("{F85B04B3-971F-48CE-8A80-5E7B9C7CC480}");
            this.Name = Resource.NetStandard.Resource.Name_Nishikiebi;
            this.Type = ComponentType.Item;
            this.Description = "新しい動物名が必要です";
            this.CanExport = true;
            // Same command type that Train later requests from the factory.
            this._traincmd = new ProcCmd_SVMTrainLINEARGS1();
            this._norcmd = new ProcCmd_Normalize();
            this.IsSelected = false;
        }
        #region ワーク中止
        /// <summary>
        /// 解析処理を中止する
        /// </summary>
        public override void AnalyzeCancel()
        {
            // The training command is cancelled before the base cancellation, as in the other two
            // classes.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }
        #endregion

        #region モデルのエクスポート
        /// <summary>
        /// モデルのエクスポート
        /// </summary>
        /// <param name="path">エクスポート先</param>
        public override bool ExportModel(string path)
        {
            var retstat = base.ExportModel(path);

            // An empty Max means no min/max values have been fitted or imported, and then no
            // preprocessing file is written.
            if (_norcmd.Max.Any())
            {
                var prepPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
                _norcmd.ExportProperty(prepPath);
            }
            if (File.Exists(_traincmd.OutputFileName))
            {
                var outPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
                _traincmd.ExportProperty(outPath);
            }
            return retstat;
        }
        #endregion

        #region モデルのインポート
        /// <summary>
        /// モデルのインポート
        /// </summary>
        /// <param name="path">インポート先</param>
        public override bool ImportModel(string path)
        {
            var retstat = base.ImportModel(path);
            var fpath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            var mpath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;

            // Restoring Max and Min from the preprocessing file lets an imported model normalize
            // new data without calling PrepareAnalyze.
            if (File.Exists(fpath))
            {
                _norcmd.IndexLabel = IndexLabel;
                _norcmd.ExLabel = ExLabel;
                _norcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _norcmd.ImportProperty(fpath);
            }

            // The model folder is imported only if it exists, after the labels and workspace have
            // been set on the command.
            if (Directory.Exists(mpath))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(mpath);
            }
            return retstat;
        }
        #endregion

        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();
            // Only normal and abnormal tables are used for fitting. Tables of other types don't
            // affect Max or Min.
            var temps = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);
            //タグのみにしておく
            var rawList = RemoveColumn(temps, UsingColumns);

            // On cancellation the method returns before merging, and _norcmd keeps the values it
            // already had.
            if (_cts.IsCancellationRequested)
                return;

            _logger.WriteLog(Name, "Normalize Start");
            var outfile = "";
            // All selected tables are merged into one file, so CalMinMax finds each column's max
            // and min across all of them together.
            rawList.MergeData(SizCaWorkSpace.WorkSpaceDir, ref outfile);

            var data = new SizCaDataTable();
            data.FullFilePath = outfile;
            string errstr = "";
            data.ReadFile(ref errstr);
            _norcmd.IndexLabel = IndexLabel;
            _norcmd.ExLabel = ExLabel;
            _norcmd.CalMinMax(data);

            StringBuilder sb = new StringBuilder();
            // Writes Max as "key=value," pairs, clears the builder, then writes Min the same way.
            // ToList forces each lazy Append to run.
            _norcmd.Max.Select(a => sb.Append($"{a.Key}={a.Value},")).ToList();
            _logger.WriteLog(Name, sb.ToString());
            sb.Clear();
            _norcmd.Min.Select(a => sb.Append($"{a.Key}={a.Value},")).ToList();
            _logger.WriteLog(Name, sb.ToString());

            // The merged file and the column-reduced copies are deleted. The fitted values stay in
            // _norcmd.
            if (File.Exists(outfile))
                File.Delete(outfile);
            rawList.ForEach(x => { if (File.Exists(x.FullFilePath)) File.Delete(x.FullFilePath); });
        }

        /// <summary>
        /// 前処理
        /// </summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            //タグのみにしておく
            var datalist = RemoveColumn(dataset, UsingColumns);

            // 変換ファイルを保存するListを用意する
            var convList = new List<SizCaFileInfo>();

            // The shared _norcmd applies the same Max and Min to every table, so the tables are
            // processed one at a time with only the file names changing.
            foreach (var data in datalist)
            {
                // 入出力ファイルの設定
                _norcmd.InputFileName = data.FullFilePath;
                _norcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName();
                _norcmd.DoWork();
                // The log shows the original path from InputDataList by Id, which must contain
                // every data.Id.
                _logger.WriteLog(Name, string.Format("Normalize:{0}", InputDataList[data.Id].FullFilePath));

                // 結果をリストに格納する
                var info = new SizCaFileInfo();
                info.Id = data.Id;
                info.RawDataType = data.RawDataType;
                info.SamplingRate = data.SamplingRate;
                info.FileName = _norcmd.OutputFileName;

                convList.Add(info);

            }
            // 正規化後のList返却
            return convList.CreateDataTable();
        }

        /// <summary>
        /// トレーニング
        /// </summary>
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // Same training flow as Morumoto: a new SVMTrainLINEARGS1 command from the factory
            // writes its model to a fresh temp .xml.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainLINEARGS1, this);
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

            // SVM Train
            var trainedfileList = new List<SizCaFileInfo>();
            var retTran = this.Train(_traincmd, dataset, TrainingRate, ref trainedfileList);

            _logger.WriteLog(Name, "Training Finish");
            // A code other than Success throws before any evaluation or ranking.
            if (retTran != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> outfileList = new List<SizCaFileInfo>();
            // Under cancellation outfileList stays empty, but CalTrainRes still runs with it.
            if (!_cts.IsCancellationRequested)
            {
                // TrainingData で評価
                outfileList = this.Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, trainedfileList);
            }
            _logger.WriteLog(Name, "Caluculate Rank");
            Func<OutputOperator> makeOut = () => new SVMOutput();
            this.CalTrainRes(outfileList, makeOut);

            // The temporary evaluation outputs and training files are deleted once the ranks are
            // calculated.
            foreach (var outfile in outfileList)
            {
                if (File.Exists(outfile.FileName))
                    File.Delete(outfile.FileName);
            }
            foreach (var infofile in trainedfileList)
            {
                if (File.Exists(infofile.FileName))
                    File.Delete(infofile.FileName);
            }
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Applies the trained or imported model, then converts each result into a temp-file
            // table in Id order.
            var outfilelist = this.Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);

            var retlist = new List<SizCaDataTable>();
            foreach (var file in outfilelist.OrderBy(x => x.Id))
            {
                // Each SVMOutput is read, copied into a new table, written to a new temp file, and
                // then the raw output file is deleted.
                var output = new SVMOutput();
                output.FileName = file.FileName;
                output.Read();
                var datatable = new SizCaDataTable();
                datatable.SetData(output.Data);
                datatable.RawDataType = file.RawDataType;
                datatable.Id = file.Id;
                datatable.FullFilePath = this.SizCaWorkSpace.CreateTempFileName();
                datatable.WriteFile();
                retlist.Add(datatable);
                if (File.Exists(output.FileName))
                    File.Delete(output.FileName);
            }
            return retlist;
        }
    }
    #endregion

}
