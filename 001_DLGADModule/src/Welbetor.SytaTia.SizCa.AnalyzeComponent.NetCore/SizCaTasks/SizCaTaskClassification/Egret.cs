/*
 * Trains and applies an LDA classification task on standardized feature columns. PrepareAnalyze
 * pools the normal and abnormal tables and computes each column's average and population standard
 * deviation into _stdcmd. Preprocess then standardizes every table with those same statistics.
 * Train builds and scores the LDA model whose file path _traincmd keeps, and Evaluate scores new
 * tables against that file. ExportModel and ImportModel save and restore both pieces, so
 * statistics must exist (computed or imported) before Preprocess, and a model file before
 * Evaluate.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;

public class Egret : SizCaTaskClassification
{
    /// <summary>
    /// Shared standardization command: its Average and Stdevp are filled by PrepareAnalyze or
    /// ImportModel and then reused for every file in Preprocess, so all files are scaled by the
    /// same numbers.
    /// </summary>
    public ProcCmd_Standardize _stdcmd;

    /// <summary>
    /// Starts as a plain LDA train command so AnalyzeCancel and ImportModel work before any
    /// training; Train replaces it, and its OutputFileName is the model file read by Evaluate and
    /// ExportModel.
    /// </summary>
    public ProcCmd _traincmd;

    public Egret(bool isDllExecute, bool fromGetModelTagnum = false)
        : base(isDllExecute, fromGetModelTagnum)
    {
        Id = new Guid("{12A26C2E-02C6-486E-A2A0-3B3B7954E021}");
        Name = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.Name_Egret;
        Type = ComponentType.Item;
        Description = "新しい動物名が必要です";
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
        // An empty Average means no statistics were computed or imported, so no preprocessing file
        // is written; each part is exported only if it exists.
        if (_stdcmd.Average.Any())
        {
            string preprocInfoPath = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            _stdcmd.ExportProperty(preprocInfoPath);
        }
        // The model is exported only when the command's output file is on disk, which is the case
        // after Train has written it.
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
        // Each file is optional: a missing one leaves that command unchanged, while the base
        // import result is still returned.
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
        // Only normal and abnormal tables feed the statistics; prediction data never influences
        // the averages or deviations.
        IEnumerable<SizCaDataTable> filelist = from x in TempDataList.Values
                                               where x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal
                                               select x;
        List<SizCaDataTable> selectedList = RemoveColumn(filelist, UsingColumns);
        // On cancellation the method returns before any statistics are computed, so Average and
        // Stdevp keep their earlier contents.
        if (_cts.IsCancellationRequested)
        {
            return;
        }
        _logger.WriteLog(Name, "Standardize Start");
        string mergedFilePath = "";
        // The tables are merged into one file so the statistics cover all rows pooled together
        // rather than each file separately; the path comes back through the ref argument.
        selectedList.MergeData(SizCaWorkSpace.WorkSpaceDir, ref mergedFilePath);
        SizCaDataTable sizCaDataTable = new SizCaDataTable();
        sizCaDataTable.FullFilePath = mergedFilePath;
        string errorMessage = "";
        sizCaDataTable.ReadFile(ref errorMessage);
        _stdcmd.IndexLabel = IndexLabel;
        _stdcmd.ExLabel = ExLabel;
        _stdcmd.CalAvgStd(sizCaDataTable);
        StringBuilder sb = new StringBuilder();
        // ToList forces the lazy Select to run so each pair is appended, e.g. Average {a: 1.5, b:
        // 2} logs "a=1.5,b=2,".
        _stdcmd.Average.Select((KeyValuePair<string, double> a) => sb.Append($"{a.Key}={a.Value},")).ToList();
        _logger.WriteLog(Name, sb.ToString());
        sb.Clear();
        _stdcmd.Stdevp.Select((KeyValuePair<string, double> a) => sb.Append($"{a.Key}={a.Value},")).ToList();
        _logger.WriteLog(Name, sb.ToString());
        // Once the statistics are held in memory, the merged file and the files behind
        // selectedList are deleted.
        if (File.Exists(mergedFilePath))
        {
            File.Delete(mergedFilePath);
        }
        selectedList.ForEach(delegate (SizCaDataTable x)
        {
            if (File.Exists(x.FullFilePath))
            {
                File.Delete(x.FullFilePath);
            }
        });
    }

    public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
    {
        List<SizCaDataTable> list = RemoveColumn(dataset, UsingColumns);
        List<SizCaFileInfo> list2 = new List<SizCaFileInfo>();
        foreach (SizCaDataTable item in list)
        {
            // One command object is reused, so input and output paths are reset before each
            // DoWork; each table gets its own new temp CSV.
            _stdcmd.InputFileName = item.FullFilePath;
            _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
            _stdcmd.DoWork(false);
            if (InputDataList.ContainsKey(item.Id))
            {
                _logger.WriteLog(Name, $"Standardize:{InputDataList[item.Id].FullFilePath}");
            }
            // The new entry keeps the source Id, RawDataType and SamplingRate but points at the
            // standardized file.
            SizCaFileInfo item2 = new SizCaFileInfo
            {
                Id = item.Id,
                RawDataType = item.RawDataType,
                SamplingRate = item.SamplingRate,
                FileName = _stdcmd.OutputFileName
            };
            list2.Add(item2);
        }
        return list2.CreateDataTable();
    }

    public override void Train(IEnumerable<SizCaDataTable> dataset)
    {
        // A fresh train command is made on each call and writes its model to a new temp XML file.
        _traincmd = CommandFactory.CreateTrainCommand(CommandType.LDATrain, this);
        _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");
        List<SizCaFileInfo> list = new List<SizCaFileInfo>();
        // The list is filled through ref with the split files; they are evaluated below and
        // deleted at the end.
        ReturnCode returnCode = Train(_traincmd, dataset, TrainingRate, ref list);
        _logger.WriteLog(Name, "Training Finish");
        if (returnCode != ReturnCode.Success)
        {
            throw new Exception("unable to make model");
        }
        List<SizCaFileInfo> list2 = new List<SizCaFileInfo>();
        // If cancelled, list2 stays empty and CalTrainRes receives no results.
        if (!_cts.IsCancellationRequested)
        {
            list2 = Evaluate4Train(_traincmd.OutputFileName, CommandType.LDAEvaluate, list);
        }
        _logger.WriteLog(Name, "Caluculate Rank");

        Func<OutputOperator> newoutputMethod = () => new LDAOutput();
        CalTrainRes(list2, newoutputMethod);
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
        List<SizCaFileInfo> list = Evaluate(_traincmd.OutputFileName, CommandType.LDAEvaluate, filelist);
        List<SizCaDataTable> list2 = new List<SizCaDataTable>();
        // Ordering by Id makes the output order independent of the evaluation order. Each LDA
        // output is copied into a new table in its own temp CSV, and the raw output file is then
        // deleted.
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
