/*
 * Trains a linear C-SVC by a two-round search over the penalty C, keeps the chosen model as the
 * output, and copies model XML and text files into and out of a workspace folder. DoWork first
 * trains C = 1, 10, 100, 1000 and 10000, and picks the successful model with the fewest support
 * vectors and, among those, the highest accuracy. It then trains five finer C values starting at a
 * tenth of the chosen C. The final choice is made over both rounds via _executeitems, which also
 * feeds the grid-search result CSV and the file cleanup. Each DoWork call replaces _cts, and a
 * cancellation stops the run before the next scoring step.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train
{
    public class ProcCmd_SVMTrainLINEARGS1 : ProcCmd
    {
        #region ===メンバー===

        #endregion

        #region ===コンストラクタ===
        public ProcCmd_SVMTrainLINEARGS1() : base()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.LANNOVEXTrain.NetCore.exe";
            CmdType = CommandType.SVMTrainLINEARGS1;

            _executeitems = new List<SVMModelData>();
        }
        #endregion

        #region ===プロパティ===

        #endregion

        #region ===メソッド===
        /// <summary>
        /// Accumulates the models of both rounds in one list; it is reset at the start of each
        /// DoWork call.
        /// </summary>
        List<SVMModelData> _executeitems = null;
        /// <summary>
        /// 繰り返し計算する学習
        /// </summary>
        /// <param name="isDllExecute"></param>
        /// <returns></returns>
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            _cts = new CancellationTokenSource();
            Status = SizCaAnalyzeStatus.Executing;
            var ret = ReturnCode.UnknownError;
            try
            {
                _executeitems = new List<SVMModelData>();

                // 最初に離散的な値でグリッドサーチを実行する
                var clist = Enumerable.Range(0, 5).Select(i => Math.Pow(10, i)).ToArray();
                var models = CreateSearchItem(clist);
                models.ForEach(item =>
                {
                    _executeitems.Add(item);
                });
                GridSearch(ref models, isDllExecute);
                // Selection here puts fewer support vectors first and accuracy second, the reverse
                // of the order used by the one-class trainer.
                if (_cts.IsCancellationRequested == false)
                {
                    // 学習モデルの精度計算を実行
                    models.ForEach(x => x.CalAccuracy(x.TrainFileName, IndexLabel, ExLabel, isDllExecute));
                    // 正解率が高く、SV数が少ないものを選定
                    if (models.Any(x => x.IsSuccess))
                    {
                        // 学習成功モデル
                        var successmodels = models.Where(x => x.IsSuccess);
                        // SV数が最小
                        var minsvmmodels = successmodels.Where(x => x.nSV == successmodels.Min(a => a.nSV));

                        // 正解率が最大
                        var maxacmodel = minsvmmodels.FirstOrDefault(x => x.Accuracy == minsvmmodels.Max(a => a.Accuracy));

                        // パラメータCが1以上であることが前提なので、1以下の場合には探索範囲が無効になる

                        // 離散的に求められたパラメータCの1/10をベースに繰り返しグリッドサーチ実行
                        var init_c = maxacmodel.C / 10;
                        // The second grid is init_c times 2.5 to the power i for i = 0..4. If the
                        // first round chose C = 100, init_c is 10 and the grid is 10, 25, 62.5,
                        // 156.25 and 390.625.
                        clist = Enumerable.Range(0, 5).Select(i => Math.Pow(2.5, i) * init_c).ToArray();
                        var cgmodels = CreateSearchItem(clist);
                        cgmodels.ForEach(item =>
                        {
                            _executeitems.Add(item);
                        });
                        // These models are already in _executeitems, so the final choice sees all
                        // ten models from both rounds.
                        GridSearch(ref cgmodels, isDllExecute);

                        // A cancellation during the second round skips scoring, the result file
                        // and cleanup, leaving ret at UnknownError. The second-round models are
                        // scored against InputFileName itself rather than their per-model copies.
                        if (_cts.IsCancellationRequested == false)
                        {
                            // 学習モデルの精度計算を実行
                            cgmodels.ForEach(x => x.CalAccuracy(InputFileName, IndexLabel, ExLabel, isDllExecute));

                            // グリッドサーチ結果をファイル出力
                            var output = new SVMModelDataOutput();
                            // Writes one CSV covering every model from both rounds, under a new
                            // GUID name in WorkspaceDir, before the files are deleted.
                            output.WriteFile(WorkspaceDir + Path.DirectorySeparatorChar + "gsresult_" + Guid.NewGuid() + ".csv", _executeitems);

                            // 学習成功モデル
                            successmodels = _executeitems.Where(x => x.IsSuccess);
                            // SV数が最小
                            minsvmmodels = successmodels.Where(x => x.nSV == successmodels.Min(a => a.nSV));

                            // 正解率が最大
                            maxacmodel = minsvmmodels.FirstOrDefault(x => x.Accuracy == minsvmmodels.Max(a => a.Accuracy));
                            // The final pick over both rounds takes the fewest support vectors
                            // first, then the highest accuracy. Ties resolve by list order, so
                            // first-round models come before second-round ones.
                            output.CopyModelFile(maxacmodel, OutputFileName, isDllExecute);
                            output.DeleteFile(_executeitems);
                            ret = ReturnCode.Success;
                        }
                    }
                }
                    
            }
            catch (Exception ex)
            { 
                // Rethrown after marking Fail; if cancellation was requested, the finally block
                // replaces the status with Canceled.
                Status = SizCaAnalyzeStatus.Fail;
                throw;
            }
            finally
            {
                if (_cts.IsCancellationRequested)
                {
                    Status = SizCaAnalyzeStatus.Canceled;
                }
            }
            return ret;
        }
        /// <summary>
        /// 学習モデルプロパティをインポートする
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override void ImportProperty(string path)
        {
            // Same-named files in the workspace are overwritten rather than renamed, and copy
            // errors propagate to the caller.
            if (Directory.Exists(path))
            {
                // XMLファイル
                var xmlfile = Directory.GetFiles(path, "*.xml").FirstOrDefault();
                // ModelFile.txt
                var modelfile = Directory.GetFiles(path, "*.txt").FirstOrDefault();

                if (Directory.Exists(WorkspaceDir) == false) { Directory.CreateDirectory(WorkspaceDir); }

                // XMLファイルコピー
                var outputxmlfilename = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(xmlfile);
                // modelファイルコピー
                var outputmodelfilename = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(modelfile);

                File.Copy(sourceFileName: modelfile, destFileName: outputmodelfilename, overwrite: true);

                // XMLを読み込みModelFileの値を更新する
                var obj = new XmlReader().Read<SVMModelFileProperty>(xmlfile);
                // 子プロパティが更新対象
                var child = obj.ChildItems.FirstOrDefault(p => p.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
                // The XML's model-property entry is rewritten to the workspace copy of the model
                // file; without that entry no XML is written and OutputFileName is unchanged.
                if (child != null)
                {
                    child.Value = outputmodelfilename;
                    new XmlWriter().Write<SVMModelFileProperty>(outputxmlfilename, obj);

                    OutputFileName = outputxmlfilename;
                }

            }


        }

        /// <summary>
        /// 学習モデルプロパティをエクスポートする
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override void ExportProperty(string path)
        {
            // 出力ファイルが存在する場合のみ
            if (File.Exists(OutputFileName) == true)
            {
                // OutputFileName<-OCSVM_SMOGrowing_nAngle_6300_1.0_0542_25-05-2022_13-44-14.xml
                var xmlfile = Path.GetFileName(OutputFileName);
                // xmlfileが格納されているディレクトリ名
                var xmldir = Path.GetDirectoryName(OutputFileName);
                // ModelFile名
                var modelfile = Path.GetFileNameWithoutExtension(xmlfile) + ".txt";

                // The model file is taken from beside the XML under the same base name with .txt,
                // so a.xml pairs with a.txt. Copy errors here are not caught.
                if (Directory.Exists(path) == false) { Directory.CreateDirectory(path); }

                //XMLファイルコピー
                File.Copy(
                    sourceFileName: OutputFileName,
                    destFileName: path + Path.DirectorySeparatorChar + xmlfile,
                    overwrite: true);
                //modelファイルコピー
                File.Copy(
                    sourceFileName: xmldir + Path.DirectorySeparatorChar + modelfile,
                    destFileName: path + Path.DirectorySeparatorChar + modelfile,
                    overwrite: true);
            }
        }

        #region ===プライベートメソッド===
        /// <summary>
        /// グリッドサーチを実行し学習結果を返す
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        private void GridSearch(ref List<SVMModelData> models, bool isDllExecute)
        {
            // Models train in parallel, and a failing model's exception is swallowed so the others
            // keep going. The cancellation check only ends that model's delegate.
            models.AsParallel().ForAll(item =>
            {
                try
                {
                    item.Train(UpdateEvt, isDllExecute);
                    if (_cts.IsCancellationRequested == true) return;
                }
                catch { }
            });
        }
        /// <summary>
        /// グリッドサーチ用の学習モデルデータを生成する
        /// </summary>
        /// <param name="clist"></param>
        /// <returns></returns>
        private List<SVMModelData> CreateSearchItem(double[] clist)
        {
            // 返却用オブジェクト
            var gsitems = new List<SVMModelData>();
            // Creates one model per C value; an empty list yields none.
            foreach (var cparam in clist)
            {
                var item = new SVMModelData();
                item.TrainFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv";
                item.ModelFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".xml";
                // Only C varies between items; the other settings are fixed values that go into
                // TrainArgs.
                item.SVMType = "C_SVC";
                item.KernelType = "LINEAR";
                item.C = cparam;
                item.Gamma = 0.1;
                item.Nu = 0.1;
                item.Eps = 0.1;
                item.Coef = 0;
                item.Degree = 3;
                item.EvaluatedFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString()+".csv";
                item.TrainArgs = new[] {
                    "-trainfile", item.TrainFileName, "-svmtype", item.SVMType, "-kernel", item.KernelType, "-c", item.C.ToString(), "-gamma", item.Gamma.ToString(), "-nu", item.Nu.ToString(), "-eps", item.Eps.ToString(), "-coef", item.Coef.ToString(), "-degree", item.Degree.ToString(), "-modelfile", item.ModelFileName, "-index", IndexLabel, "-ex", ExLabel };
                // EvaArgs name the item's own training copy as the evaluation file.
                item.EvaArgs = new[] {
                    "-evafile", item.TrainFileName, "-modelfile", item.ModelFileName, "-out", item.EvaluatedFileName, "-index", IndexLabel, "-ex", ExLabel };

                if (Directory.Exists(Path.GetDirectoryName(item.TrainFileName)) == false)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.TrainFileName));
                }
                // Each item gets its own GUID-named copy of InputFileName, so parallel training
                // does not share a file. A failed copy throws, ending DoWork with Fail status.
                File.Copy(sourceFileName: InputFileName, destFileName: item.TrainFileName);

                gsitems.Add(item);
            }
            return gsitems;
        }
        #endregion
        #endregion
    }
}
