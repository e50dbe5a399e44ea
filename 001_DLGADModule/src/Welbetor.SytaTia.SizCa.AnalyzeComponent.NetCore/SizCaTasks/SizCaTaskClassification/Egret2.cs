/*
 * Runs the same LDA classification flow as Egret, standardizing and training on feature columns,
 * but adds outlier removal and correlation-based column pruning. PrepareAnalyze removes outliers,
 * drops columns that GetSameCorColumn reports for CorRate, and rewrites UsingColumns before
 * computing averages and population deviations. Preprocess therefore reduces later data to the
 * pruned columns, removes outliers from normal and abnormal tables, and passes prediction tables
 * through. Train and Evaluate share the model file held by _traincmd. ExportModel and ImportModel
 * persist the statistics and the model.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;

public class Egret2 : SizCaTaskClassification
{
    /// <summary>
    /// Holds the column averages and deviations computed in PrepareAnalyze or loaded by ImportModel
    /// and reused for every file in Preprocess.
    /// </summary>
    private ProcCmd_Standardize _stdcmd;

    /// <summary>
    /// A placeholder until Train replaces it; its OutputFileName is the model file used by Evaluate
    /// and ExportModel.
    /// </summary>
    private ProcCmd _traincmd;

    public Egret2(bool isDllExecute, bool fromGetModelTagnum = false)
        : base(isDllExecute, fromGetModelTagnum)
    {
        Id = new Guid("{58DFC608-7939-4B2E-B7F7-70C8F4240E7C}");
        Name = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.Name_Egret2;
        Type = ComponentType.Item;
        Description = "動物の説明をここに指定してください";
        CanExport = true;
        _traincmd = new ProcCmd_LDATrain();
        _stdcmd = new ProcCmd_Standardize();
        IsSelected = true;
    }

    public override void AnalyzeCancel()
    {
        _traincmd.CancelWork();
        base.AnalyzeCancel();
    }

    public override bool ExportModel(string path)
    {
        bool result = base.ExportModel(path);
        // Nothing is written for the statistics while Average is empty, and nothing for the model
        // unless its file exists.
        if (_stdcmd.Average.Any())
        {
            string preprocInfoPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            _stdcmd.ExportProperty(preprocInfoPath);
        }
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
        // Each file is imported only if present; labels and workspace are set on the command
        // before its ImportProperty call.
        if (File.Exists(preprocInfoPath))
        {
            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;
            _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
            _stdcmd.ImportProperty(preprocInfoPath);
        }
        string modelFilePath = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELFILENAME;
        if (File.Exists(modelFilePath))
        {
            _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
            _traincmd.IndexLabel = IndexLabel;
            _traincmd.ExLabel = ExLabel;
            _traincmd.ImportProperty(modelFilePath);
        }
        return result;
    }

    public override void PrepareAnalyze()
    {
        base.PrepareAnalyze();
        // Prediction tables are left out, so only normal and abnormal data shape the outlier
        // removal, column pruning and statistics.
        IEnumerable<SizCaDataTable> filelist = from x in TempDataList.Values
                                               where x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal
                                               select x;
        List<SizCaDataTable> list = RemoveColumn(filelist, UsingColumns);
        // Outliers are removed before merging, so the correlation check and the statistics both
        // see the filtered rows.
        List<SizCaDataTable> list2 = RemoveOutliers(list);
        string mergedFilePath = "";
        list2.MergeData(SizCaWorkSpace.WorkSpaceDir, ref mergedFilePath);
        SizCaDataTable sizCaDataTable = new SizCaDataTable();
        sizCaDataTable.FullFilePath = mergedFilePath;
        string errorMessage = "";
        sizCaDataTable.ReadFile(ref errorMessage);
        // The columns GetSameCorColumn returns for CorRate are excluded along with IndexLabel and
        // ExLabel, so UsingColumns keeps only the remaining feature columns.
        IEnumerable<string> sameCorColumns = GetSameCorColumn(sizCaDataTable, CorRate);
        IEnumerable<string> excludeColumns = sameCorColumns.Concat(new string[2] { IndexLabel, ExLabel });
        // UsingColumns is overwritten here, so every later Preprocess call uses the pruned set.
        // Names come from the first table, e.g. columns [idx, ex, a, b, c] with c reported gives
        // [a, b].
        UsingColumns = list2.FirstOrDefault().ColumnNames.Where((string c) => !excludeColumns.Contains(c)).ToList();
        if (File.Exists(mergedFilePath))
        {
            File.Delete(mergedFilePath);
        }
        // A second reduction and merge makes the statistics cover only the kept columns, matching
        // what Preprocess will standardize.
        List<SizCaDataTable> selectedList = RemoveColumn(list2, UsingColumns);
        string selectedMergedFilePath = "";
        selectedList.MergeData(SizCaWorkSpace.WorkSpaceDir, ref selectedMergedFilePath);
        SizCaDataTable sizCaDataTable2 = new SizCaDataTable();
        sizCaDataTable2.FullFilePath = selectedMergedFilePath;
        errorMessage = "";
        sizCaDataTable2.ReadFile(ref errorMessage);
        _stdcmd.IndexLabel = IndexLabel;
        _stdcmd.ExLabel = ExLabel;
        _stdcmd.CalAvgStd(sizCaDataTable2);
        StringBuilder sb = new StringBuilder();
        _stdcmd.Average.Select((KeyValuePair<string, double> a) => sb.Append($"{a.Key}={a.Value},")).ToList();
        _logger.WriteLog(Name, sb.ToString());
        sb.Clear();
        _stdcmd.Stdevp.Select((KeyValuePair<string, double> a) => sb.Append($"{a.Key}={a.Value},")).ToList();
        _logger.WriteLog(Name, sb.ToString());
        // The files behind all three intermediate lists, and the second merged file, are deleted
        // once the statistics are in memory.
        list.ForEach(delegate (SizCaDataTable x)
        {
            if (File.Exists(x.FullFilePath))
            {
                File.Delete(x.FullFilePath);
            }
        });
        list2.ForEach(delegate (SizCaDataTable x)
        {
            if (File.Exists(x.FullFilePath))
            {
                File.Delete(x.FullFilePath);
            }
        });
        selectedList.ForEach(delegate (SizCaDataTable x)
        {
            if (File.Exists(x.FullFilePath))
            {
                File.Delete(x.FullFilePath);
            }
        });
        if (File.Exists(selectedMergedFilePath))
        {
            File.Delete(selectedMergedFilePath);
        }
    }

    public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
    {
        // Tables are reduced to the columns PrepareAnalyze kept, so column sets match the stored
        // statistics.
        List<SizCaDataTable> removelist = RemoveColumn(dataset, UsingColumns);
        List<SizCaDataTable> tgtdatatables = new List<SizCaDataTable>();
        // Outlier removal applies only to normal and abnormal tables; prediction tables are
        // appended unchanged afterwards. The result lists labelled tables first and prediction
        // tables last, and tables of any other RawDataType are dropped.
        List<SizCaDataTable> outlist = RemoveOutliers(from x in removelist
                                                    where x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal
                                                    select x);
        IEnumerable<SizCaDataTable> enumerable = from x in removelist
                                                 where x.RawDataType == RawDataTypes.prediction
                                                 select x;
        foreach (SizCaDataTable item in outlist)
        {
            tgtdatatables.Add(item);
        }
        foreach (SizCaDataTable pred in enumerable)
        {
            tgtdatatables.Add(pred);
        }
        List<SizCaFileInfo> outputList = new List<SizCaFileInfo>();
        foreach (SizCaDataTable data in tgtdatatables)
        {
            // The shared command is reused, so its input and output paths are reset before each
            // DoWork; every table gets a new temp CSV.
            _stdcmd.InputFileName = data.FullFilePath;
            _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
            _stdcmd.DoWork(false);
            if (InputDataList.ContainsKey(data.Id))
            {
                _logger.WriteLog(Name, $"Standardize:{InputDataList[data.Id].FullFilePath}");
            }
            // The new entry keeps the source Id, RawDataType and SamplingRate but points at the
            // standardized file.
            SizCaFileInfo info = new SizCaFileInfo
            {
                Id = data.Id,
                RawDataType = data.RawDataType,
                SamplingRate = data.SamplingRate,
                FileName = _stdcmd.OutputFileName
            };
            outputList.Add(info);
        }
        return outputList.CreateDataTable();
    }

    public override void Train(IEnumerable<SizCaDataTable> dataset)
    {
        // Each Train call creates a new train command whose model goes to a fresh temp XML path.
        _traincmd = CommandFactory.CreateTrainCommand(CommandType.LDATrain, this);
        _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

        List<SizCaFileInfo> list = new List<SizCaFileInfo>();
        // The split files come back through ref; they are evaluated for ranking and deleted at the
        // end.
        ReturnCode returnCode = Train(_traincmd, dataset, TrainingRate, ref list);
        _logger.WriteLog(Name, "Training Finish");
        // A failed training throws before any evaluation, so no ranking is computed.
        if (returnCode != ReturnCode.Success)
        {
            throw new Exception("unable to make model");
        }
        List<SizCaFileInfo> list2 = new List<SizCaFileInfo>();
        // When cancelled, evaluation is skipped and CalTrainRes receives an empty list.
        if (!_cts.IsCancellationRequested)
        {
            list2 = Evaluate4Train(_traincmd.OutputFileName, CommandType.LDAEvaluate, list);
        }
        _logger.WriteLog(Name, "Caluculate Rank");

        Func<OutputOperator> newoutputMethod = () => new LDAOutput();
        CalTrainRes(list2, newoutputMethod);
        // Both the evaluation outputs and the training split files are deleted whether or not
        // evaluation ran.
        foreach (SizCaFileInfo item in list2)
        {
            if (File.Exists(item.FileName))
            {
                File.Delete(item.FileName);
            }
        }
        foreach (SizCaFileInfo item2 in list)
        {
            if (File.Exists(item2.FileName))
            {
                File.Delete(item2.FileName);
            }
        }
    }

    public override List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> filelist)
    {
        // Scores the tables against the model file from the last Train or ImportModel.
        List<SizCaFileInfo> list = Evaluate(_traincmd.OutputFileName, CommandType.LDAEvaluate, filelist);
        List<SizCaDataTable> list2 = new List<SizCaDataTable>();
        // Results are ordered by Id; each LDA output is read, copied into a new table written to
        // its own temp CSV, and the raw output file is deleted.
        foreach (SizCaFileInfo item in list.OrderBy((SizCaFileInfo x) => x.Id))
        {
            LDAOutput ldaOutput = new LDAOutput();
            ldaOutput.FileName = item.FileName;
            ldaOutput.Read();
            SizCaDataTable sizCaDataTable = new SizCaDataTable();
            sizCaDataTable.SetData(ldaOutput.Data);
            sizCaDataTable.RawDataType = item.RawDataType;
            sizCaDataTable.Id = item.Id;
            sizCaDataTable.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
            sizCaDataTable.WriteFile();
            list2.Add(sizCaDataTable);
            if (File.Exists(ldaOutput.FileName))
            {
                File.Delete(ldaOutput.FileName);
            }
        }
        return list2;
    }
}
