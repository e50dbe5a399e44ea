/*
 * Trains and applies a classifier that standardizes its input and uses the SVMTrainRBFGS1 training
 * command. PrepareAnalyze computes averages and standard deviations from the normal and abnormal
 * teacher data and keeps them in _stdcmd. Preprocess then applies those statistics to the data, or
 * computes per-file statistics when any prediction data is present. Train replaces _traincmd,
 * builds the model file and ranks the teacher data. Evaluate runs that model file, so it needs
 * Train or ImportModel first. ExportModel and ImportModel save and restore both commands under
 * PREPROCINFOFILENAME and MODELDIRNAME.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Welbetor.SytaTia.SizCa.Resource.NetStandard;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
	/// <summary>
	/// オヤビシャ「最初に作った動物」
	/// </summary>
	public class Oyabicha : SizCaTaskClassification
	{
		/// <summary>
		/// Holds the standardization statistics from PrepareAnalyze or ImportModel; Preprocess
		/// reuses them for data without prediction files.
		/// </summary>
		private ProcCmd_Standardize _stdcmd;
		/// <summary>
		/// Created at construction so cancel, export and import work before training; Train
		/// replaces it, and its OutputFileName is the model file Evaluate reads.
		/// </summary>
		private ProcCmd _traincmd;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public Oyabicha( bool isDllExecute, bool fromGetModelTagnum = false )
			: base( isDllExecute, fromGetModelTagnum )
		{
			//内部ID、名称、タイプの設定
			Id = new Guid( "{460CB463-A0CA-4F12-984A-AE6392AE675A}" );
			Name = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.Name_Oyabicha;
			Type = ComponentType.Item;

			Description = "新しい動物名が必要です";

			CanExport = true;

			_traincmd = new ProcCmd_SVMTrainRBFGS1();
			_stdcmd = new ProcCmd_Standardize();

			IsSelected = false;
		}

		/// <summary>モデル構築のキャンセル</summary>
		public override void AnalyzeCancel()
		{
			_traincmd.CancelWork();

			base.AnalyzeCancel();
		}

		/// <summary>学習モデルの出力</summary>
		/// <param name="path">出力先パス</param>
		/// <returns>処理結果</returns>
		public override bool ExportModel( string path )
		{
			// Base export runs first; extras are added only when present: statistics if Average is
			// non-empty, the model if its output file exists.
			bool ret = base.ExportModel(path);

			//前処理の情報
			if(_stdcmd.Average.Any() )
			{
				var preProcInfoPath = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
				_stdcmd.ExportProperty(preProcInfoPath);
			}

			//学習モデルをエクスポートする
			if( File.Exists(_traincmd.OutputFileName) )
			{
				string modelDir = path + Path.DirectorySeparatorChar + MODELDIRNAME;
				_traincmd.ExportProperty(modelDir);
			}

			return ret;
		}

		/// <summary>学習モデルのインポート</summary>
		/// <param name="path">インポートファイルパス</param>
		/// <returns>処理結果</returns>
		public override bool ImportModel( string path )
		{
			bool ret = base.ImportModel(path);

			string preProcInfoPath = path + Path.DirectorySeparatorChar + PREPROCINFOFILENAME;
			if( System.IO.File.Exists(preProcInfoPath))
			{
				// Labels and workspace are set before ImportProperty so the restored command
				// matches this component.
				_stdcmd.IndexLabel = IndexLabel;
				_stdcmd.ExLabel = ExLabel;
				_stdcmd.WorkspaceDir = this.SizCaWorkSpace.WorkSpaceDir;

				_stdcmd.ImportProperty(preProcInfoPath);

			}
			// A missing model folder leaves _traincmd unchanged; the return value reflects only
			// the base import.
			var modelDir = path + Path.DirectorySeparatorChar + MODELDIRNAME;
			if( Directory.Exists(modelDir) )
			{
				_traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
				_traincmd.IndexLabel = IndexLabel;
				_traincmd.ExLabel = ExLabel;

				_traincmd.ImportProperty(modelDir);
			}

			return ret;
		}


		/// <summary>
		/// Preprocess前処理
		/// </summary>
		public override void PrepareAnalyze()
		{
			base.PrepareAnalyze();

			// Only normal and abnormal teacher data feed the statistics; other data types are left
			// out.
			var teacherFiles = TempDataList
				.Values
				.Where( x => (x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal) );
			var listPreproc = RemoveColumn(teacherFiles, UsingColumns);
			if( _cts.IsCancellationRequested )
			{
				return;
			}

			//平均と分散を計算する
			_logger.WriteLog(
				Name,
				"Standardize Start");
		
			//訓練ファイルを結合
			string joinFileName = "";
			// Joins all teacher files into one workspace file, whose path comes back through the
			// ref argument, so the statistics cover all rows together rather than each file.
			listPreproc.MergeData( SizCaWorkSpace.WorkSpaceDir, ref joinFileName);

			SizCaDataTable merged = new SizCaDataTable()
			{
				FullFilePath = joinFileName
			};
			string msg = "";
			merged.ReadFile(ref msg);

			//前処理
			_stdcmd.IndexLabel = IndexLabel;
			_stdcmd.ExLabel = ExLabel;
			_stdcmd.CalAvgStd(merged);

			//標準化の結果
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// ToList only forces the appends; the log reads like "a=1.5,b=2.0,".
			_stdcmd.Average.Select( a => sb.Append( $"{a.Key}={a.Value}," )).ToList();
			_logger.WriteLog(
				Name,
				sb.ToString());

			sb.Clear();
			_stdcmd.Stdevp.Select(a => sb.Append(string.Format("{0}={1},", a.Key, a.Value))).ToList();
			_logger.WriteLog(
			Name,
			sb.ToString());

			// Removes the joined file and the column-reduced copies; the original data files are
			// not touched.
			if( File.Exists(joinFileName))
			{
				File.Delete(joinFileName);
			}
			listPreproc.ForEach(x => {
				if( File.Exists(x.FullFilePath) )
				{
					File.Delete(x.FullFilePath);
				}
			});

		}

		/// <summary>
		/// Preprocess前処理
		/// </summary>
		public override List<SizCaDataTable> Preprocess( IEnumerable<SizCaDataTable> dataset )
		{
			// All is true for an empty dataset, which gives an empty list. Example: a normal file
			// plus a prediction file takes the else branch, so even the normal file is scaled by
			// its own statistics.
			if( dataset.All(x => x.RawDataType != RawDataTypes.prediction) )
			{
				var listPreproc = RemoveColumn(dataset, UsingColumns);

				List<SizCaFileInfo> tempFileInfo = new List<SizCaFileInfo>();
				foreach( var tmp in listPreproc )
				{
					_stdcmd.InputFileName = tmp.FullFilePath;
					// Each file gets a new temporary CSV; the shared command's input and output
					// are overwritten on every pass.
					_stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");

					_stdcmd.DoWork(false);

					_logger.WriteLog(
						Name,
						$"Standardize:{InputDataList[tmp.Id].FullFilePath}");

					var info = new SizCaFileInfo()
					{
						Id = tmp.Id,
						RawDataType = tmp.RawDataType,
						SamplingRate = tmp.SamplingRate,
						FileName = _stdcmd.OutputFileName
					};

					tempFileInfo.Add(info);
				}

				return tempFileInfo.CreateDataTable();
			}
			else
			{
				var listPreproc = RemoveColumn(dataset, UsingColumns);

				List<SizCaFileInfo> tempFileInfo = new List<SizCaFileInfo>();
				foreach( var tmp in listPreproc )
				{
					var cmd = new ProcCmd_Standardize();
					cmd.IndexLabel = IndexLabel;
					cmd.ExLabel = ExLabel;
					cmd.CalAvgStd(tmp);

					cmd.InputFileName = tmp.FullFilePath;
					cmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");

					cmd.DoWork(false);

					_logger.WriteLog(
						Name,
						$"Standardize:{InputDataList[tmp.Id].FullFilePath}");

					var info = new SizCaFileInfo()
					{
						Id = tmp.Id,
						RawDataType = tmp.RawDataType,
						SamplingRate = tmp.SamplingRate,
						FileName = cmd.OutputFileName
					};

					tempFileInfo.Add(info);
				}

				return tempFileInfo.CreateDataTable();
			}

		}

		/// <summary>
		/// 学習
		/// </summary>
		/// <exception cref="Exception"></exception>
		public override void Train( IEnumerable<SizCaDataTable> dataset )
		{
			//学習
			_traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainRBFGS1, this);
			// The model is written to a new temporary XML file.
			_traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

			//学習ファイル一覧
			List<SizCaFileInfo> listRawFileInfo = new List<SizCaFileInfo>();
			// Fills listRawFileInfo with the files used for training, split according to
			// TrainingRate.
			ReturnCode trainRet = Train( _traincmd, dataset, TrainingRate, ref listRawFileInfo);

			_logger.WriteLog(
				Name,
				"Training Finish");

			//エラー処理
			if( trainRet != ReturnCode.Success)
			{
				throw new Exception("unable to make model");
			}
			//評価結果
			List<SizCaFileInfo> evalFileInfo = new List<SizCaFileInfo>();
			// When cancelled, evalFileInfo stays empty and CalTrainRes receives an empty list.
			if( !_cts.IsCancellationRequested)
			{
				//教師データで再評価する
				evalFileInfo = Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, listRawFileInfo);
			}

			_logger.WriteLog(
				Name,
				"Caluculate Rank");

			// Factory passed in so CalTrainRes can create SVM output readers.
			var output = new Func<OutputOperator>(() => {
				return new SVMOutput();
			});
			//評価結果からIDの紐づけ情報を作成
			CalTrainRes( evalFileInfo, output);

			//一時ファイルの消去
			foreach( var f in evalFileInfo )
			{
				if( File.Exists(f.FileName) )
				{
					File.Delete(f.FileName);
				}
			}
			// Temporary training files are deleted once the ranking is built.
			foreach( var t in listRawFileInfo )
			{
				if( File.Exists(t.FileName) )
				{
					File.Delete(t.FileName);
				}
			}

		}

		/// <summary>
		/// Results are sorted by Id and each SVM output is copied into a new table written to a
		/// temporary CSV. The raw output file is then deleted, while the returned tables' files
		/// stay for the caller.
		/// </summary>
		public override List<SizCaDataTable> Evaluate( IEnumerable<SizCaDataTable> filelist )
		{
			//評価
			
			var listInfo = Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);

			List<SizCaDataTable> listTable = new List<SizCaDataTable>();
			foreach( var info in listInfo.OrderBy( x => x.Id))
			{
				SVMOutput output = new SVMOutput();
				output.FileName = info.FileName;
				output.Read();
				SizCaDataTable table = new SizCaDataTable();
				table.SetData(output.Data);
				table.RawDataType = info.RawDataType;
				table.Id = info.Id;
				table.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
				table.WriteFile();

				listTable.Add( table );

				if( File.Exists(output.FileName) )
				{
					File.Delete(output.FileName);
				}
			}

			return listTable;
		}
	}
}
