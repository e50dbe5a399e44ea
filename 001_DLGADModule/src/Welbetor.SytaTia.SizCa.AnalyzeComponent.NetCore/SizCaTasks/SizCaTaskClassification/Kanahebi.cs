/*
 * Trains and applies a classification item that min-max normalizes feature columns and then fits a
 * model through a command built for CommandType.MirrorSVM, scoring it with SVMEvaluate.
 * PrepareAnalyze has to run before Preprocess, because it fills the normalizer's per-column Min
 * and Max from the merged normal and abnormal data, and Preprocess then applies those values to
 * each file. Train swaps in a new training command and writes its model to a temp .xml file, which
 * Evaluate and ExportModel later reach through the same field. ImportModel can restore both the
 * normalizer and the model instead of recomputing them, and temp files made along the way are
 * deleted once read.
 */
using System.Text;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
	public class Kanahebi : SizCaTaskClassification
	{
		/// <summary>
		/// Shared normalizer: PrepareAnalyze or ImportModel fills it, Preprocess applies it to each
		/// file, and ExportModel saves it when it holds any Max entries.
		/// </summary>
		private ProcCmd_Normalize _norCmd;

		/// <summary>
		/// Starts as a ProcCmd_MirrorSVM so that cancel, export and import have an object before
		/// any training; Train replaces it with a factory-made command.
		/// </summary>
		private ProcCmd _trainCmd;

		public Kanahebi(bool isDllExecute, bool fromGetModelTagnum = false)
			: base(isDllExecute, fromGetModelTagnum)
		{
			base.Id = new Guid("{BC6C34DE-FEC2-4BCF-90F9-E8AD5E58E587}");
			base.Name = Resource.NetStandard.Resource.Name_Kanahebi;
			base.Type = ComponentType.Item;
			base.Description = "動物の説明をここに指定してください";
			base.CanExport = true;
			_norCmd = new ProcCmd_Normalize();
			_trainCmd = new ProcCmd_MirrorSVM();
			base.IsSelected = false;
		}

		public override void AnalyzeCancel()
		{
			// Training work is cancelled only while the command reports Executing, but the base
			// cancel runs in every case.
			if (_trainCmd.Status == SizCaAnalyzeStatus.Executing)
			{
				_trainCmd.CancelWork();
			}
			base.AnalyzeCancel();
		}

		public override bool ExportModel(string path)
		{
			bool result = base.ExportModel(path);
			// Max stays empty until min/max values have been computed or imported, so an untrained
			// task writes no preprocessing info.
			if (_norCmd.Max.Any())
			{
				string preprocInfoPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
				_norCmd.ExportProperty(preprocInfoPath);
			}
			// The model is exported only when the trained output file is on disk.
			if (File.Exists(_trainCmd.OutputFileName))
			{
				string modelDirPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
				_trainCmd.ExportProperty(modelDirPath);
			}
			return result;
		}

		public override bool ImportModel(string path)
		{
			bool result = base.ImportModel(path);
			string preprocInfoPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
			if (File.Exists(preprocInfoPath))
			{
				// Labels and workspace are set before ImportProperty so that the import runs with
				// them in place.
				_norCmd.IndexLabel = base.IndexLabel;
				_norCmd.ExLabel = base.ExLabel;
				_norCmd.WorkspaceDir = base.SizCaWorkSpace.WorkSpaceDir;
				_norCmd.ImportProperty(preprocInfoPath);
			}
			string modelDirPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
			if (Directory.Exists(modelDirPath))
			{
				_trainCmd.WorkspaceDir = base.SizCaWorkSpace.WorkSpaceDir;
				_trainCmd.IndexLabel = base.IndexLabel;
				_trainCmd.ExLabel = base.ExLabel;
				_trainCmd.ImportProperty(modelDirPath);
			}
			return result;
		}

		public override void PrepareAnalyze()
		{
			base.PrepareAnalyze();
			// Only normal and abnormal samples feed the min/max, so other raw data types do not
			// shift the scaling.
			IEnumerable<SizCaDataTable> dataset = from x in TempDataList.Values
				where x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal
				select x;
			List<SizCaDataTable> sizCaDataTables = RemoveColumn(dataset, base.UsingColumns);
			// After a cancel, no min/max is computed and the column-reduced files are not deleted.
			if (_cts.IsCancellationRequested)
			{
				return;
			}
			_logger.WriteLog(Name, "Normalize Start");
			string mergedFilePath = "";
			// Merging all files first lets CalMinMax see a single table, so each column's Min and
			// Max span every sample rather than one file.
			SizCaDataTableExtensions.MergeData(sizCaDataTables, base.SizCaWorkSpace.WorkSpaceDir, ref mergedFilePath);
			SizCaDataTable sizCaDataTable = new SizCaDataTable();
			sizCaDataTable.FullFilePath = mergedFilePath;
			string errorInfo = "";
			sizCaDataTable.ReadFile(ref errorInfo);
			_norCmd.IndexLabel = base.IndexLabel;
			_norCmd.ExLabel = base.ExLabel;
			_norCmd.CalMinMax(sizCaDataTable);
			StringBuilder sb = new StringBuilder();
			// ToList forces the lazy Select to run so each Append actually happens; a Max of {a=3,
			// b=5} is logged as "a=3,b=5," with a trailing comma.
			_norCmd.Max.Select((KeyValuePair<string, double> a) => sb.Append($"{a.Key}={a.Value},")).ToList();
			_logger.WriteLog(Name, sb.ToString());
			sb.Clear();
			_norCmd.Min.Select((KeyValuePair<string, double> a) => sb.Append($"{a.Key}={a.Value},")).ToList();
			_logger.WriteLog(Name, sb.ToString());
			// Once the min/max values are held in memory, the merged file and the column-reduced
			// files are deleted.
			if (File.Exists(mergedFilePath))
			{
				File.Delete(mergedFilePath);
			}
			foreach (SizCaDataTable item in sizCaDataTables)
			{
				if (File.Exists(item.FullFilePath))
				{
					File.Delete(item.FullFilePath);
				}
			}
		}

		public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
		{
			List<SizCaDataTable> sizCaDataTables = RemoveColumn(dataset, base.UsingColumns);
			List<SizCaFileInfo> list = new List<SizCaFileInfo>();
			foreach (SizCaDataTable item in sizCaDataTables)
			{
				// The one normalizer is reused, so its input and output names are overwritten for
				// each file, and the output name is captured right after DoWork.
				_norCmd.InputFileName = item.FullFilePath;
				_norCmd.OutputFileName = base.SizCaWorkSpace.CreateTempFileName(".csv");
				_norCmd.DoWork(false);
				_logger.WriteLog(Name, "Normalize:" + InputDataList[item.Id].FullFilePath);
				SizCaFileInfo item2 = new SizCaFileInfo
				{
					Id = item.Id,
					RawDataType = item.RawDataType,
					SamplingRate = item.SamplingRate,
					FileName = _norCmd.OutputFileName
				};
				list.Add(item2);
			}
			return list.CreateDataTable();
		}

		public override void Train(IEnumerable<SizCaDataTable> dataset)
		{
			// Replaces the command set in the constructor, so the model from this run is the one
			// Evaluate and ExportModel see.
			_trainCmd = CommandFactory.CreateTrainCommand(CommandType.MirrorSVM, this);
			_trainCmd.OutputFileName = base.SizCaWorkSpace.CreateTempFileName(".xml");
			List<SizCaFileInfo> inputFileList = new List<SizCaFileInfo>();
			ReturnCode returnCode = Train(_trainCmd, dataset, TrainingRate, ref inputFileList);
			_logger.WriteLog(Name, "Training Finish");
			// A failed training stops here with an exception, before any evaluation or file
			// cleanup.
			if (returnCode != ReturnCode.Success)
			{
				throw new Exception("unable to make model");
			}
			List<SizCaFileInfo> list = new List<SizCaFileInfo>();
			// On cancel, evaluation is skipped and CalTrainRes receives an empty list.
			if (!_cts.IsCancellationRequested)
			{
				list = Evaluate4Train(_trainCmd.OutputFileName, CommandType.SVMEvaluate, inputFileList);
			}
			_logger.WriteLog(Name, "Caluculate Rank");
			Func<OutputOperator> func = () => new SVMOutput();
			CalTrainRes(list, func);
			// Removes the evaluation outputs, then the training input files that the base Train
			// listed.
			foreach (SizCaFileInfo item in list)
			{
				if (File.Exists(item.FileName))
				{
					File.Delete(item.FileName);
				}
			}
			foreach (SizCaFileInfo item2 in inputFileList)
			{
				if (File.Exists(item2.FileName))
				{
					File.Delete(item2.FileName);
				}
			}
		}

		public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
		{
			// Scores with whatever model file _trainCmd currently names; the results are sorted by
			// Id, so the returned tables follow Id order and not input order.
			List<SizCaFileInfo> list = Evaluate(_trainCmd.OutputFileName, CommandType.SVMEvaluate, filelist);
			List<SizCaDataTable> list2 = new List<SizCaDataTable>();
			foreach (SizCaFileInfo item in from x in list
				orderby x.Id
				select x)
			{
				SVMOutput svmOutput = new SVMOutput
				{
					FileName = item.FileName
				};
				svmOutput.Read();
				SizCaDataTable sizCaDataTable = new SizCaDataTable();
				sizCaDataTable.SetData(svmOutput.Data);
				sizCaDataTable.RawDataType = item.RawDataType;
				sizCaDataTable.Id = item.Id;
				sizCaDataTable.FullFilePath = base.SizCaWorkSpace.CreateTempFileName(".csv");
				sizCaDataTable.WriteFile();
				list2.Add(sizCaDataTable);
				// The raw SVM output is deleted after its data have been rewritten to a new temp
				// CSV.
				if (File.Exists(svmOutput.FileName))
				{
					File.Delete(svmOutput.FileName);
				}
			}
			return list2;
		}
	}
}
