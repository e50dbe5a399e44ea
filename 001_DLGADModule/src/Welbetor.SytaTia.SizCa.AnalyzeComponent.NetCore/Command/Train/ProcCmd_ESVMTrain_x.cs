/*
 * An ensemble trainer whose submodels draw fixed-size random samples from both the abnormal and
 * the normal rows. It seeds Random, so the same Seed reproduces the same subsets. DoWork splits
 * rows by ExLabel and then runs SubModelCnt passes. Each pass builds a table with up to
 * PosSamplingCnt abnormal and NegSamplingCnt normal rows, writes it to a workspace CSV and trains
 * a ProcCmd_SVMTrainRBFGS1 on it. Finally the summary of model paths is written to OutputFileName.
 * Import and export are inherited from ProcCmd_ESVMTrain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;


namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train
{
    public class ProcCmd_ESVMTrain_x : ProcCmd_ESVMTrain
    {
        public ProcCmd_ESVMTrain_x()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.LANNOVEXTrain.NetCore.exe";
            // Reports the same command type as ProcCmd_ESVMTrain.
            CmdType = CommandType.ESVMTrain;

            _submodels = new List<ProcCmd_SVMTrainRBFGS1>();

            //サブモデル数とシード値の初期値
            SubModelCnt = 30;
            // PosSamplingCnt and NegSamplingCnt are not set here and start at 0, which gives no
            // rows from that side until a caller sets them.
            Seed = 100;
        }

        /// <summary>
        /// The starting seed; each pass uses two consecutive values.
        /// </summary>
        public int Seed
        {
            get; set;
        }

        public int SubModelCnt
        {
            get; set;
        }

        /// <summary>
        /// Number of rows drawn from abnormalsamples per submodel, capped at the abnormal row
        /// count.
        /// </summary>
        public int PosSamplingCnt
        {
            get; set;
        }

        /// <summary>
        /// Number of rows drawn from normalsamples per submodel, capped at the normal row count.
        /// </summary>
        public int NegSamplingCnt
        {
            get; set;
        }

        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            _cts = new CancellationTokenSource();

            Status = SizCaAnalyzeStatus.Executing;

            // UnknownError means "no failure yet" and becomes Success only if it survives the
            // loop. A failure code set in one pass stays even when later passes succeed.
            ReturnCode returncode = ReturnCode.UnknownError;
            _submodels.Clear();

            try
            {
                //学習データファイルを読み込む
                SizCaDataTable alldata = new SizCaDataTable()
                {
                    FullFilePath = InputFileName,
                };

                var message = "";
                // A read error, or an unparsable ExLabel value, throws into the outer catch, which
                // sets Fail and rethrows. A label above 0 makes a row abnormal; 0 or below makes
                // it normal.
                alldata.ReadFile(ref message);


                //学習データファイルのExラベルの列番号を取得する
                int exindex = alldata.GetColumnIndex(ExLabel);

                //アブノーマルサンプルを抽出する
                //Excel判定結果が0より大きいもの（アブノーマルサンプル）
                List<List<object>> abnormalsamples = alldata.Rows.Where(x => Convert.ToDouble(x[exindex]) > 0).ToList();

                //ノーマルサンプルを抽出する
                //Excel判定結果が0以下のもの（ノーマルサンプル）
                List<List<object>> normalsamples = alldata.Rows.Where(x => Convert.ToDouble(x[exindex]) <= 0).ToList();

                //ランダムにサンプルインデックスを取るシード値
                //サンプリングごとにシード値を1ずつずらして使う
                int seed = Seed;

                // Seeds advance with each draw: with Seed 100, pass 0 uses 100 for abnormal and
                // 101 for normal rows, and pass 1 uses 102 and 103. A pass whose try fails still
                // counts toward SubModelCnt.
                for (int cnt = 0; cnt < SubModelCnt; cnt++)
                {
                    try
                    {
                        //ランダムにデータを取り出しサンプル数按分して(学習データ用)SizCaDataTableを作る
                        //traindataの元となるSizCaDataTableからヘッダを設定
                        SizCaDataTable traindata = new SizCaDataTable();
                        // A new table is made each pass, so no rows carry over between submodels.
                        traindata.SetHeader(alldata.ColumnNames);
                        SetSubTrainData(ref traindata, abnormalsamples, seed++, PosSamplingCnt);
                        SetSubTrainData(ref traindata, normalsamples, seed++, NegSamplingCnt);

                        //SVM学習データファイルを書き出して、そのフルパスファイル名を格納する.
                        //WorkSpaceフォルダにSVM学習データを置く
                        string subinputfilename = WorkspaceDir + Guid.NewGuid().ToString() + ".csv";
                        // WorkspaceDir needs a trailing separator, because the GUID name is
                        // appended directly.
                        traindata.FullFilePath = subinputfilename;
                        traindata.WriteFile();

                        ProcCmd_SVMTrainRBFGS1 submodel = new ()
                        {
                            IndexLabel = IndexLabel,
                            ExLabel = ExLabel,
                            WorkspaceDir = WorkspaceDir,
                            UpdateEvt = (s) => { UpdateEvt(s); },
                            InputFileName = subinputfilename,
                            OutputFileName = WorkspaceDir + Guid.NewGuid().ToString() + ".xml",
                        };

                        // Added before training, so a submodel that fails still appears in the
                        // summary.
                        _submodels.Add(submodel);

                        //サブモデルの学習を実行する
                        if (submodel.DoWork(isDllExecute) != ReturnCode.Success)
                        {
                            returncode = ReturnCode.ProcessExitCodeIsNot0;
                        }

                        //サブモデル用学習データファイルを削除する
                        if (File.Exists(subinputfilename)) File.Delete(subinputfilename);
                    }
                    catch
                    {
                        // An exception skips the CSV delete above and leaves that file in the
                        // workspace.
                        returncode = ReturnCode.EnsembleSubTrainFail;
                    }
                }


                //サブモデルを格納するリストが空でなければSummaryファイル書き出してステータス変更
                if (_submodels.Any())
                {
                    // sumarymodeleファイルの書き出し
                    XmlWriter xmlwriter = new();
                    xmlwriter.Write(OutputFileName, _submodels.Select(x => x.OutputFileName).ToList());

                    //サブモデルの学習に失敗がなければ、終了時にステータスを成功に変更する
                    if (returncode == ReturnCode.UnknownError)
                    {
                        Status = SizCaAnalyzeStatus.Success;
                        returncode = ReturnCode.Success;
                    }
                }


            }
            catch (Exception e)
            {
                Status = SizCaAnalyzeStatus.Fail;
                // The exception is rethrown, so this value is never returned.
                returncode = ReturnCode.TrainError;
                throw e;
            }
            finally
            {
                if (_cts.IsCancellationRequested)
                {
                    Status = SizCaAnalyzeStatus.Canceled;
                }
            }
            return returncode;
        }

        /// <summary>
        /// Appends the rows of src at the drawn indices to traindata, in draw order.
        /// </summary>
        void SetSubTrainData(ref SizCaDataTable traindata, List<List<object>> src, int seed, int datacnt)
        {
            foreach (var i in GetRandomIndex(seed, src.Count, datacnt))
            {
                List<object> data = src.ElementAt(i);
                traindata.AddRowValues(data);

            }
        }


        /// <summary>
        /// Returns up to cnt distinct indices in [0, maxval), in the order Random produces them.
        /// Duplicates are drawn again, and the loop also stops once it has maxval values. So asking
        /// for 5 from a list of 3 returns a permutation of 0, 1 and 2, and a cnt or maxval of 0
        /// returns an empty array.
        /// </summary>
        int[] GetRandomIndex(int seed, int maxval, int cnt)
        {
            Random rd = new Random(seed);
            List<int> res = new List<int>();
            while (res.Count < cnt && res.Count < maxval)
            {
                int val = rd.Next(maxval);
                if (!res.Contains(val)) res.Add(val);
            }
            return res.ToArray();
        }
    }
}
