/*
 * Implements a classification task that standardizes tabular data and trains an SVM model through
 * two command objects, `_stdcmd` and `_traincmd`, which hold the state shared across calls.
 * PrepareAnalyze computes the column means and standard deviations from merged normal and abnormal
 * data. Preprocess then applies those statistics to each table. Train replaces the training
 * command, builds a model file, evaluates it and computes rank results; Evaluate and the STARDOM
 * export both read that model file, so they depend on Train or ImportModel having run first.
 * ExportModel and ImportModel persist or restore the two commands next to the base model content.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    /// <summary>
    /// Cargamo
    /// </summary>
    public class Cargamo : SizCaTaskClassification
    {
        /// <summary>
        /// Sets the component identity and creates default standardize and training commands, so
        /// that export, import and cancel have commands to work with before Train replaces
        /// `_traincmd`.
        /// </summary>
        public Cargamo(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            Id = new Guid("{ED593945-115B-4F77-BD6C-0BAED39045E1}");
            Name = Resource.NetStandard.Resource.Name_Cargamo;
            Type = ComponentType.Item;
            Description = "新しい動物名が必要です";
            CanExport = true;

            _traincmd = new ProcCmd_SVMTrainRBFGS1();
            _stdcmd = new ProcCmd_Standardize();
            IsSelected = true;
        }

        /// <summary>
        /// Only the STARDOM format is reported as supported, which matches the single branch
        /// handled in Export2EstimationData.
        /// </summary>
        public override bool IsSupportExport2EstimationData(ExportTypes type)
        {
            //無条件でサポートしているフォーマットのみ
            if (type == ExportTypes.STARDOM)
            {
                return true;
            }

            return false;
        }
        public override void AnalyzeCancel()
        {
            // Cancels the current training command, which may be the instance created in Train,
            // before letting the base class cancel its own work.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }
        /// <summary>
        /// Holds one feature of a support vector as an index and value pair; in ExportSTARDOMFile
        /// an Index of -1 marks the end of a vector.
        /// </summary>
        private class SVMNode
        {
            public SVMNode()
            {
                Index = 0;
                Value = 0;
            }
            public SVMNode(SVMNode node)
            {
                Index = node.Index;
                Value = node.Value;
            }
            public int Index { get; set; }
            public double Value { get; set; }
        }

        /// <summary>
        /// The base result is returned unchanged; preprocessing info is written only when averages
        /// exist (after PrepareAnalyze or an import), and the model only when the training output
        /// file exists on disk.
        /// </summary>
        public override bool ExportModel(string path)
        {
            bool ret = base.ExportModel(path);

            string file;
            if (_stdcmd.Average.Any())
            {
                file = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
                _stdcmd.ExportProperty(file);
            }

            if (File.Exists(_traincmd.OutputFileName))
            {
                file = path + Path.DirectorySeparatorChar + MODELDIRNAME;
                _traincmd.ExportProperty(file);
            }
            return ret;
        }

        /// <summary>
        /// Each part is optional and imported only if its file or directory exists; labels and the
        /// workspace are assigned before ImportProperty so the commands can resolve columns and
        /// locations while loading.
        /// </summary>
        public override bool ImportModel(string path)
        {
            bool ret = base.ImportModel(path);

            string file = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
            if (File.Exists(file))
            {
                _stdcmd.IndexLabel = IndexLabel;
                _stdcmd.ExLabel = ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(file);
            }

            string dir = path + Path.DirectorySeparatorChar + MODELDIRNAME;
            if (Directory.Exists(dir))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(dir);
            }
            return ret;
        }

        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();

            // Only normal and abnormal raw data feed the statistics; tables of any other raw data
            // type are excluded.
            var edf = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);
            var newcollection = RemoveColumn(edf, UsingColumns);
            // Cancellation is checked after the column reduction, before the merge and the
            // statistics work.
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            _logger.WriteLog(Name, "Standardize Start");

            var mergedpath = "";
            // The selected tables are merged into a single workspace file so the averages and
            // deviations cover all rows at once; the new file's path comes back through the ref
            // argument.
            newcollection.MergeData(SizCaWorkSpace.WorkSpaceDir, ref mergedpath);

            SizCaDataTable sdt = new SizCaDataTable();
            sdt.FullFilePath = mergedpath;
            string errmsg = "";
            sdt.ReadFile(ref errmsg);

            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;
            _stdcmd.CalAvgStd(sdt);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Logs one line of means and one of deviations, each as "key=value," pairs, e.g.
            // "c1=1.5,c2=0.2,".
            foreach (var a in _stdcmd.Average)
            {
                sb.Append(string.Format("{0}={1},", a.Key, a.Value));
            }
            _logger.WriteLog(Name, sb.ToString());
            sb.Clear();
            foreach (var a in _stdcmd.Stdevp)
            {
                sb.Append(string.Format("{0}={1},", a.Key, a.Value));
            }
            _logger.WriteLog(Name, sb.ToString());

            // The statistics now live in `_stdcmd`, so the merged file and the column-reduced
            // temporaries are deleted.
            if (File.Exists(mergedpath))
            {
                File.Delete(mergedpath);
            }

            newcollection.ForEach(x =>
            {
                if (File.Exists(x.FullFilePath))
                {
                    File.Delete(x.FullFilePath);
                }
            });
        }

        /// <summary>
        /// Standardizes each column-reduced table with the statistics already stored in `_stdcmd`,
        /// writing each result to its own temp CSV. The Id, RawDataType and SamplingRate of each
        /// table are carried over to the resulting file info.
        /// </summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            List<SizCaDataTable> edf = RemoveColumn(dataset, UsingColumns);

            List<SizCaFileInfo> flist = new();
            foreach (var item in edf)
            {
                _stdcmd.InputFileName = item.FullFilePath;
                _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                _stdcmd.DoWork(false);

                // Only tables whose Id is present in InputDataList get a log entry; the rest are
                // standardized without logging.
                if (InputDataList.ContainsKey(item.Id))
                {
                    _logger.WriteLog(Name, string.Format("Standardize:{0}", InputDataList[item.Id].FullFilePath));
                }
                SizCaFileInfo sfi = new SizCaFileInfo();
                sfi.Id = item.Id;
                sfi.RawDataType = item.RawDataType;
                sfi.SamplingRate = item.SamplingRate;
                sfi.FileName = _stdcmd.OutputFileName;
                flist.Add(sfi);
            }
            return flist.CreateDataTable();
        }

        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            //モデル作成はマルチスレッド処理をしない
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainRBFGS1, this);
            // The model is written to a fresh temp XML file; this path is what Evaluate,
            // ExportModel and ExportSTARDOMFile later read.
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");
            List<SizCaFileInfo> evallist = new List<SizCaFileInfo>();
            // The base Train splits the dataset by TrainingRate and fills evallist through the ref
            // argument with the files kept back for evaluation.
            var retcode = Train(_traincmd, dataset, TrainingRate, ref evallist);

            _logger.WriteLog(Name, "Training Finish");
            if (retcode != ReturnCode.Success)
            {
                // A failed training throws before any evaluation or ranking is attempted.
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> bfilelist = new List<SizCaFileInfo>();
            // When cancelled, evaluation is skipped and CalTrainRes receives an empty list.
            if (!_cts.IsCancellationRequested)
            {
                bfilelist = Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, evallist);
            }
            _logger.WriteLog(Name, "Caluculate Rank");

            // Each call of this delegate creates a new SVMOutput, letting CalTrainRes build a
            // reader for the evaluation results.
            Func<OutputOperator> func = new Func<OutputOperator>(() => { return new SVMOutput(); });
            CalTrainRes(bfilelist, func);

            // Removes the evaluation outputs and held-back files; the model file itself is kept.
            foreach (var ev in bfilelist)
            {
                if (File.Exists(ev.FileName))
                {
                    File.Delete(ev.FileName);
                }
            }
            foreach (var ev in evallist)
            {
                if (File.Exists(ev.FileName))
                {
                    File.Delete(ev.FileName);
                }
            }
        }

        /// <summary>
        /// Runs SVM evaluation against the trained model and returns the results ordered by Id.
        /// Each raw output is read, rewritten as a temp CSV table carrying the original RawDataType
        /// and Id, and then deleted.
        /// </summary>
        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            List<SizCaFileInfo> efilelist = Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);

            List<SizCaDataTable> ret = new List<SizCaDataTable>();
            foreach (var e in efilelist.OrderBy(x => x.Id))
            {
                SVMOutput svmr = new SVMOutput();
                svmr.FileName = e.FileName;
                svmr.Read();
                SizCaDataTable temp = new SizCaDataTable();
                temp.SetData(svmr.Data);

                temp.RawDataType = e.RawDataType;
                temp.Id = e.Id;
                temp.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                temp.WriteFile();
                ret.Add(temp);

                if (File.Exists(svmr.FileName))
                {
                    File.Delete(svmr.FileName);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns false for any type other than STARDOM, or when the STARDOM write fails.
        /// </summary>
        public override bool Export2EstimationData(ExportTypes type, string saveFilePath)
        {
            if (type == ExportTypes.STARDOM)
            {
                if (!ExportSTARDOMFile(saveFilePath)) return false;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Standardization command whose Average and Stdevp dictionaries feed the log, model export
        /// and the STARDOM header.
        /// </summary>
        private ProcCmd_Standardize _stdcmd;

        /// <summary>
        /// Training command; its OutputFileName is the model XML used by evaluation and export.
        /// </summary>
        private ProcCmd _traincmd;

        /// <summary>
        /// Locates the model text file through the MODELPROPERTY child of the model XML. It parses
        /// the header values and support vector lines from that file, then writes a STARDOM text
        /// file that combines the standardization statistics with the model.
        /// </summary>
        private bool ExportSTARDOMFile(string savefilePath)
        {
            SVMModelFileProperty svmmodelproperty =
                (new XmlReader().Read<SVMModelFileProperty>(_traincmd.OutputFileName).ChildItems
                .FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY));

            double gamma = 0.0;
            List<double> rho = new();
            int nr_class = 0;
            int total_sv = 0;
            List<List<SVMNode>> lSVNode = new List<List<SVMNode>>();
            List<List<double>> sv_coef = new List<List<double>>();

            using (StreamReader sr = new StreamReader(svmmodelproperty.Value))
            {
                while (true)
                {
                    string line = sr.ReadLine();
                    string[] result = line.Split(' ');
                    // The header ends at the first line with a single token: "SV" moves on to the
                    // vectors, while any other single token aborts the export with false.
                    if (result.Length <= 1)
                    {
                        if (string.Compare(result[0], "SV") == 0)
                        {
                            break;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    string parameter = result[0];
                    string val = result[1];
                    // Example: "rho 0.1 -0.2" gives rhos ["0.1","-0.2"], all of which are parsed;
                    // for "gamma 0.5", val is "0.5". Header keys not matched below are ignored.
                    string[] rhos = result.Skip(1).ToArray();
                    if (string.Compare(parameter, "gamma") == 0)
                    {
                        if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double res))
                        {
                            gamma = res;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (string.Compare(parameter, "nr_class") == 0)
                    {
                        if (int.TryParse(val, out int res))
                        {
                            nr_class = res;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (string.Compare(parameter, "total_sv") == 0)
                    {
                        if (int.TryParse(val, out int res))
                        {
                            total_sv = res;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (string.Compare(parameter, "rho") == 0)
                    {
                        for (int i = 0; i < rhos.Length; i++)
                        {
                            if (double.TryParse(rhos[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double res))
                            {
                                rho.Add(res);
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
                int lineno = 0;	//読み込んだ行
                string read_line = null;
                int svm_node_index;
                double svm_node_value;

                // The coefficient table is sized with nr_class - 1 rows; with 2 classes that gives
                // one row, and only row 0 is allocated and filled.
                int m = nr_class - 1;
                int l = total_sv;
                var svcoef = new double[m][];
                svcoef[0] = new double[total_sv];
                SVMNode[][] svnode = new SVMNode[l][];
                while ((read_line = sr.ReadLine()) != null)
                {
                    List<SVMNode> lsvnode = new List<SVMNode>();
                    var readstring = read_line.Split(' ');
                    // The first token of every SV line is its coefficient, stored at the current
                    // line number.
                    svcoef[0][lineno] = double.Parse(readstring[0], CultureInfo.InvariantCulture);
                    // Tokens from 1 up to the second-to-last are parsed as "index:value"; e.g.
                    // "0.75 1:0.2 2:-1.3 " splits into ["0.75","1:0.2","2:-1.3",""] and yields
                    // nodes (1,0.2) and (2,-1.3).
                    for (int i = 1; i < readstring.Length - 1; i++)
                    {
                        var splitstring = readstring[i].Split(':');
                        svm_node_index = int.Parse(splitstring[0]);
                        svm_node_value = double.Parse(splitstring[1], CultureInfo.InvariantCulture);
                        lsvnode.Add(new SVMNode { Index = svm_node_index, Value = svm_node_value });
                    }
                    // An Index of -1 terminates each vector, and the writer loop stops there.
                    lsvnode.Add(new SVMNode { Index = -1 });
                    svnode[lineno++] = lsvnode.ToArray();
                }

                foreach (var item in svnode)
                {
                    lSVNode.Add(new List<SVMNode>(item));
                }
                foreach (var item in svcoef)
                {
                    sv_coef.Add(new List<double>(item));
                }
            }

            // Writes, in order: version, type, the parameterlist of averaged column names, then p1
            // (means), p2 (deviations), p3 (rho values) and p4 (gamma), followed by one line per
            // support vector.
            using (StreamWriter sw = new StreamWriter(savefilePath))
            {
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "version {0:f2}", 1.0));
                sw.WriteLine(string.Format("type {0}", 1));
                sw.Write(string.Format("parameterlist"));
                string s = "";
                // Column names and p1 means are both read from the same Average dictionary, so
                // each name lines up with its mean.
                foreach (var item in _stdcmd.Average.Keys)
                {
                    s += string.Format(" {0}", item);
                }
                sw.WriteLine(s);
                s = "";
                sw.Write(string.Format("p1"));
                foreach (var item in _stdcmd.Average.Values)
                {
                    s += string.Format(CultureInfo.InvariantCulture, " {0}", item);
                }
                sw.WriteLine(s);
                s = "";
                sw.Write(string.Format("p2"));
                foreach (var item in _stdcmd.Stdevp.Values)
                {
                    s += string.Format(CultureInfo.InvariantCulture, " {0}", item);
                }
                sw.WriteLine(s);
                s = "";
                sw.Write(string.Format("p3"));
                // Rho count is nr_class*(nr_class-1)/2: 2 classes give 1 value, 3 classes give 3.
                var rholength = nr_class * (nr_class - 1) / 2;
                for (int i = 0; i < rholength; i++)
                {
                    s += string.Format(CultureInfo.InvariantCulture, " {0}", rho[i]);
                }
                sw.WriteLine(s);
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "p4 {0}", gamma));

                var sv = sv_coef;
                // Each row starts with the coefficient (g16), followed by the node values (g8)
                // separated by spaces; the indices are dropped, so values are written by position
                // only.
                for (int i = 0; i < total_sv; i++)
                {
                    for (int j = 0; j < (nr_class - 1); j++)
                    {
                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:g16}", sv[j][i]));
                    }
                    foreach (var item in lSVNode[i])
                    {
                        if (item.Index == -1)
                        {
                            break;
                        }
                        sw.Write(string.Format(CultureInfo.InvariantCulture, " {0:g8}", item.Value));
                    }
                    sw.WriteLine("");
                }
            }
            return true;
        }
    }
}
