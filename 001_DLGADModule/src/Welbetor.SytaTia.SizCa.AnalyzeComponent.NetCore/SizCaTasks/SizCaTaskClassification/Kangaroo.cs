/*
 * Trains a classification item through a command built for CommandType.SVMTrainRBFGS1 on
 * column-reduced data, with no normalization, and scores it with SVMEvaluate. Train stores the
 * model as a temp .xml file in the shared command field. Evaluate reads that file, and ExportModel
 * copies it into a model directory, from which ImportModel can restore the command. Temp files
 * from training and evaluation are deleted after use.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification
{
	public class Kangaroo : SizCaTaskClassification
	{
		/// <summary>
		/// Starts as a ProcCmd_SVMTrainRBFGS1 so that cancel, export and import have an object
		/// before training; Train replaces it with a factory-made command.
		/// </summary>
		private ProcCmd _traincmd;

		public Kangaroo(bool isDllExecute)
			: base(isDllExecute, fromGetModelTagnum: false)
		{
			base.Id = new Guid("{A37097BE-F83B-40FD-8223-FBD2930C742D}");
			base.Name = Resource.NetStandard.Resource.Name_Kangaroo;
			base.Type = ComponentType.Item;
			base.Description = "新しい動物名が必要です";
			base.CanExport = true;
			_traincmd = new ProcCmd_SVMTrainRBFGS1();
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
			// Nothing is exported for the model until a trained output file exists.
			if (File.Exists(_traincmd.OutputFileName))
			{
				string modelDirPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
				_traincmd.ExportProperty(modelDirPath);
			}
			return result;
		}

		public override bool ImportModel(string path)
		{
			bool result = base.ImportModel(path);
			string modelDirPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELDIRNAME;
			if (Directory.Exists(modelDirPath))
			{
				// Workspace and labels are set before ImportProperty so that the command reads the
				// model with them in place.
				_traincmd.WorkspaceDir = base.SizCaWorkSpace.WorkSpaceDir;
				_traincmd.IndexLabel = base.IndexLabel;
				_traincmd.ExLabel = base.ExLabel;
				_traincmd.ImportProperty(modelDirPath);
			}
			return result;
		}

		public override void PrepareAnalyze()
		{
			// Adds no step of its own, since this task computes no preprocessing statistics.
			base.PrepareAnalyze();
		}

		public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
		{
			List<SizCaDataTable> sizCaDataTables = RemoveColumn(dataset, base.UsingColumns);
			List<SizCaFileInfo> list = new List<SizCaFileInfo>();
			// Each column-reduced table's own file path is only repackaged with its Id, type and
			// sampling rate; no new file is written here.
			foreach (SizCaDataTable item in sizCaDataTables)
			{
				SizCaFileInfo item2 = new SizCaFileInfo
				{
					Id = item.Id,
					RawDataType = item.RawDataType,
					SamplingRate = item.SamplingRate,
					FileName = item.FullFilePath
				};
				list.Add(item2);
			}
			return list.CreateDataTable();
		}

		public override void Train(IEnumerable<SizCaDataTable> dataset)
		{
			_traincmd = CommandFactory.CreateTrainCommand(CommandType.SVMTrainRBFGS1, this);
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
			// On cancel, evaluation is skipped but CalTrainRes still runs, with an empty list.
			if (!_cts.IsCancellationRequested)
			{
				list = Evaluate4Train(_traincmd.OutputFileName, CommandType.SVMEvaluate, inputFileList);
			}
			_logger.WriteLog(Name, "Caluculate Rank");
			Func<OutputOperator> func = () => new SVMOutput();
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
			// Results are handled in ascending Id order, and each SVM output file is deleted once
			// it has been rewritten as a temp CSV.
			List<SizCaFileInfo> list = Evaluate(_traincmd.OutputFileName, CommandType.SVMEvaluate, filelist);
			List<SizCaDataTable> list2 = new List<SizCaDataTable>();
			foreach (SizCaFileInfo item in from x in list
				orderby x.Id
				select x)
			{
				SVMOutput svmOutput = new SVMOutput();
				svmOutput.FileName = item.FileName;
				svmOutput.Read();
				SizCaDataTable sizCaDataTable = new SizCaDataTable();
				sizCaDataTable.SetData(svmOutput.Data);
				sizCaDataTable.RawDataType = item.RawDataType;
				sizCaDataTable.Id = item.Id;
				sizCaDataTable.FullFilePath = base.SizCaWorkSpace.CreateTempFileName(".csv");
				sizCaDataTable.WriteFile();
				list2.Add(sizCaDataTable);
				if (File.Exists(svmOutput.FileName))
				{
					File.Delete(svmOutput.FileName);
				}
			}
			return list2;
		}
	}
}
