/*
 * Trains an RBF-kernel C-SVC model with a two-stage grid search over C and gamma, then keeps the
 * best model. DoWork builds one SVMModelData per (C, gamma) pair through CreateSearchItem, which
 * copies the input data into a training file for each item. GridSearch then trains all the pairs
 * in parallel, DoWork scores them, and a finer second grid is searched around the winner. Every
 * item from both stages is collected in _executeitems, which drives the result CSV, the final
 * choice and the file cleanup. ImportProperty and ExportProperty move a model's XML config,
 * together with its .txt model file, into and out of the workspace.
 */
using MathNet.Numerics;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train
{
    public class ProcCmd_SVMTrainRBFGS1 : ProcCmd
    {
        /// <summary>
        /// Accumulates every item of both search stages in order, first grid then second; DoWork
        /// resets it at the start of each run.
        /// </summary>
        List<SVMModelData> _executeitems;
        public ProcCmd_SVMTrainRBFGS1()
        {
            this.Version = "1.0.0.0";
            this.ExeName = "Welbetor.SytaTia.ML.Tools.EvneNor.NetCore.exe";
            this.CmdType = CommandType.SVMTrainRBFGS1;
             _executeitems = new List<SVMModelData>();
        }
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            // A fresh token source for each run, so a cancel from an earlier run does not carry
            // over; GridSearch and the checks below read it.
            _cts = new System.Threading.CancellationTokenSource();
            Status = SizCaAnalyzeStatus.Executing;


            // Stays UnknownError on cancellation or when no first-stage item succeeds; only a run
            // that completes both stages reaches Success.
            var retCode = ReturnCode.UnknownError;
            try
            {
                _executeitems = new List<SVMModelData>();

                // 第1回グリッドサーチ
                double[] clist = Enumerable.Range(0, 5).Select(i => Math.Pow(10, i)).ToArray();
                // C takes 1, 10, 100, 1000 and 10000 and gamma takes 0.01, 0.1 and 1, giving 15
                // items.
                double[] gammalist = Enumerable.Range(0, 3).Select(i => Math.Pow(10.0, i) * 0.01).ToArray();
                var svmmodels = this.CreateSearchItem(clist, gammalist);
                svmmodels.ForEach(item => _executeitems.Add(item));
                this.GridSearch(ref svmmodels, isDllExecute);
                if (_cts.IsCancellationRequested) return retCode;
                svmmodels.ForEach(x => x.CalAccuracy(x.TrainFileName, IndexLabel, ExLabel, isDllExecute));

                if (svmmodels.Any(x => x.IsSuccess))
                {
                    var successmodels = svmmodels.Where(x => x.IsSuccess);
                    // Selection prefers the fewest support vectors, then the highest accuracy;
                    // ties on both go to the earliest item, which follows CreateSearchItem's
                    // C-major, then gamma order.
                    var minsvmmodels = successmodels.Where(x => x.nSV == successmodels.Min(a => a.nSV));
                    var best_item = minsvmmodels.FirstOrDefault(x => x.Accuracy == minsvmmodels.Max(a => a.Accuracy));
                    
                    // The second grid starts one tenth below the winner and steps by 2.5: for C =
                    // 100 and gamma = 0.1 it tries C of 10, 25, 62.5, 156.25 and 390.625 and gamma
                    // of 0.01, 0.025, 0.0625, 0.15625 and 0.390625, giving 25 items.
                    double init_c = best_item.C / 10;
                    double init_g = best_item.Gamma / 10;
                    // 第2回グリッドサーチ
                    clist = Enumerable.Range(0, 5).Select(i => Math.Pow(2.5, i) * init_c).ToArray();
                    gammalist = Enumerable.Range(0, 5).Select(i => Math.Pow(2.5, i) * init_g).ToArray();
                    var svmmodels2 = this.CreateSearchItem(clist, gammalist);
                    svmmodels2.ForEach(item => _executeitems.Add(item));
                    this.GridSearch(ref svmmodels2, isDllExecute);
                    if (_cts.IsCancellationRequested) return retCode;
                    svmmodels2.ForEach(x => x.CalAccuracy(this.InputFileName, IndexLabel, ExLabel, isDllExecute));

                    // 用意したすべてのパターンが完了した段階で
                    // 今回実施したグリッドサーチ結果のCSVファイルを書き出す
                    SVMModelDataOutput outputData = new SVMModelDataOutput();
                    // A new GUID gives each run's result CSV its own name in the workspace.
                    outputData.WriteFile(WorkspaceDir + Path.DirectorySeparatorChar + "gsresult_" + Guid.NewGuid().ToString() + ".csv", _executeitems);

                    // The final choice applies the same rule over the items of both stages, so a
                    // first-stage item can still win over the refined ones.
                    successmodels = _executeitems.Where(x => x.IsSuccess);
                    minsvmmodels = successmodels.Where(x => x.nSV == successmodels.Min(a => a.nSV));
                    best_item = minsvmmodels.FirstOrDefault(x => x.Accuracy == minsvmmodels.Max(a => a.Accuracy));
                    
                    outputData.CopyModelFile(best_item,this.OutputFileName, isDllExecute);
                    // Runs only after the best model has been copied to OutputFileName.
                    outputData.DeleteFile(_executeitems);

                    retCode = ReturnCode.Success;
                }
            }
            catch (Exception e)
            {
                // The status is marked and the exception rethrown so callers see it; the finally
                // block may still change the status to Canceled.
                Status = SizCaAnalyzeStatus.Fail;
                throw e;
            }
            finally
            {
                if (_cts.IsCancellationRequested)
                    Status = SizCaAnalyzeStatus.Canceled;
            }

            return retCode;
        }
        /// <summary>
        /// Expects a folder holding an XML config and a .txt model file and takes the first of
        /// each. The model is copied into WorkspaceDir, the config's model property is pointed at
        /// that copy, and the rewritten config is saved there. OutputFileName changes only when
        /// that property is found.
        /// </summary>
        public override void ImportProperty(string path)
        {
            if (Directory.Exists(path))
            {

                var configfilename = Directory.GetFiles(path, "*.xml").FirstOrDefault();
                var modelfile = Directory.GetFiles(path, "*.txt").FirstOrDefault();
                if (!Directory.Exists(WorkspaceDir))
                    Directory.CreateDirectory(WorkspaceDir);
                string destfilename = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(configfilename);
                string outputmodelfilename = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(modelfile);
                try
                {
                    // Copy failures are ignored and the config is still read and rewritten
                    // afterwards.
                    File.Copy(modelfile, outputmodelfilename, true);
                }
                catch
                {
                }
                XmlReader xmlreader = new XmlReader();
                var configfile = xmlreader.Read<SVMModelFileProperty>(configfilename);

                var prop = configfile.ChildItems.FirstOrDefault(p => p.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
                if (prop != null)
                {
                    prop.Value = outputmodelfilename;
                    XmlWriter xmlwriter = new XmlWriter();
                    xmlwriter.Write(destfilename, configfile);
                    OutputFileName = destfilename;
                }
            }
        }
        /// <summary>
        /// Trains every item concurrently with PLINQ. An exception from one item is discarded so
        /// the others keep running, and DoWork later considers only items whose IsSuccess is set.
        /// </summary>
        private void GridSearch(ref List<SVMModelData> models,bool isDllExecute)
        {
            models.AsParallel().ForAll(item =>
            {
                try
                {
                    // グリッドサーチ処理
                    item.Train(this.UpdateEvt,isDllExecute);
                    if (_cts.IsCancellationRequested) return;
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Mirrors ImportProperty: copies the config at OutputFileName, and the .txt model with the
        /// same base name from the same folder, into path. Existing files are overwritten and copy
        /// errors are ignored.
        /// </summary>
        public override void ExportProperty(string path)
        {
            if (File.Exists(OutputFileName))
            {
                var destfilename = Path.GetFileName(OutputFileName);
                var sourcedir = Path.GetDirectoryName(OutputFileName);
                var modelfile = Path.GetFileNameWithoutExtension(destfilename) + ".txt";

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                try
                {
                    File.Copy(OutputFileName, path + Path.DirectorySeparatorChar + destfilename, true);

                    File.Copy(sourcedir + Path.DirectorySeparatorChar + modelfile, path + Path.DirectorySeparatorChar + modelfile, true);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Builds clist.Length × gammalist.Length items, each with its own GUID-named training,
        /// model and evaluation files in WorkspaceDir.
        /// </summary>
        private List<SVMModelData> CreateSearchItem(double[] clist, double[] gammalist)
        {
            List<SVMModelData> outputs = new List<SVMModelData>();
            foreach (double c in clist)
            {
                foreach (double gamma in gammalist)
                {
                    SVMModelData item = new SVMModelData()
                    {
                        TrainFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv",
                        ModelFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".xml",
                        SVMType = "C_SVC",
                        KernelType = "RBF",
                        C = c,
                        Gamma = gamma,
                        Nu = 0.1,
                        Eps = 0.1,
                        Coef = 0,
                        Degree = 3,
                        EvaluatedFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv"
                    };

                    // Numbers are passed as strings through ToString(), and the evaluation
                    // arguments reuse the item's training file as their input.
                    item.TrainArgs = new[] { "-trainfile", item.TrainFileName, "-svmtype", item.SVMType, "-kernel", item.KernelType, "-c", item.C.ToString(), "-gamma", item.Gamma.ToString(), "-nu", item.Nu.ToString(), "-eps", item.Eps.ToString(), "-coef", item.Coef.ToString(), "-degree", item.Degree.ToString(),
                        "-modelfile", item.ModelFileName, "-index", this.IndexLabel, "-ex", this.ExLabel };
                    item.EvaArgs = new[] { "-evafile", item.TrainFileName, "-modelfile", item.ModelFileName, "-out", item.EvaluatedFileName,
                        "-index", this.IndexLabel, "-ex", this.ExLabel };

                    var dirname = Path.GetDirectoryName(item.TrainFileName);
                    if (!Directory.Exists(dirname))
                        Directory.CreateDirectory(dirname);
                    try
                    {
                        // Each item gets its own copy of the input, so parallel training runs do
                        // not share a training file; a failed copy is ignored.
                        File.Copy(this.InputFileName, item.TrainFileName);
                    }
                    catch
                    {
                    }
                    outputs.Add(item);

                }
            }
            return outputs;
        }
    }
    /// <summary>
    /// FoldNum is static readonly rather than const, so its value of 5 is read at run time instead
    /// of being compiled into callers.
    /// </summary>
    internal static class ConstParam
    {
        public static readonly int FoldNum = 5;
    }
}
