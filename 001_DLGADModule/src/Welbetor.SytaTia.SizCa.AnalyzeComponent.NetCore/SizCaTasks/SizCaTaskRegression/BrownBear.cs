/*
 * Runs a linear support-vector regression pipeline. PrepareAnalyze computes per-column averages
 * and Stdevp values from the merged training tables, and Preprocess standardizes each table with
 * those figures. Train builds a model through a command from CommandFactory with holdout
 * validation, and Evaluate turns its predictions into CSV tables. The two command fields are the
 * shared state: _stdcmd holds the standardization figures and _traincmd holds the path of the
 * model file, so Train or ImportModel must run before Evaluate or an export uses a model.
 * ExportModel and ImportModel save and restore both parts, and Export2EstimationData writes them
 * into one plain text file.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskRegression
{
    public class BrownBear : SizCaTaskRegression
    {
        /// <summary>
        /// Holds the averages and Stdevp values computed in PrepareAnalyze or imported in
        /// ImportModel, and applies them in Preprocess; its Average keys also name the columns in
        /// the text export.
        /// </summary>
        private ProcCmd_Standardize _stdcmd;

        /// <summary>
        /// Created in the constructor so AnalyzeCancel and the export methods have an object before
        /// training, then replaced in Train by the command from CommandFactory; its OutputFileName
        /// is the model file that Evaluate and the text export read.
        /// </summary>
        private ProcCmd_SVRTrainLinear _traincmd;

        public BrownBear(bool isDllExecute) : base(isDllExecute, false)

        {
            Id = new Guid("{801C9414-7903-4CED-9D5B-35ED19AFACD4}");
            Name = Resource.NetStandard.Resource.Name_BrownBear;
            Type = ComponentType.Item;
            Description = "新しい動物名が必要です";
            CanExport = true; //モデルエクスポート機能あり

            _traincmd = new ProcCmd_SVRTrainLinear();
            _traincmd.ValiType = ProcCmd_SVRTrainLinear.ValidationType.Holdout;
            _stdcmd = new ProcCmd_Standardize();

            IsSelected = true;
        }

        /// <summary>
        /// Stops the training command before the base class handles its own cancellation;
        /// PrepareAnalyze and Train also check _cts and skip later steps once it is set.
        /// </summary>
        public override void AnalyzeCancel()
        {
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }

        /// <summary>
        /// モデル出力時に呼び出される
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool ExportModel(string path)
        {
            // The base result is returned as is; the two extra exports below add files but never
            // change it.
            bool ret = base.ExportModel(path);

            string outfilepath;

            // Average stays empty until CalAvgStd or ImportProperty has filled it, so the
            // preprocessing file is only written once standardization figures exist.
            if (_stdcmd.Average.Any())
            {
                outfilepath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
                _stdcmd.ExportProperty(outfilepath);
            }

            // A missing model file means no model has been produced, and then only the base export
            // and possibly the preprocessing file are written.
            if (File.Exists(_traincmd.OutputFileName))
            {
                outfilepath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
                _traincmd.ExportProperty(outfilepath);
            }

            return ret;
        }

        /// <summary>
        ///モデルファイル取り込み時に呼び出される
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool ImportModel(string path)
        {
            bool ret = base.ImportModel(path);
            // Looks up the same file and folder names that ExportModel writes; each part is
            // restored only if present, and the base result is returned either way.
            string filepath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            if (File.Exists(filepath))
            {
                // Labels and workspace are set before ImportProperty, mirroring the setup
                // PrepareAnalyze does before CalAvgStd.
                _stdcmd.IndexLabel = IndexLabel;
                _stdcmd.ExLabel = ExLabel;
                _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _stdcmd.ImportProperty(filepath);
            }

            filepath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
            if (Directory.Exists(filepath))
            {
                _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = IndexLabel;
                _traincmd.ExLabel = ExLabel;
                _traincmd.ImportProperty(filepath);
            }

            return ret;
        }

        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();

            // Only tables marked as training feed the averages, so evaluation data never shifts
            // the standardization figures.
            var trainingDataset = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.training);
            List<SizCaDataTable> list = RemoveColumn(trainingDataset, UsingColumns);

            // Checked before the merge, so a cancelled run does no file work beyond RemoveColumn.
            if (_cts.IsCancellationRequested == true)
            {
                return;
            }

            _logger.WriteLog(Name, "Standardize Start");

            string filepath = "";

            // MergeData writes the tables into one workspace file and returns its path through
            // filepath, which is then read back as a single table.
            list.MergeData(SizCaWorkSpace.WorkSpaceDir, ref filepath);

            SizCaDataTable tmpTable = new SizCaDataTable();
            tmpTable.FullFilePath = filepath;

            string msg = "";
            tmpTable.ReadFile(ref msg);

            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;

            _stdcmd.CalAvgStd(tmpTable);

            var sb = new StringBuilder();
            // Select is lazy, so the trailing ToList is what runs the Append calls; its result is
            // discarded. The log reads like colA=1.5,colB=0.2, with a trailing comma.
            _stdcmd.Average.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            _logger.WriteLog(Name, sb.ToString());

            sb.Clear();
            _stdcmd.Stdevp.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
            _logger.WriteLog(Name, sb.ToString());

            // The merged file and the per-table files from RemoveColumn serve only as input to the
            // averages, so they are deleted once the figures sit in _stdcmd.
            if (File.Exists(filepath))
            {
                File.Delete(filepath);
            }

            list.ForEach(x =>
            {
                if (File.Exists(x.FullFilePath))
                {
                    File.Delete(x.FullFilePath);
                }
            });
        }

        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            // Each table is reduced with UsingColumns and then written through _stdcmd to a fresh
            // temp CSV, so the inputs stay untouched and the result points at new files.
            List<SizCaDataTable> list = RemoveColumn(dataset, UsingColumns);
            var newfilepath = new List<SizCaFileInfo>();

            foreach (var item in list)
            {
                _stdcmd.InputFileName = item.FullFilePath;
                _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                // One command object is reused, so InputFileName and OutputFileName are
                // overwritten on each pass; the figures come from PrepareAnalyze or ImportModel.
                _stdcmd.DoWork(false);

                _logger.WriteLog(Name, string.Format("Standardize:{0}", InputDataList[item.Id].FullFilePath));

                // Id, RawDataType and SamplingRate are carried over so later steps can match each
                // standardized table to its source.
                var newfile = new SizCaFileInfo();
                newfile.Id = item.Id;
                newfile.RawDataType = item.RawDataType;
                newfile.SamplingRate = item.SamplingRate;
                newfile.FileName = _stdcmd.OutputFileName;

                newfilepath.Add(newfile);
            }

            return newfilepath.CreateDataTable();
        }

        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // Replacing the constructor's command makes the model path used later by Evaluate and
            // the exports belong to this training run.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVRTrainLinear, this) as ProcCmd_SVRTrainLinear;
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

            _traincmd.ValiType = ProcCmd_SVRTrainLinear.ValidationType.Holdout;

            var trainedfiletable = new List<SizCaFileInfo>();

            // The base Train helper fills trainedfiletable with the files it used; any return code
            // other than Success throws before evaluation.
            ReturnCode ret = Train(_traincmd, dataset, TrainingRate, ref trainedfiletable);
            _logger.WriteLog(Name, "Training Finish");

            if (ret != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }

            List<SizCaFileInfo> evalfilepath = new List<SizCaFileInfo>();

            // On cancel evalfilepath stays empty, yet CalTrainRes still runs on the empty list and
            // the cleanup below still happens.
            if (_cts.IsCancellationRequested == false)
            {
                evalfilepath = Evaluate4Train(_traincmd.OutputFileName, CommandType.ESVREvaluate, trainedfiletable);
            }
            _logger.WriteLog(Name, "Caluculate Rank");
            // The function gives CalTrainRes a new SVROutput each time it calls it.
            Func<OutputOperator> func = () => { return new SVROutput(); };
            CalTrainRes(evalfilepath, trainedfiletable, func);

            // Evaluation outputs and training files are temporary and are deleted once CalTrainRes
            // has used them.
            foreach (var item in evalfilepath)
            {
                if (File.Exists(item.FileName))
                {
                    File.Delete(item.FileName);
                }
            }

            foreach (var item in trainedfiletable)
            {
                if (File.Exists(item.FileName))
                {
                    File.Delete(item.FileName);
                }
            }

            // CalModelFactor runs last, with the same dataset and TrainingRate used for training.
            CalModelFactor(dataset, TrainingRate, ref trainedfiletable);
        }

        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Predictions come from the current model file; results are handled in Id order, so
            // the returned list is sorted by Id.
            var estfilelist = Evaluate(_traincmd.OutputFileName, CommandType.ESVREvaluate, filelist);
            var retfilelist = new List<SizCaDataTable>();

            foreach (var item in estfilelist.OrderBy(x => x.Id))
            {
                var operator4esv = new SVROutput();
                operator4esv.FileName = item.FileName;
                // Each prediction file is read through SVROutput, copied into a new temp CSV table
                // with the source Id and RawDataType, and then deleted, so only the CSV copies
                // remain.
                operator4esv.Read();

                var spfile = new SizCaDataTable();
                spfile.SetData(operator4esv.Data);
                spfile.RawDataType = item.RawDataType;
                spfile.Id = item.Id;
                spfile.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                spfile.WriteFile();
                retfilelist.Add(spfile);

                if (File.Exists(operator4esv.FileName))
                {
                    File.Delete(operator4esv.FileName);
                }
            }
            return retfilelist;
        }

        /// <summary>
        /// 選択したエクスポートタイプでファイル出力する
        /// </summary>
        /// <param name="type">エクスポートタイプ</param>
        /// <param name="saveFilePath">書き出しファイルパス</param>
        /// <returns>エクスポートの成否</returns>
        public override bool Export2EstimationData(ExportTypes type, string saveFilePath)
        {
            // Only one export type is handled; every other type returns false without writing, and
            // a parse failure in the writer also returns false.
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
        /// 選択したエクスポートタイプに対応するか
        /// </summary>
        /// <param name="type">選択したエクスポートタイプ</param>
        /// <returns>エクスポートについて対応しているか</returns>
        public override bool IsSupportExport2EstimationData(ExportTypes type)
        {
            // Matches Export2EstimationData: the one type that method writes is the only one
            // reported as supported.
            if (type == ExportTypes.STARDOM)
            {
                return true;
            }
            return false;
        }

        public override void CalculateRank()
        {
            // No separate rank step is offered; Train logs its CalTrainRes step as the rank
            // calculation.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the model file named in the trained command's XML property file, then writes the
        /// standardization figures, rho, gamma and one line per support vector. Returns false when
        /// a header value cannot be parsed or when a one-word header line other than SV is met.
        /// </summary>
        private bool ExportSTARDOMFile(string savefilePath)
        {
            // ファイル読み取り
            SVMModelFileProperty property = new XmlReader().Read<SVMModelFileProperty>(_traincmd.OutputFileName);
            // The XML file only points to the model: the Value of the child item named
            // MODELPROPERTY is the path of the text model parsed below.
            var SVMProperty = property.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
            double gamma = 0;
            List<double> rho = new List<double>();
            int nr_class = 0; // クラス分析時用
            int total_sv = 0;
            List<List<double>> sv_coef = new List<List<double>>();
            List<List<SVMNode>> SV = new List<List<SVMNode>>();
            using (StreamReader modelfile = new StreamReader(SVMProperty.Value))
            {
                while (true)
                {
                    // Header lines are split on single spaces. A line with a label and at least
                    // one value is matched by its label, and the header ends at the line holding
                    // only SV.
                    var words = modelfile.ReadLine().Split(' ');
                    if (words.Length >= 2)
                    {
                        var label = words[0];
                        var param = words[1];
                        // values keeps every token after the label, so a line rho 0.25 0.5 yields
                        // two rho entries, while param is only the first token.
                        var values = words.Skip(1).ToArray();

                        if (string.Compare(label, "gamma") == 0)
                        {
                            double  ret_gamma;
                            if (double.TryParse(param, NumberStyles.Float, CultureInfo.InvariantCulture, out ret_gamma))
                            {
                                gamma = ret_gamma;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else if (string.Compare(label, "nr_class") == 0)
                        {
                            int ret_nr_class;
                            // Integer labels are parsed with the current culture, while gamma and
                            // rho use the invariant culture.
                            if (int.TryParse(param, out ret_nr_class))
                            {
                                nr_class = ret_nr_class;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else if (string.Compare(label, "total_sv") == 0)
                        {
                            int ret_totalsv;
                            if (int.TryParse(param, out ret_totalsv))
                            {
                                total_sv = ret_totalsv;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else if (string.Compare(label, "rho") == 0)
                        {
                            for (int i = 0; i < values.Length; i++)
                            {
                                double ret_rho;
                                if (double.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out ret_rho))
                                {
                                    rho.Add(ret_rho);
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            // Labels not listed here are skipped, so extra header lines do not
                            // stop the parse.
                            continue;
                        }
                    }
                    else
                    {
                        // SV labelは読み込まない
                        if (string.Compare(words[0], "SV") == 0)
                        {
                            break;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                // sv - support vector
                int i_sv = 0;
                int nsv = total_sv; // サポートベクトルの総数
                string line;
                // Has nr_class - 1 rows, so nr_class must be at least 2 for svcoef[0] to exist;
                // with nr_class = 2 there is exactly one row, the one filled below.
                double[][] svcoef = new double[nr_class - 1][]; //だいたい計算用 一列目=被説明変数
                svcoef[0] = new double[total_sv];
                SVMNode[][] x_space = new SVMNode[nsv][];
                // Each body line is a coefficient followed by index:value pairs. For a line ending
                // in a space, such as 0.5 1:0.2 3:-1.1 with a final space, the split gives four
                // tokens and j covers tokens 1 and 2. i_sv counts lines and must stay below
                // total_sv.
                while ((line = modelfile.ReadLine()) != null)
                {
                    List<SVMNode> x = new List<SVMNode>();
                    var arr = line.Split(' ');
                    svcoef[0][i_sv] = double.Parse(arr[0], CultureInfo.InvariantCulture);
                    for (int j = 1; j < arr.Length - 1; j++)
                    {
                        var tmparr = arr[j].Split(':');
                        x.Add(new SVMNode { Index = int.Parse(tmparr[0]), Value = double.Parse(tmparr[1], CultureInfo.InvariantCulture) });
                    }
                    // An Index of -1 marks the end of each vector, and the writer stops there.
                    x.Add(new SVMNode { Index = -1 });
                    x_space[i_sv++] = x.ToArray();
                }

                foreach (var item in x_space)
                {
                    SV.Add(new List<SVMNode>(item));
                }
                foreach (var item in svcoef)
                {
                    sv_coef.Add(new List<double>(item));
                }
            }


            using (System.IO.StreamWriter tofile = new System.IO.StreamWriter(savefilePath))
            {
                // Header lines read version 1.00 and type 1, both formatted without culture.
                tofile.WriteLine(FormattableString.Invariant($"version {1.0:f2}"));
                tofile.WriteLine($"type {1}");

                tofile.Write($"parameterlist");
                string param = "";
                // parameterlist takes the column names from Average; p1 and p2 then follow the
                // enumeration order of Average and Stdevp.
                foreach (var item in _stdcmd.Average.Keys)
                {
                    param += $" {item}";
                }
                tofile.WriteLine(param);

                param = "";
                tofile.Write($"p1");
                foreach (var item in _stdcmd.Average.Values)
                {
                    param += FormattableString.Invariant($" {item}");
                }
                tofile.WriteLine(param);

                param = "";
                tofile.Write($"p2");
                foreach (var item in _stdcmd.Stdevp.Values)
                {
                    param += FormattableString.Invariant($" {item}");
                }
                tofile.WriteLine(param);

                param = "";
                tofile.Write($"p3");
                // The count is nr_class * (nr_class - 1) / 2; for nr_class = 2 that is 2 * 1 / 2 =
                // 1, so p3 holds one rho value.
                for (int i = 0; i < nr_class * (nr_class - 1) / 2; i++)
                {
                    param += FormattableString.Invariant($" {rho[i]}");
                }
                tofile.WriteLine(param);

                // p4 is gamma. Each support vector then gets one line: its coefficient at up to 16
                // significant digits, then its feature values at up to 8, with feature indices
                // dropped.
                tofile.WriteLine(FormattableString.Invariant($"p4 {gamma}"));
                var confArr = sv_coef;
                for (int i = 0; i < total_sv; i++)
                {
                    for (int j = 0; j < nr_class - 1; j++)
                    {
                        tofile.Write(string.Format(CultureInfo.InvariantCulture, "{0:g16}", confArr[j][i]));
                    }

                    foreach (var item in SV[i])
                    {
                        if (item.Index == -1)
                        {                          
                            break;
                        }
                        tofile.Write(string.Format(CultureInfo.InvariantCulture, " {0:g8}", item.Value));
                    }
                    tofile.WriteLine("");
                }
            }
            return true;
        }


        /// <summary>
        /// Sparse feature entry: Index is the feature number from the model file, and -1 ends a
        /// vector.
        /// </summary>
        private class SVMNode
        {
            public SVMNode() { Index = 0; Value = 0; }
            public SVMNode(SVMNode node) { Index = node.Index; Value = node.Value; }
            public int Index { get; set; }
            public double Value { get; set; }
        }
    }
}
