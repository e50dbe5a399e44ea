/*
 * Trains and applies a one-class SVM (ProcCmd_OneClassSVMTrain) on standardized data. CanAnalyze
 * requires at least one normal input, all normal inputs sharing the same columns, and none of them
 * empty. PrepareAnalyze merges the normal and abnormal inputs and has _stdcmd fill its Average and
 * Stdevp tables, which Preprocess then applies per file or per table. Train builds the command
 * with fixed nu and gamma grids, trains, evaluates on the preprocessed files and ranks the
 * results. Evaluate and ExportModel use the model file named by _traincmd.OutputFileName, and
 * ImportModel restores both the standardization values and the model from an exported folder.
 */
using System.Text;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    /// <summary>
    /// カブトムシクラス.
    /// </summary>
    public class Beetle : SizCaTaskClassification
    {
        /// <summary>
        /// _stdcmd.
        /// _標準化値算出のためのコマンド.
        /// </summary>
        private ProcCmd_Standardize _stdcmd;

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
        public Beetle(
            bool isDllExecute,
            bool fromGetModelTagnum = false)
            : base(isDllExecute, fromGetModelTagnum)
        {
            // setting of xml data.
            // xmlデータの設定.
            this.Id = new Guid("{E8F9F4DB-4757-4BE0-B2F6-B97E97538E01}");
            this.Name = Resource.NetStandard.Resource.Name_Rhinocerosbeetle;
            this.Type = ComponentType.Item;
            this.Description = "新しい動物名が必要です";
            this.CanExport = true;

            // set algorithm.
            // アルゴリズムの設定.
            this._traincmd = new ProcCmd_OneClassSVMTrain();

            // set the preprocessing of the rhinocerosbeetle.
            // カブトムシの前処理を設定.
            this._stdcmd = new ProcCmd_Standardize();

            this.IsSelected = true;
        }

        /// <inheritdoc/>
        public override bool CanAnalyze(ref string msg)
        {
            // Without any normal input the method fails at once with Msg_NotHaveOKData; abnormal
            // inputs alone are never enough.
            if (this.InputDataList.Any(x => x.Value.RawDataType == RawDataTypes.normal))
            {
                var normalDataList = this.InputDataList.Where(x => x.Value.RawDataType == RawDataTypes.normal);

                int cnt = normalDataList.Count();
                // Because j starts at i, each unordered pair is checked once, plus each file
                // against itself. With three normal files the pairs are (0,0), (0,1), (0,2),
                // (1,1), (1,2) and (2,2).
                for (int i = 0; i < cnt; i++)
                {
                    for (int j = i; j < cnt; j++)
                    {
                        if (!normalDataList.ElementAt(i).Value.ColumnNames.ToArray().IsMatchColNames(normalDataList.ElementAt(j).Value.ColumnNames.ToArray()))
                        {
                            // The first mismatching pair stops the check, and both file paths go
                            // into the message on separate lines.
                            msg = $"{Resource.NetStandard.Resource.Msg_DifferentColumn}: {Environment.NewLine}{normalDataList.ElementAt(i).Value.FullFilePath}{Environment.NewLine}{normalDataList.ElementAt(j).Value.FullFilePath}";
                            return false;
                        }
                    }
                }

                // Columns are checked before emptiness, so a file that is both mismatched and
                // empty is reported as a column mismatch; otherwise the first file with RowCnt 0
                // is named.
                if (normalDataList.Any(x => x.Value.RowCnt == 0))
                {
                    msg = $"{Resource.NetStandard.Resource.Msg_NotHaveData}: {Environment.NewLine}{normalDataList.FirstOrDefault(x => x.Value.RowCnt == 0).Value.FullFilePath}";
                    return false;
                }
            }
            else
            {
                msg = Resource.NetStandard.Resource.Msg_NotHaveOKData;
                return false;
            }

            return true;
        }

        /// <summary>
        /// analyze the cancel.
        /// 分析キャンセル.
        /// </summary>
        public override void AnalyzeCancel()
        {
            // The training command is cancelled before the base cancel runs; this is the
            // constructor's instance unless Train has already replaced it.
            this._traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        /// <summary>
        /// export model.
        /// モデルエクスポート.
        /// </summary>
        /// <param name="path">path.</param>
        /// <returns>true:succeed false:fail.</returns>
        public override bool ExportModel(string path)
        {
            // Only the base export result is returned; whether the standardization and model
            // exports succeed does not affect it.
            bool ret = base.ExportModel(path);

            string preProcInfoFile;
            preProcInfoFile = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            // Average is empty until standardization values exist, so exporting before
            // PrepareAnalyze writes no preprocessing info file.
            if (this._stdcmd.Average.Any())
            {
                this._stdcmd.ExportProperty(preProcInfoFile);
            }

            // The model directory is written only when the training output file is on disk.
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
            // IndexLabel, ExLabel and the workspace directory are set before ImportProperty so the
            // loaded values line up with this component's settings.
            if (File.Exists(preProcInfoFile))
            {
                this._stdcmd.IndexLabel = this.IndexLabel;
                this._stdcmd.ExLabel = this.ExLabel;
                this._stdcmd.WorkspaceDir = this.SizCaWorkSpace.WorkSpaceDir;
                this._stdcmd.ImportProperty(preProcInfoFile);
            }

            var modelFile = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
            // The model is imported into the current _traincmd, which is the constructor's
            // instance unless Train has already run.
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
            // PrepareAnalyzeでは標準化のための平均と標準偏差を算出.
            base.PrepareAnalyze();

            // raw data read.
            // 生データ読み出し.
            var selectedDatalist = this.TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);
            
            // Remove the columns in advance when using the columns.
            // 使用する列がある場合は事前に列を除外する.
            List<SizCaDataTable> cutDatalist = RemoveColumn(selectedDatalist, this.UsingColumns);

            // Cancellation is checked after the column cut but before merging, so a cancelled run
            // computes no averages or deviations.
            if (this._cts.IsCancellationRequested)
            {// Analysis cancel.
             // 分析キャンセル.
                return;
            }

            // 平均と標準偏差の取得.
            this._logger.WriteLog(this.Name, "Standardize Start");

            string filename = string.Empty;
            // MergeData combines the normal and abnormal tables into one workspace file and passes
            // its path back through filename; the statistics are computed over all of these rows
            // together.
            cutDatalist.MergeData(this.SizCaWorkSpace.WorkSpaceDir, ref filename);

            SizCaDataTable dat = new SizCaDataTable();
            dat.FullFilePath = filename;

            string msg = string.Empty;
            dat.ReadFile(ref msg);
            // The labels are copied before CalAvgStd so it uses the same labels as the component.
            this._stdcmd.IndexLabel = this.IndexLabel;
            this._stdcmd.ExLabel = this.ExLabel;
            this._stdcmd.CalAvgStd(dat);

            StringBuilder sb = new StringBuilder();
            // ToList forces the lazy Select so each "key=value," fragment is appended; the
            // averages and then the Stdevp values are logged as two separate lines.
            _ = this._stdcmd.Average.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            this._logger.WriteLog(this.Name, sb.ToString());
            _ = sb.Clear();
            _ = this._stdcmd.Stdevp.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            this._logger.WriteLog(this.Name, sb.ToString());

            // The merged file and each column-cut table are deleted once the values are held in
            // _stdcmd.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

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
        public override SizCaDataTable Preprocess(SizCaDataTable dataset)
        {
            // This single-table overload applies the stored values directly through Exec, without
            // the column removal or temporary files of the list overload.
            return this._stdcmd.Exec(dataset);
        }

        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // Columns are cut first so each file is standardized with only the used columns.
            var cutDatalist = RemoveColumn(dataset, this.UsingColumns);

            var stdlist = new List<SizCaFileInfo>();

            foreach (var item in cutDatalist)
            {
                this._stdcmd.InputFileName = item.FullFilePath;
                this._stdcmd.OutputFileName = this.SizCaWorkSpace.CreateTempFileName(".csv");
                // The shared _stdcmd is reconfigured for every file, and each call writes a new
                // temporary CSV.
                this._stdcmd.DoWork(false);
                // The original path is logged only when the Id is in InputDataList, so tables not
                // taken from the inputs are still processed, just without a log line.
                if (this.InputDataList.ContainsKey(item.Id))
                {
                    this._logger.WriteLog(this.Name, string.Format("Standardize:{0}", this.InputDataList[item.Id].FullFilePath));
                }

                SizCaFileInfo finfo = new SizCaFileInfo();
                finfo.Id = item.Id;
                finfo.RawDataType = item.RawDataType;
                finfo.SamplingRate = item.SamplingRate;
                finfo.FileName = this._stdcmd.OutputFileName;
                stdlist.Add(finfo);

            }

            // Id, RawDataType and SamplingRate are carried over so each standardized file stays
            // linked to its source.
            return SizCaFileInfoExtensions.CreateDataTable(stdlist);
        }

        /// <inheritdoc/>
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // Command creation.
            // コマンド作成.
            this._traincmd = CommandFactory.CreateTrainCommand(CommandType.SVM1class, this);
            (this._traincmd as ProcCmd_OneClassSVMTrain).NuList = Enumerable.Range(0, 10).Select(i => i == 0 ? 0.01 : Math.Round(0.05 + ((i - 1) * 0.05), 3)).ToArray();
            (this._traincmd as ProcCmd_OneClassSVMTrain).GammaList = Enumerable.Range(0, 6).Select(i => Math.Round(0.00001 * Math.Pow(10, i), 5)).ToArray();
            // A new temporary .xml name holds the model that Evaluate and ExportModel look for
            // later.
            this._traincmd.OutputFileName = this.SizCaWorkSpace.CreateTempFileName(".xml");

            List<SizCaFileInfo> preprocdFiles = new List<SizCaFileInfo>();

            // Train.
            ReturnCode ret = this.Train(this._traincmd, dataset, this.TrainingRate, ref preprocdFiles);

            this._logger.WriteLog(this.Name, "Training Finish");

            // A failed base Train throws, skipping evaluation, ranking and file cleanup.
            if (ret != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> infos = new List<SizCaFileInfo>();
            // When cancelled, infos stays empty and CalTrainRes is still called with that empty
            // list.
            if (!this._cts.IsCancellationRequested)
            {
                infos = this.Evaluate4Train(this._traincmd.OutputFileName, CommandType.SVMEvaluate, preprocdFiles);
            }

            this._logger.WriteLog(this.Name, "Caluculate Rank");
            // CalTrainRes gets a factory so it can create a fresh SVMOutput reader for each
            // result.
            Func<OutputOperator> func = () => new SVMOutput();
            this.CalTrainRes(infos, func);

            // Evaluation outputs and preprocessed training files are deleted after ranking; the
            // model file stays for later evaluation and export.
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
            // Ordering by Id makes the returned tables ascend by Id.
            foreach (var item in infos.OrderBy(x => x.Id))
            {
                SVMOutput output = new SVMOutput();
                output.FileName = item.FileName;
                // Each result is read, copied into a new temporary CSV that keeps the source Id
                // and RawDataType, and then its raw output file is deleted.
                output.Read();

                SizCaDataTable evaluated = new SizCaDataTable();
                evaluated.SetData(output.Data);
                evaluated.RawDataType = item.RawDataType;
                evaluated.Id = item.Id;
                evaluated.FullFilePath = this.SizCaWorkSpace.CreateTempFileName(".csv");
                evaluated.WriteFile();
                ret.Add(evaluated);

                if (File.Exists(output.FileName))
                {
                    File.Delete(output.FileName);
                }
            }

            return ret;
        }

        /// <inheritdoc/>
        public override SizCaDataTable Evaluate(SizCaDataTable dataset)
        {
            // Evaluation algorithm.
            // 評価アルゴリズム.
            return this.Evaluate(this._traincmd.OutputFileName, CommandType.SVMEvaluate, dataset);
        }
    }
}
