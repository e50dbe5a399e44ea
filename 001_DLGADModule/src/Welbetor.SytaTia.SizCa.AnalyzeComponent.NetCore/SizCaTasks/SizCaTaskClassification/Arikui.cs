/*
 * Fits and applies an SVM classifier (ProcCmd_SVMTrainRBFGS1) after per-column min/max
 * normalization, and moves both through model export and import. PrepareAnalyze must run first: it
 * merges the normal and abnormal inputs and has _norcmd fill its Max and Min tables. Preprocess
 * then runs _norcmd on each file into new temporary CSVs. Train swaps in a factory-built command,
 * trains, evaluates on the preprocessed files and ranks the results. Evaluate and ExportModel both
 * read the model file named by _traincmd.OutputFileName, so they depend on Train or ImportModel
 * having set up that command.
 */
using System.Text;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    /// <summary>
    /// アリクイクラス.
    /// </summary>
    public class Arikui : SizCaTaskClassification
    {
        /// <summary>
        /// _norcmd.
        /// _ノルム値算出のためのコマンド.
        /// </summary>
        private ProcCmd_Normalize _norcmd;

        /// <summary>
        /// _traincmd.
        /// _学習のためのコマンド.
        /// </summary>
        private ProcCmd _traincmd;

        /// <summary>
        /// #ctor.
        /// コンストラクタ.
        /// </summary>
        /// <param name="isDllExecute">isDllExecute.</param>
        /// <param name="fromGetModelTagnum">fromGetModelTagnum.</param>
        public Arikui(
            bool isDllExecute,
            bool fromGetModelTagnum = false)
            : base(isDllExecute, fromGetModelTagnum)
        {
            // setting of xml data.
            // xmlデータの設定.
            this.Id = new Guid("{6FE27E4D-8D14-4492-89B9-719421EEFD81}");
            this.Name = Resource.NetStandard.Resource.Name_Arikui;
            this.Type = ComponentType.Item;
            this.Description = "新しい動物名が必要です";
            this.CanExport = true;

            // set algorithm.
            // アルゴリズムの設定.
            this._traincmd = new ProcCmd_SVMTrainRBFGS1();

            // set the preprocessing of the anteater.
            // アリクイの前処理を設定.
            this._norcmd = new ProcCmd_Normalize();

            this.IsSelected = false;
        }

        /// <summary>
        /// analyze the cancel.
        /// 分析キャンセル.
        /// </summary>
        public override void AnalyzeCancel()
        {
            // The training command is cancelled before the base cancel runs; this is the
            // constructor's instance unless Train has already replaced it with a factory-built
            // one.
            this._traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        /// <inheritdoc/>
        public override bool ExportModel(string path)
        {
            // The base export runs first, and its result is the only one returned; the
            // preprocessing and model exports below report nothing back.
            bool ret = base.ExportModel(path);

            string preProcInfoFile;
            preProcInfoFile = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            // Max stays empty until min/max values exist, so an export before PrepareAnalyze
            // writes no preprocessing info file.
            if (this._norcmd.Max.Any())
            {
                this._norcmd.ExportProperty(preProcInfoFile);
            }

            // The model is exported only if training wrote its output file, so an untrained
            // component exports without a model directory.
            if (File.Exists(this._traincmd.OutputFileName))
            {
                var modelFile = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
                this._traincmd.ExportProperty(modelFile);
            }

            return ret;
        }

        /// <inheritdoc/>
        public override bool ImportModel(string path)
        {
            bool ret = base.ImportModel(path);

            string preProcInfoFile;
            preProcInfoFile = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            // Labels and the workspace directory are assigned before ImportProperty, so the loaded
            // properties are read with this component's current settings; a missing info file
            // leaves _norcmd unchanged.
            if (File.Exists(preProcInfoFile))
            {
                this._norcmd.IndexLabel = this.IndexLabel;
                this._norcmd.ExLabel = this.ExLabel;
                this._norcmd.WorkspaceDir = this.SizCaWorkSpace.WorkSpaceDir;
                this._norcmd.ImportProperty(preProcInfoFile);
            }

            var modelFile = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
            // Importing the model configures whichever _traincmd instance is current; with no
            // model directory, Evaluate still points at that command's OutputFileName.
            if (Directory.Exists(modelFile))
            {
                this._traincmd.WorkspaceDir = this.SizCaWorkSpace.WorkSpaceDir;
                this._traincmd.IndexLabel = this.IndexLabel;
                this._traincmd.ExLabel = this.ExLabel;
                this._traincmd.ImportProperty(modelFile);
            }

            return ret;
        }

        /// <inheritdoc/>
        public override void PrepareAnalyze()
        {
            // PrepareAnalyzeでは正規化用の最大値と最小値を算出
            base.PrepareAnalyze();

            // raw data read.
            // 生データ読み出し.
            var selectedDatalist = this.TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);

            // Remove the columns in advance when using the columns.
            // 使用する列がある場合は事前に列を除外する.
            List<SizCaDataTable> cutDatalist = RemoveColumn(selectedDatalist, this.UsingColumns);

            // On cancellation the method returns before anything is merged, so no min/max values
            // are computed.
            if (this._cts.IsCancellationRequested)
            {// Analysis cancel.
             // 分析キャンセル
                return;
            }

            // get max and min.
            // maxとminの取得.
            this._logger.WriteLog(this.Name, "Normalize Start");
            // MergeData writes the combined normal and abnormal rows into one workspace file and
            // passes its path back through filename, which is then read as a single table.
            string filename = string.Empty;
            cutDatalist.MergeData(this.SizCaWorkSpace.WorkSpaceDir, ref filename);

            SizCaDataTable dat = new SizCaDataTable();
            dat.FullFilePath = filename;

            string msg = string.Empty;
            dat.ReadFile(ref msg);
            // IndexLabel and ExLabel are copied before CalMinMax so it works with the same labels
            // the component uses.
            this._norcmd.IndexLabel = this.IndexLabel;
            this._norcmd.ExLabel = this.ExLabel;
            this._norcmd.CalMinMax(dat);
            
            StringBuilder sb = new StringBuilder();
            // ToList forces the lazy Select to run; without it no Append would execute and the log
            // line would be empty. Each entry is written as "key=value,", for example a=1,b=5,.
            _ = this._norcmd.Max.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            this._logger.WriteLog(this.Name, sb.ToString());
            _ = sb.Clear();
            _ = this._norcmd.Min.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            this._logger.WriteLog(this.Name, sb.ToString());

            // The merged file is needed only to compute the values, so it is deleted once they are
            // in _norcmd.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            // Each column-cut table from RemoveColumn is deleted from disk by its FullFilePath
            // once the values are computed.
            cutDatalist.ForEach(x =>
            {
                if (File.Exists(x.FullFilePath))
                {
                    File.Delete(x.FullFilePath);
                }
                return;
            });
        }

        /// <inheritdoc/>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // Remove the columns in advance when using the columns.
            // 使用する列がある場合は事前に列を除外する.
            var cutDatalist = RemoveColumn(dataset, this.UsingColumns);

            var norlist = new List<SizCaFileInfo>();

            foreach (var item in cutDatalist)
            {
                // The one _norcmd instance is reused, so its input and output names are
                // overwritten for each file in turn, and each call writes a fresh temporary CSV.
                this._norcmd.InputFileName = item.FullFilePath;
                this._norcmd.OutputFileName = this.SizCaWorkSpace.CreateTempFileName(".csv");
                this._norcmd.DoWork(false);
                // The log shows the original input path, looked up by the item's Id in
                // InputDataList, not the cut or normalized file.
                this._logger.WriteLog(this.Name, string.Format("Normalize:{0}", this.InputDataList[item.Id].FullFilePath));

                SizCaFileInfo finfo = new SizCaFileInfo();
                finfo.Id = item.Id;
                finfo.RawDataType = item.RawDataType;
                finfo.SamplingRate = item.SamplingRate;
                finfo.FileName = this._norcmd.OutputFileName;
                norlist.Add(finfo);

            }

            // Id, RawDataType and SamplingRate are carried over so each normalized file can be
            // matched back to its source.
            return SizCaFileInfoExtensions.CreateDataTable(norlist);
        }

        /// <inheritdoc/>
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // Command creation.
            // コマンド作成.
            this._traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainRBFGS1, this);
            // A fresh temporary .xml name is given for the model; Evaluate and ExportModel later
            // look for this same file.
            this._traincmd.OutputFileName = this.SizCaWorkSpace.CreateTempFileName(".xml");

            List<SizCaFileInfo> preprocdFiles = new List<SizCaFileInfo>();

            // Train.
            ReturnCode ret = this.Train(this._traincmd, dataset, this.TrainingRate, ref preprocdFiles);

            this._logger.WriteLog(this.Name, "Training Finish");

            // A failed base Train raises an exception, so none of the evaluation or cleanup below
            // runs.
            if (ret != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> infos = new List<SizCaFileInfo>();
            // If cancelled, infos stays empty, so CalTrainRes receives an empty list and only the
            // preprocessed files are removed.
            if (!this._cts.IsCancellationRequested)
            {
                infos = this.Evaluate4Train(this._traincmd.OutputFileName, CommandType.SVMEvaluate, preprocdFiles);
            }

            this._logger.WriteLog(this.Name, "Caluculate Rank");
            Func<OutputOperator> func = () => new SVMOutput();
            // The factory lets CalTrainRes create one SVMOutput reader per result it processes.
            this.CalTrainRes(infos, func);

            // The evaluation outputs and the preprocessed files from training are deleted once the
            // ranks are computed; the model file is kept.
            foreach (var item in infos)
            {
                if (File.Exists(item.FileName))
                {
                    File.Delete(item.FileName);
                }
            }

            foreach (var item in preprocdFiles)
            {
                if (File.Exists(item.FileName))
                {
                    File.Delete(item.FileName);
                }
            }
        }

        /// <inheritdoc/>
        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            var infos = this.Evaluate(this._traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);

            List<SizCaDataTable> ret = new List<SizCaDataTable>();
            // Results are ordered by Id, so the returned list is in ascending Id order whatever
            // order the evaluator produced.
            foreach (var item in infos.OrderBy(x => x.Id))
            {
                SVMOutput output = new SVMOutput();
                output.FileName = item.FileName;
                // Each SVM result is read back and copied into a new temporary CSV table that
                // keeps the source Id and RawDataType.
                output.Read();

                SizCaDataTable evaluated = new SizCaDataTable();
                evaluated.SetData(output.Data);
                evaluated.RawDataType = item.RawDataType;
                evaluated.Id = item.Id;
                evaluated.FullFilePath = this.SizCaWorkSpace.CreateTempFileName(".csv");
                evaluated.WriteFile();
                ret.Add(evaluated);

                // The raw evaluator output is deleted once its data is copied; only the new CSV
                // remains for the caller.
                if (File.Exists(output.FileName))
                {
                    File.Delete(output.FileName);
                }
            }

            return ret;
        }
    }
}
