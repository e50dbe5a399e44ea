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
    private ProcCmd_Standardize _stdcmd;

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
        if (_stdcmd.Average.Any())
        {
            string value = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
            _stdcmd.ExportProperty(value);
        }
        if (File.Exists(_traincmd.OutputFileName))
        {
            string value2 = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELFILENAME;
            _traincmd.ExportProperty(value2);
        }
        return result;
    }

    public override bool ImportModel(string path)
    {
        bool result = base.ImportModel(path);
        string text = path + Path.DirectorySeparatorChar + SizCaTaskItem.PREPROCINFOFILENAME;
        if (File.Exists(text))
        {
            _stdcmd.IndexLabel = IndexLabel;
            _stdcmd.ExLabel = ExLabel;
            _stdcmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
            _stdcmd.ImportProperty(text);
        }
        string text2 = path + Path.DirectorySeparatorChar + SizCaTaskItem.MODELFILENAME;
        if (File.Exists(text2))
        {
            _traincmd.WorkspaceDir = SizCaWorkSpace.WorkSpaceDir;
            _traincmd.IndexLabel = IndexLabel;
            _traincmd.ExLabel = ExLabel;
            _traincmd.ImportProperty(text2);
        }
        return result;
    }

    public override void PrepareAnalyze()
    {
        base.PrepareAnalyze();
        IEnumerable<SizCaDataTable> filelist = from x in TempDataList.Values
                                               where x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal
                                               select x;
        List<SizCaDataTable> list = RemoveColumn(filelist, UsingColumns);
        List<SizCaDataTable> list2 = RemoveOutliers(list);
        string FullFilePath = "";
        list2.MergeData(SizCaWorkSpace.WorkSpaceDir, ref FullFilePath);
        SizCaDataTable sizCaDataTable = new SizCaDataTable();
        sizCaDataTable.FullFilePath = FullFilePath;
        string errorMessage = "";
        sizCaDataTable.ReadFile(ref errorMessage);
        IEnumerable<string> enumerable = GetSameCorColumn(sizCaDataTable, CorRate);
        IEnumerable<string> enumerable2 = enumerable.Concat(new string[2] { IndexLabel, ExLabel });
        UsingColumns = list2.FirstOrDefault().ColumnNames.Where((string c) => !enumerable2.Contains(c)).ToList();
        if (File.Exists(FullFilePath))
        {
            File.Delete(FullFilePath);
        }
        List<SizCaDataTable> selectedList = RemoveColumn(list2, UsingColumns);
        string FullFilePath2 = "";
        selectedList.MergeData(SizCaWorkSpace.WorkSpaceDir, ref FullFilePath2);
        SizCaDataTable sizCaDataTable2 = new SizCaDataTable();
        sizCaDataTable2.FullFilePath = FullFilePath2;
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
        if (File.Exists(FullFilePath2))
        {
            File.Delete(FullFilePath2);
        }
    }

    public override List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset)
    {
        List<SizCaDataTable> list = RemoveColumn(dataset, UsingColumns);
        List<SizCaDataTable> list2 = new List<SizCaDataTable>();
        List<SizCaDataTable> list3 = RemoveOutliers(from x in list
                                                    where x.RawDataType == RawDataTypes.normal || x.RawDataType == RawDataTypes.abnormal
                                                    select x);
        IEnumerable<SizCaDataTable> enumerable = from x in list
                                                 where x.RawDataType == RawDataTypes.prediction
                                                 select x;
        foreach (SizCaDataTable item in list3)
        {
            list2.Add(item);
        }
        foreach (SizCaDataTable item2 in enumerable)
        {
            list2.Add(item2);
        }
        List<SizCaFileInfo> list4 = new List<SizCaFileInfo>();
        foreach (SizCaDataTable item3 in list2)
        {
            _stdcmd.InputFileName = item3.FullFilePath;
            _stdcmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".csv");
            _stdcmd.DoWork(false);
            if (InputDataList.ContainsKey(item3.Id))
            {
                _logger.WriteLog(Name, $"Standardize:{InputDataList[item3.Id].FullFilePath}");
            }
            SizCaFileInfo item4 = new SizCaFileInfo
            {
                Id = item3.Id,
                RawDataType = item3.RawDataType,
                SamplingRate = item3.SamplingRate,
                FileName = _stdcmd.OutputFileName
            };
            list4.Add(item4);
        }
        return list4.CreateDataTable();
    }

    public override void Train(IEnumerable<SizCaDataTable> dataset)
    {
        _traincmd = CommandFactory.CreateTrainCommand(CommandType.LDATrain, this);
        _traincmd.OutputFileName = SizCaWorkSpace.CreateTempFileName(".xml");

        List<SizCaFileInfo> list = new List<SizCaFileInfo>();
        ReturnCode returnCode = Train(_traincmd, dataset, TrainingRate, ref list);
        _logger.WriteLog(Name, "Training Finish");
        if (returnCode != ReturnCode.Success)
        {
            throw new Exception("unable to make model");
        }
        List<SizCaFileInfo> list2 = new List<SizCaFileInfo>();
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
        foreach (SizCaFileInfo item in list.OrderBy((SizCaFileInfo x) => x.Id))
        {
            LDAOutput lDAOutput = new LDAOutput();
            lDAOutput.FileName = item.FileName;
            lDAOutput.Read();
            SizCaDataTable sizCaDataTable = new SizCaDataTable();
            sizCaDataTable.SetData(lDAOutput.Data);
            sizCaDataTable.RawDataType = item.RawDataType;
            sizCaDataTable.Id = item.Id;
            sizCaDataTable.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
            sizCaDataTable.WriteFile();
            list2.Add(sizCaDataTable);
            if (File.Exists(lDAOutput.FileName))
            {
                File.Delete(lDAOutput.FileName);
            }
        }
        return list2;
    }
}
