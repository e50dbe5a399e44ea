/*
 * A variant of the ensemble trainer that builds its abnormal index groups with
 * CommonFunc.GetRandomNumbers and sizes each group at 1.5 times the normal row count. DoWork
 * follows the base path: it splits rows by ExLabel, writes one CSV per group with every normal row
 * appended, trains a ProcCmd_SVMTrainRBFGS1 on it, and then writes the summary of model paths to
 * OutputFileName. ImportProperty and ExportProperty are inherited, so the saved layout matches the
 * base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using System.IO;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;


namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train
{
    public class ProcCmd_ESVMTrain2 : ProcCmd_ESVMTrain
    {
        // 正常のサンプリング倍率.
        const double NORMALMULTIPLE = 1.5;

        /// <summary>
        /// Passed to CommonFunc.GetRandomNumbers together with the group size and the abnormal row
        /// count.
        /// </summary>
        const int DATASETSCOUNT = 60;

        public ProcCmd_ESVMTrain2()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.LANNOVEXTrain.NetCore.exe";
            CmdType = CommandType.ESVMTrain2;

            _submodels = new List<ProcCmd_SVMTrainRBFGS1>();
        }

        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            _cts = new CancellationTokenSource();

            //開始時にステータスを実行中に変更する
            Status = SizCaAnalyzeStatus.Executing;

            // -1 marks "nothing failed yet". A failure stores a ReturnCode cast to int, and only a
            // value still at -1 after the loop becomes 0. If no submodel is created, -1 itself is
            // cast and returned.
            int returncode = -1;
            //リストを初期化する
            _submodels.Clear();

            try
            {
                //学習データファイルを読み込む
                SizCaDataTable alldata = new SizCaDataTable()
                {
                    FullFilePath = InputFileName,
                };
                string message = "";
                alldata.ReadFile(ref message);

                //学習データファイルのExラベルの列番号を取得する
                int exindex = alldata.GetColumnIndex(ExLabel);

                //アブノーマルサンプルを抽出する
                //Excel判定結果が0より大きいもの（アブノーマルサンプル）
                List<List<object>> abnormalsamples = alldata.Rows.Where(x => Convert.ToDouble(x[exindex]) > 0).ToList();

                //ノーマルサンプルを抽出する
                //Excel判定結果が0以下のもの（ノーマルサンプル）
                List<List<object>> normalsamples = alldata.Rows.Where(x => Convert.ToDouble(x[exindex]) <= 0).ToList();

                //１サブモデル数の学習データ数を計算する。
                //正常データ数をNORMALMULTIPLE倍して整数化する。
                int maxrows = Convert.ToInt32(normalsamples.Count() * NORMALMULTIPLE);
                //アブノーマルサンプルからランダムな値を得る
                IEnumerable<IEnumerable<int>> allsamplingindexs =
                    CommonFunc.Chunks(
                        CommonFunc.GetRandomNumbers(DATASETSCOUNT, maxrows, abnormalsamples.Count()),
                        maxrows).ToList();

                //学習データファイル1つを作成する。
                SizCaDataTable tdata = new SizCaDataTable();

                //アブノーマルサンプルはインデックスのまとまりごとに取り出す
                foreach (IEnumerable<int> indexs in allsamplingindexs)
                {

                    // Group size is the normal count times 1.5 through Convert.ToInt32, which
                    // rounds halves to even: 10 normal rows give 15, 7 give 10.5 and become 10,
                    // and 9 give 13.5 and become 14. Each pass has its own try, so a failing group
                    // records EnsembleSubTrainFail and the loop continues.
                    try
                    {
                        // tdata is reused, so it is emptied and given the header again before each
                        // group.
                        tdata.Clear();
                        tdata.SetHeader(alldata.ColumnNames);

                        foreach (int index in indexs)
                        {
                            // Indices from the generator are used as positions in abnormalsamples.
                            List<object> row = abnormalsamples.ElementAt(index);
                            tdata.AddRowValues(row);            
                        }

                        //ノーマルサンプルから1本ずつ選ぶ
                        foreach (List<object> nline in normalsamples)
                        {
                            //学習データファイルに出力する文字列リストに追加する
                            tdata.AddRowValues(nline);
                        }

                        //SVM学習データファイルを書き出して、そのフルパスファイル名を格納する.
                        //WorkSpaceフォルダに学習データを置く
                        string subinputfilename = WorkspaceDir + Guid.NewGuid().ToString() + ".csv";
                        // WorkspaceDir is joined without a separator, so it must end with one.
                        tdata.FullFilePath = subinputfilename;
                        tdata.WriteFile();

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

                        if (submodel.DoWork(isDllExecute) != ReturnCode.Success)
                        {
                            returncode = (int)ReturnCode.ProcessExitCodeIsNot0;
                        }

                        //サブモデル用学習データファイルを削除する
                        if (File.Exists(subinputfilename)) File.Delete(subinputfilename);

                    }
                    catch
                    {
                        // An exception skips the CSV delete above and leaves that file in the
                        // workspace.
                        returncode = (int)ReturnCode.EnsembleSubTrainFail;
                    }
                }


                //サブモデルを格納するリストが空でなければsummaryファイルの書き出してステータス変更
                if (_submodels.Any())
                {
                    // サブモデルFileをXmlで保存
                    XmlWriter xmlwriter = new();
                    // Written even when some submodels failed; Status turns to Success only when
                    // none did.
                    xmlwriter.Write(OutputFileName, _submodels.Select(x => x.OutputFileName).ToList());

                    //サブモデルの学習に失敗がなければ、終了時にステータスを成功に変更する
                    if (returncode == -1)
                    {
                        Status = SizCaAnalyzeStatus.Success;
                        returncode = 0;
                    }
                }


            }
            catch (Exception e)
            {
                // Unlike the base class, this catch leaves the return value unchanged; the
                // exception is rethrown either way.
                Status = SizCaAnalyzeStatus.Fail;
                throw e;
            }
            finally
            {
                // キャンセルされた場合はステータスを更新して終了
                if (_cts.IsCancellationRequested)
                {
                    // A requested cancellation overrides the status set above.
                    Status = SizCaAnalyzeStatus.Canceled;
                }
            }
            return (ReturnCode)returncode;
        }

    }
}
