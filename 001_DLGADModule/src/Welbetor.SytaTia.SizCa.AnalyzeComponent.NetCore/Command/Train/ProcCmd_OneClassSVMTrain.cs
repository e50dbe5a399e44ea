/*
 * Trains one-class SVMs with an RBF kernel over every pairing of NuList and GammaList, keeps the
 * best one as the output model, and copies model XML and text files into and out of a workspace
 * folder. DoWork builds one SVMModelData per pair with CreateSearchItem and trains them
 * concurrently in GridSearch. It then scores each with CalAccuracy and picks the successful model
 * with the highest accuracy, breaking ties by the fewest support vectors. _executeitems gathers
 * every model built in a run so that their files can be cleaned up after the winner is copied.
 * Cancellation is read from _cts, which each DoWork call replaces.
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
    public class ProcCmd_OneClassSVMTrain : ProcCmd
    {
        #region ===メンバー===

        #endregion

        #region ===コンストラクタ===
        /// <summary>
        /// Both parameter lists start empty, so calling DoWork without assigning them builds zero
        /// models and returns UnknownError.
        /// </summary>
        public ProcCmd_OneClassSVMTrain() : base()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.LANNOVEXTrain.NetCore.exe";
            CmdType = CommandType.SVM1class;
            NuList = new double[] { };
            GammaList = new double[] { };

            _executeitems = new List<SVMModelData>();
        }
        #endregion

        #region ===プロパティ===

        public double[] NuList { set; get; }
        public double[] GammaList { set; get; }
        #endregion

        #region ===メソッド===
        /// <summary>
        /// Holds every model created by the latest DoWork call. It is reset at the start of each
        /// run and later passed to DeleteFile for cleanup.
        /// </summary>
        List<SVMModelData> _executeitems = null;
        /// <summary>
        /// OneClassSVM学習
        /// </summary>
        /// <param name="isDllExecute"></param>
        /// <returns></returns>
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            // A new token source per run means a cancellation requested on an earlier run's source
            // does not carry over.
            _cts = new CancellationTokenSource();
            Status = SizCaAnalyzeStatus.Executing;
            // Stays UnknownError when the run is cancelled or no model trains successfully; only
            // the selection branch sets Success.
            var ret = ReturnCode.UnknownError;
            try
            {
                _executeitems = new List<SVMModelData>();
                var models = CreateSearchItem(NuList, GammaList);
                models.ForEach(item =>
                {
                    _executeitems.Add(item);
                });
                // Returns once every model has been tried; scoring and selection happen only if no
                // cancellation was requested meanwhile.
                GridSearch(ref models, isDllExecute);
                if (_cts.IsCancellationRequested == false)
                {
                    // 学習モデルの精度計算を実行
                    models.ForEach(x => x.CalAccuracy(x.TrainFileName, IndexLabel, ExLabel, isDllExecute));
                    // 正解率が高く、SV数が少ないものを選定
                    if (models.Any(x => x.IsSuccess))
                    {
                        // 学習成功モデル
                        var successmodels = models.Where(x => x.IsSuccess);
                        // 正解率が最大
                        var maxacmodels = successmodels.Where(x => x.Accuracy == successmodels.Max(a => a.Accuracy));
                        // SV数が最小
                        var targetmodel = maxacmodels.FirstOrDefault(x=>x.nSV == maxacmodels.Min(a => a.nSV));
                        // Example of the choice: accuracies 0.95, 0.95 and 0.90 with 40, 25 and 10
                        // support vectors keep the first two on accuracy, then the one with 25
                        // support vectors wins.
                        var output = new SVMModelDataOutput();
                        output.CopyModelFile(targetmodel, OutputFileName, isDllExecute);
                        // Cleanup runs only after the chosen model has been copied to
                        // OutputFileName.
                        output.DeleteFile(_executeitems);
                        ret = ReturnCode.Success;
                    }

                    // 不要なxmlモデルを削除する
                    models.ForEach(x =>
                    {
                        // Each model's property child items hold file paths, and any that still
                        // exist are deleted whether or not a model was chosen.
                        x.Property.ChildItems.ForEach(y =>
                        {
                            if (File.Exists(y.Value)) { File.Delete(y.Value); }
                        });
                    });
                }

            }
            catch (Exception ex)
            {
                // The exception is rethrown, so the caller receives it instead of a return code;
                // the finally block still runs.
                Status = SizCaAnalyzeStatus.Fail;
                ret = ReturnCode.TrainError;
                throw;
            }
            finally
            {
                // Cancellation takes precedence: if the token was cancelled, Status ends as
                // Canceled even after an exception set Fail.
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
            // A missing directory leaves the workspace and OutputFileName untouched.
            if (Directory.Exists(path))
            {
                // XMLファイル
                var xmlfile = Directory.GetFiles(path, "*.xml").FirstOrDefault();
                // ModelFile.txt
                var modelfile = Directory.GetFiles(path, "*.txt").FirstOrDefault();

                if (Directory.Exists(WorkspaceDir) == false) { Directory.CreateDirectory(WorkspaceDir); }

                // XMLファイルコピー（同名ファイルが存在する場合にはGUIDにする）
                var outputxmlfilename = string.Empty;
                var outputmodelfilename = string.Empty;
                // On a name clash, both copies get the same new GUID as their base name. The XML
                // and its .txt therefore still share a base name, which ExportProperty relies on
                // to find the model file.
                if (File.Exists(WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(xmlfile)) == true)
                {
                    // GUIDでリネームする
                    var newguid = Guid.NewGuid().ToString();
                    outputxmlfilename = WorkspaceDir + Path.DirectorySeparatorChar + newguid + ".xml";
                    outputmodelfilename = WorkspaceDir + Path.DirectorySeparatorChar + newguid + ".txt";
                }
                else
                {
                    outputxmlfilename = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(xmlfile);
                    outputmodelfilename = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(modelfile);
                }

                // modelファイルをコピー
                try
                {
                    // Copy errors are swallowed, and the XML below is rewritten regardless.
                    File.Copy(sourceFileName: modelfile, destFileName: outputmodelfilename, overwrite: true);
                }
                catch { }

                // XMLを読み込みModelFileの値を更新する
                var obj = new XmlReader().Read<SVMModelFileProperty>(xmlfile);
                // 子プロパティが更新対象
                var child = obj.ChildItems.FirstOrDefault(p => p.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
                // The XML's model-property entry is pointed at the workspace copy of the model
                // file; without that entry nothing is written and OutputFileName keeps its
                // previous value.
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

                // The model file is expected beside the XML under the same base name with .txt, so
                // a.xml pairs with a.txt.
                if (Directory.Exists(path) == false) { Directory.CreateDirectory(path); }

                // Copy errors are ignored, so a failure on the XML copy also skips the model file
                // copy.
                try
                {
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
                catch { }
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
            // Models train concurrently, and an exception from one is swallowed so the others
            // continue. The cancellation check after Train only ends that model's delegate.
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
        /// <param name="nulist"></param>
        /// <param name="gammalist"></param>
        /// <returns></returns>
        private List<SVMModelData> CreateSearchItem(double[] nulist, double[] gammalist)
        {
            // 返却用オブジェクト
            var models = new List<SVMModelData>();
            // Builds the full grid in nu-major order. For example, two nu values and three gamma
            // values give six models, and an empty list on either side gives none.
            foreach (var nu in nulist)
            {
                foreach (var gamma in gammalist)
                {
                    var model = new SVMModelData();
                    // Each model gets its own GUID-named training copy, model path and evaluation
                    // path, so concurrent runs do not share files.
                    model.TrainFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv";
                    model.ModelFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".xml";
                    model.SVMType = "ONE_CLASS";
                    model.KernelType = "RBF";
                    // C, Eps, Coef and Degree are fixed; only Nu and Gamma vary across the grid.
                    model.C = 100;
                    model.Gamma = gamma;
                    model.Nu = nu;
                    model.Eps = 0.1;
                    model.Coef = 0;
                    model.Degree = 3;
                    model.EvaluatedFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv";
                    model.TrainArgs = new[] {
                        "-trainfile", model.TrainFileName, "-svmtype", model.SVMType, "-kernel", model.KernelType, "-c", model.C.ToString(), "-gamma", model.Gamma.ToString(), "-nu", model.Nu.ToString(), "-eps", model.Eps.ToString(), "-coef", model.Coef.ToString(), "-degree", model.Degree.ToString(), "-modelfile", model.ModelFileName, "-index", IndexLabel, "-ex", ExLabel };
                    // EvaArgs name the model's own training copy as the evaluation file.
                    model.EvaArgs = new[] {
                        "-evafile", model.TrainFileName, "-modelfile", model.ModelFileName, "-out", model.EvaluatedFileName, "-index", IndexLabel, "-ex", ExLabel };

                    if (Directory.Exists(Path.GetDirectoryName(model.TrainFileName)) == false)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(model.TrainFileName));
                    }
                    try
                    {
                        // The copy does not overwrite and its errors are swallowed; the model is
                        // still added to the list.
                        File.Copy(sourceFileName: InputFileName, destFileName: model.TrainFileName);
                    }
                    catch { }

                    models.Add(model);
                }

            }
            return models;
        }
        #endregion

        #endregion
    }
}
