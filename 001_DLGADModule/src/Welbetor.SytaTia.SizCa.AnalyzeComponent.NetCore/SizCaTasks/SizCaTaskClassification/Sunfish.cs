/*
 * Runs an external high pass filter over each input file, turns the filtered columns into moving
 * average and difference features, trains an RBF SVM on them and evaluates files against the
 * resulting model. Preprocess must run before Train and Evaluate, because it rewrites each
 * filtered file with the feature columns the SVM reads. The filter command and the training
 * command are fields shared across calls. ImportModel restores both from a saved model folder and
 * ExportModel saves the training settings. Train replaces the training command with a fully
 * configured one, whose output file is the model that Evaluate uses.
 */
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Result;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;


namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
    public class Sunfish : SizCaTaskClassification
    {
        ProcCmd_HPF _hpfcmd;
        ProcCmd _traincmd;
        /// <summary>
        /// Window size shared by the high pass filter and the moving average; it also appears in
        /// the filter log line.
        /// </summary>
        const int CNT = 24;
        public Sunfish(bool isDllExecute, bool fromGetModelTagnum = false) : base(isDllExecute, fromGetModelTagnum)
        {
            this.Id = new Guid("{88FF83E2-73E2-4C59-88BB-4D6E4A451180}");
            this.Name = Resource.NetStandard.Resource.Name_Sunfish;
            this.Type = ComponentType.Item;
            this.Description = "新しい動物名が必要です";
            this.CanExport = true;
            // Gives cancel, import and export a command instance before Train creates the
            // configured one.
            _traincmd = new ProcCmd_SVMTrainRBFGS1();
            _hpfcmd = new ProcCmd_HPF(CNT);
            this.IsSelected = false;
        }
        public override void AnalyzeCancel()
        {
            // Cancels whichever training command is current, including the one Train created.
            _traincmd.CancelWork();
            base.AnalyzeCancel();
        }
        public override bool ExportModel(string path)
        {
            bool ret = base.ExportModel(path);
            // Training settings are exported only when a model file exists, so exporting an
            // untrained task saves only what the base class writes.
            if (File.Exists(_traincmd.OutputFileName))
            {
                string trainpath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
                _traincmd.ExportProperty(trainpath);
            }
            return ret;
        }
        public override bool ImportModel(string path)
        {

            bool ret = base.ImportModel(path);
            string preprocpath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            // Each part is restored only if its saved file or folder exists. Labels and workspace
            // are set before ImportProperty is called.
            if (File.Exists(preprocpath))
            {
                _hpfcmd.IndexLabel = this.IndexLabel;
                _hpfcmd.ExLabel = this.ExLabel;
                _hpfcmd.WorkspaceDir = this.SizCaWorkSpace.WorkSpaceDir;
                _hpfcmd.ImportProperty(preprocpath);
            }
            string modelpath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
            if (Directory.Exists(modelpath))
            {
                _traincmd.WorkspaceDir = this.SizCaWorkSpace.WorkSpaceDir;
                _traincmd.IndexLabel = this.IndexLabel;
                _traincmd.ExLabel = this.ExLabel;
                _traincmd.ImportProperty(modelpath);
            }
            return ret;
        }

        public override void PrepareAnalyze()
        {
            base.PrepareAnalyze();
        }
        /// <summary>
        /// 移動平均＋差分
        /// </summary>
        public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
        {
            List<SizCaDataTable> ret = new List<SizCaDataTable>();

            //選択しているカラム以外を消す
            var src = RemoveColumn(dataset, this.UsingColumns);

            List<SizCaFileInfo> filelist = new List<SizCaFileInfo>();
            // First pass: each selected-column file goes through the external filter into a new
            // temp CSV, which keeps the source file's Id, data type and sampling rate.
            foreach (var file in src)
            {

                //高周波成分生成
                _hpfcmd.InputFileName = file.FullFilePath;
                _hpfcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
                _hpfcmd.DoWork();
                // The log names the original input file, looked up by Id, not the filter output.
                _logger.WriteLog(Name, string.Format("High pass filter({1}):{0}", InputDataList[file.Id].FullFilePath,CNT));

                SizCaFileInfo hpffile = new SizCaFileInfo();
                hpffile.Id = file.Id;
                hpffile.RawDataType = file.RawDataType;
                hpffile.SamplingRate = file.SamplingRate;
                hpffile.FileName = _hpfcmd.OutputFileName;
                filelist.Add(hpffile);
            }
            //CreateDataTableでファイル上書き（加工後に変更）
            foreach (var file in SizCaFileInfoExtensions.CreateDataTable(filelist))
            {
                // Second pass over the loaded filter outputs. With 30 rows and CNT 24, each column
                // yields 6 averages and 5 differences.
                Dictionary<String, double[]> movlist = new Dictionary<string, double[]>();

                //移動平均を計算
                foreach (var itm in this.UsingColumns)
                {
                    movlist.Add(itm, CalMoveAvg(file.GetColumnValue(itm).Select(x=>Convert.ToDouble(x)).ToArray(), CNT));
                }
                //差分を計算
                Dictionary<String, double[]> difflist = new Dictionary<string, double[]>();
                foreach (var itm in this.UsingColumns)
                {
                    difflist.Add(itm, CalDiff(movlist[itm]));
                }

                // Index values come from the filtered file. A null result from GetColumnValue for
                // ExLabel marks a file without a target column, which then gets no target column
                // in the output.
                object[] indexvals = file.GetColumnValue(IndexLabel).ToArray();
                object[]? exvals = file.GetColumnValue(ExLabel)?.ToArray();
                //日付、変数名_移動平均、変数名_差分　で出力
                List<String> headerlist = new List<string>();
                headerlist.Add(IndexLabel);
                foreach (var itm in movlist.Keys)
                {
                    headerlist.Add(string.Format("{0}_Avg", itm));
                }
                foreach (var itm in difflist.Keys)
                {
                    headerlist.Add(string.Format("{0}_Diff", itm));
                }
                DSDataTable csv = new DSDataTable();
                // The hour feature is added only when the first cell of the first row is a
                // DateTime; only that single value is checked.
                bool istime = file.GetRowValue(0)[file.ColumnNames.FirstOrDefault()].GetType() == typeof(System.DateTime);
                //時間特徴量も追加
                if (istime)
                {
                    headerlist.Add("hour");
                }
                //説明変数データがあれば追加
                if(exvals != null)
                {
                    headerlist.Add(ExLabel);
                }
                csv.SetHeader(headerlist);
                // The row count follows the differences, which are one shorter than the averages,
                // so the last average is never written; row i pairs index value i with the window
                // starting at row i. A file with CNT rows or fewer produces no averages and is
                // written with only its header.
                for (int i = 0; i < difflist.FirstOrDefault().Value.Length; i++)
                {
                    List<string> strs = new List<string>();
                    strs.Add(indexvals[i].ToString());
                    foreach (var mova in movlist.Keys)
                    {
                        strs.Add(movlist[mova].ElementAt(i).ToString());
                    }
                    foreach (var difa in difflist.Keys)
                    {
                        strs.Add(difflist[difa].ElementAt(i).ToString());
                    }
                    //時間特徴量も追加
                    if (istime)
                    {
                        // Scales the hour into the range -0.5 to about 0.46: hour 0 gives -0.5,
                        // hour 12 gives 0, and hour 23 gives about 0.458.
                        strs.Add((Convert.ToDateTime(indexvals[i]).Hour/24.0-0.5).ToString());
                    }
                    //説明変数
                    if(exvals != null)
                    {
                        strs.Add(exvals[i].ToString());
                    }
                    csv.AddValues(strs);
                }
                // Overwrites the filter output file with the feature table, and the returned table
                // points to that same path.
                csv.WriteCSVFile(file.FullFilePath);
                //ファイルの書き込み
                SizCaDataTable rsz = new SizCaDataTable();
                rsz.SamplingRate = file.SamplingRate;
                rsz.Id = file.Id;
                rsz.RawDataType = file.RawDataType;
                rsz.FullFilePath = file.FullFilePath;
                rsz.SetData(csv);
                ret.Add(rsz);
            }
            return ret;

        }
        /// <summary>
        /// トレーニング。
        /// </summary>
        public override void Train(IEnumerable<SizCaDataTable> dataset)
        {
            // Replaces the placeholder with a command carrying this task's labels, workspace and
            // status forwarding. Its XML output path becomes the model file for later evaluation
            // and export.
            _traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainRBFGS1, this);
            _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

            List<SizCaFileInfo> ftrainlist = new List<SizCaFileInfo>();
            // The base Train splits the data using TrainingRate and fills ftrainlist with the
            // files it produces.
            var retcode = Train(_traincmd, dataset, TrainingRate, ref ftrainlist);
            _logger.WriteLog(Name, "Training Finish");
            if (retcode != ReturnCode.Success)
            {
                throw new Exception("unable to make model");
            }
            List<SizCaFileInfo> flist = new List<SizCaFileInfo>();
            //評価
            if (_cts.IsCancellationRequested == false)
            {
                // Skipped after cancellation, which leaves flist empty, so the rank is then
                // computed from no evaluation files.
                flist = Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, ftrainlist);
            }

            //Calc Rank
            _logger.WriteLog(Name, "Caluculate Rank");
            // CalTrainRes uses this factory to read each evaluation result in SVM output format.
            Func<OutputOperator> func = () => { return new SVMOutput(); };
            CalTrainRes(flist, func);

            //削除リストにはいったファイル削除。

            foreach (var file in flist)
            {
                if (File.Exists(file.FileName))
                {
                    File.Delete(file.FileName);
                }
            }
            // Both the evaluation outputs and the training files are temporary and are removed
            // once the rank is computed.
            foreach (var file in ftrainlist)
            {
                if (File.Exists(file.FileName))
                {
                    File.Delete(file.FileName);
                }
            }
        }
        public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
        {
            // Uses the model file from the most recent Train or ImportModel.
            List<SizCaFileInfo> res = Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);
            List<SizCaDataTable> retlist = new List<SizCaDataTable>();
            // Results are processed in Id order. Each raw SVM output is copied into a new temp CSV
            // and then deleted, so only the returned tables remain.
            foreach (var resfile in res.OrderBy(x => x.Id))
            {
                var svmresout = new SVMOutput();
                svmresout.FileName = resfile.FileName;
                svmresout.Read();
                SizCaDataTable csv = new SizCaDataTable();
                csv.SetData(svmresout.Data);
                csv.RawDataType = resfile.RawDataType;
                csv.Id = resfile.Id;
                csv.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                csv.WriteFile();
                retlist.Add(csv);
                if (File.Exists(svmresout.FileName))
                {
                    File.Delete(svmresout.FileName);
                }
            }
            return retlist;
        }
        //移動平均
        double[] CalMoveAvg(double[] src, int cnt)
        {
            // Produces src.Length - cnt averages, one for the window starting at each index i
            // where i + cnt < Length; with 30 values and cnt 24, i runs from 0 to 5.
            List<double> ret = new List<double>();
            int i = 0;
            foreach (var val in src)
            {
                if (i + cnt < src.Length)
                {
                    ret.Add(src.Skip(i).Take(cnt).Average());
                }
                i++;
            }
            return ret.ToArray();
        }
        //差分
        double[] CalDiff(double[] src)
        {
            // Returns Length - 1 forward differences; for {2, 5, 4} the result is {3, -1}, and one
            // or zero values give an empty array.
            List<double> ret = new List<double>();
            int i = 0;
            foreach (var val in src)
            {
                if (i + 1 < src.Length)
                {
                    ret.Add(src[i + 1] - src[i]);
                }
                i++;
            }
            return ret.ToArray();
        }

    }
}
