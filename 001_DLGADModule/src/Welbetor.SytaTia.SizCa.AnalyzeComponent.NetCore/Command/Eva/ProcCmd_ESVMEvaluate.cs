/*
 * Evaluates the input CSV against every model whose path is listed in the XML file at
 * ModelFileName, then merges the per-model scores into one ScoredLabel column. For each model,
 * DoWork copies the input to a GUID-named CSV in WorkspaceDir and runs a ProcCmd_SVMEvaluate on
 * that copy in parallel, with its output going to another GUID-named file. The ScoredLabel values
 * of those outputs are then combined row by row, appended to a copy of the input table and written
 * to OutputFileName. ProcCmd_ESVMEvaluate combines the values as a vote fraction scaled to [-1,
 * 1], and ProcCmd_ESVMEvaluate2 sums them. ModelFileName must be set, directly or through
 * ImportProperty, before DoWork runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Eva
{
    public class ProcCmd_ESVMEvaluate : ProcCmd
    {
        /// <summary>
        /// Paths of the per-model output files gathered during one DoWork; cleared at its start and
        /// filled from parallel threads under a lock.
        /// </summary>
        private List<string> _subEvaFileNames;

        public ProcCmd_ESVMEvaluate()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.LANNOVEXEvaluate.NetCore.exe";
            CmdType = CommandType.ESVMEvaluate;
            _subEvaFileNames = new List<string>();
        }

        /// <summary>
        /// モデルファイル名
        /// </summary>
        public string ModelFileName { get; set; }

        /// <summary>
        /// Returns Success unless an input copy fails (FileCopyError) or a sub-evaluation does not
        /// succeed (ProcessExitCodeIsNot0); whichever is set last wins. With an empty model list
        /// nothing is run or written and Success is returned.
        /// </summary>
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            _subEvaFileNames.Clear();
            ReturnCode returnCode = ReturnCode.Success;
            
            List<string> svm_model = new XmlReader().Read<List<string>>(ModelFileName);
            if (svm_model.Any())
            {
                // Makes one private copy of the input per model; on a copy failure it records
                // FileCopyError but still returns the path, so the pairing with models stays
                // one-to-one.
                Func<string, string> func = (a) =>
                {
                    // WorkspaceDir is concatenated directly, so it must already end with a path
                    // separator.
                    string workspace = WorkspaceDir + System.Guid.NewGuid().ToString() + ".csv";

                    try
                    {
                        System.IO.File.Copy(InputFileName, workspace);
                    }
                    catch
                    {
                        returnCode = ReturnCode.FileCopyError;
                    }

                    return workspace;
                };

                //コマンド実行              
                var zip = svm_model.Select(func)
                                          .Zip(svm_model, (a, b) => (Workspace: a, Model: b)).ToList();

                var syncobj = new object();

                // zip was materialized with ToList, so all copies are made once, one after
                // another, before any parallel run starts; each run then reads only its own copy.
                zip.AsParallel().ForAll(s => {
                                                // The sub-command inherits the index and excluded
                                                // labels, the workspace and the progress callback;
                                                // only input, output and model differ per run.
                                                ProcCmd_SVMEvaluate svm = new ProcCmd_SVMEvaluate 
                                                { InputFileName = s.Workspace, 
                                                    OutputFileName = WorkspaceDir + System.Guid.NewGuid().ToString() + ".csv",
                                                    ModelFileName = s.Model, 
                                                    IndexLabel = IndexLabel, 
                                                    ExLabel = ExLabel,
                                                    WorkspaceDir = WorkspaceDir,
                                                    UpdateEvt = (s) => UpdateEvt(s),
                                                };

                                                // A failed model only changes the return code; its
                                                // output name is still added, and aggregation later
                                                // skips it if it has no readable ScoredLabel column.
                                                if (svm.DoWork(isDllExecute) != ReturnCode.Success)
                                                {
                                                    returnCode = ReturnCode.ProcessExitCodeIsNot0;
                                                }

                                                lock (syncobj)
                                                {
                                                    // Entries arrive in completion order, not model
                                                    // order; the per-row combination below does not
                                                    // depend on that order.
                                                    _subEvaFileNames.Add(svm.OutputFileName);
                                                }


                                             });

                //終わったら、フォルダ内のテンポラリファイルを全部削除
                foreach(var item in zip)
                {
                    // The input copies are removed only after ForAll has returned, that is, after
                    // all runs have finished.
                    if(System.IO.File.Exists(item.Workspace)){
                        System.IO.File.Delete(item.Workspace);
                    }
                }

                //終わったら、ファイルを読み込んで集計して、それを出力ファイルに書き込む
                if (_subEvaFileNames.Any())
                {

                    List<List<double>> values = new List<List<double>>();
                    foreach (var item in _subEvaFileNames)
                    {
                        SVMOutput svmout = new SVMOutput() { FileName = item };
                        svmout.Read();
                        // Outputs without data or without a ScoredLabel column are skipped, so
                        // values can hold fewer lists than there were models.
                        if (svmout.Data != null && svmout.Data.ColumnNames.Any(s => s == "ScoredLabel"))
                        {
                            var d = svmout.Data.GetColumnValue("ScoredLabel").Select(x =>
                            {
                                try
                                {
                                    // A score that cannot be converted becomes NaN instead of
                                    // aborting the merge.
                                    return Convert.ToDouble(x);
                                }
                                catch
                                {
                                    return double.NaN;
                                }
                            });

                            values.Add(d.ToList());                            

                        }

                    }

                    // The row count is taken from the first readable output; every other list must
                    // have at least this many entries, or x[i] throws.
                    int DataNum = values.FirstOrDefault()?.Count() ?? 0;

                    List<object> col = new List<object>();

                    for (int i = 0; i < DataNum; i++)
                    {
                        // NaN scores are dropped per row, so each row votes only with the models
                        // that produced a number.
                        var listvals = values.Select(x => x[i]).Where(x => !double.IsNaN(x)).ToList();
                        // The share of positive votes is mapped to [-1, 1]: with 5 valid scores of
                        // which 3 are positive, 2 * (3 / 5.0) - 1 = 0.2. All positive gives 1,
                        // none gives -1, and a row with no valid scores gives 0 / 0.0 = NaN.
                        double val = 2.0 * (listvals.Count(d => d > 0) / (double)listvals.Count) - 1.0;
                        col.Add(val);
                    }

                    // The original input is reread so the output keeps all input columns; col must
                    // have one entry per input row, in the same order.
                    SizCaDataTable indata = new SizCaDataTable();
                    indata.FullFilePath = InputFileName;

                    string errmsg = "";

                    indata.ReadFile(ref errmsg);

                    SizCaDataTable outdata = new SizCaDataTable();
                    outdata.Copy(indata);

                    outdata.AddColumn("ScoredLabel", col);

                    outdata.FullFilePath = OutputFileName;
                    outdata.WriteFile();

                    // The per-model output files are deleted once the merged file has been
                    // written.
                    _subEvaFileNames.ForEach(x => {
                        if (System.IO.File.Exists(x))
                        {
                            System.IO.File.Delete(x);
                        }
                                                  
                    });

                }
            }
            return returnCode;
        }
        /// <summary>
        /// Only stores the path to the XML model list; the file is read later, in DoWork.
        /// </summary>
        public override void ImportProperty(string path)
        {
            ModelFileName = path;
        }
    }

    /// <summary>
    /// Same evaluation pipeline as the base class, except that the per-row scores of all models are
    /// summed instead of voted.
    /// </summary>
    public class ProcCmd_ESVMEvaluate2 : ProcCmd_ESVMEvaluate
    {
        /// <summary>
        /// A separate list from the base class's private one; only this class's DoWork uses it.
        /// </summary>
        private List<string> _subEvaFileNames;

        public ProcCmd_ESVMEvaluate2()
        {
            Version = "1.0.0.0";
            ExeName = "Welbetor.SytaTia.ML.Tools.LANNOVEXEvaluate.NetCore.exe";
            CmdType = CommandType.ESVMEvaluate2;
            _subEvaFileNames = new List<string>();
        }


        /// <summary>
        /// Follows the base DoWork step for step; only the per-row combination differs.
        /// </summary>
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            _subEvaFileNames.Clear();
            ReturnCode returnCode = ReturnCode.Success;

            List<string> svm_model = new XmlReader().Read<List<string>>(ModelFileName);
            if (svm_model.Any())
            {
                Func<string, string> func = (a) =>
                {
                    string workspace = WorkspaceDir + System.Guid.NewGuid().ToString() + ".csv";

                    try
                    {
                        System.IO.File.Copy(InputFileName, workspace);
                    }
                    catch
                    {
                        returnCode = ReturnCode.FileCopyError;
                    }

                    return workspace;
                };

                //コマンド実行              
                var zip = svm_model.Select(func)
                                          .Zip(svm_model, (a, b) => (Workspace: a, Model: b)).ToList();

                var syncobj = new object();

                zip.AsParallel().ForAll(s => {
                    ProcCmd_SVMEvaluate svm = new ProcCmd_SVMEvaluate
                    {
                        InputFileName = s.Workspace,
                        OutputFileName = WorkspaceDir + System.Guid.NewGuid().ToString() + ".csv",
                        ModelFileName = s.Model,
                        IndexLabel = IndexLabel,
                        ExLabel = ExLabel,
                        WorkspaceDir = WorkspaceDir,
                        UpdateEvt = (s) => UpdateEvt(s),
                    };

                    if (svm.DoWork(isDllExecute) != ReturnCode.Success)
                    {
                        returnCode = ReturnCode.ProcessExitCodeIsNot0;
                    }

                    lock (syncobj)
                    {
                        _subEvaFileNames.Add(svm.OutputFileName);
                    }


                });

                //終わったら、フォルダ内のテンポラリファイルを全部削除
                foreach (var item in zip)
                {
                    if (System.IO.File.Exists(item.Workspace))
                    {
                        System.IO.File.Delete(item.Workspace);
                    }
                }

                //終わったら、ファイルを読み込んで合計を取って、それを出力ファイルに書き込む
                if (_subEvaFileNames.Any())
                {

                    List<List<double>> values = new List<List<double>>();
                    foreach (var item in _subEvaFileNames)
                    {
                        SVMOutput svmout = new SVMOutput() { FileName = item };
                        svmout.Read();
                        if (svmout.Data != null && svmout.Data.ColumnNames.Any(s => s == "ScoredLabel"))
                        {
                            var d = svmout.Data.GetColumnValue("ScoredLabel").Select(x =>
                            {
                                try
                                {
                                    return Convert.ToDouble(x);
                                }
                                catch
                                {
                                    return double.NaN;
                                }
                            });

                            values.Add(d.ToList());

                        }

                    }

                    int DataNum = values.FirstOrDefault()?.Count() ?? 0;

                    List<object> col = new List<object>();

                    for (int i = 0; i < DataNum; i++)
                    {
                        // NaN values are not filtered here, so one unparsable score makes that
                        // row's sum NaN. Example: scores 0.4, -1.2 and 0.5 give -0.3.
                        var listvals = values.Select(x => x[i]).ToList();
                        double val = listvals.Sum();
                        col.Add(val);
                    }


                    SizCaDataTable indata = new SizCaDataTable();
                    indata.FullFilePath = InputFileName;

                    string errmsg = "";

                    indata.ReadFile(ref errmsg);

                    SizCaDataTable outdata = new SizCaDataTable();
                    outdata.Copy(indata);

                    outdata.AddColumn("ScoredLabel", col);

                    outdata.FullFilePath = OutputFileName;
                    outdata.WriteFile();

                    _subEvaFileNames.ForEach(x => {
                        if (System.IO.File.Exists(x))
                        {
                            System.IO.File.Delete(x);
                        }

                    });

                }
            }
            return returnCode;
        }
    }
}
