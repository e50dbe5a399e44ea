/*
 * Builds a regression model with support vector regression and standardized inputs, and writes
 * that model out in several forms. PrepareAnalyze merges the column-filtered training tables and
 * fills _stdcmd with per-column averages and deviations. Preprocess then scales every table with
 * those statistics into temporary CSV files. Train replaces _traincmd, trains with N-fold
 * cross-validation, scores the training data through SVROutput and computes ranks and model
 * factors. Evaluate, ExportModel and ExportSTARDOMFile then read the model file named by
 * _traincmd.OutputFileName, so they depend on Train or ImportModel having run first.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskRegression
{
    public class PolarBear2 : SizCaTaskRegression
    {
        /// <summary>
        /// Holds the per-column Average and Stdevp values, filled by CalAvgStd in PrepareAnalyze or
        /// by ImportProperty; Preprocess, ExportModel and ExportSTARDOMFile all read them.
        /// </summary>
        private ProcCmd_Standardize _stdcmd;
        /// <summary>
        /// Replaced by a factory-made command on every Train call; its OutputFileName is the model
        /// file that Evaluate, ExportModel and ExportSTARDOMFile read.
        /// </summary>
        private ProcCmd_SVRTrain _traincmd;

        public PolarBear2(bool isDllExecute, bool fromGetModelTagnum = false)
            : base(isDllExecute, fromGetModelTagnum)
        {
            Id = new Guid("{EBD57919-0C30-4838-B01D-8BADD696B3A9}");
            Name = Resource.NetStandard.Resource.Name_Polarbear2;
            Type = ComponentType.Item;
            Description = "新しい動物名が必要です";
            CanExport = true;

            _traincmd = new ProcCmd_SVRTrain();
            // Train creates a new command and sets this again, so this value only matters for the
            // instance used before the first Train, such as by AnalyzeCancel or ImportModel.
            _traincmd.ValiType = ProcCmd_SVRTrain.ValidationType.NCrossValidation;
            _stdcmd = new ProcCmd_Standardize();

            IsSelected = true;
        }

        /// <summary>
        /// Cancel
        /// </summary>
        public override void AnalyzeCancel()
        {
            // Stops the training command before the base cancellation runs.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        /// <summary>
        /// Export
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool ExportModel(string path)
        {
            bool ret = base.ExportModel(path);

            // PreprocInfo.csv
            if (_stdcmd.Average.Any())
            {
                // Reached only when averages exist, that is after PrepareAnalyze or an import;
                // otherwise no preprocessing file is written.
                string savepath = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
                _stdcmd.ExportProperty(savepath);
            }

            // Export Model, ProcCmdNode
            if (File.Exists(_traincmd.OutputFileName))
            {
                // The model folder is exported only when a trained model file exists on disk.
                string savepath = path + Path.DirectorySeparatorChar + MODELDIRNAME;
                _traincmd.ExportProperty(savepath);
            }

            // The result comes from the base export alone; neither ExportProperty call changes it.
            return ret;
        }

        /// <summary>
        /// Import
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool ImportModel(string path)
        {
            bool ret = base.ImportModel(path);

            // Import Parameters
            string modeldirpath = path + Path.DirectorySeparatorChar + MODELDIRNAME;
            string stdprop = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;

            if (File.Exists(stdprop))
            {
                // Labels and the workspace folder are set before ImportProperty, so the imported
                // statistics match this component's columns.
                _stdcmd.IndexLabel = IndexLabel;
                _stdcmd.ExLabel = ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(stdprop);
            }

            // The model is restored only when the export wrote a model folder.
            if (Directory.Exists(modeldirpath))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(modeldirpath);
            }
            return ret;
        }

        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();
            // Statistics come only from training-type tables, so test and validation data are
            // later scaled with training values.
            IEnumerable<SizCaDataTable> trainlist = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.training);
            List<SizCaDataTable> trainlistremoved = RemoveColumn(trainlist, UsingColumns);

            // On cancel this returns before any statistics are computed, and _stdcmd keeps its
            // earlier values.
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            _logger.WriteLog(Name, "Standardize Start");
            string croppedtempfilepath = string.Empty;
            // Merges the filtered training tables into one temporary CSV and returns its path
            // through the ref argument.
            trainlistremoved.MergeData(SizCaWorkSpace.WorkSpaceDir, ref croppedtempfilepath);
            SizCaDataTable traindata = new SizCaDataTable();
            traindata.FullFilePath = croppedtempfilepath;
            string errmsg = string.Empty;
            traindata.ReadFile(ref errmsg);

            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;
            // Fills _stdcmd.Average and _stdcmd.Stdevp from the merged training data, keyed by
            // column.
            _stdcmd.CalAvgStd(traindata);

            StringBuilder sb = new StringBuilder();
            // ToList forces the lazy Select to run, so each pair is appended, for example
            // "A=1.5,B=0.2,".
            _stdcmd.Average.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            _logger.WriteLog(Name, sb.ToString());
            sb.Clear();
            _stdcmd.Stdevp.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            _logger.WriteLog(Name, sb.ToString());

            //Temporary file cleanup
            if (File.Exists(croppedtempfilepath))
            {
                // Deletes the merged file, which is only needed for the statistics.
                File.Delete(croppedtempfilepath);
            }

            // Also deletes the files behind the tables that RemoveColumn returned, since
            // PrepareAnalyze does not use them again.
            trainlistremoved.ForEach(x =>
            {
                if (File.Exists(x.FullFilePath))
                { File.Delete(x.FullFilePath); }
                return;
            });
        }

        /// <summary>
        /// Preprocessing
        /// </summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // Drops the columns not in UsingColumns before scaling, so only the columns used for
            // training are standardized.
            List<SizCaDataTable> datalistremoved = RemoveColumn(dataset, UsingColumns);

            List<SizCaFileInfo> filelist = new List<SizCaFileInfo>();
            foreach (SizCaDataTable data in datalistremoved)
            {
                // The one shared _stdcmd is pointed at each table in turn, and every run writes a
                // new temporary CSV.
                _stdcmd.InputFileName = data.FullFilePath;
                _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                _stdcmd.DoWork(false);
                // The log names the original input file, looked up by the table Id, and not the
                // filtered copy.
                _logger.WriteLog(Name, string.Format("Standardize:{0}", InputDataList[data.Id].FullFilePath));

                // Keeps the table's Id, data type and sampling rate, so the scaled file lines up
                // with its source table.
                filelist.Add(new SizCaFileInfo() { Id = data.Id, RawDataType = data.RawDataType, SamplingRate = data.SamplingRate, FileName = _stdcmd.OutputFileName });
            }

            return filelist.CreateDataTable();
        }

        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // A fresh command from the factory replaces the one made in the constructor, so the
            // model file path and settings below belong to it.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVRTrain, this) as ProcCmd_SVRTrain;
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");
            _traincmd.ValiType = ProcCmd_SVRTrain.ValidationType.NCrossValidation;
            List<SizCaFileInfo> datasetFileList = new List<SizCaFileInfo>();
            // The shared Train overload runs the command and fills datasetFileList with the files
            // it used.
            var ret = Train(_traincmd, dataset, TrainingRate, ref datasetFileList);

            _logger.WriteLog(Name, "Training Finish");

            if (ret != ReturnCode.Success)
            {
                // A failed training run stops here with an exception, before any evaluation or
                // temp cleanup.
                throw new Exception("unable to make model");
            }

            //Evaluate with Training Data
            List<SizCaFileInfo> evaluatedFileList = new List<SizCaFileInfo>();
            // If cancelled, evaluatedFileList stays empty, and CalTrainRes below still runs on
            // that empty list.
            if (!_cts.IsCancellationRequested)
            {
                evaluatedFileList = base.Evaluate4Train(_traincmd.OutputFileName, CommandType.ESVREvaluate, datasetFileList);
            }

            //Rank Calculate
            _logger.WriteLog(Name, "Caluculate Rank");
            // CalTrainRes uses this factory to create an SVROutput reader for each result file.
            Func<OutputOperator> createOutputOperator = () => { return new SVROutput(); };
            CalTrainRes(evaluatedFileList, datasetFileList, createOutputOperator);

            //Temporary file cleanup
            foreach (var item in evaluatedFileList) { if (File.Exists(item.FileName)) { File.Delete(item.FileName); } }
            // Evaluation and dataset temp files are deleted before CalModelFactor, which gets
            // datasetFileList again by ref.
            foreach (var item in datasetFileList) { if (File.Exists(item.FileName)) { File.Delete(item.FileName); } }

            CalModelFactor(dataset, TrainingRate, ref datasetFileList);
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Runs the SVR evaluation with the trained model and sorts the results by Id, so the
            // output tables follow input Id order.
            List<SizCaFileInfo> tempfilelist = Evaluate(_traincmd.OutputFileName, CommandType.ESVREvaluate, filelist);
            List<SizCaDataTable> datalist = new List<SizCaDataTable>();
            foreach (var item in tempfilelist.OrderBy(x => x.Id))
            {
                var output = new SVROutput();
                output.FileName = item.FileName;
                output.Read();

                SizCaDataTable data = new SizCaDataTable();
                data.SetData(output.Data);
                data.RawDataType = item.RawDataType;
                data.Id = item.Id;

                data.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                // Each result is copied into a new temporary CSV before its evaluation file is
                // deleted, so the returned tables own their own files.
                data.WriteFile();
                datalist.Add(data);

                if (File.Exists(output.FileName))
                {
                    File.Delete(output.FileName);
                }
            }
            return datalist;
        }

        /// <summary>
        /// Export To Estimation data
        /// </summary>
        public override bool Export2EstimationData(ExportTypes type, string saveFilePath)
        {
            // Only one export type is handled; any other type returns false at once.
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

        public override bool IsSupportExport2EstimationData(ExportTypes type)
        {
            if (type == ExportTypes.STARDOM)
            {
                return true;
            }
            return false;
        }

        private bool ExportSTARDOMFile(string savefilePath)
        {
            // The XML model file has a child property whose Value is the path of the text model
            // parsed below.
            SVMModelFileProperty model = new XmlReader().Read<SVMModelFileProperty>(_traincmd.OutputFileName)
                .ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY);

            double gamma = 0.0;
            List<double> rho = new List<double>();
            int nrclass = 0;
            int totalsv = 0;
            List<List<SVMNode>> nodelist = new List<List<SVMNode>>();
            List<List<double>> sv_coef = new List<List<double>>();

            using (StreamReader sr = new StreamReader(model.Value))
            {
                string line;

                // Reads header lines of the form "key value ..." until a line holding only SV;
                // unknown keys with values are skipped.
                while (true)
                {
                    var temp = sr.ReadLine().Split(' ');
                    if (temp.Length >= 2)
                    {
                        var property = temp[0];
                        var value = temp[1];
                        var values = temp.Skip(1).ToArray();

                        if (string.Compare(property, "gamma") == 0)
                        {
                            double tmp;
                            // Invariant culture makes a "." decimal point parse the same on every
                            // system locale.
                            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out tmp))
                            {
                                return false;
                            }
                            gamma = tmp;
                        }
                        else if (string.Compare(property, "nr_class") == 0)
                        {
                            int tmp;
                            if (!int.TryParse(value, out tmp))
                            {
                                return false;
                            }
                            nrclass = tmp;
                        }
                        else if (string.Compare(property, "total_sv") == 0)
                        {
                            int tmp;
                            if (!int.TryParse(value, out tmp))
                            {
                                return false;
                            }
                            totalsv = tmp;
                        }
                        else if (string.Compare(property, "rho") == 0)
                        {
                            // Every token after rho is kept, in file order, for the p3 line.
                            for (int i = 0; i < values.Length; i++)
                            {
                                double tmp;
                                if (!double.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out tmp))
                                {
                                    return false;
                                }
                                rho.Add(tmp);
                            }
                        }
                    }
                    else
                    {
                        // A single-token line ends the header only when it is SV; any other such
                        // line makes the export fail.
                        if (string.Compare(temp[0], "SV") == 0)
                        {
                            break;
                        }
                        return false;
                    }
                }

                int m = 0;
                int nr_class = nrclass;
                int l = totalsv;

                // One coefficient row per class minus one is sized, but only row 0 is allocated
                // and filled below.
                double[][] sv_coef_tmp = new double[nr_class - 1][];
                sv_coef_tmp[0] = new double[totalsv];

                SVMNode[][] nodes_tmp = new SVMNode[l][];
                // Each remaining line is a support vector, "coef index:value index:value ...". For
                // "0.5 1:0.2 3:0.7 " the split gives four tokens, the empty last token is not
                // parsed, and the row becomes nodes (1,0.2), (3,0.7) and an end marker.
                while ((line = sr.ReadLine()) != null)
                {
                    List<SVMNode> nodesets = new List<SVMNode>();
                    var t = line.Split(' ');
                    sv_coef_tmp[0][m] = double.Parse(t[0], CultureInfo.InvariantCulture);
                    for (int i = 1; i < t.Length - 1; i++)
                    {
                        var sets = t[i].Split(':');
                        SVMNode n = new SVMNode();
                        n.Index = int.Parse(sets[0]);
                        n.Value = double.Parse(sets[1], CultureInfo.InvariantCulture);
                        nodesets.Add(n);
                    }

                    // Index -1 marks the end of a row, which the writer below uses to stop.
                    nodesets.Add(new SVMNode() { Index = -1 });

                    // m advances once per line, so it also indexes the coefficient written on that
                    // line.
                    nodes_tmp[m++] = nodesets.ToArray();
                }

                foreach (var i in nodes_tmp)
                {
                    nodelist.Add(new List<SVMNode>(i));
                }

                foreach (var i in sv_coef_tmp)
                {
                    sv_coef.Add(new List<double>(i));
                }
            }

            using (StreamWriter sw = new StreamWriter(savefilePath))
            {
                // Writes "version 1.00".
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "version {0:f2}", 1.0));
                sw.WriteLine(string.Format("type {0}", 1));
                sw.Write(string.Format("parameterlist"));

                // parameterlist
                string parameterlist = "";
                // The parameter names are the standardization columns, in the key order of
                // Average.
                foreach (var item in _stdcmd.Average.Keys)
                {
                    parameterlist += string.Format(" {0}", item);
                }
                sw.WriteLine(parameterlist);

                // p1
                parameterlist = "";
                sw.Write(string.Format("p1"));
                foreach (var item in _stdcmd.Average.Values)
                {
                    parameterlist += string.Format(CultureInfo.InvariantCulture, " {0}", item);
                }
                sw.WriteLine(parameterlist);

                // p2
                parameterlist = "";
                sw.Write(string.Format("p2"));
                foreach (var item in _stdcmd.Stdevp.Values)
                {
                    parameterlist += string.Format(CultureInfo.InvariantCulture, " {0}", item);
                }
                sw.WriteLine(parameterlist);

                // p3
                parameterlist = "";
                sw.Write(string.Format("p3"));
                // Writes nr_class*(nr_class-1)/2 rho values; with nr_class 2 that is 2*1/2 = 1
                // value.
                for (int i = 0; i < (nrclass * (nrclass - 1) / 2); i++)
                {
                    parameterlist += string.Format(CultureInfo.InvariantCulture, " {0}", rho[i]);
                }
                sw.WriteLine(parameterlist);

                // p4
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "p4 {0}", gamma));

                // Support Vectors
                var tmp = sv_coef;
                // Each support vector row is its coefficients, then its feature values up to the
                // end marker; indices are not written, only values.
                for (int i = 0; i < totalsv; i++)
                {
                    for (int j = 0; j < nrclass - 1; j++)
                    {
                        // Coefficients are written back to back with no separator, 16 significant
                        // digits each; with nr_class 2 there is one per row.
                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:g16}", tmp[j][i]));
                    }
                    foreach (var n in nodelist[i])
                    {
                        if (n.Index == -1)
                        {
                            break;
                        }
                        sw.Write(string.Format(CultureInfo.InvariantCulture, " {0:g8}", n.Value));
                    }
                    sw.WriteLine("");
                }
            }

            return true;
        }

        [Obsolete]
        public override void CalculateRank()
        {
            // Ranking happens inside Train, so calling this throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// One sparse feature of a support vector; Index -1 marks the end of a row.
        /// </summary>
        private class SVMNode
        {
            public SVMNode()
            {
                this.Index = 0;
                this.Value = 0;
            }

            public SVMNode(SVMNode node)
            {
                this.Index = node.Index;
                this.Value = node.Value;
            }

            public int Index
            {
                set; get;
            }

            public double Value
            {
                set; get;
            }
        }
    }
}
