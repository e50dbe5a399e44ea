/*
 * Runs a two-class analysis that separates normal (OK) data from abnormal (NG) data, and reports
 * progress through status callbacks. CanAnalyze checks that both kinds of input exist, have
 * matching columns and hold rows. PrepareAnalyze builds labeled temporary tables and the set of
 * columns to use. Analyze then preprocesses, trains, evaluates and summarizes, checking for
 * cancellation between steps. The training helpers merge teacher and validation files, evaluate
 * them with the model, store per-split result tables and accuracies, split scored rows by the sign
 * of ScoredLabel, and derive a rank and model factors. PrepareAnalyze must run before each
 * Analyze, because it creates the token source that Analyze, Evaluate4Train and CalTrainRes read
 * and that Analyze sets to null at the end.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Result;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    /// <summary>
    /// 機械学習（異常検知）
    /// </summary>
    public abstract class SizCaTaskClassification : SizCaTaskItem
    {
        /// <summary>
        /// 機械学習（異常検知）結果
        /// </summary>
        public SizCaResultClassification SizCaResultClassification { get; protected set; } = new SizCaResultClassification();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SizCaTaskClassification() : base()
        {
            // Points the base class's SizCaResult at the same object as SizCaResultClassification,
            // so the result list, rank and model factors written through either property land in
            // one result object.
            this.SizCaResult = this.SizCaResultClassification;
        }


        /// <summary>
        /// コンストラクタ(必要な情報はここから取得。以降はこちらから取得する)
        /// </summary>
        /// <param name="isDllExecute">dll呼び出しを行うかどうか</param>
        /// <param name="fromGetModelTagnum">getModelTagnumから呼び出されたかどうか</param>
        public SizCaTaskClassification(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            // Same aliasing as the parameterless constructor; without it the base result and the
            // classification result would be two separate objects.
            this.SizCaResult = this.SizCaResultClassification;
        }

        /// <summary>
        /// データファイルから解析実行可能不可能を判定
        /// OKデータかNGデータがない場合や、列が不一致の場合は解析できない、その際にメッセージを設定する
        /// </summary>
        /// <param name="msg">メッセージ</param>
        /// <returns>解析可能</returns>
        public override bool CanAnalyze(ref string msg)
        {
            // Analysis needs at least one normal input and at least one abnormal input; if either
            // is missing, control falls through to the message selection at the end of the method.
            if (InputDataList.Any(x => x.Value.RawDataType == RawDataTypes.normal))
            {
                if (InputDataList.Any(x => x.Value.RawDataType == RawDataTypes.abnormal))
                {
                    // Only normal and abnormal inputs take part in the column and row checks;
                    // inputs of any other raw data type are ignored here.
                    var target = InputDataList.Where(x => (x.Value.RawDataType == RawDataTypes.normal || x.Value.RawDataType == RawDataTypes.abnormal));
                    var n = target.Count();
                    for (int i = 0; i < n; i++)
                    {
                        // Because j starts at i, every unordered pair is compared once (each table
                        // also against itself); the first mismatching pair ends the check, and
                        // both file paths are written into the message on separate lines.
                        for (int j = i; j < n; j++)
                        {
                            if (!target.ElementAt(i).Value.ColumnNames.ToArray().IsMatchColNames(target.ElementAt(j).Value.ColumnNames.ToArray()))
                            {
                                msg = string.Format("{0}: {1}{2}{3}{4}"
                                                                                                    , Resource.NetStandard.Resource.Msg_DifferentColumn
                                                                                                    , System.Environment.NewLine
                                                                                                    , target.ElementAt(i).Value.FullFilePath
                                                                                                    , System.Environment.NewLine
                                                                                                    , target.ElementAt(j).Value.FullFilePath);

                                return false;
                            }
                        }
                    }

                    // Reached only when all columns match; the first file with zero rows is named
                    // in the message, and any later empty files are not listed.
                    if (target.Any(x => x.Value.RowCnt == 0))
                    {
                        msg = Resource.NetStandard.Resource.Msg_NotHaveData + ": " + System.Environment.NewLine + target.FirstOrDefault(x => x.Value.RowCnt == 0).Value.FullFilePath;
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }


            // At most one of the two kinds can be present here. With neither, the generic no-data
            // message stays; with normal only, the missing-NG message is set; with abnormal only,
            // the missing-OK message is set.
            msg = Resource.NetStandard.Resource.Msg_NotHaveData;
            if (InputDataList.Any(x => x.Value.RawDataType == RawDataTypes.normal))
            {
                msg = Resource.NetStandard.Resource.Msg_NotHaveNGData;
            }
            if (InputDataList.Any(x => x.Value.RawDataType == RawDataTypes.abnormal))
            {
                msg = Resource.NetStandard.Resource.Msg_NotHaveOKData;
            }

            return false;
        }

        /// <summary>
        /// 解析の下準備：データの追加カラム作成、除外列の判定
        /// </summary>
        public override void PrepareAnalyze()
        {

            this._logger.WriteLog(this.Name, "Call PrepareAnalyze()");

            // A fresh token source is created for each run. Analyze reads it unguarded after its
            // try block and sets it to null at the end, so this method must be called again before
            // every Analyze.
            this._cts = new CancellationTokenSource();
            this._status = SizCaAnalyzeStatus.NotExecute;

            // Labeled copies are built only when the temporary list is empty, so prepared data
            // already present is kept. Analyze clears the list in its finally block, so the next
            // preparation rebuilds it from InputDataList.
            if (!this.TempDataList.Any())
            {
                // 追加カラムを作成
                foreach (var data in this.AddLabel(this.InputDataList.Values))
                {
                    this.TempDataList.Add(data.Id, data);
                }
            }
            //指標非表示列Exclude対応
            var certainExcludeColumns = GetCertainColumn(this.TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal));

            //除外列のセットをつくる
            var excludecolumns = certainExcludeColumns.Concat(new string[] { this.IndexLabel, this.ExLabel });

            // Using columns are those of the first temporary table, minus the index label, the ex
            // label and the columns GetCertainColumn returns for the normal and abnormal tables.
            // This step relies on the temporary list holding at least one table.
            this.UsingColumns = this.TempDataList.Values.FirstOrDefault().ColumnNames.Where(c => !excludecolumns.Contains(c)).ToList();

            //指標非表示列があればコールバック
            if (certainExcludeColumns.Any())
            {
                System.Text.StringBuilder sb = new StringBuilder();
                // Each excluded name is followed by a comma; for example, columns A and B give
                // "A,B," in the status text.
                certainExcludeColumns.ToList().ForEach(s => sb.Append(string.Format("{0},", s)));

                // Sent as an Update notification in the Preprocess state, so the caller learns
                // which columns were dropped before training starts.
                this.CallbackStatus(this.UpdateEvt, this.CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, string.Format("remove column {0}", sb.ToString())));
            }
        }

        /// <summary>
        /// 機械学習（異常検知）
        /// </summary>
        public override void Analyze()
        {
            this._logger.WriteLog(this.Name, "Call Analyze()");
            // A Start notification is sent here; the End notification at the bottom follows every
            // path through this method, including failure and cancellation.
            this.CallbackStatus(this.StartEvt, this.CreateStatusChangedEvent(NotifyType.Start, SizCaAnalyzeStatus.Preprocess, "Start calculation."));
            try
            {
                // Cancellation is checked only between steps, so a step that is already running is
                // not interrupted by this method.
                if (!_cts.IsCancellationRequested)
                {
                    // Step1前処理
                    this.CallbackStatus(this.UpdateEvt, this.CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Preprocess, "Start Preprocessing..."));

                    // The preprocess output fully replaces the temporary list, keyed by Id, so
                    // training and evaluation see only the preprocessed tables.
                    var preProcessedData = this.Preprocess(this.TempDataList.Values);

                    //前処理は追加ラベル作成からやり直しするものとする
                    this.ClearTempDataList();
                    foreach (var data in preProcessedData)
                    {
                        this.TempDataList.Add(data.Id, data);
                    }

                }

                if (!_cts.IsCancellationRequested)
                {
                    // Step2:トレーニング（モデル作成と評価）
                    this.CallbackStatus(this.UpdateEvt, this.CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Training, "Start Training..."));

                    // Training sees only normal and abnormal tables, while evaluation in the next
                    // step runs on every temporary table.
                    this.Train(this.TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal));
                }

                // Step 3 clears earlier results first, so a rerun does not mix old and new result
                // tables in ResultDataList.
                if (!_cts.IsCancellationRequested)
                {
                    // Step3:作成したモデルを使用し、指標を算出する
                    this.SizCaResult.ResultDataList.Clear();
                    this.CallbackStatus(this.UpdateEvt, this.CreateStatusChangedEvent(NotifyType.Update, SizCaAnalyzeStatus.Evaluating, "Start Evaluating..."));

                    // Each evaluated table is stored under its Id; SummarizeTrainData later groups
                    // these tables by RawDataType.
                    foreach (var data in this.Evaluate(this.TempDataList.Values))
                    {
                        this.SizCaResult.ResultDataList.Add(data.Id, data);
                    }
                }

                if (!_cts.IsCancellationRequested)
                {
                    // Step4:トレーニングの指標を集約する
                    this.SummarizeTrainData();
                }

                // This is set even when cancellation skipped later steps; the check after the
                // finally block turns it into Canceled.
                this._status = SizCaAnalyzeStatus.Success;

            }
            catch (Exception ex)
            {
                // Any exception from the four steps, including the one rethrown by
                // SummarizeTrainData, is reported through the exception callback and marks the run
                // Fail instead of propagating to the caller.
                this.CallbackStatus(this.ExceptionEvt, this.CreateStatusChangedEvent(NotifyType.Exception, SizCaAnalyzeStatus.Fail, ex.Message));
                this._status = SizCaAnalyzeStatus.Fail;
            }
            finally
            {
                //ここで消さないと中途データが残って再試行時にバグる場合がある
                this.ClearTempDataList();
            }
            // Cancellation overrides both Success and Fail, so a cancelled run always ends as
            // Canceled.
            if (_cts.IsCancellationRequested)
            {
                this._status = SizCaAnalyzeStatus.Canceled;
            }

            // From here until the next PrepareAnalyze, _cts is null; Evaluate4Train and
            // CalTrainRes read it without a null check, so they need it to be set.
            this._cts = null;
            // The End notification goes through UpdateEvt with the Executed state whatever the
            // outcome; the outcome itself is kept in _status.
            this.CallbackStatus(this.UpdateEvt, this.CreateStatusChangedEvent(NotifyType.End, SizCaAnalyzeStatus.Executed, "End Caluculation."));
        }

        /// <summary>
        /// トレーニングを実行する
        /// </summary>
        /// <param name="traincmd">トレーニング実行可能なコマンドのインスタンス</param>
        /// <param name="datalist">トレーニングに使うSizCaDataTableのリスト。HeaderとRawDataTypeが設定されている必要がある</param>
        /// <param name="dataset"> 呼び出し側に返すトレーニングに使ったSizCaFileInfoのリスト。このデータとモデルで評価する</param>
        /// <returns>トレーニング実行結果</returns>
        public override ReturnCode Train(ProcCmd traincmd, IEnumerable<SizCaDataTable> datalist, double samplingrate, ref List<SizCaFileInfo> dataset)
        {
            dataset = new List<SizCaFileInfo>();

            //サンプリング/バリデーション+クロスバリデーションの指定
            var samplingdatalist = datalist.GetSamplingData();

            //デバッグ用のファイルを作れるように
            dataset.Clear();
            // The list passed in is replaced by the entries CreateDataSet builds from the sampled
            // tables and samplingrate. It is returned through ref so the caller can evaluate with
            // the same teacher/validation split that was used for training.
            dataset = this.CreateDataSet(samplingdatalist, samplingrate);

            // A temporary CSV path that receives the merged teacher data; MergeData writes it
            // through ref.
            string mergedfile = this.SizCaWorkSpace.CreateTempFileName(".csv");

            // Only Teacher entries are merged into the single training file; the other entries
            // stay in dataset for later evaluation.
            dataset.Where(x => x.TrainingDataType == TrainingDataType.Teacher).MergeData(this.SizCaWorkSpace.WorkSpaceDir, ref mergedfile);


            traincmd.InputFileName = mergedfile;
            // The command trains on the merged file; IsDllExecute decides how DoWork runs it, and
            // its return code is kept for the caller.
            var retVal = traincmd.DoWork(this.IsDllExecute);
            // The merged training file is deleted once DoWork returns, whatever the return code.
            if (System.IO.File.Exists(mergedfile))
            {
                System.IO.File.Delete(mergedfile);
            }



            return retVal;

        }


        /// <summary>
        /// トレーニング用データセットを種類ごとにマージする
        /// </summary>
        /// <param name="dataSet">マージするファイル群</param>
        /// <returns>マージ済みファイル群</returns>
        public override List<SizCaFileInfo> MergeTrainDataSet(List<SizCaFileInfo> dataSet)
        {
            //前処理で作成した切り出し範囲内の教師正常
            var OkAllRangeDataset = dataSet.Where(x => x.TrainingDataType == TrainingDataType.Teacher && x.RawDataType == RawDataTypes.normal);

            //前処理で作成した切り出し範囲内の教師異常
            var NgAllRangeDataset = dataSet.Where(x => x.TrainingDataType == TrainingDataType.Teacher && x.RawDataType == RawDataTypes.abnormal);

            //前処理で作成した切り出し範囲内の検証正常
            var OkAllRangeValiDataset = dataSet.Where(x => x.TrainingDataType == TrainingDataType.Validation && x.RawDataType == RawDataTypes.normal);

            //前処理で作成した切り出し範囲内の検証異常
            var NgAllRangeValiDataset = dataSet.Where(x => x.TrainingDataType == TrainingDataType.Validation && x.RawDataType == RawDataTypes.abnormal);


            // The groups keep a fixed order: teacher normal, teacher abnormal, validation normal,
            // validation abnormal. The Where queries are lazy and run over dataSet when each group
            // is merged.
            var DataGroup = new[] { OkAllRangeDataset, NgAllRangeDataset, OkAllRangeValiDataset, NgAllRangeValiDataset };

            List<SizCaFileInfo> retvallist = new List<SizCaFileInfo>();

            foreach (var dataset in DataGroup)
            {
                // The path starts empty and MergeData sets it through ref; if it is still empty
                // afterwards, the group is skipped, so at most four merged entries come back.
                string mergedfile = "";
                dataset.MergeData(this.SizCaWorkSpace.WorkSpaceDir, ref mergedfile);

                if (mergedfile != "")
                {
                    // The raw and training type come from the group's first entry; the filters
                    // above guarantee that all entries of a group share both.
                    retvallist.Add(new SizCaFileInfo() { FileName = mergedfile, RawDataType = dataset.FirstOrDefault().RawDataType, TrainingDataType = dataset.FirstOrDefault().TrainingDataType });
                }
            }

            return retvallist;
        }

        /// <summary>
        /// 評価を行う
        /// </summary>
        /// <param name="modelfile">対象のモデルファイル</param>
        /// <param name="cmdtype">コマンドフラグ</param>
        /// <param name="dataset">トレーニングに使ったデータセット</param>
        /// <returns>評価結果の出力データリスト</returns>
        public override List<SizCaFileInfo> Evaluate4Train(string modelfile, CommandType cmdtype, List<SizCaFileInfo> dataset)
        {
            object syncobj = new object();

            // The merged files are temporary and are deleted below once all evaluations have
            // finished.
            var mergedfilelist = MergeTrainDataSet(dataset);

            List<SizCaFileInfo> evaluatedfiles = new List<SizCaFileInfo>();

            // Each merged file gets its own evaluation command, run in parallel. Cancellation is
            // checked per file before its command starts, so a cancelled file adds nothing to the
            // output list.
            mergedfilelist.AsParallel().ForAll(src =>
            {
                //中断チェック
                if (_cts.IsCancellationRequested)
                {
                    return;
                }

                var cmd = CommandFactory.CreateEvaCommand(src.FileName, this.SizCaWorkSpace.CreateTempFileName(".csv"), modelfile, cmdtype, this);
                cmd.DoWork(this.IsDllExecute);

                // List<T> is not thread-safe, so the lock serializes the Add calls made from the
                // parallel workers.
                lock (syncobj)
                {
                    evaluatedfiles.Add(new SizCaFileInfo() { FileName = cmd.OutputFileName, RawDataType = src.RawDataType, TrainingDataType = src.TrainingDataType });
                }

            });

            // Parallel completion order is arbitrary. Sorting by TrainingDataType groups outputs
            // by their enum value, but the order of normal and abnormal within each group is not
            // fixed.
            evaluatedfiles = evaluatedfiles.OrderBy(x => x.TrainingDataType).ToList();

            // Only the merged inputs are deleted; the evaluator output files are kept and
            // returned.
            mergedfilelist.ForEach(x =>
            {
                if (System.IO.File.Exists(x.FileName))
                {
                    System.IO.File.Delete(x.FileName);
                }
            });

            //evaluatedfilesの内容を確認して、各ファイルのフルパスと、トレーニング＆データタイプを取得して返す
            foreach (var result in evaluatedfiles)
            {
                OutputOperator resultoutput = null;

                var resultdata = new SizCaDataTable();


                // Picks the reader that matches the evaluation command. Both ESVM variants share
                // one reader, and any other cmdtype leaves it null, so that file is not read back.
                switch (cmdtype)
                {
                    case CommandType.LDAEvaluate:
                        resultoutput = new LDAOutput() { FileName = result.FileName, };
                        break;
                    case CommandType.SVMEvaluate:
                        resultoutput = new SVMOutput() { FileName = result.FileName, };
                        break;
                    case CommandType.ESVMEvaluate:
                        resultoutput = new SVM_EOutput() { FileName = result.FileName, };
                        break;
                    case CommandType.ESVMEvaluate2:
                        resultoutput = new SVM_EOutput() { FileName = result.FileName, };
                        break;
                    case CommandType.ESVREvaluate:
                        resultoutput = new SVROutput() { FileName = result.FileName, };
                        break;
                }


                if (resultoutput != null)
                {
                    //一度読み込む（データがないとき、nullになる
                    resultoutput.Read();
                    // Only files that produced data are copied into a new table written to its own
                    // temporary CSV. That copy, not the evaluator file, is what the result
                    // properties below hold.
                    if (resultoutput.Data != null)
                    {
                        resultdata.SetData(resultoutput.Data);
                        resultdata.RawDataType = result.RawDataType;
                        resultdata.Id = result.Id;
                        resultdata.FullFilePath = this.SizCaWorkSpace.CreateTempFileName(".csv");
                        resultdata.WriteFile();

                        // Each combination of raw type and training type fills one of four
                        // properties, and other raw types fill none. MergeTrainDataSet yields at
                        // most one file per combination, so each property is set at most once per
                        // call.
                        if (resultdata.RawDataType == RawDataTypes.normal && result.TrainingDataType == TrainingDataType.Teacher)
                        {
                            //正常データ指標
                            this.SizCaResultClassification.OKTeacherTrainingResultData = resultdata;
                        }
                        if (resultdata.RawDataType == RawDataTypes.normal && result.TrainingDataType == TrainingDataType.Validation)
                        {
                            //正常データ指標
                            this.SizCaResultClassification.OKTeacherValidationResultData = resultdata;
                        }

                        if (resultdata.RawDataType == RawDataTypes.abnormal && result.TrainingDataType == TrainingDataType.Teacher)
                        {
                            //異常データ指標
                            this.SizCaResultClassification.NGTeacherTrainingResultData = resultdata;
                        }
                        if (resultdata.RawDataType == RawDataTypes.abnormal && result.TrainingDataType == TrainingDataType.Validation)
                        {
                            //異常データ指標
                            this.SizCaResultClassification.NGTeacherValidationResultData = resultdata;
                        }

                    }

                }
            }


            // The returned list names the evaluator output files, not the rewritten copies stored
            // in the result properties.
            return evaluatedfiles;

        }

        /// <summary>
        /// 評価を行う
        /// </summary>
        /// <param name="modelfile">対象のモデルファイル</param>
        /// <param name="cmdtype">コマンドフラグ</param>
        /// <param name="datalist">評価対象のデータファイルリスト</param>
        /// <returns>評価結果の出力データリスト</returns>
        public override List<SizCaFileInfo> Evaluate(string modelfile, CommandType cmdtype, IEnumerable<SizCaDataTable> datalist)
        {
            object syncobj = new object();
            List<SizCaFileInfo> evaluatedfiles = new List<SizCaFileInfo>();

            // Count() enumerates datalist. A single table is evaluated on the calling thread,
            // while an empty list goes through the parallel branch and returns an empty list.
            if (datalist.Count() == 1)
            {
                //解析がシリアル化されることがあるため、特別にパラレルを使わない処理

                var data = datalist.First();
                var cmd = CommandFactory.CreateEvaCommand(data.FullFilePath, this.SizCaWorkSpace.CreateTempFileName(".csv"), modelfile, cmdtype, this);
                cmd.DoWork(this.IsDllExecute);

                evaluatedfiles.Add(new SizCaFileInfo()
                {
                    FileName = cmd.OutputFileName,
                    Id = data.Id,
                    RawDataType = data.RawDataType,
                    SamplingRate = data.SamplingRate,
                });
            }
            else
            {
                // Each table gets its own command in parallel, so the output order is not fixed.
                // Each entry carries its source Id, RawDataType and SamplingRate, so results can
                // be matched without relying on position.
                datalist.AsParallel().ForAll(src =>
                {
                    var cmd = CommandFactory.CreateEvaCommand(src.FullFilePath, this.SizCaWorkSpace.CreateTempFileName(".csv"), modelfile, cmdtype, this);
                    cmd.DoWork(this.IsDllExecute);

                    lock (syncobj)
                    {
                        evaluatedfiles.Add(new SizCaFileInfo()
                        {
                            FileName = cmd.OutputFileName,
                            Id = src.Id,
                            RawDataType = src.RawDataType,
                            SamplingRate = src.SamplingRate,

                        });
                    }

                });

            }
            return evaluatedfiles;
        }

        /// <summary>
        /// 評価を行う
        /// </summary>
        /// <param name="modelfile">対象のモデルファイル</param>
        /// <param name="cmdtype">コマンドフラグ</param>
        /// <param name="dataset">評価対象データ</param>
        /// <returns>評価結果の出力データ</returns>
        public override SizCaDataTable Evaluate(string modelfile, CommandType cmdtype, SizCaDataTable dataset)
        {
            // This overload works on a table already in memory: the input and output paths are
            // single spaces, and the result comes from Exec on the given table.
            var cmd = CommandFactory.CreateEvaCommand(" ", " ", modelfile, cmdtype, this);
            return cmd.Exec(dataset);
        }

        /// <summary>
        /// 判定指標計算を結果ファイル群のリストから実行
        /// </summary>
        /// <param name="evaluatedfiles">評価結果ファイルのリスト</param>
        /// <param name="makefunc">各種解析タスクのOutputOperator派生物作成関数</param>
        public void CalTrainRes(List<SizCaFileInfo> evaluatedfiles, Func<OutputOperator> makefunc)
        {
            // resdata collects rows scored positive and resdataneg collects rows scored negative,
            // across all evaluated files.
            var resdata = new SizCaDataTable();
            var resdataneg = new SizCaDataTable();

            //ここから各ファイルを順次確認して、二種類の出力に振り分け◆
            if (!_cts.IsCancellationRequested)
            {
                foreach (var result in evaluatedfiles)
                {
                    // Files listed in evaluatedfiles that no longer exist are skipped without a
                    // message.
                    if (System.IO.File.Exists(result.FileName))
                    {
                        // A new reader is made for each file, so each file's data stays separate;
                        // CalAccuracy fills it before its Data is used below.
                        var resreader = makefunc.Invoke();

                        //resreaderはここで入っている
                        CalAccuracy(result, resreader);

                        //ヘッダーがないとき初期化
                        if (resdata.ColumnCnt == 0)
                        {
                            resdata.SetHeader(resreader.Data.ColumnNames, true);
                        }
                        if (resdataneg.ColumnCnt == 0)
                        {
                            resdataneg.SetHeader(resreader.Data.ColumnNames, true);
                        }


                        // The position of the ScoredLabel column is used to index into each row
                        // below.
                        var sclabelindex = resreader.Data.GetColumnIndex("ScoredLabel");

                        //正常寄りのデータを抜き出す
                        var normalrows = resreader.Data.Rows.Where(x =>
                        {
                            double value = double.NaN;
                            // TryParse writes 0 when it fails, so an unparseable label counts as
                            // 0. Like an exact 0, it lands in neither table. For example, "1.5"
                            // goes to resdata, "-2" goes to resdataneg, and "abc" goes nowhere.
                            double.TryParse(x[sclabelindex], out value);
                            return value > 0;
                        });

                        foreach (var row in normalrows)
                        {
                            resdata.AddRowValues(row);
                        }

                        //異常寄りのデータを抜き出す
                        var abnormalrows = resreader.Data.Rows.Where(x =>
                        {
                            double value = double.NaN;
                            double.TryParse(x[sclabelindex], out value);
                            return value < 0;
                        });

                        foreach (var row in abnormalrows)
                        {
                            resdataneg.AddRowValues(row);
                        }

                    }

                }
            }

            // Rank and model factors are computed even when cancellation skipped the collection
            // loop; in that case both tables stay empty.
            this.CalculateRank();
            //モデル因子計算
            var excludecolumn = new string[] { this.IndexLabel, this.ExLabel, "ScoredLabel" };
            // Model factors compare the positive rows with the negative rows over feature columns
            // only, that is, the columns of resdata minus the index label, the ex label and
            // ScoredLabel.
            this.CalculateModelFactor(resdata, resdataneg, resdata.ColumnNames.Where(s => !excludecolumn.Contains(s)).ToArray());

        }


        /// <summary>
        /// 判定一致率計算を実行
        /// </summary>
        /// <param name="fileinfo">評価結果ファイルの情報</param>
        /// <param name="reader">各種タスクのOutputOperator派生クラスのインスタンス</param>
        public void CalAccuracy(SizCaFileInfo fileinfo, OutputOperator reader)
        {
            double oknum = -1d;
            double ngnum = -1d;

            //読み込んで
            reader.FileName = fileinfo.FileName;
            // Fills the caller's reader; CalTrainRes then uses the Data loaded here.
            reader.Read();
            //特徴量数を唯一と等しいフィールドのみに絞って数えておく◆
            var excludecolumns = new string[] { this.IndexLabel, this.ExLabel, "ScoredLabel" };
            // Counts the feature columns, meaning every column except the index label, the ex
            // label and ScoredLabel; this count is passed to SetAccuracy4Rank.
            var featurecount = reader.Data.ColumnNames.Where(s => !excludecolumns.Contains(s)).Count();

            // Without a ScoredLabel column nothing is computed, and all four accuracy properties
            // keep their previous values.
            if (reader.Data.ColumnNames.Any(s => s == "ScoredLabel"))
            {
                var values = reader.Data.GetColumnValue("ScoredLabel").Select(x =>
                {
                    double value = double.NaN;
                    // A value that does not parse becomes 0 here, so it is counted neither as OK
                    // nor as NG.
                    double.TryParse(x, out value);
                    return value;
                });

                // Zero scores are left out of both counts, so the total passed on is oknum plus
                // ngnum. For example, labels 1, 1, -1, 0 give oknum 2, ngnum 1 and a total of 3.
                oknum = values.Count(d => d > 0);

                ngnum = values.Count(d => d < 0);

                // For normal files the matching count is oknum, and for abnormal files it is
                // ngnum. The Teacher or Validation tag selects the Self or Vali property, and any
                // other raw type sets nothing.
                if (fileinfo.RawDataType == RawDataTypes.normal && fileinfo.TrainingDataType == TrainingDataType.Teacher)
                {
                    double accuracy = 0;
                    SetAccuracy4Rank(oknum, oknum + ngnum, featurecount, out accuracy);

                    //OKの時
                    this.SizCaResultClassification.OKSelfAccuracy = accuracy;
                }
                else if (fileinfo.RawDataType == RawDataTypes.abnormal && fileinfo.TrainingDataType == TrainingDataType.Teacher)
                {
                    double accuracy = 0;
                    SetAccuracy4Rank(ngnum, oknum + ngnum, featurecount, out accuracy);

                    //NGの時
                    this.SizCaResultClassification.NGSelfAccuracy = accuracy;
                }
                else if (fileinfo.RawDataType == RawDataTypes.normal && fileinfo.TrainingDataType == TrainingDataType.Validation)
                {
                    //検証用データでの判定を行った場合の正答率
                    double accuracy = 0;
                    SetAccuracy4Rank(oknum, oknum + ngnum, featurecount, out accuracy);

                    //OKの時
                    this.SizCaResultClassification.OKValiAccuracy = accuracy;


                }
                else if (fileinfo.RawDataType == RawDataTypes.abnormal && fileinfo.TrainingDataType == TrainingDataType.Validation)
                {
                    double accuracy = 0;
                    SetAccuracy4Rank(ngnum, oknum + ngnum, featurecount, out accuracy);

                    //NGの時
                    this.SizCaResultClassification.NGValiAccuracy = accuracy;
                }
            }
        }


        /// <summary>
        /// 判定一致率計算を実行
        /// </summary>
        /// <param name="fileinfo">評価結果ファイルの情報</param>
        public void CalAccuracy(SizCaFileInfo fileinfo)
        {
            double oknum = -1d;
            double ngnum = -1d;


            // Same calculation as the overload above, but the table is built directly from the
            // file info instead of through an OutputOperator.
            var table = fileinfo.CreateDataTable();

            var excludecolumns = new string[] { this.IndexLabel, this.ExLabel, "ScoredLabel" };
            var featurecount = table.ColumnNames.Where(s => !excludecolumns.Contains(s)).Count();

            if (table.ColumnNames.Any(s => s == "ScoredLabel"))
            {
                var values = table.GetColumnValue("ScoredLabel").Select(x => Convert.ToDouble(x));

                // Counting and property selection below match the other overload: zeros count as
                // neither, and normal or abnormal decides which count is the matching one.
                oknum = values.Count(d => d > 0);

                ngnum = values.Count(d => d < 0);

                if (fileinfo.RawDataType == RawDataTypes.normal && fileinfo.TrainingDataType == TrainingDataType.Teacher)
                {
                    double accuracy = 0;
                    SetAccuracy4Rank(oknum, oknum + ngnum, featurecount, out accuracy);

                    //OKの時
                    this.SizCaResultClassification.OKSelfAccuracy = accuracy;
                }
                else if (fileinfo.RawDataType == RawDataTypes.abnormal && fileinfo.TrainingDataType == TrainingDataType.Teacher)
                {
                    double accuracy = 0;
                    SetAccuracy4Rank(ngnum, oknum + ngnum, featurecount, out accuracy);

                    //NGの時
                    this.SizCaResultClassification.NGSelfAccuracy = accuracy;
                }
                else if (fileinfo.RawDataType == RawDataTypes.normal && fileinfo.TrainingDataType == TrainingDataType.Validation)
                {
                    //検証用データでの判定を行った場合の正答率
                    double accuracy = 0;
                    SetAccuracy4Rank(oknum, oknum + ngnum, featurecount, out accuracy);

                    //OKの時
                    this.SizCaResultClassification.OKValiAccuracy = accuracy;


                }
                else if (fileinfo.RawDataType == RawDataTypes.abnormal && fileinfo.TrainingDataType == TrainingDataType.Validation)
                {
                    double accuracy = 0;
                    SetAccuracy4Rank(ngnum, oknum + ngnum, featurecount, out accuracy);

                    //NGの時
                    this.SizCaResultClassification.NGValiAccuracy = accuracy;
                }
            }
        }

        /// <summary>
        /// 指標まとめ作成
        /// </summary>
        protected void SummarizeTrainData()
        {
            try
            {
                // The header comes from the first result table. First throws on an empty
                // ResultDataList; the catch below rethrows it, and Analyze then marks the run
                // Fail.
                var columns = this.SizCaResult.ResultDataList.First().Value.ColumnNames;
                // Fresh tables are created on every call, so rows do not build up across reruns.
                this.SizCaResultClassification.OKTeacherResultData = new SizCaDataTable();
                this.SizCaResultClassification.NGTeacherResultData = new SizCaDataTable();

                this.SizCaResultClassification.OKTeacherResultData.SetHeader(columns, true);
                this.SizCaResultClassification.NGTeacherResultData.SetHeader(columns, true);

                foreach (var data in this.SizCaResult.ResultDataList.Values)
                {

                    // Rows of normal results go to the OK table and rows of abnormal results to
                    // the NG table, in ResultDataList order; results of other raw types are
                    // skipped.
                    if (data.RawDataType == RawDataTypes.normal)
                    {
                        foreach (var row in data.Rows)
                        {
                            this.SizCaResultClassification.OKTeacherResultData.AddRowValues(row);
                        }

                    }
                    else if (data.RawDataType == RawDataTypes.abnormal)
                    {
                        foreach (var row in data.Rows)
                        {
                            this.SizCaResultClassification.NGTeacherResultData.AddRowValues(row);
                        }
                    }
                }
            }
            catch
            {
                //集計できない場合は解析の失敗として呼び出し元に伝える
                throw;
            }
        }

        /// <summary>
        /// 精度指標を集計してランク計算
        /// </summary>
        [Obsolete]
        public override void CalculateRank()
        {
            // If any of the four accuracies is NaN, the rank is E and no threshold is checked.
            if (double.IsNaN(this.SizCaResultClassification.OKSelfAccuracy)
            ||  double.IsNaN(this.SizCaResultClassification.NGSelfAccuracy)
            ||  double.IsNaN(this.SizCaResultClassification.OKValiAccuracy)
            ||  double.IsNaN(this.SizCaResultClassification.NGValiAccuracy))
            {
                this.SizCaResult.Rank = Ranks.E;
                return;
            }

            // Both self accuracies must be strictly above 0.8, otherwise the rank is D; a self
            // accuracy of exactly 0.8 gives D.
            if (this.SizCaResultClassification.OKSelfAccuracy > 0.8 && this.SizCaResultClassification.NGSelfAccuracy > 0.8)
            {
                // Worked example: with self 0.9 and 0.85, validation 0.81 and 0.82 gives A;
                // validation 0.6 and 0.95 gives C; validation 0.7 and 0.9 is neither both above
                // 0.8 nor either below 0.65, so it gives B.
                if (this.SizCaResultClassification.OKValiAccuracy > 0.8 && this.SizCaResultClassification.NGValiAccuracy > 0.8)
                {
                    this.SizCaResult.Rank = Ranks.A;
                }
                else if (this.SizCaResultClassification.OKValiAccuracy < 0.65 || this.SizCaResultClassification.NGValiAccuracy < 0.65)
                {
                    this.SizCaResult.Rank = Ranks.C;
                }
                else
                {
                    this.SizCaResult.Rank = Ranks.B;
                }
            }
            else
            {
                this.SizCaResult.Rank = Ranks.D;
            }
        }


        /// <summary>
        /// 結果のエクスポート
        /// </summary>
        /// <param name="path">保存先パス</param>
        protected override void ExportResult(string path)
        {
            SizCaExportInfo exportinfo = new SizCaExportInfo();

            //入力ファイルリストを作る
            if (this.InputDataList.Any())
            {
                // The input file list is built only when inputs exist; otherwise the
                // SizCaExportInfo default stays.
                exportinfo.InputFileList = this.InputDataList.Values.Select(x => new SizCaFileInfo()
                {
                    Id = x.Id,
                    FileName = x.FullFilePath,
                    RawDataType = x.RawDataType,
                    SamplingRate = x.SamplingRate
                }).ToList();
            }

            //結果ファイルリストを作る
            if (this.SizCaResult.ResultDataList.Any())
            {
                // One entry per per-input result table, with its Id, path, raw type and sampling
                // rate.
                exportinfo.ResultFileList = this.SizCaResult.ResultDataList.Values.Select(x => new SizCaFileInfo()
                {
                    Id = x.Id,
                    FileName = x.FullFilePath,
                    RawDataType = x.RawDataType,
                    SamplingRate = x.SamplingRate
                }).ToList();
            }

            // The four training-result tables stored by Evaluate4Train are appended after the
            // per-input results, each tagged Teacher or Validation; any that are null are skipped.
            if (this.SizCaResultClassification.OKTeacherTrainingResultData != null)
            {
                exportinfo.ResultFileList.Add(new SizCaFileInfo()
                {
                    Id = this.SizCaResultClassification.OKTeacherTrainingResultData.Id,
                    FileName = this.SizCaResultClassification.OKTeacherTrainingResultData.FullFilePath,
                    RawDataType = this.SizCaResultClassification.OKTeacherTrainingResultData.RawDataType,
                    TrainingDataType = TrainingDataType.Teacher,
                });
            }

            if (this.SizCaResultClassification.NGTeacherTrainingResultData != null)
            {
                exportinfo.ResultFileList.Add(new SizCaFileInfo()
                {
                    Id = this.SizCaResultClassification.NGTeacherTrainingResultData.Id,
                    FileName = this.SizCaResultClassification.NGTeacherTrainingResultData.FullFilePath,
                    RawDataType = this.SizCaResultClassification.NGTeacherTrainingResultData.RawDataType,
                    TrainingDataType = TrainingDataType.Teacher,
                });
            }

            if (this.SizCaResultClassification.OKTeacherValidationResultData != null)
            {
                exportinfo.ResultFileList.Add(new SizCaFileInfo()
                {
                    Id = this.SizCaResultClassification.OKTeacherValidationResultData.Id,
                    FileName = this.SizCaResultClassification.OKTeacherValidationResultData.FullFilePath,
                    RawDataType = this.SizCaResultClassification.OKTeacherValidationResultData.RawDataType,
                    TrainingDataType = TrainingDataType.Validation,
                });
            }

            if (this.SizCaResultClassification.NGTeacherValidationResultData != null)
            {
                exportinfo.ResultFileList.Add(new SizCaFileInfo()
                {
                    Id = this.SizCaResultClassification.NGTeacherValidationResultData.Id,
                    FileName = this.SizCaResultClassification.NGTeacherValidationResultData.FullFilePath,
                    RawDataType = this.SizCaResultClassification.NGTeacherValidationResultData.RawDataType,
                    TrainingDataType = TrainingDataType.Validation,
                });
            }

            //使用列リスト
            if (this.UsingColumns.Any())
            {
                // Using columns and both labels are written only when non-empty, so the
                // SizCaExportInfo defaults stand otherwise; ImportResult applies the same rule
                // when reading.
                exportinfo.UsingColumns = this.UsingColumns;
            }


            //指標非表示
            if (this.IndexLabel != "")
            {
                exportinfo.IndexLabel = this.IndexLabel;
            }

            //指標非表示
            if (this.ExLabel != "")
            {
                exportinfo.ExLabel = this.ExLabel;
            }

            exportinfo.OKSelfAccuracy = this.SizCaResultClassification.OKSelfAccuracy;
            exportinfo.NGSelfAccuracy = this.SizCaResultClassification.NGSelfAccuracy;
            exportinfo.OKValiAccuracy = this.SizCaResultClassification.OKValiAccuracy;
            exportinfo.NGValiAccuracy = this.SizCaResultClassification.NGValiAccuracy;

            exportinfo.Rank = this.SizCaResult.Rank;

            if (this.SizCaResult.ModelFactor.Any())
            {
                // Model factor names and values are exported as two lists taken from the same
                // collection's Keys and Values.
                exportinfo.ModelFactorColumn = this.SizCaResult.ModelFactor.Keys.ToList();
                exportinfo.ModelFactorValue = this.SizCaResult.ModelFactor.Values.ToList();
            }
            
            exportinfo.Status = this._status;


            // The file goes to path plus the directory separator plus EXPORTFILENAME, the same
            // name ImportResult reads.
            new XmlWriter().Write(path + System.IO.Path.DirectorySeparatorChar + EXPORTFILENAME, exportinfo);
        }



        /// <summary>
        /// 結果情報のインポート
        /// </summary>
        /// <param name="path">読込先パス</param>
        protected override void ImportResult(string path)
        {

            // Reads back the XML file that ExportResult writes into the same folder.
            var exportinfo = new XmlReader().Read<SizCaExportInfo>(path + System.IO.Path.DirectorySeparatorChar + EXPORTFILENAME);

            // Only the using columns, the two labels and the status are restored here; the
            // accuracies, rank, model factors and file lists in the file are not read back by this
            // method.
            if (exportinfo.UsingColumns.Any())
            {
                this.UsingColumns = exportinfo.UsingColumns;
            }

            // An empty label in the file keeps the current label, matching the way export skips
            // empty labels.
            if (exportinfo.IndexLabel != "")
            {
                this.IndexLabel = exportinfo.IndexLabel;
            }

            if (exportinfo.ExLabel != "")
            {
                this.ExLabel = exportinfo.ExLabel;
            }

            // The status is restored unconditionally, whatever state the task was in before the
            // import.
            this._status = exportinfo.Status;
        }
    }
}
