/*
 * Builds a regression model from tabular data by standardizing the selected columns and training a
 * linear support vector regressor with N-fold cross validation. PrepareAnalyze computes per-column
 * averages and population standard deviations from the merged training tables. Preprocess applies
 * those statistics to each table, Train builds and ranks the model, and Evaluate scores new tables
 * with it. The standardize command and the train command are fields shared by all these steps and
 * by export and import, so the statistics must exist before Preprocess and a model file must exist
 * before Evaluate or the STARDOM export. ExportSTARDOMFile turns the text model and the statistics
 * into a flat parameter sheet.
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

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskRegression
{
    /// <summary>回帰コンポーネントクラス</summary>
    public class BrownBear2 : SizCaTaskRegression
    {
        /// <summary>コンストラクタ</summary>
        /// <param name="isDllExecute">True: run the tools in this process (Program.Main)</param>
        public BrownBear2(bool isDllExecute):base(isDllExecute, false)
        { 
            Id = new Guid("{2C45F735-0FEB-4A9A-9A1D-311E2F937075}");
            Name = Resource.NetStandard.Resource.Name_BrownBear2;
            Type = ComponentType.Item;
            Description = "新しい動物名が必要です";
            CanExport = true;
            // A train command is created here so AnalyzeCancel, ImportModel and Evaluate have an
            // instance before any training; Train later replaces it with one from CommandFactory.
            _traincmd = new ProcCmd_SVRTrainLinear();
            _traincmd.ValiType = ProcCmd_SVRTrainLinear.ValidationType.NCrossValidation;

            // This single standardize command carries the averages and deviations from
            // PrepareAnalyze into Preprocess, ExportModel and the parameterlist, p1 and p2 lines
            // of the STARDOM sheet.
            _stdcmd = new ProcCmd_Standardize();

            IsSelected = true;
        }

        /// <summary>解析実行キャンセル</summary>
        public override void AnalyzeCancel()
        {
            // The running training work is cancelled first, then the base class handles its own
            // cancellation.
            _traincmd.CancelWork();

            base.AnalyzeCancel();
        }

        /// <summary>the exporting of component model</summary>
        public override bool ExportModel(string path)
        {
            var ret = base.ExportModel(path);

            // Averages exist only after PrepareAnalyze or an import, so the preprocessing info
            // file is written only then.
            if (_stdcmd.Average.Any())
            {
                string stdfilepath = $"{path}{Path.DirectorySeparatorChar}{SizCaTaskItem.PREPROCINFOFILENAME}";
                _stdcmd.ExportProperty(stdfilepath);
            }

            // The model directory is exported only when the train command's output file is on
            // disk, as after a successful Train.
            if (File.Exists(_traincmd.OutputFileName))
            {
                string modelDir = $"{path}{Path.DirectorySeparatorChar}{SizCaTaskItem.MODELDIRNAME}";
                _traincmd.ExportProperty(modelDir);
            }

            return ret;
        }

        /// <summary>クンポーネントのインポート</summary>
        public override bool ImportModel(string path)
        {
            var ret = base.ImportModel(path);

            string stdfilepath = $"{path}{Path.DirectorySeparatorChar}{SizCaTaskItem.PREPROCINFOFILENAME}";
            if (File.Exists(stdfilepath))
            {
                // Labels and workspace are set before ImportProperty so the restored standardize
                // state follows this component's current label settings.
                _stdcmd.IndexLabel = this.IndexLabel;
                _stdcmd.ExLabel = this.ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(stdfilepath);
            }

            string modelDir = $"{path}{Path.DirectorySeparatorChar}{SizCaTaskItem.MODELDIRNAME}";
            if (Directory.Exists(modelDir))
            {
                // The same label and workspace setup is applied to the train command before its
                // model directory is read back.
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = this.IndexLabel;
                _traincmd.ExLabel = this.ExLabel;
                _traincmd.ImportProperty(modelDir);
            }

            return ret;
        }

        /// <summary>解析前処理</summary>
        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();

            // Only training-type tables feed the statistics, so validation or test data never
            // influence the mean and deviation used later.
            var preparelist = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.training);
            var removelist = RemoveColumn(preparelist, this.UsingColumns);

            if (_cts.IsCancellationRequested)
            {
                return;
            }
            _logger.WriteLog(Name, "Standardize Start");

            string mergeoutpath = "";
            // All column-reduced training tables are merged into one file so the statistics span
            // every training row; MergeData returns that file's path through the ref argument.
            removelist.MergeData(SizCaWorkSpace.WorkSpaceDir, ref mergeoutpath);
            SizCaDataTable dt = new SizCaDataTable();
            dt.FullFilePath = mergeoutpath;
            string errmsg = string.Empty;
            dt.ReadFile(ref errmsg);

            _stdcmd.IndexLabel = this.IndexLabel;
            _stdcmd.ExLabel = this.ExLabel;
            // CalAvgStd fills Average and Stdevp keyed by column name; Preprocess and the STARDOM
            // export read these dictionaries afterwards.
            _stdcmd.CalAvgStd(dt);

            var result_sb = new System.Text.StringBuilder();
            // Select is forced by ToList so each pair is appended, giving a log line such as
            // "a=1.5,b=2," with a trailing comma.
            _stdcmd.Average.Select(a => result_sb.Append($"{a.Key}={a.Value},")).ToList();
            _logger.WriteLog(Name, result_sb.ToString());

            result_sb.Clear();
            _stdcmd.Stdevp.Select(a => result_sb.Append($"{a.Key}={a.Value},")).ToList();
            _logger.WriteLog(Name, result_sb.ToString());

            // The merged file and the column-reduced copies are temporary and removed once the
            // statistics are held in memory.
            if (File.Exists(mergeoutpath))
            {
                File.Delete(mergeoutpath);
            }

            removelist.ForEach(x =>
            {
                if (File.Exists(x.FullFilePath))
                {
                    File.Delete(x.FullFilePath);
                }
            });
        }

        /// <summary>解析のための前処理</summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // Each column-reduced table is standardized with the statistics from PrepareAnalyze
            // into a new temporary CSV; the result keeps the source Id, data type and sampling
            // rate.
            var removelist = RemoveColumn(dataset, this.UsingColumns);

            var filelist = new List<SizCaFileInfo>();

            foreach (var file in removelist)
            {
                _stdcmd.InputFileName = file.FullFilePath;
                _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                _stdcmd.DoWork(false);
                // The log shows the original input path, looked up in InputDataList by the table's
                // Id.
                _logger.WriteLog(Name, $"Standardize:{InputDataList[file.Id].FullFilePath}");

                var info = new SizCaFileInfo();
                info.Id = file.Id;
                info.RawDataType = file.RawDataType;
                info.SamplingRate = file.SamplingRate;
                info.FileName = _stdcmd.OutputFileName;

                filelist.Add(info);
            }

            return filelist.CreateDataTable();
        }

        /// <summary>訓練</summary>
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // A fresh train command is made for every run, replacing the one from the constructor
            // or an import, and writes its model to a new temporary XML file.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVRTrainLinear, this) as ProcCmd_SVRTrainLinear;
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");
            _traincmd.ValiType = ProcCmd_SVRTrainLinear.ValidationType.NCrossValidation;

            List<SizCaFileInfo> filelist = new List<SizCaFileInfo>();
            // The base Train splits the data by TrainingRate and returns the per-split files
            // through filelist; any result other than Success aborts with an exception.
            var ret = Train(_traincmd, dataset, TrainingRate, ref filelist);
            _logger.WriteLog(Name, "Training Finish");
            if (ret != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> esvrfilelist = new List<SizCaFileInfo>();
            // When cancellation is requested, evaluation is skipped and CalTrainRes receives an
            // empty evaluation list.
            if (!_cts.IsCancellationRequested)
            {
                esvrfilelist = Evaluate4Train(_traincmd.OutputFileName, CommandType.ESVREvaluate, filelist);
            }

            _logger.WriteLog(Name, "Caluculate Rank");
            // CalTrainRes uses this factory to create an SVROutput reader for each evaluation
            // file.
            Func<OutputOperator> fn = () => { return new SVROutput(); };

            CalTrainRes(esvrfilelist, filelist, fn);

            // Evaluation outputs and the split files are temporary and deleted once the ranking is
            // computed.
            foreach (var esvrfile in esvrfilelist)
            {
                if (File.Exists(esvrfile.FileName))
                {
                    File.Delete(esvrfile.FileName);
                }
            }

            foreach (var file in filelist)
            {
                if (File.Exists(file.FileName))
                {
                    File.Delete(file.FileName);
                }
            }

            // CalModelFactor runs last, with the same dataset and TrainingRate, after the
            // temporary files above are gone.
            CalModelFactor(dataset, TrainingRate, ref filelist);
        }


        /// <summary>判定</summary>
        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Evaluation uses the model path of the current train command, so Train or ImportModel
            // must have run beforehand.
            var esvrfilelist = Evaluate(_traincmd.OutputFileName, CommandType.ESVREvaluate, filelist);

            var outputlist = new List<SizCaDataTable>();

            // Results are ordered by Id; each SVR output is read, copied into a new temporary CSV
            // table, and the raw output file is deleted.
            foreach (var esvrc in esvrfilelist.OrderBy(x => x.Id))
            {
                SVROutput output = new SVROutput();
                output.FileName = esvrc.FileName;
                output.Read();

                SizCaDataTable dt = new SizCaDataTable();
                dt.SetData(output.Data);
                dt.RawDataType = esvrc.RawDataType;
                dt.Id = esvrc.Id;

                dt.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                dt.WriteFile();
                outputlist.Add(dt);

                if (File.Exists(output.FileName))
                {
                    File.Delete(output.FileName);
                }
            }

            return outputlist;
        }

        /// <summary>
        /// 判定結果→推定演算データシートへ出力
        /// </summary>
        /// <param name="type">出力拡張</param>
        /// <param name="saveFilePath">保存ファイルパス</param>
        public override bool Export2EstimationData(ExportTypes type, string saveFilePath)
        {
            // Only the STARDOM type is written; any other type returns false without creating a
            // file, matching IsSupportExport2EstimationData.
            switch (type)
            {
                case ExportTypes.STARDOM:
                    if (!ExportSTARDOMFile(saveFilePath)) return false;
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// 推定演算対応を示す
        /// </summary>
        /// <returns>推定演算対応有無</returns>
        public override bool IsSupportExport2EstimationData(ExportTypes type)
        {
            switch (type)
            {
                case ExportTypes.STARDOM:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// STARDOMファイル出力
        /// </summary>
        bool ExportSTARDOMFile(string savefilePath)
        {
            // The model XML holds a child item whose value is the path of the text model file that
            // is parsed below.
            var readModel = new XmlReader().Read<SVMModelFileProperty>(_traincmd.OutputFileName);

            var model = readModel.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY);

            double g = 0.0;
            var rho = new List<double>();
            int num_classes = 0, num_sv = 0;
            var SV = new List<List<SVMNode>>();
            var sv_coef = new List<List<double>>();

            // Header lines are split on spaces; gamma, nr_class, total_sv and rho are parsed and
            // other keys with a value are skipped. A one-token line ends the header only if it is
            // "SV", otherwise the export fails, as does any unparsable number.
            using (var sr = new StreamReader(model.Value))
            {
                while (true)
                {
                    var modelLines = sr.ReadLine().Split(' ');

                    if (modelLines.Length >= 2)
                    {
                        var type = modelLines[0];
                        var value = modelLines[1];
                        var array = modelLines.Skip(1).ToArray();

                        if (string.Compare(type, "gamma") == 0)
                        {
                            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double _gamma))
                            {
                                g = _gamma;
                                continue;
                            }
                            return false;
                        }
                        else if (string.Compare(type, "nr_class") == 0)
                        {
                            if (int.TryParse(value, out int _classes))
                            {
                                num_classes = _classes;
                                continue;
                            }
                            return false;
                        }
                        else if (string.Compare(type, "total_sv") == 0)
                        {
                            if (int.TryParse(value, out int _sv))
                            {
                                num_sv = _sv;
                                continue;
                            }
                            return false;
                        }
                        else if (string.Compare(type, "rho") == 0)
                        {
                            // Every token after "rho" is parsed and kept, so a line "rho 0.25"
                            // adds one value.
                            for (int _index = 0; _index < array.Length; _index++)
                            {
                                if (double.TryParse(array[_index], NumberStyles.Float, CultureInfo.InvariantCulture, out double _rho))
                                {
                                    rho.Add(_rho);
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (string.Compare(modelLines[0], "SV") == 0)
                        {
                            break;
                        }
                        return false;
                    }
                }

                // read sv_coef and SV
                int _num = 0;
                string line;
                // Only coefficient row 0 is allocated and filled, so a file with nr_class 2 gives
                // m = 1 and a single coefficient per support vector.
                int m = num_classes - 1;
                int l = num_sv;
                double[][] sv_coef_lines = new double[m][];
                sv_coef_lines[0] = new double[num_sv];
                SVMNode[][] SV_nodes = new SVMNode[l][];

                while ((line = sr.ReadLine()) != null)
                {
                    var nodes = new List<SVMNode>();
                    var record = line.Split(' ');

                    // Each support vector line starts with its coefficient followed by index:value
                    // pairs. The last token is skipped, so "0.5 1:0.2 2:-0.3 " splits into four
                    // tokens with an empty last one, and only 1:0.2 and 2:-0.3 become nodes.
                    sv_coef_lines[0][_num] = double.Parse(record[0], CultureInfo.InvariantCulture);
                    for (var index = 1; index < record.Length - 1; index++)
                    {
                        var data = record[index].Split(':');
                        nodes.Add(new SVMNode() { Index = int.Parse(data[0]), Value = double.Parse(data[1], CultureInfo.InvariantCulture) });
                    }
                    // A node with Index -1 ends each vector; the writer below stops at it.
                    nodes.Add(new SVMNode() { Index = -1 });
                    SV_nodes[_num++] = nodes.ToArray();
                }

                foreach (var d in SV_nodes)
                {
                    SV.Add(new List<SVMNode>(d));
                }
                foreach (var d in sv_coef_lines)
                {
                    sv_coef.Add(new List<double>(d));
                }
            }


            // The sheet lists version, type, column names from Average, then p1 averages, p2
            // deviations, p3 rho values, p4 gamma, and one line per support vector.
            using (var sw = new StreamWriter(savefilePath))
            {
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "version {0:f2}", 1.0));
                sw.WriteLine(string.Format("type {0}", 1));
                sw.Write(string.Format("{0}", "parameterlist"));
                {
                    var line = "";
                    foreach (var key in _stdcmd.Average.Keys)
                    {
                        line += string.Format(" {0}", key);
                    }
                    sw.WriteLine(line);
                }

                {
                    var line = "";
                    sw.Write(string.Format("p1"));
                    foreach (var avg in _stdcmd.Average.Values)
                    {
                        line += string.Format(CultureInfo.InvariantCulture, " {0}", avg);
                    }
                    sw.WriteLine(line);
                }

                {
                    var line = "";
                    sw.Write(string.Format("p2"));
                    foreach (var dev in _stdcmd.Stdevp.Values)
                    {
                        line += string.Format(CultureInfo.InvariantCulture, " {0}", dev);
                    }
                    sw.WriteLine(line);
                }

                {
                    var line = "";
                    sw.Write(string.Format("p3"));
                    // Rho values written are nr_class*(nr_class-1)/2, so nr_class 2 gives n = 1
                    // and only rho[0] is output.
                    int n = num_classes * (num_classes - 1) / 2;
                    for (int p = 0; p < n; p++)
                    {
                        line += string.Format(CultureInfo.InvariantCulture, " {0}", rho[p]);
                    }
                    sw.WriteLine(line);
                }

                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "p4 {0}", g));

                var coef = sv_coef;

                // Each vector line starts with its coefficient in g16 format followed by the
                // feature values in g8 format; indices are not written, so values are placed by
                // position.
                for (int h = 0; h < num_sv; h++)
                {
                    for (int p = 0; p < num_classes - 1; p++)
                    {
                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:g16}", coef[p][h]));
                    }
                    foreach (var s in SV[h])
                    {
                        if (s.Index == -1)
                        {
                            break;
                        }
                        sw.Write(string.Format(CultureInfo.InvariantCulture, " {0:g8}", s.Value));
                    }
                    sw.WriteLine("");
                }
            }

            return true;
        }

        /// <summary>
        /// One index:value pair of a support vector, with Index -1 used as the end marker.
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
                get;
                set;
            }

            public double Value
            {
                get;
                set;
            }
        }

        ProcCmd_Standardize _stdcmd;

        /// <summary>
        /// Replaced on every Train; its OutputFileName is the model used by Evaluate, ExportModel
        /// and the STARDOM export.
        /// </summary>
        ProcCmd_SVRTrainLinear _traincmd;

        /// <summary>
        /// Ranking for this component is computed inside Train through CalTrainRes, so this entry
        /// point only throws NotSupportedException.
        /// </summary>
        [Obsolete]
        public override void CalculateRank()
        {
            throw new NotSupportedException();
        }
    }
}
