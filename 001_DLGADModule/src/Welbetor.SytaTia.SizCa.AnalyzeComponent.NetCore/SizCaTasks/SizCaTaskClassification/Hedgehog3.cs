/*
 * Trains and applies a classification model through two shared command objects. The
 * standardization command holds per-column averages and population standard deviations, and the
 * training command's output file is the model. PrepareAnalyze computes the statistics from the
 * merged normal and abnormal data, and Preprocess rewrites each dataset as a standardized
 * temporary CSV using them. Train builds the model, evaluates it, splits the scored rows by sign,
 * and derives rank and model factors. Evaluate scores new files with the current model file, and
 * ExportModel and ImportModel save and restore both commands' state beside the common properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Welbetor.SytaTia.SizCa.Resource.NetStandard;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;

using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
	public class Hedgehog3 : SizCaTaskClassification
	{
		/// <summary>
		/// Holds the statistics from CalAvgStd or ImportProperty; Preprocess depends on them, so
		/// PrepareAnalyze or ImportModel has to run before it.
		/// </summary>
		private ProcCmd_Standardize _stdcmd = null;
		/// <summary>
		/// Train replaces this with a new command; the instance created in the constructor serves
		/// ImportModel and any call made before the first Train.
		/// </summary>
		private ProcCmd _traincmd = null;

		public override void AnalyzeCancel()
		{
			// Stops the work of whichever command _traincmd currently holds before the base
			// cancellation runs.
			_traincmd.CancelWork();
			base.AnalyzeCancel();
		}

		public Hedgehog3(bool isDllExecute) : base(isDllExecute, false)
		{
			Id = new Guid("{98FC9700-624E-4697-ADBC-03BE531441B5}");
			Name = Resource.NetStandard.Resource.Name_Hedgehog + "3";
			Type = ComponentType.Item;
			Description = "動物の説明をここに指定してください";
			CanExport = true;

			_traincmd = new ProcCmd_ESVMTrain2();
			_stdcmd = new ProcCmd_Standardize();
			IsSelected = false;
		}

		//インスタンスのプロパティをファイルに保存する
		public override bool ExportModel(string path)
		{
			//共通プロパティの保存
			bool ret = base.ExportModel(path);

			//標準化時の計算値の保存
			string prepinfofile;
			// An empty Average means no statistics were computed or imported, so no preprocessing
			// file is written.
			if (_stdcmd.Average.Any())
			{
				prepinfofile = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
				_stdcmd.ExportProperty(prepinfofile);
			}

			//トレーニング結果の保存
			if (File.Exists(_traincmd.OutputFileName) == true)
			{
				// The model is exported only when the training output file exists on disk; the
				// return value reflects just the base export.
				string trainresult = path + Path.DirectorySeparatorChar + MODELDIRNAME;
				_traincmd.ExportProperty(trainresult);
			}
			return ret;
		}

		//ファイルから値を読み込ませる
		public override bool ImportModel(string path)
		{
			//共通プロパティの読み込み
			bool ret = base.ImportModel(path);

			//標準化時の計算値の読み込み
			string prepinfofile = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
			if (File.Exists(prepinfofile)== true)
			{
				// The command gets the component's labels and workspace before reading, matching
				// what PrepareAnalyze sets before CalAvgStd.
				_stdcmd.IndexLabel = IndexLabel;
				_stdcmd.ExLabel = ExLabel;
				_stdcmd.WorkspaceDir = this.SizCaWorkSpace.WorkSpaceDir;
				_stdcmd.ImportProperty(prepinfofile);
			}

			//トレーニング結果の読み込み
			string trainresult = path + Path.DirectorySeparatorChar + MODELDIRNAME;
			if (Directory.Exists(trainresult) == true)
			{
				_traincmd.WorkspaceDir = this.SizCaWorkSpace.WorkSpaceDir;
				_traincmd.IndexLabel = IndexLabel;
				_traincmd.ExLabel = ExLabel;
				_traincmd.ImportProperty(trainresult);
			}
			return ret;
		}

		public override void PrepareAnalyze()
		{
			base.PrepareAnalyze();

			// Only normal and abnormal tables feed the statistics; tables of other raw data types
			// are ignored.
			IEnumerable<SizCaDataTable> inputdl = TempDataList.Values.Where(x => x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal);
			List<SizCaDataTable> filteredlist = RemoveColumn(inputdl, UsingColumns);


			// A cancel here returns before CalAvgStd, so any earlier statistics in _stdcmd stay as
			// they were.
			if (_cts.IsCancellationRequested == true) { return; }

			//標準化を行う
			_logger.WriteLog(Name, "Standardize Start");
			string csvfile = "";
			// MergeData writes all filtered tables into one CSV in the workspace and returns its
			// path through csvfile. That file is then read back, so the statistics cover every row
			// at once.
			filteredlist.MergeData(SizCaWorkSpace.WorkSpaceDir, ref csvfile);
			SizCaDataTable mergedfile = new SizCaDataTable();
			mergedfile.FullFilePath = csvfile;
			string el = "";
			mergedfile.ReadFile(ref el);

			_stdcmd.IndexLabel = this.IndexLabel;
			_stdcmd.ExLabel = this.ExLabel;
			_stdcmd.CalAvgStd(mergedfile);
			StringBuilder sb = new StringBuilder();
			// ToList forces the lazy Select to run; without it nothing is appended and the log
			// line is empty. Each entry is written as key=value, for example col1=0.5,
			_stdcmd.Average.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
			_logger.WriteLog(Name, sb.ToString());
			sb.Clear();
			_stdcmd.Stdevp.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
			_logger.WriteLog(Name, sb.ToString());

			// Once the statistics are in memory, the merged CSV and each file the filtered tables
			// point to are deleted.
			if (File.Exists(csvfile) == true) { File.Delete(csvfile); }
			filteredlist.ForEach(delegate (SizCaDataTable x) { if (File.Exists(x.FullFilePath) == true) { File.Delete(x.FullFilePath); } }
			);
		}

		public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
		{
			List<SizCaDataTable> filteredlist = RemoveColumn(dataset, this.UsingColumns);
			List<SizCaFileInfo> ret = new List<SizCaFileInfo>();
			foreach (SizCaDataTable dt in filteredlist)
			{

				// The single _stdcmd is reused, so each iteration overwrites its input and output
				// names before DoWork.
				_stdcmd.InputFileName = dt.FullFilePath;
				_stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
				_stdcmd.DoWork();
				// The log looks up the original path by Id, so each table's Id must be present in
				// InputDataList.
				_logger.WriteLog(Name, string.Format("Standardize:{0}", this.InputDataList[dt.Id].FullFilePath));

				// The result keeps the source Id, raw data type and sampling rate, and swaps only
				// the file for the standardized one.
				SizCaFileInfo fi = new SizCaFileInfo();
				fi.Id = dt.Id;
				fi.RawDataType = dt.RawDataType;
				fi.SamplingRate = dt.SamplingRate;
				fi.FileName = _stdcmd.OutputFileName;
				ret.Add(fi);
			}
			return ret.CreateDataTable();
		}

		public override void Train(IEnumerable<SizCaDataTable> dataset)
		{

			// A new command is created on each call, so AnalyzeCancel, ExportModel and Evaluate
			// act on this training run.
			_traincmd = CommandFactory.CreateTrainCommand(CommandType.ESVMTrain2, this);
			_traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

            List<SizCaFileInfo> tmplist = new List<SizCaFileInfo>();

            // The base Train uses TrainingRate and fills tmplist with temporary files. Those files
            // are used by the evaluation below and deleted at the end.
            ReturnCode rc = Train(_traincmd, dataset, TrainingRate, ref tmplist);
			_logger.WriteLog(Name, "Training Finish");

			if (rc != ReturnCode.Success) { throw new Exception("unable to make model"); }
            List<SizCaFileInfo> dlist = null;

			// After a cancel, dlist stays null and the good and bad tables stay empty.
			if (_cts.IsCancellationRequested == false)
			{
				//評価の実施
				dlist = Evaluate4Train(_traincmd.OutputFileName, CommandType.ESVMEvaluate2, tmplist);
				 
			}


			//Rankの計算をする
			_logger.WriteLog(Name, "Caluculate Rank");
			SizCaDataTable goodlist = new SizCaDataTable();
			SizCaDataTable badlist = new SizCaDataTable();

			if (_cts.IsCancellationRequested == false)
			{
                foreach (var f in dlist) { CalAccuracy(f);  }

                foreach (SizCaDataTable dt in dlist.CreateDataTable().ToList())
                {
                    // Headers come from the first evaluated table only, so later tables are read
                    // with its column layout.
                    if (goodlist.ColumnCnt == 0) { goodlist.SetHeader(dt.ColumnNames, true); }
                    if (badlist.ColumnCnt == 0) { badlist.SetHeader(dt.ColumnNames, true); }

                    int scindex = dt.GetColumnIndex("ScoredLabel");
                    foreach (var row in dt.Rows.Where(x => Convert.ToDouble(x[scindex]) > 0)) { goodlist.AddRowValues(row); }
                    foreach (var row in dt.Rows.Where(x => Convert.ToDouble(x[scindex]) < 0)) { badlist.AddRowValues(row); }
                }
            }

			CalculateRank();

			//モデルファクタの計算をする
			string[] excludecolumn = new string[] { IndexLabel, ExLabel, "ScoredLabel" };//計算時は除外する項目
			// Model factors use every goodlist column except the index, ex and score columns.
			CalculateModelFactor(goodlist, badlist, goodlist.ColumnNames.Where(s => !excludecolumn.Contains(s)).ToArray());


			//一時ファイルの削除
			if (dlist != null)
			{
				foreach (SizCaFileInfo fi in dlist) { if (File.Exists(fi.FileName) == true) { File.Delete(fi.FileName); } }
			}
            foreach (SizCaFileInfo fi in tmplist) { if (File.Exists(fi.FileName) == true) { File.Delete(fi.FileName); } }
		}

		public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
		{
			// Scores with the model file named by _traincmd and sorts the results by Id before
			// building the tables.
			var dlist = Evaluate(this._traincmd.OutputFileName, CommandType.ESVMEvaluate2, filelist);
					 
			return dlist.OrderBy(f => f.Id).CreateDataTable();
		}
	}
}
