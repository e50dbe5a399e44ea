/*
 * Runs a support-vector regression analysis component. It standardizes the selected columns of the
 * training data, trains a model with holdout validation, evaluates tables against that model, and
 * writes a plain-text parameter file from it. PrepareAnalyze computes per-column averages and
 * deviations into _stdcmd, and Preprocess then uses them to write standardized temporary files.
 * Train replaces _traincmd, and the XML file that command writes is what Evaluate and the export
 * later read. ExportModel and ImportModel save and restore both commands under a model folder, and
 * intermediate files are deleted once their contents have been consumed.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Math = MathNet.Numerics.LinearAlgebra.Double;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;


namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskRegression
{
    public class PolarBear : SizCaTaskRegression
    {
        /// <summary>
        /// Holds the column statistics from PrepareAnalyze or ImportModel. Preprocess reuses them,
        /// and the export uses them too, where the key order of Average fixes the column order of
        /// the written file.
        /// </summary>
        ProcCmd_Standardize _stdcmd;
        /// <summary>
        /// Train replaces this instance with a factory-created command. Until then, this instance
        /// gives AnalyzeCancel, ImportModel and ExportModel an object to act on.
        /// </summary>
        ProcCmd_SVRTrain _traincmd;

        public PolarBear(bool isDllExecute, bool fromGetModelTagnum = false)
            : base(isDllExecute, fromGetModelTagnum)
        {
            Id = new Guid("{455EDBB6-B2C8-4087-8735-6630AE5D7FF6}");
            Name = Resource.NetStandard.Resource.Name_Polarbear;
            Type = ComponentType.Item;
            Description = "新しい動物名が必要です";
            CanExport = true;
            _traincmd = new ProcCmd_SVRTrain();
            // Train sets holdout validation again on its new command, because this setting does
            // not carry over to the replacement.
            _traincmd.ValiType = ProcCmd_SVRTrain.ValidationType.Holdout;
            _stdcmd = new ProcCmd_Standardize();
            IsSelected = true;

        }

        public override void AnalyzeCancel()
        {
            // The training command is cancelled before the base class, so a running SVR job is
            // stopped as part of the cancel.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        //保存
        public override bool ExportModel(string path)
        {
            bool ret = base.ExportModel(path);
            // Average is empty until PrepareAnalyze or ImportModel fills it, so no preprocessing
            // file is written without statistics.
            if(_stdcmd.Average.Any()) 
            {
                string fname = path + System.IO.Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
                _stdcmd.ExportProperty(fname);
            }

            // The model is exported only if the training output file exists on disk, which means
            // only after Train has run or after an import has restored it.
            if (File.Exists(_traincmd.OutputFileName))
            {
                string fname = path + System.IO.Path.DirectorySeparatorChar + MODELDIRNAME;
                _traincmd.ExportProperty(fname);
            }

            return ret;
        }

        //読込
        public override bool ImportModel(string path)
        {
            bool ret = base.ImportModel(path);
            string fname = path + System.IO.Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
            if (File.Exists(fname))
            {
                // Labels and workspace are assigned before importing, mirroring the assignments
                // PrepareAnalyze makes before computing the statistics.
                _stdcmd.IndexLabel = IndexLabel;
                _stdcmd.ExLabel = ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(fname);
            }
            string dname = path + System.IO.Path.DirectorySeparatorChar + MODELDIRNAME;
            if (Directory.Exists(dname))
            {
               
                    _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                    _traincmd.IndexLabel = IndexLabel;
                    _traincmd.ExLabel = ExLabel;
                    _traincmd.ImportProperty(dname);
                
            }
            return ret;
        }

        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();
            // Only tables of training type contribute to the statistics, so other data is
            // standardized with averages taken from training data alone.
            IEnumerable<SizCaDataTable> targets = TempDataList.Values.Where((x) => x.RawDataType == RawDataTypes.training);

            List<SizCaDataTable> ctables = RemoveColumn(targets, UsingColumns);

            // On cancellation this returns before any statistics are computed, leaving _stdcmd as
            // it was.
            if (_cts.IsCancellationRequested) return;

            _logger.WriteLog(Name, "Standardize Start");

            string mergedFile = "";

            // MergeData writes one combined file and returns its path through the ref argument.
            // Reading that file lets CalAvgStd compute over all training rows together rather than
            // file by file.
            ctables.MergeData(SizCaWorkSpace.WorkSpaceDir, ref mergedFile);
            SizCaDataTable tbl = new SizCaDataTable();
            tbl.FullFilePath = mergedFile;
            string errmsg = "";
            tbl.ReadFile(ref errmsg);
            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;
            _stdcmd.CalAvgStd(tbl);
            StringBuilder sb = new StringBuilder();
            // ToList forces the lazy Select to run, so each entry is appended. The result looks
            // like "a=20.5,b=1.2," with a trailing comma.
            _stdcmd.Average.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            _logger.WriteLog(Name, sb.ToString());
            sb.Clear();
            _stdcmd.Stdevp.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            _logger.WriteLog(Name, sb.ToString());
            
            // 事前に作成した擬似ファイルを削除
            if (File.Exists(mergedFile))
            {
                File.Delete(mergedFile);
            }
            // The column-filtered tables from RemoveColumn are also deleted here, so their files
            // serve only as scratch input for the merge.
            ctables.ForEach(x => {
                if (File.Exists(x.FullFilePath))
                {
                    File.Delete(x.FullFilePath);
                }
            });

        }

        /// <summary>
        /// 前処理を行う
        /// </summary>
        /// <param name="dataset">分析対象のファイルリスト</param>
        /// <returns>前処理結果を書き込んだファイルのFileItemのリスト</returns>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // Uses the same UsingColumns filter as PrepareAnalyze so the columns line up with the
            // stored statistics.
            List<SizCaDataTable> ctables = RemoveColumn(dataset, UsingColumns);
            List<SizCaFileInfo> finfo = new List<SizCaFileInfo>();
            foreach (SizCaDataTable tbl in ctables)
            {
                
                // The one command is reused for every table; only the input and output paths
                // change between iterations, while the statistics stay fixed.
                _stdcmd.InputFileName = tbl.FullFilePath;
                _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                _stdcmd.DoWork(false);
                // Every table Id must exist in InputDataList; otherwise the dictionary lookup
                // throws.
                _logger.WriteLog(Name, string.Format("Standardize:{0}", InputDataList[tbl.Id].FullFilePath));


                //出力結果のFileItemを作成
                SizCaFileInfo fitem = new SizCaFileInfo();
                // Id, data type and sampling rate are copied so later stages can match each
                // standardized file to its source.
                fitem.Id = tbl.Id;
                fitem.RawDataType = tbl.RawDataType;
                fitem.SamplingRate = tbl.SamplingRate;
                fitem.FileName = _stdcmd.OutputFileName;
                finfo.Add(fitem);

            }
            
            return finfo.CreateDataTable();

        }

        /// <summary>
        /// 学習を行う
        /// </summary>
        /// <param name="dataset">分析対象のファイルリスト</param>
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            
            // Each Train call creates a fresh command, so any model restored by ImportModel is
            // replaced here.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVRTrain,this) as ProcCmd_SVRTrain;

            // This temporary XML path is the one ExportModel checks and that Evaluate and the
            // export read.
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");
            _traincmd.ValiType = ProcCmd_SVRTrain.ValidationType.Holdout;


            //Training
            List<SizCaFileInfo> infolist = new List<SizCaFileInfo>();
            // The base overload receives TrainingRate and fills infolist with the per-file
            // information that the evaluation and ranking steps below consume.
            ReturnCode sts  = Train(_traincmd, dataset, TrainingRate,ref infolist);
            _logger.WriteLog(Name, "Training Finish");
            if (sts != ReturnCode.Success)
            {
                // A status other than Success ends training with an exception, so no evaluation or
                // ranking runs on a failed model.
                throw new Exception("unable to make model");
            }


            //Evaluate with Training Data
            List<SizCaFileInfo> evaltables = new List<SizCaFileInfo>();
            // If cancellation was requested, evaltables stays empty, and CalTrainRes below still
            // runs on the empty list.
            if (!_cts.IsCancellationRequested)
            {
                evaltables = Evaluate4Train(_traincmd.OutputFileName, CommandType.ESVREvaluate, infolist);
            }

            _logger.WriteLog(Name, "Caluculate Rank");
            // The factory supplies a new SVROutput each time CalTrainRes needs a reader for a
            // result file.
            CalTrainRes(evaltables, infolist, () => {
                return new SVROutput();
                });
            // The evaluation outputs and the training file lists are deleted before CalModelFactor
            // runs.
            foreach (var inf in evaltables)
            {
                if (File.Exists(inf.FileName))
                {
                    File.Delete(inf.FileName);
                }
            }
            foreach (var inf in infolist)
            {
                if (File.Exists(inf.FileName))
                {
                    File.Delete(inf.FileName);
                }
            }
            CalModelFactor(dataset,TrainingRate, ref infolist);
        }

        /// <summary>
        /// 指定したファイルを対象に分析する
        /// </summary>
        /// <param name="filelist">分析対象のファイルリスト</param>
        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Uses the model XML from the last Train or import. Each resulting file is read,
            // copied into a new CSV table and then deleted.
            List<SizCaFileInfo> infolist = Evaluate(_traincmd.OutputFileName, CommandType.ESVREvaluate, filelist);
            List<SizCaDataTable>  tbllist = new List<SizCaDataTable>();


            // Results are returned sorted by Id, whatever the order of the input list.
            foreach (var info in infolist.OrderBy(x => x.Id))
            {
                SVROutput output = new SVROutput();
                output.FileName = info.FileName;
                output.Read();

                SizCaDataTable tbl = new SizCaDataTable();
                tbl.SetData(output.Data);
                tbl.RawDataType = info.RawDataType;
                tbl.Id = info.Id;
                tbl.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                tbl.WriteFile();
                tbllist.Add(tbl);

                if(File.Exists(output.FileName))
                {
                    File.Delete(output.FileName);
                }
            }

            return tbllist;
        }

        public override bool Export2EstimationData(ExportTypes type, string saveFilePath)
        {
            // Only this one export type is accepted. Every other type returns false without
            // writing a file.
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

        public override void CalculateRank()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Finds the text model path inside the training XML and parses the text model's header and
        /// support-vector lines. It then writes labels, averages, deviations, rho, gamma and one
        /// row per support vector to savefilePath, and returns false if a header value does not
        /// parse.
        /// </summary>
        private bool ExportSTARDOMFile(string savefilePath)
        {

            SVMModelFileProperty prop = new XmlReader().Read<SVMModelFileProperty>(_traincmd.OutputFileName)
                    .ChildItems
                    .FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY);

            string modelFilePath = prop.Value;

            // p1 and p2 below write the Values of Average and Stdevp in their own orders, so both
            // dictionaries must share this key order for the columns to align.
            List<string> labels = _stdcmd.Average.Keys.ToList();

            double gamma = 0;
            List<double> rho = new List<double>();
            int nr_class = 0;
            int total_sv = 0;
            List<List<SVMNode>> all_SV = new List<List<SVMNode>>();
            List<List<double>> all_SVCoef = new List<List<double>>();
            using (System.IO.StreamReader sr = new System.IO.StreamReader(modelFilePath))
            {
                string line;

                while (true)
                {
                    // A header line with a single token ends the header only if that token is
                    // "SV"; any other single-token line aborts the export. Keys other than the
                    // four handled ones are skipped.
                    string[] res = sr.ReadLine().Split(' ');
                    if (res.Length < 2)
                    {
                        if (string.Compare(res[0], "SV") == 0)
                        {
                            break;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    string key = res[0];
                    string value = res[1];
                    // Holds every token after the key. For example, "rho 0.25" gives ["0.25"], and
                    // rho becomes [0.25].
                    string[] other = (from n in res.Skip(1) select n).ToArray();
                    if (string.Compare(key, "gamma") == 0)
                    {
                        double e;
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out e))
                        {
                            return false;
                        }
                        gamma = e;
                        continue;
                    }
                    if (string.Compare(key, "nr_class") == 0)
                    {
                        int e;
                        if (!int.TryParse(value, out e))
                        {
                            return false;
                        }
                        nr_class = e;
                        continue;
                    }
                    if (string.Compare(key, "total_sv") == 0)
                    {
                        int e;
                        if (!int.TryParse(value, out e))
                        {
                            return false;
                        }
                        total_sv = e;
                        continue;
                    }
                    if (string.Compare(key, "rho") == 0)
                    {
                        for (int i = 0; i < other.Length; ++i)
                        {
                            double e;
                            if (!double.TryParse(other[i], NumberStyles.Float, CultureInfo.InvariantCulture, out e))
                            {
                                return false;
                            }
                            rho.Add(e);
                        }
                        continue;
                    }


                }
                int coefLine = 0;
                // With nr_class 2, for example, nodeCnt is 1: there is a single row of total_sv
                // coefficients, and only row 0 is allocated and filled below.
                int nodeCnt = nr_class - 1;
                int vecDim = total_sv;

                double[][] tmpSvCoef = new double[nodeCnt][];
                tmpSvCoef[0] = new double[total_sv];

                SVMNode[][] svNodes = new SVMNode[vecDim][];

                while ((line = sr.ReadLine()) != null)
                {
                    List<SVMNode> SV = new List<SVMNode>();
                    string[] res = line.Split(' ');
                    // The first token is the coefficient. The loop stops one token early, so "0.5
                    // 1:0.2 2:-0.1 " splits into four tokens and yields coefficient 0.5 and the
                    // nodes (1, 0.2) and (2, -0.1), with the empty last token unread.
                    tmpSvCoef[0][coefLine] = double.Parse(res[0], CultureInfo.InvariantCulture);

                    for (int i = 1; i < res.Length - 1; ++i)
                    {
                        //read a index-value pair
                        string[] indexValuePair = res[i].Split(':');
                        SV.Add(new SVMNode()
                        {
                            Index = int.Parse(indexValuePair[0]),
                            Value = double.Parse(indexValuePair[1], CultureInfo.InvariantCulture)
                        });

                    }

                    // Index -1 is an end marker; the writer stops at it.
                    SV.Add(new SVMNode() { Index = -1 });
                    // coefLine indexes both arrays, so the section after SV must have no more than
                    // total_sv lines or the array access throws.
                    svNodes[coefLine++] = SV.ToArray();
                }
                foreach (var sv in svNodes)
                {
                    all_SV.Add(new List<SVMNode>(sv));
                }

                foreach (var dec in tmpSvCoef)
                {
                    all_SVCoef.Add(new List<double>(dec));
                }


            }

            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(savefilePath))
            {
                // The header lines are "version 1.00" (the f2 format), "type 1", and
                // "parameterlist" followed by the labels.
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "version {0:f2}", 1.0));
                sw.WriteLine(string.Format("type {0}", 1));
                sw.Write(string.Format("parameterlist"));
                string str = "";
                foreach (var label in labels)
                {
                    str += string.Format(" {0}", label);
                }
                sw.WriteLine(str);
                str = "";
                sw.Write(string.Format("p1"));
                foreach (var label in _stdcmd.Average.Values)
                {
                    str += string.Format(CultureInfo.InvariantCulture, " {0}", label);
                }
                sw.WriteLine(str);
                str = "";
                sw.Write(string.Format("p2"));
                foreach (var label in _stdcmd.Stdevp.Values)
                {
                    str += string.Format(CultureInfo.InvariantCulture, " {0}", label);
                }
                sw.WriteLine(str);
                str = "";
                sw.Write(string.Format("p3"));

                // Writes nr_class*(nr_class-1)/2 values, which is 1 for nr_class 2, so rho must
                // have parsed at least that many.
                for (int p = 0; p < nr_class * (nr_class - 1) / 2; ++p)
                {
                    str += string.Format(CultureInfo.InvariantCulture, " {0}", rho[p]);
                }
                sw.WriteLine(str);
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "p4 {0}", gamma));

                List<List<double>> dec = all_SVCoef;
                // Each row starts with its coefficients in g16 format, with no separator between
                // them, followed by the node values in g8 format, each after a space. Indices are
                // not written, so the values are read by position.
                for (int i = 0; i < total_sv; ++i)
                {
                    for (int n = 0; n < nr_class - 1; ++n)
                    {
                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:g16}", dec[n][i]));
                    }

                    foreach (var node in all_SV[i])
                    {
                        if (node.Index == -1)
                        {
                            break;
                        }
                        sw.Write(string.Format(CultureInfo.InvariantCulture, " {0:g8}", node.Value));
                    }

                    sw.WriteLine("");
                }

            }


            return true;
        }


        /// <summary>
        /// An index and value pair from one support vector line, where Index -1 marks the end of a
        /// vector.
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

            public int Index { set; get; }
            public double Value { set; get; }
        }
    }
}
