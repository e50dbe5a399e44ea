/*
 * Turns a regression task into work for an inner Egret component, then maps that component's
 * ScoredLabel output onto the target through a fitted line y = a·x + b. PrepareAnalyze merges the
 * training tables and splits them into teacher and validation sets by TrainingRate. It sorts each
 * teacher set by target and passes the lower half to Egret as normal data, the upper half as
 * abnormal data, and the validation rows as prediction data. Train runs Egret, fits a and b from
 * the normal-then-abnormal scores against the sorted targets, records RMSE, MAE and R2 for teacher
 * and validation rows, and rewrites the result tables. Evaluate applies the same a and b to new
 * data, and ExportModel/ImportModel keep a and b in an XML file next to Egret's own model and the
 * standardization info. PrepareAnalyze must run before Train, because Train reads the sample
 * split, the sorted targets and the Egret inputs that PrepareAnalyze sets up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Welbetor.SytaTia.ML.Tools.DataProcess.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;
using SizCaResource = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskRegression
{
    public class Panda : SizCaTaskRegression
    {
        /// <summary>
        /// Replaced by Egret's own standardize command at the end of PrepareAnalyze, so ExportModel
        /// writes Egret's statistics, not those of the instance created in the constructor.
        /// </summary>
        private ProcCmd_Standardize _stdcmd;                    //標準化コマンド
        private ProcCmd _traincmd;                              //訓練コマンド
        /// <summary>
        /// Set from calfactor[1] in Train or read back from the model XML; it stays 0 until then,
        /// so the line maps every score to 0 before training or import.
        /// </summary>
        private double _a;                                       //回帰直線のa
        private double _b;                                       //回帰直線のb
        /// <summary>
        /// Inner component that does all of the scoring. Panda feeds it the split tables and only
        /// post-processes its ScoredLabel column.
        /// </summary>
        private Egret _egret;

        /// <summary>
        /// Fitted values a·score + b for the teacher rows, in the same normal-then-abnormal order
        /// as arrValue in Train; cleared and refilled on each Train.
        /// </summary>
        private List<double> _SelfCheckValue;                    //自己推定値
        /// <summary>
        /// Teacher targets sorted ascending by CreateOKNGData; each call replaces the list, and
        /// Train pairs it index by index with the Egret scores.
        /// </summary>
        private List<double> _TrainTargetValue;                  //学習用目標値            
        /// <summary>
        /// Teacher/validation file split built by CreateDataFile; Train reads the Validation
        /// entries to collect the true targets for the validation metrics.
        /// </summary>
        private List<SizCaFileInfo> _SamplingDataFile;

        public Panda(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            Id = new Guid("F36B6B79-2BC1-4BD5-A480-0ED65A005CDB");
            Name = SizCaResource.Name_Panda;
            Type = ComponentType.Item;
            Description = "新しい動物名が必要です";
            CanExport = true;
            
            _traincmd = new ProcCmd_LDATrain();
            _stdcmd = new ProcCmd_Standardize();
            
            _a = 0;
            _b = 0;
            // The second argument is passed as false, unlike this component's own base call, which
            // forwards fromGetModelTagnum.
            _egret = new Egret(isDllExecute, false);
            _SelfCheckValue = new List<double>();
            _TrainTargetValue = new List<double>();
            _SamplingDataFile = new List<SizCaFileInfo>();

            //SelectedプロパティをTrueにすると、
            //AnalyzeComponentManagerクラスの
            //Analyze(), AnalyzeResultExport()メンバメソッドが
            //このコンポーネントを処理する。
            IsSelected = true;
        }

        /// <summary>
        /// 解析処理の中断
        /// </summary>
        public override void AnalyzeCancel()
        {
            // The inner component is cancelled first, so that a run inside Egret stops before this
            // component's own status is changed by the base call.
            _egret.AnalyzeCancel();
            base.AnalyzeCancel();
        }

       
        /// <summary> 
        /// モデルファイルをエクスポートする
        /// エクスポート先にモデルが既にあれば上書きする
        /// path:エクスポート先のディレクトリ
        /// </summary>
        /// <returns>処理の成否</returns>
        public override bool ExportModel(string path)
        {
            bool ret = base.ExportModel(path);

            // Preprocessing info is written only when the standardize command holds at least one
            // average.
            if (_stdcmd.Average.Any())
            {
                string filename = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
                _stdcmd.ExportProperty(filename);

            }

            // The line coefficients and the Egret model are exported only when the output file
            // named by Egret's train command exists on disk.
            if (File.Exists(_egret._traincmd.OutputFileName))
            {
                string modelDir = path +
                                  Path.DirectorySeparatorChar +
                                  SizCaTaskItem.MODELDIRNAME;
                // Layout: path/PREPROCINFOFILENAME, path/MODELDIRNAME/<this Id>.xml for a and b,
                // and path/MODELDIRNAME/<Egret Id>/ for Egret's own model; ImportModel looks for
                // the same names.
                string pandaModelFile = modelDir + Path.DirectorySeparatorChar + Id.ToString() + ".xml";
                Panda_ExportProperty(pandaModelFile);

                var egretmodelPath = modelDir + Path.DirectorySeparatorChar + _egret.Id.ToString();
                //ディレクトリがなければ、作成する
                if (!Directory.Exists(egretmodelPath))
                {
                    Directory.CreateDirectory(egretmodelPath);
                }
                _egret.ExportModel(egretmodelPath);
            }

            return ret;
        }

        /// <summary>
        /// モデルファイルをインポートする
        /// インポート先のディレクトリ
        /// </summary>
        /// <returns></returns>
        public override bool ImportModel(string path)
        {
            bool ret = base.ImportModel(path);

            string preprocFileName = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            if (File.Exists(preprocFileName))
            {
                // Labels and workspace directory are set before ImportProperty, so the imported
                // standardization info is tied to this component's columns.
                _stdcmd.IndexLabel = IndexLabel;
                _stdcmd.ExLabel = ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(preprocFileName);
            }
            string modeldir = path +
                               Path.DirectorySeparatorChar +
                               SizCaTaskItem.MODELDIRNAME;
            string pandaModelFile = modeldir + Path.DirectorySeparatorChar + Id.ToString() + ".xml";
            // Egret's model is imported only when both this component's XML and Egret's
            // MODELFILENAME are present; the base result is returned either way.
            if (File.Exists(pandaModelFile))
            {
                Panda_ImportProperty(pandaModelFile);

                var egretModelDir = modeldir + Path.DirectorySeparatorChar + _egret.Id.ToString();
                if (File.Exists(egretModelDir +
                    Path.DirectorySeparatorChar +
                    SizCaTaskItem.MODELFILENAME))
                {
                    _egret.ImportModel(egretModelDir);
                }
            }

            return ret;
        }
        /// <summary>
        /// 解析前処理
        /// </summary>
        public override void PrepareAnalyze() 
        {
            //更新のため一度クリア
            TempDataList.Clear();

            _logger.WriteLog(Name, "Call PrepareAnalyze()");
            // A fresh token for each preparation; Train checks it after Egret's Analyze returns
            // and then skips all regression work.
            _cts = new CancellationTokenSource();
            //ユーザによる解析の実行命令を待つ
            _status = SizCaAnalyzeStatus.NotExecute;

            //マージ前処理

            if (!(TempDataList.Any()))
            {
                // TempDataList was cleared just above, so this copy of every input table runs on
                // each call.
                foreach (var temp in InputDataList.Values)
                {
                    TempDataList.Add(temp.Id, temp);
                }
            }

            Dictionary<ulong, SizCaDataTable> dataset = new Dictionary<ulong, SizCaDataTable>();

            // Egret's inputs are rebuilt from scratch by CreateDataList below; clearing them here
            // keeps the ids from an earlier run from colliding on Dictionary.Add.
            _egret.InputDataList.Clear();

            var learndataList = new List<SizCaDataTable>();

            foreach (var data in TempDataList.Values)
            {
                switch (data.RawDataType)
                {

                    case RawDataTypes.prediction:
                        // Dictionary.Add throws ArgumentException if two input tables share an Id.
                        dataset.Add(data.Id, data);
                        break;
                    case RawDataTypes.training:
                        learndataList.Add(data);
                        break;
                default:
                break;
                }
            }

            string outfile = "";
            // Every training table is combined into one workspace file, whose path comes back
            // through outfile; that file is then read as a single training table.
            SizCaDataTableExtensions.MergeData(learndataList, SizCaWorkSpace.WorkSpaceDir, ref outfile);

            SizCaDataTable data2 = new SizCaDataTable();
            data2.FullFilePath = outfile;
            data2.RawDataType = RawDataTypes.training;
            string errMsg = "";
            data2.ReadFile(ref errMsg);
   
            dataset.Add(data2.Id, data2);
            // The return value is not used; the call matters for its side effect of filling
            // _egret.InputDataList with normal, abnormal and prediction tables.
            CreateDataList(dataset.Values);

            _egret.IndexLabel = IndexLabel;
            _egret.ExLabel = DefineString.DEFAULT_CLASSIFICATION_EXLABEL;
            _egret.PrepareAnalyze();
            // From here on, Panda shares Egret's standardize command and column list, so an export
            // matches what Egret trained on.
            _stdcmd = _egret._stdcmd;
            UsingColumns = _egret.UsingColumns;


        }

        /// <summary>
        /// Copies each table into a new temp CSV with the same header, Id, RawDataType and sampling
        /// rate, row by row, leaving the originals untouched; the copies are returned in input
        /// order.
        /// </summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            List<SizCaDataTable> ret = new List<SizCaDataTable>();

            foreach(var data in dataset)
            {
                SizCaDataTable newdata = new SizCaDataTable();
                newdata.SetHeader(data.ColumnNames, true);
                newdata.Id = data.Id;
                newdata.RawDataType = data.RawDataType;
                newdata.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                newdata.SamplingRate = data.SamplingRate;
                for(int i = 0;i < data.RowCnt; i++)
                {
                    newdata.AddRowValues(data.GetRowValue(i).Values);
                }
                newdata.WriteFile();
                ret.Add(newdata);
            }

            return ret;
        }
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            IdGenerator gen = IdGenerator.GetInstance();
            //_egretの解析処理の呼び出し
            _egret.Analyze();
            // On cancellation, a, b, the metrics and the result files keep their previous values.
            if (_cts.IsCancellationRequested)
            {
                return;
            }
            var validationTargetValues = new List<double>();

            SizCaDataTable temTarget = new SizCaDataTable();

            //Collect the target values of the validation data
            foreach (var file in _SamplingDataFile)
            {
                // Every sampled file is loaded, but only Validation files contribute targets, in
                // _SamplingDataFile order.
                temTarget = file.CreateDataTable();
                if (file.TrainingDataType == TrainingDataType.Validation)
                {
                    // The (double) cast is an unboxing, so the stored objects must be boxed
                    // doubles; a boxed int or string would throw InvalidCastException.
                    var targetvalue = temTarget.GetColumnValue(DefineString.DEFAULT_REGRESSION_EXLABEL);
                    foreach (var tar in targetvalue.Select(d => (double)d))
                    {
                        validationTargetValues.Add(tar);
                    }
                }
            }

            //In the normal and abnormal situation
            var lstNormalSelf = new List<double>();
            var lstAbnormalSelf = new List<double>();
            var lstPredictiveSelf = new List<double>();
            // Scores are gathered by table type in ResultDataList order; the prediction scores are
            // later paired index by index with validationTargetValues, so both must hold the same
            // rows in the same order.
            foreach (var data in _egret.SizCaResult.ResultDataList.Values)
            {
                switch (data.RawDataType)
                {
                    case RawDataTypes.normal:
                        {
                            var calValue1 = data.GetColumnValue("ScoredLabel").Select(d => (double)d).ToList();
                            foreach (var calVal in calValue1)
                            {
                                lstNormalSelf.Add(calVal);

                            }
                            break;
                        }
                    case RawDataTypes.abnormal:
                        {
                            var calValue2 = data.GetColumnValue("ScoredLabel").Select(d => (double)d).ToList();
                            foreach (var calVal in calValue2)
                            {
                                lstAbnormalSelf.Add(calVal);
                            }
                            break;
                        }
                    case RawDataTypes.prediction:
                        var calValue3 = data.GetColumnValue("ScoredLabel").Select(d => (double)d).ToList();
                        foreach (var calVal in calValue3)
                        {
                            lstPredictiveSelf.Add(calVal);
                        }
                        break;

                }
            }
            //回帰係数計算
            double[] arrValue = lstNormalSelf.Concat(lstAbnormalSelf).ToArray();

            // x is the Egret scores and y is the sorted teacher targets. Element 0 becomes the
            // intercept b and element 1 the slope a, as used below: with a = 2 and b = 1, a score
            // of 0.4 maps to 1.8.
            double[] calfactor = Function.GetRegressionEquation(arrValue, _TrainTargetValue.ToArray());//回帰係数
            _b = calfactor[0];
            _a = calfactor[1];

            // Cleared so that a repeated Train does not append fitted values to those of the
            // previous run.
            if (_SelfCheckValue.Any())
            {
                _SelfCheckValue.Clear();
            }
            //回帰式(正規異常を含む)
            for (int i = 0; i < arrValue.Length; ++i)
            {
                // arrValue lists normal scores before abnormal ones, matching the ascending target
                // order that CreateOKNGData used to split the rows.
                _SelfCheckValue.Add(arrValue[i] * _a + _b);
            }

            //RMSE,R2算出(正規異常を含む)
            SizCaResultRegression.TeacherRMSE = Function.RMSE(_SelfCheckValue.ToArray(), _TrainTargetValue.ToArray());
            // Teacher metrics compare the fitted values with the sorted targets across both
            // halves.
            SizCaResultRegression.TeacherMAE = Function.MAE(_SelfCheckValue.ToArray(), _TrainTargetValue.ToArray());
            SizCaResultRegression.TeacherR2 = Function.R2(_SelfCheckValue.ToArray(), _TrainTargetValue.ToArray());
            //回帰式(未知)
            List<double> allListKnown = new List<double>();
            // Despite its name, this holds the line's predictions for the validation rows, which
            // Egret scored as prediction data.
            for (int i = 0; i < lstPredictiveSelf.Count; ++i)
            {
                allListKnown.Add(lstPredictiveSelf[i] * _a + _b);
            }
            //RMSE,R2算出(未知)
            SizCaResultRegression.ValidationRMSE = Function.RMSE(allListKnown.ToArray(), validationTargetValues.ToArray());
            // Validation metrics compare these predictions with the true targets read from the
            // sampled validation files.
            SizCaResultRegression.ValidationMAE = Function.MAE(allListKnown.ToArray(), validationTargetValues.ToArray());
            SizCaResultRegression.ValidationR2 = Function.R2(allListKnown.ToArray(), validationTargetValues.ToArray());
            foreach (var data in _egret.SizCaResult.ResultDataList.Values)
            {
                // The columns added below are the lists gathered across all prediction tables, so
                // their lengths match this table only when it is the sole prediction table.
                if (data.RawDataType == RawDataTypes.prediction)
                {
                    //余計なデータをデータテーブルから削除
                    //ターゲット列を追加
                    data.RemoveColumn("ScoredLabel");
                    // ScoredLabel is removed and then added again last, so the final column order
                    // ends with target, EgretScoredLabel and ScoredLabel, and ScoredLabel now
                    // holds the regression value.
                    data.AddColumn(DefineString.DEFAULT_REGRESSION_EXLABEL, validationTargetValues.Select(d => (object)d).ToList());
                    data.AddColumn("EgretScoredLabel", lstPredictiveSelf.Select(d => (object)d).ToList());
                    //予測値列を追加
                    data.AddColumn("ScoredLabel", allListKnown.Select(d => (object)d));
                    
                    // The rewritten table is written back to its own file before being kept as the
                    // validation result.
                    data.WriteFile();
                    
                    //Resultデータの取得用に保持しておく。
                    SizCaResultRegression.TeacherValidationResultData = data;
                }

            }

            //出力用データの作成
            string mergefileName = "";
            // The normal and abnormal result tables are merged into one training-result file, so
            // its rows line up with _TrainTargetValue and _SelfCheckValue.
            SizCaDataTableExtensions.MergeData(
                _egret.SizCaResult.ResultDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal ||
                                              x.RawDataType == RawDataTypes.abnormal),
                                     SizCaWorkSpace.WorkSpaceDir, ref mergefileName);
            // A new Id is drawn, so this merged table does not take the id of any table it was
            // built from.
            SizCaDataTable mergedata = new SizCaDataTable() { FullFilePath = mergefileName, Id = IdGenerator.GetInstance().GetId(), RawDataType = RawDataTypes.training };
            string errMsg = "";
            mergedata.ReadFile(ref errMsg);
            mergedata.RemoveColumn("ScoredLabel");

            mergedata.AddColumn(DefineString.DEFAULT_REGRESSION_EXLABEL, _TrainTargetValue.Select(d => (object)d));
            mergedata.AddColumn("EgretScoredLabel", arrValue.Select(d => (object)d).ToList());
            mergedata.AddColumn("ScoredLabel", _SelfCheckValue.Select(d => (object)d));

            //csvファイルの出力
            mergedata.WriteFile();
            SizCaResultRegression.TeacherTrainingResultData = mergedata;

            // Scores the original input tables with the newly fixed a and b; the returned list is
            // not used here.
            Evaluate(InputDataList.Values);

            var fileInfoList = new List<SizCaFileInfo>();
            // fileInfoList is filled by reference but not used further in this method.
            CalModelFactor(dataset, TrainingRate, ref fileInfoList);
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            //target value
            List<List<double>> ltargetlist = new List<List<double>>();
            foreach (var file in filelist)

            {
                var target = file.GetColumnValue(DefineString.DEFAULT_REGRESSION_EXLABEL).Select(x => Convert.ToDouble(x)).ToArray();
                ltargetlist.Add(target.ToList());
            }

            List<SizCaDataTable> datalist = filelist.ToList();
            foreach(var data in filelist)
            {
                // If any file lacks IndexLabel, Egret switches to the default index label and
                // AddLabel is applied to the whole list, not just that file.
                if (!data.ColumnNames.Any(c => c == IndexLabel))
                {
                    _egret.IndexLabel = DefineString.DEFAULT_INDEXLABEL;
                    datalist = _egret.AddLabel(filelist);
                }
            }
            // Egret preprocesses and scores the tables; the results are then rewritten in place
            // with the target, the Egret score and the line's prediction.
            var resultlist = _egret.Evaluate(_egret.Preprocess(datalist));            

            int i=0;
            // i pairs each result with the targets of the i-th input file, so Egret must return
            // one result per input, in input order.
            foreach (var data in resultlist)
            {
                double[] Score = new double[0];
                List<double> ScorePanda = new List<double>();
                Score = data.GetColumnValue("ScoredLabel").Select(x => Convert.ToDouble(x)).ToArray();

                for(var ssi = 0;ssi<Score.Length;ssi++)
                {
                    // Applies the stored line to each score: with a = 2 and b = 1, an Egret score
                    // of 0.3 becomes 1.6.
                    ScorePanda.Add(Score[ssi] * _a + _b);
                }

                //余計なデータをデータテーブルから削除

                data.RemoveColumn("ScoredLabel");

                //ターゲット列を追加
                data.AddColumn(DefineString.DEFAULT_REGRESSION_EXLABEL, ltargetlist[i].Select(d => (object)d).ToList());

                //予知スコア列を追加
                data.AddColumn("EgretScoredLabel", Score.Select(d => (object)d).ToList());

                //予測値
                data.AddColumn("ScoredLabel", ScorePanda.Select(d => (object)d));

                //更新したファイルの書き込み
                data.WriteFile();
                // Advances to the target list of the next input file, which belongs to the next
                // result table.
                i++;
            }


            return resultlist;
        }

        /// <summary>
        ///     学習率に従って、訓練用、検証用のファイル情報を作成する。
        /// </summary>
        /// <param name="datalist"></param>
        /// <returns></returns>
        private List<SizCaFileInfo> CreateDataFile(IEnumerable<SizCaDataTable> datalist)
        {
            //学習率に対するデータの行数を算出する
            var tempInput = datalist.Where(x => x.RawDataType == RawDataTypes.training);
            // Only the training tables are sampled; prediction tables do not enter the
            // teacher/validation split.
            List<SizCaDataTable> InputList = SizCaDataTableExtensions.GetSamplingData(tempInput);

            _SamplingDataFile.Clear();
            //出力割合算出

            double dRate = -1;
            // dRate becomes TrainingRate when at least one training table is present, and stays -1
            // otherwise.
            foreach (var dt in datalist)
            {
                if (dt.RawDataType == RawDataTypes.training)
                {
                    dRate = TrainingRate;
                }
            }

            _SamplingDataFile = CreateDataSet(InputList, dRate);
            //出力サンプリングレートに、入力サンプリングレートを設定
            double inputRate = -1;
            // The inner loop runs on every outer pass, so every sample finally carries the rate of
            // the last training table. For example, [prediction rate 10, training rate 100] leaves
            // every sample at 100.
            foreach (var dt in datalist)
            {
                if (dt.RawDataType == RawDataTypes.training)
                    inputRate = dt.SamplingRate;

                foreach (var sample in _SamplingDataFile)
                {
                    sample.SamplingRate = inputRate;
                }
            }

            return _SamplingDataFile;
        }

        /// <summary>
        /// 目標値が小さい順に並び替えて、前半を正常データ、後半を異常データに分ける
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private IEnumerable<SizCaDataTable> CreateOKNGData(SizCaDataTable data)
        {
            IdGenerator gen = IdGenerator.GetInstance();

            string errMsg = "";

            //目標値を昇順で並べ替え
            data.Rows.Sort(new SizCaDataTable.SizCaDataTableAscendingOrder(data.GetColumnIndex(DefineString.DEFAULT_REGRESSION_EXLABEL)));
            var targetvalue = data.GetColumnValue(DefineString.DEFAULT_REGRESSION_EXLABEL);
            var targetValues = targetvalue.Select(d => Convert.ToDouble(d)).ToArray();
            // The sorted targets are kept for Train, where they pair index by index with the
            // normal-then-abnormal scores.
            _TrainTargetValue = targetValues.ToList();

            int startRow = data.RowCnt;


            SizCaDataTable normalData = new SizCaDataTable();
            normalData.Id = gen.GetId();
            normalData.RawDataType = RawDataTypes.normal;
            normalData.SamplingRate = data.SamplingRate;

            normalData.SetHeader(data.ColumnNames.ToList(), true);
            // startRow / 2 rounds down, so for 5 rows the normal half gets rows 0–1 and the
            // abnormal half gets rows 2–4; targets [5,1,3,2] sort to [1,2,3,5], giving 1,2 as
            // normal and 3,5 as abnormal.
            for (int i = 0; i < startRow / 2; i++)
            {
                normalData.AddRowValues(data.Rows[i]); 
            }

            normalData.FullFilePath = this.SizCaWorkSpace.CreateTempFileName(".csv");
            // The target column is removed so that Egret only sees the feature columns; the row
            // order still matches _TrainTargetValue.
            normalData.RemoveColumn(DefineString.DEFAULT_REGRESSION_EXLABEL);
            normalData.WriteFile();
            normalData.ReadFile( ref errMsg);
            

            SizCaDataTable abnormalData = new SizCaDataTable();
            abnormalData.Id = gen.GetId();
            abnormalData.RawDataType = RawDataTypes.abnormal;
            abnormalData.SamplingRate = data.SamplingRate;

            abnormalData.SetHeader(data.ColumnNames.ToList(), true);
            for (int i = startRow / 2; i < startRow; i++)
            {
                abnormalData.AddRowValues(data.Rows[i]);
            }

            abnormalData.FullFilePath = this.SizCaWorkSpace.CreateTempFileName(".csv");
            abnormalData.RemoveColumn(DefineString.DEFAULT_REGRESSION_EXLABEL);

            abnormalData.WriteFile();
            abnormalData.ReadFile(ref errMsg);
            


            //リストに分作成したSizCaDataTableを格納
            _egret.InputDataList.Add(normalData.Id, normalData);
            _egret.InputDataList.Add(abnormalData.Id, abnormalData);
            return _egret.InputDataList.Values;
        }


        /// <summary>
        ///     学習データリスト作成
        /// </summary>
        /// <param name="datalist">解析処理に渡す、解析対象のデータリスト</param>
        /// <returns>学習データのリスト</returns>
        private IEnumerable<SizCaDataTable> CreateDataList(IEnumerable<SizCaDataTable> datalist)
        {
            IdGenerator gen = IdGenerator.GetInstance();
            string errMsg = "";
             // Reads each sampled file back as a table and routes it by its Teacher or Validation
             // type.
             var fileLists = CreateDataFile(datalist);
            
            var Teacherfile = new List<SizCaDataTable>();
            var Validationfile = new List<SizCaDataTable>();

            foreach (var file in fileLists)
            {
                switch (file.TrainingDataType)
                {
                  case TrainingDataType.Teacher:
                        SizCaDataTable data1 = new SizCaDataTable();
                        data1.FullFilePath = file.FileName;
                        data1.ReadFile(ref errMsg);
                        data1.Id = gen.GetId();
                        data1.RawDataType = RawDataTypes.training;
                        data1.SamplingRate = file.SamplingRate;
                        // Teacher tables are marked with a training rate of 1, while validation
                        // tables keep the task's TrainingRate.
                        data1.TrainingRate = 1;

                        Teacherfile.Add(data1);
                        break;
                     case TrainingDataType.Validation:
                        SizCaDataTable data2 = new SizCaDataTable();
                        data2.FullFilePath = file.FileName;
                        data2.ReadFile(ref errMsg);

                        data2.Id = gen.GetId();
                        // Validation rows are typed as prediction, so that Egret scores them and
                        // Train finds them under RawDataTypes.prediction.
                        data2.RawDataType = RawDataTypes.prediction;
                        data2.SamplingRate = file.SamplingRate;
                        data2.TrainingRate = TrainingRate;

                        Validationfile.Add(data2);
                        break;
                    default:
                        break;

                }
            }

            foreach (var file in Teacherfile)
            {
                // Each teacher table is split into normal and abnormal halves; a later teacher
                // table replaces _TrainTargetValue from an earlier one.
                CreateOKNGData(file);
            }
            foreach (var file in Validationfile)
            {
                _egret.InputDataList.Add(file.Id, file);
            }
            return _egret.InputDataList.Values;
        }

        
        protected void Panda_ExportProperty(string path)
        {

            // Stores a and b with the column list and the path of the training file in an XML
            // model that ImportModel later reads back.
            var model = new LinearRegressionModel
            {
                Time = DateTime.Now,
                Version = "1.1.0",
                FileName = path
            };

            // If several tables are typed training, the last one enumerated sets TrainFileName; if
            // there are none, it is left unset.
            foreach (SizCaDataTable data in InputDataList.Values)
            {
                switch (data.RawDataType)
                {
                    case RawDataTypes.training:
                        model.TrainFileName = data.FullFilePath;
                        break;


                }
            }



            // UsingColumns was copied from Egret in PrepareAnalyze, so the saved columns are the
            // ones Egret used.
            model.ColumnNames = UsingColumns.ToArray();
            model.A = _a;
            model.B = _b;

            new XmlWriter().Write<LinearRegressionModel>(model.FileName, model);
        }

        protected void Panda_ImportProperty(string path)
        {

            var model = new XmlReader().Read<LinearRegressionModel>(path);
            _a = model.A;
            _b = model.B;

            // A copy of the imported model is written into the workspace under its original file
            // name, joined to WorkSpaceDir by plain concatenation.
            string importModelpath = SizCaWorkSpace.WorkSpaceDir + Path.GetFileName(model.FileName);

            new XmlWriter().Write<LinearRegressionModel>(importModelpath, model);
        }

        /// <summary>
        /// 寄与度を算出したパーセンテージ表示する
        /// </summary>
        [Obsolete]
        public override void CalculateRank()
        {
            throw new NotImplementedException();
        }
    }
}
