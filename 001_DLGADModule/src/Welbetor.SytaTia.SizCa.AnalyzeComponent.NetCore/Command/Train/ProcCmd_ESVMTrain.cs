/*
 * Trains an ensemble of RBF SVM submodels. DoWork splits the rows by their ExLabel value, shuffles
 * the abnormal rows into index groups, and turns each group plus every normal row into one CSV
 * training file for a ProcCmd_SVMTrainRBFGS1 run. Each submodel is kept in _submodels, and an XML
 * summary listing their model file paths is written to OutputFileName. ExportProperty saves each
 * submodel into its own subfolder with ModelSummary.xml beside them, and ImportProperty reads that
 * layout back, so the two must agree on how subfolders are named.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train
{
    public class ProcCmd_ESVMTrain : ProcCmd
    {
            // 正常のサンプリング倍率.
        const int NORMALMULTIPLE = 4;

        //複数学習の学習条件が格納される学習条件クラスのリスト
        protected List<ProcCmd_SVMTrainRBFGS1> _submodels;

        //サブモデルのサマリを出力するファイル名
        const string SUMMARYMODELFILENAME = "ModelSummary.xml";

        public ProcCmd_ESVMTrain()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.LANNOVEXTrain.NetCore.exe";
            CmdType = CommandType.ESVMTrain;

            _submodels = new List<ProcCmd_SVMTrainRBFGS1>();
        }

        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            // A fresh token is made for each run; the finally block checks it to report Canceled.
            _cts = new CancellationTokenSource();

            //開始時にステータスを実行中に変更する
            Status = SizCaAnalyzeStatus.Executing;

            // UnknownError doubles as the "nothing failed yet" marker. Any submodel failure
            // overwrites it and the last failure wins. Only a value still at UnknownError after
            // the loop becomes Success. If no submodel is created, the method returns UnknownError
            // and Status stays Executing.
            ReturnCode returncode = ReturnCode.UnknownError;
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
                List<List<object>> abnormalsamples = alldata.Rows.Where(x => Convert.ToDouble(x[exindex])>0).ToList();

                //ノーマルサンプルを抽出する
                //Excel判定結果が0以下のもの（ノーマルサンプル）
                List<List<object>> normalsamples = alldata.Rows.Where(x => Convert.ToDouble(x[exindex]) <= 0).ToList();

                //１サブモデル数の学習データ数を計算する。正常データ数をNORMALMULTIPLE倍にする。
                int maxrows = normalsamples.Count() * NORMALMULTIPLE;

                //アブノーマルサンプルからランダムで重複しない値を得る
                //例:0から(学習数-1)までで重複しない学習数のランダムな値を取得する
                IEnumerable<IEnumerable<int>> allsamplingindexs =
                    CommonFunc.Chunks<int>(
                        CommonFunc.GetUniqRandomNumbers(0, abnormalsamples.Count() - 1 , abnormalsamples.Count()),
                        maxrows).ToList();

                //学習データファイル１つを作成する。
                SizCaDataTable tdata = new SizCaDataTable();
        

                //アブノーマルサンプルはインデックスのまとまりごとに取り出す
                foreach (IEnumerable<int> indexs in allsamplingindexs)
                {

                    // Each group has its own try, so one failed submodel is recorded as
                    // EnsembleSubTrainFail and the loop moves on to the next group.
                    try
                    {
                        // tdata is reused across passes, so clearing it and setting the header
                        // again keeps the previous group's rows out of this file.
                        tdata.Clear();
                        tdata.SetHeader(alldata.ColumnNames);
                        foreach (int index in indexs)
                        {
                            // Indices are positions in abnormalsamples. Every normal row is
                            // appended after the group, so each submodel sees the full normal set
                            // and a different slice of abnormal rows.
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
                        //WorkSpaceフォルダにSVM学習データを置く
                        string subinputfilename = WorkspaceDir + Guid.NewGuid().ToString() + ".csv";
                        // The GUID name is appended to WorkspaceDir with no separator, so
                        // WorkspaceDir must end with one; for example, C:\work\ gives C:\work\
                        // followed by the GUID and .csv.
                        tdata.FullFilePath = subinputfilename;
                        tdata.WriteFile();

                        // The submodel forwards its console output through this command's
                        // UpdateEvt and writes its model to a fresh GUID-named XML in the
                        // workspace. That name later becomes its export subfolder name.
                        ProcCmd_SVMTrainRBFGS1 submodel = new ()
                        {
                            // 索引列名
                            IndexLabel = IndexLabel,
                            // Excel列名
                            ExLabel = ExLabel,
                            //作業用ファイル
                            WorkspaceDir = WorkspaceDir,
                            //コンソール出力イベントの設定
                            UpdateEvt = (s) => { UpdateEvt(s); },
                            // 入力ファイル名
                            InputFileName = subinputfilename,
                            //出力ファイル名
                            OutputFileName = WorkspaceDir + Guid.NewGuid().ToString() + ".xml",
                        };

                        // The submodel is added before training, so one whose DoWork fails or
                        // throws still appears in the summary.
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
                        // Reached on any exception in this pass. The CSV delete above is then
                        // skipped, which leaves that file in the workspace.
                        returncode = ReturnCode.EnsembleSubTrainFail;
                    }
                }


                //サブモデルが存在する場合はサマリファイルを書き出す
                if (_submodels.Any())
                {
                    // sumarymodeleファイルの書き出し
                    // サブモデルファイル名をXMLファイルで保存
                    XmlWriter xmlwriter = new();
                    // The summary lists the model file paths in _submodels order. It is written
                    // even when some submodels failed.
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
                // Covers errors outside the per-group try, such as reading the file or converting
                // labels. The exception is rethrown, so TrainError is never actually returned.
                Status = SizCaAnalyzeStatus.Fail;
                returncode = ReturnCode.TrainError;
                throw e;
            }
            finally
            {
                // キャンセルされた場合はステータスを更新して終了
                if (_cts.IsCancellationRequested)
                {
                    // Runs after success, failure or rethrow, so a requested cancellation
                    // overrides whatever Status was set above.
                    Status = SizCaAnalyzeStatus.Canceled;
                }
            }
            return returncode;
        }

        /// <summary>
        /// ファイルのパスからプロパティを読みこむ
        /// </summary>
        /// <param name="path"></param>
        public override void ImportProperty(string path)
        {
            // Does nothing unless path is an existing folder. Loaded submodels are appended to
            // _submodels without clearing it first.
            if (Directory.Exists(path))
            {
                // サマリファイルを読み込む
                string ImportFile = path + Path.DirectorySeparatorChar + SUMMARYMODELFILENAME;

                XmlReader xmlreader = new();
                // Only the name without extension is used from each entry, so full paths written
                // by ExportProperty work here.
                List<string> modelfilenames = xmlreader.Read<List<string>>(ImportFile);

                foreach (string item in modelfilenames)
                {
                    //モデルファイルを含んだフォルダのパスのみにしてloadに飛ばす
                    string resultPath = path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(item);

                    // Each submodel is loaded from a subfolder named after its model file; for
                    // example, an entry of C:\work\abc.xml is loaded from path\abc.
                    ProcCmd_SVMTrainRBFGS1 submodel = new()
                    {
                        WorkspaceDir = WorkspaceDir,
                        IndexLabel = IndexLabel,
                        ExLabel = ExLabel,
                    };
                    //サブモデルのプロパティを読み込む
                    submodel.ImportProperty(resultPath);
                    _submodels.Add(submodel);

                }

                // A new summary is written into the workspace under a fresh name and
                // OutputFileName points to it. It lists whatever each submodel's ImportProperty
                // left in its OutputFileName.
                OutputFileName = WorkspaceDir + Guid.NewGuid().ToString() + ".xml";
                XmlWriter xmlwriter = new();
                xmlwriter.Write(OutputFileName, _submodels.Select(x => x.OutputFileName).ToList());
            }
        }

        public override void ExportProperty(string path)
        {
            // With no submodels, nothing is written, not even the summary.
            if (_submodels.Any())
            {
                //引数のpath（モデルファイルを格納したフォルダ）にsummaryと各モデルファイルを格納する
                foreach (var submodel in _submodels)
                {
                    //各学習条件クラスからモデルファイル名とパラメータを取得して
                    //引数のpath（モデルファイルを格納したフォルダ）に各submodelを格納する
                    string resultPath = path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(submodel.OutputFileName);

                    // Uses the same subfolder naming that ImportProperty reads back.
                    submodel.ExportProperty(resultPath);
                }

                //サブモデルのサマリファイルを出力する
                string smf = path + Path.DirectorySeparatorChar + SUMMARYMODELFILENAME;
                XmlWriter xmlwriter = new();
                // Each submodel's OutputFileName is stored as it is; import uses only its file
                // name part.
                xmlwriter.Write(smf, _submodels.Select(x => x.OutputFileName).ToList());
            }
        }
    }
}
