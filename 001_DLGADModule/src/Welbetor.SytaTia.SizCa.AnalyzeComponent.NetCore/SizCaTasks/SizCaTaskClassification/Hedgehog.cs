/*
 * Trains and applies a classification model. PrepareAnalyze merges the normal and abnormal
 * training tables, trimmed to UsingColumns, and has _stdcmd compute per-column Average and Stdevp
 * values. Preprocess trims each input the same way and writes one standardized temp CSV per table.
 * Train builds the model through a factory command, evaluates the training files, splits their
 * rows by the sign of ScoredLabel, and feeds both sets to the rank and model-factor steps.
 * _stdcmd's statistics and _traincmd's model file are the state that ExportModel and ImportModel
 * carry between runs, and Evaluate reads that model file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using System.IO;
using MathNet.Numerics.LinearAlgebra;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    public class Hedgehog : SizCaTaskClassification
    {
        /// <summary>
        /// Holds the statistics computed in PrepareAnalyze or loaded by ImportModel; Preprocess
        /// reuses this one instance for every file, so those statistics apply to all inputs.
        /// </summary>
        ProcCmd_Standardize _stdcmd;
        /// <summary>
        /// Starts as a plain ESVM train command and is replaced in Train; its OutputFileName is the
        /// model file that Evaluate reads and ExportModel copies.
        /// </summary>
        ProcCmd _traincmd;

#region コンストラクタ
        public Hedgehog(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            Id = new System.Guid("{C1ABCF21-A73F-4781-B925-8AAF522C634D}");
            Name = Resource.NetStandard.Resource.Name_Hedgehog;
            Type = ComponentType.Item;
            Description = "動物の説明をここに指定してください";
            CanExport = true;

            // Creating the commands here gives AnalyzeCancel, ExportModel and ImportModel an
            // object to work on even before Train has run.
            _traincmd = new ProcCmd_ESVMTrain();
            _stdcmd = new ProcCmd_Standardize();

            IsSelected = false;
        }
        #endregion

        /// <summary>
        /// 解析のキャンセル
        /// </summary>
        public override void AnalyzeCancel()
        {
            // The train command has its own CancelWork, so a cancel stops training as well as
            // whatever the base class cancels.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        #region Export&Import
        /// <summary>
        /// 学習した結果の出力を処理
        /// </summary>
        public override bool ExportModel(string path)
        {
            // The return value reflects only the base export; writing the standardization file or
            // the model folder does not change it.
            bool result = base.ExportModel(path);
            string filepath;
            //Standardize情報
            if (_stdcmd.Average.Any())
            {
                // Reached only when averages exist, i.e. after PrepareAnalyze or a successful
                // import, so an untrained task writes no standardization file.
                filepath = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
                _stdcmd.ExportProperty(filepath);
            }
            //モデルフォルダも一緒に出力
            if (File.Exists(_traincmd.OutputFileName))
            {
                // The model is exported only if its file exists on disk, so a cancelled or failed
                // Train leaves no model folder.
                string modelfolderpath = path + Path.DirectorySeparatorChar + MODELDIRNAME;
                _traincmd.ExportProperty(modelfolderpath);
            }
            return result;
        }

        /// <summary>
        /// 学習した結果の入力を処理
        /// </summary>
        public override bool ImportModel(string path)
        {
            bool result = base.ImportModel(path);

            string filepath, modelpath;
            filepath = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
            if (File.Exists(filepath))
            {
                // Labels and workspace are set before ImportProperty so the imported command
                // matches this task's index and exclusion columns.
                _stdcmd.IndexLabel = IndexLabel;
                _stdcmd.ExLabel = ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(filepath);
            }
            modelpath = path + Path.DirectorySeparatorChar + MODELDIRNAME;
            // A missing model folder is skipped silently, leaving _traincmd as it was.
            if (Directory.Exists(modelpath))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(modelpath);
            }
            return result;
        }
        #endregion

        #region Pure virtual precess
        /// <summary>
        /// ①解析を行う前に必要な事前準備ができていることを確認する
        /// ※ファイルが見つからない場合等
        /// </summary>
        public override void PrepareAnalyze()
        {
            // The filter below is lazy; only normal and abnormal tables feed the statistics, and
            // prediction data never influences them.
            base.PrepareAnalyze();
            //選択したカラムだけをのこす
            IEnumerable<SizCaDataTable> target = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);
            // RemoveColumn produces new tables backed by their own files; these are deleted at the
            // end of this method.
            List<SizCaDataTable> removelist = RemoveColumn(target, UsingColumns);

            // An early return here skips standardization, so _stdcmd keeps whatever averages it
            // had before.
            if (_cts.IsCancellationRequested == true)
            {
                return;
            }

            _logger.WriteLog(Name, "Standardize Start");

            //学習データから標準化のための基準値を求める
            string out_mergefile = "";
            // MergeData writes every trimmed table into one file and returns its path through the
            // ref argument.
            SizCaDataTableExtensions.MergeData(removelist, SizCaWorkSpace.WorkSpaceDir, ref out_mergefile);

            SizCaDataTable trndata = new SizCaDataTable();
            trndata.FullFilePath = out_mergefile;
            string outErr = "";
            trndata.ReadFile(ref outErr);

            // Average and Stdevp are keyed by column name, as the log lines below show.
            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;
            _stdcmd.CalAvgStd(trndata);

            StringBuilder sb = new StringBuilder();
            // ToList forces the lazy Select so the Append calls actually run; two columns with
            // averages 1.5 and 0.2 log as "a=1.5,b=0.2,", each pair comma-terminated.
            _stdcmd.Average.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            _logger.WriteLog(Name, sb.ToString());

            sb.Clear();
            _stdcmd.Stdevp.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            _logger.WriteLog(Name, sb.ToString());
            //マージ一時ファイルの削除
            if (File.Exists(out_mergefile))
                File.Delete(out_mergefile);
            //選択したカラムのみ残した一時ファイルの削除
            removelist.ForEach(x =>
            {
                // Only the temp files are removed; the SizCaDataTable objects stay in memory until
                // the method returns.
                if (File.Exists(x.FullFilePath))
                    File.Delete(x.FullFilePath);
            });
        }
        /// <summary>
        /// 前処理(標準化)
        /// </summary>
        public override System.Collections.Generic.List<SizCaDataTable> Preprocess(System.Collections.Generic.IEnumerable<SizCaDataTable> dataset)
        {
            //選択したカラムだけ残す
            List<SizCaDataTable> removelist = RemoveColumn(dataset, UsingColumns);
            // Each table is standardized into its own new temp CSV, so outputList keeps the same
            // order and count as the trimmed inputs.
            List<SizCaFileInfo> outputList = new List<SizCaFileInfo>();
            //標準化
            foreach (var data in removelist)
            {
                // Input and output names are overwritten on every pass because the single _stdcmd
                // instance is reused.
                _stdcmd.InputFileName = data.FullFilePath;
                _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                _stdcmd.DoWork(false);
                // The log shows the original input path, so each data.Id must be a key of
                // InputDataList, or the indexer throws.
                _logger.WriteLog(Name, string.Format("Standardize:{0}", InputDataList[data.Id].FullFilePath));
                //出力結果のファイルリスト
                SizCaFileInfo info = new SizCaFileInfo();
                // Id, RawDataType and SamplingRate are copied so later steps can match each
                // standardized file to its source.
                info.Id = data.Id;
                info.RawDataType = data.RawDataType;
                info.SamplingRate = data.SamplingRate;
                info.FileName = _stdcmd.OutputFileName;
                outputList.Add(info);
            }
            return outputList.CreateDataTable();
        }

        /// <summary>
        /// 学習処理
        /// </summary>
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // Each Train call gets a new command from the factory, replacing the constructor's
            // instance and any imported one.
            _traincmd = CommandFactory.CreateTrainCommand(Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.CommandType.ESVMTrain, this);

            // The model goes to a fresh temp .xml; ExportModel checks for this file before copying
            // the model.
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");
            List<SizCaFileInfo> evalFileList = new List<SizCaFileInfo>();
            //Train
            ReturnCode ret = Train(_traincmd, dataset, TrainingRate, ref evalFileList);
            _logger.WriteLog(Name, "Training Finish");

            // Any result other than Success stops training with an exception, before evaluation or
            // ranking.
            if (ret != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            //学習データのEvaluate
            List<SizCaFileInfo> trainresultlist = new List<SizCaFileInfo>();
            // If cancelled, trainresultlist stays empty, and the loops below add nothing.
            if (!_cts.IsCancellationRequested)
            {
                trainresultlist = Evaluate4Train(_traincmd.OutputFileName, Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.CommandType.ESVMEvaluate, evalFileList);
            }
            //ランク決定
            _logger.WriteLog(Name, "Caluculate Rank");

            SizCaDataTable normaltable = new SizCaDataTable();
            SizCaDataTable abnormaltable = new SizCaDataTable();
            if (!_cts.IsCancellationRequested)
            {
                foreach (var file in trainresultlist)
                {
                    // Accuracy is computed per evaluated file before the rows are split.
                    this.CalAccuracy(file);
                }

                foreach (var f in trainresultlist.CreateDataTable())
                {
                    // Both headers are copied from the first result table only; later tables are
                    // assumed to share its columns.
                    if (normaltable.ColumnCnt == 0)
                        normaltable.SetHeader(f.ColumnNames, true);
                    if (abnormaltable.ColumnCnt == 0)
                        abnormaltable.SetHeader(f.ColumnNames, true);

                    var idx = f.GetColumnIndex("ScoredLabel");
                    foreach (var row in f.Rows.Where(x => Convert.ToDouble(x[idx]) > 0))
                    {
                        normaltable.AddRowValues(row);
                    }
                    foreach (var row in f.Rows.Where(x => Convert.ToDouble(x[idx]) < 0))
                    {
                        abnormaltable.AddRowValues(row);
                    }

                }
            }
            // CalculateRank runs even when cancelled.
            CalculateRank();

            //ランク算出用に正常データと異常データのdatatableを作成
            string[] excludecolumn = new string[] { IndexLabel, ExLabel, "ScoredLabel" };
            // Index, exclusion and ScoredLabel columns are kept out of the factor calculation;
            // when no result table arrived, normaltable has no header and the column list is
            // empty.
            CalculateModelFactor(normaltable, abnormaltable, normaltable.ColumnNames.Where(s => !excludecolumn.Contains(s)).ToArray());

            //残ファイルの削除
            foreach (var file in trainresultlist)
            {
                // The evaluation outputs and the files produced for evaluation are temporary and
                // removed once the rank and factors are computed.
                if (File.Exists(file.FileName))
                    File.Delete(file.FileName);
            }
            foreach (var file in evalFileList)
            {
                if (File.Exists(file.FileName))
                    File.Delete(file.FileName);
            }
        }


        /// <summary>
        /// 判定処理
        /// </summary>
        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            //REMOVEOUTLIERSの処理で並列処理で行っているため、戻り値のリストのファイルIDの順番が入力したIDの順番と変わっているため、Idの昇順でソートしてから返すようにしている
            return Evaluate(_traincmd.OutputFileName, Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.CommandType.ESVMEvaluate, filelist).OrderBy(f => f.Id).CreateDataTable();
        }
        #endregion
    }
}
