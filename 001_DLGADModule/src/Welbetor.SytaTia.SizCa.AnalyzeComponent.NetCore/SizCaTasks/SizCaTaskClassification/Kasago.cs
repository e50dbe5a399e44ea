/*
 * Trains and applies a classification item that min-max normalizes feature columns and fits a
 * model through a command built for CommandType.LDATrain, scoring it with LDAEvaluate.
 * PrepareAnalyze computes per-column Min and Max over the merged normal and abnormal data.
 * Preprocess must come after it, because it writes a normalized temp copy of each file using those
 * values. Train stores the model as a temp .xml file, which Evaluate reads and ExportModel saves
 * as a single model file, not a directory. ImportModel restores the normalizer and the model from
 * an exported folder, each one only if its file exists.
 */
using System.Text;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
	public class Kasago : SizCaTaskClassification
	{
		/// <summary>
		/// Normalizer shared by PrepareAnalyze, Preprocess, ExportModel and ImportModel; an empty
		/// Max means no min/max values are held yet.
		/// </summary>
		private ProcCmd_Normalize _norcmd;

		/// <summary>
		/// Starts as a ProcCmd_LDATrain so that cancel, export and import have an object before
		/// training; Train replaces it with a factory-made command.
		/// </summary>
		private ProcCmd _traincmd;

		public Kasago(bool isDllExecute, bool fromGetModelTagnum = false)
			: base(isDllExecute, fromGetModelTagnum)
		{
			base.Id = new Guid("{A849F443-DA30-4982-BC50-037CFA1271AA}");
			base.Name = Resource.NetStandard.Resource.Name_Kasago;
			base.Type = ComponentType.Item;
			base.Description = Resource.NetStandard.Resource.Name_Kasago;
			base.CanExport = true;
			_traincmd = new ProcCmd_LDATrain();
			_norcmd = new ProcCmd_Normalize();
			base.IsSelected = false;
		}

		public override void AnalyzeCancel()
		{
			// Cancels the command whatever its status, then runs the base cancel.
			_traincmd.CancelWork();
			base.AnalyzeCancel();
		}

		public override bool ExportModel(string path)
		{
			bool result = base.ExportModel(path);
			// Preprocessing info is written only once min/max values have been computed or
			// imported.
			if (_norcmd.Max.Any())
			{
				string preprocInfoPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
				_norcmd.ExportProperty(preprocInfoPath);
			}
			// The model is saved as one file under MODELFILENAME, and only when training produced
			// the output file.
			if (File.Exists(_traincmd.OutputFileName))
			{
				string modelFilePath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELFILENAME;
				_traincmd.ExportProperty(modelFilePath);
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
				_norcmd.IndexLabel = base.IndexLabel;
				_norcmd.ExLabel = base.ExLabel;
				_norcmd.WorkspaceDir = base.SizCaWorkSpace.WorkSpaceDir;
				_norcmd.ImportProperty(preprocInfoPath);
			}
			string modelFilePath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELFILENAME;
			// This checks for a file rather than a directory, which matches how ExportModel writes
			// the model.
			if (File.Exists(modelFilePath))
			{
				_traincmd.WorkspaceDir = base.SizCaWorkSpace.WorkSpaceDir;
				_traincmd.IndexLabel = base.IndexLabel;
				_traincmd.ExLabel = base.ExLabel;
				_traincmd.ImportProperty(modelFilePath);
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
			// Merging first lets CalMinMax take each column's Min and Max across all samples at
			// once rather than per file.
			SizCaDataTableExtensions.MergeData(sizCaDataTables, base.SizCaWorkSpace.WorkSpaceDir, ref mergedFilePath);
			SizCaDataTable sizCaDataTable = new SizCaDataTable();
			sizCaDataTable.FullFilePath = mergedFilePath;
			string errorInfo = "";
			sizCaDataTable.ReadFile(ref errorInfo);
			_norcmd.IndexLabel = base.IndexLabel;
			_norcmd.ExLabel = base.ExLabel;
			_norcmd.CalMinMax(sizCaDataTable);
			StringBuilder sb = new StringBuilder();
			// ToList forces the lazy Select so each Append runs; a Min of {a=0, b=-2} is logged as
			// "a=0,b=-2," with a trailing comma.
			_norcmd.Max.Select((KeyValuePair<string, double> a) => sb.Append($"{a.Key}={a.Value},")).ToList();
			_logger.WriteLog(Name, sb.ToString());
			sb.Clear();
			_norcmd.Min.Select((KeyValuePair<string, double> a) => sb.Append($"{a.Key}={a.Value},")).ToList();
			_logger.WriteLog(Name, sb.ToString());
			// Once the min/max values are in memory, the merged file and each column-reduced file
			// are removed.
			if (File.Exists(mergedFilePath))
			{
				File.Delete(mergedFilePath);
			}
			sizCaDataTables.ForEach(delegate(SizCaDataTable x)
			{
				if (File.Exists(x.FullFilePath))
				{
					File.Delete(x.FullFilePath);
				}
			});
		}

		public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
		{
			List<SizCaDataTable> sizCaDataTables = RemoveColumn(dataset, base.UsingColumns);
			List<SizCaFileInfo> list = new List<SizCaFileInfo>();
			foreach (SizCaDataTable item in sizCaDataTables)
			{
				// The single normalizer is reused, so its file names are overwritten for every
				// table, and the output name is captured right after DoWork.
				_norcmd.InputFileName = item.FullFilePath;
				_norcmd.OutputFileName = base.SizCaWorkSpace.CreateTempFileName(".csv");
				_norcmd.DoWork(false);
				_logger.WriteLog(Name, string.Format("Normalize:{0}", InputDataList[item.Id].FullFilePath));
				SizCaFileInfo item2 = new SizCaFileInfo
				{
					Id = item.Id,
					RawDataType = item.RawDataType,
					SamplingRate = item.SamplingRate,
					FileName = _norcmd.OutputFileName
				};
				list.Add(item2);
			}
			return list.CreateDataTable();
		}

		public override void Train(IEnumerable<SizCaDataTable> dataset)
		{
			// Replaces the constructor's command, so Evaluate and ExportModel use the model from
			// this run.
			_traincmd = CommandFactory.CreateTrainCommand(CommandType.LDATrain, this);
			_traincmd.OutputFileName = base.SizCaWorkSpace.CreateTempFileName(".xml");
			List<SizCaFileInfo> inputFileList = new List<SizCaFileInfo>();
			ReturnCode returnCode = Train(_traincmd, dataset, TrainingRate, ref inputFileList);
			_logger.WriteLog(Name, "Training Finish");
			// A failed training throws here, before evaluation and cleanup.
			if (returnCode != ReturnCode.Success)
			{
				throw new Exception("unable to make model");
			}
			List<SizCaFileInfo> list = new List<SizCaFileInfo>();
			// On cancel, evaluation is skipped and CalTrainRes gets an empty list.
			if (!_cts.IsCancellationRequested)
			{
				list = Evaluate4Train(_traincmd.OutputFileName, CommandType.LDAEvaluate, inputFileList);
			}
			_logger.WriteLog(Name, "Caluculate Rank");
			Func<OutputOperator> func = () => new LDAOutput();
			CalTrainRes(list, func);
			// Deletes the evaluation outputs, then the training input files.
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
			// Scores with the model file _traincmd currently names; results are sorted by Id, so
			// the returned tables follow Id order.
			List<SizCaFileInfo> list = Evaluate(_traincmd.OutputFileName, CommandType.LDAEvaluate, filelist);
			List<SizCaDataTable> list2 = new List<SizCaDataTable>();
			foreach (SizCaFileInfo item in from x in list
				orderby x.Id
				select x)
			{
				LDAOutput ldaOutput = new LDAOutput();
				ldaOutput.FileName = item.FileName;
				ldaOutput.Read();
				SizCaDataTable sizCaDataTable = new SizCaDataTable();
				sizCaDataTable.SetData(ldaOutput.Data);
				sizCaDataTable.RawDataType = item.RawDataType;
				sizCaDataTable.Id = item.Id;
				sizCaDataTable.FullFilePath = base.SizCaWorkSpace.CreateTempFileName(".csv");
				sizCaDataTable.WriteFile();
				list2.Add(sizCaDataTable);
				// The raw LDA output is deleted after its data have been rewritten to a new temp
				// CSV.
				if (File.Exists(ldaOutput.FileName))
				{
					File.Delete(ldaOutput.FileName);
				}
			}
			return list2;
		}
	}
}
