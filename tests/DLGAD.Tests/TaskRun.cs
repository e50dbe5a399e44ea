using System.IO.Compression;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks;

namespace DLGAD.Tests;

/// <summary>Steps of a task run as a caller takes them: input tables, training through the composite, export and reload.</summary>
public static class TaskRun
{
    /// <summary>A SizCaDataTable read from a CSV file, with a new id.</summary>
    public static SizCaDataTable Table(string path, RawDataTypes type)
    {
        var t = new SizCaDataTable { FullFilePath = path, RawDataType = type, Id = IdGenerator.GetInstance().GetId() };
        string err = "";
        Assert.True(t.ReadFile(ref err), err);
        return t;
    }

    /// <summary>CanAnalyze, PrepareAnalyze and Analyze; returns the selected task, which must have succeeded.</summary>
    public static SizCaTaskItem Train(SizCaTaskComposite comp)
    {
        string msg = "";
        Assert.True(comp.CanAnalyze(ref msg), msg);
        var errors = new List<string>();
        comp.ExceptionEvt = e => errors.Add(e.Message);
        comp.PrepareAnalyze();
        comp.Analyze();
        var task = comp.ChildItems.Single(t => t.IsSelected);
        Assert.True(task.GetAnalyzeStatus() == SizCaAnalyzeStatus.Success, string.Join("; ", errors));
        return task;
    }

    /// <summary>Exports the composite to a zip in dir, extracts it and loads the task's folder with CreateAllTaskForEvaluate.</summary>
    public static SizCaTaskItem ExportAndReload(SizCaTaskComposite comp, SizCaTaskItem task, string dir)
    {
        var zip = Path.Combine(dir, "model.zip");
        Assert.True(comp.ExportModel(zip));
        ZipFile.ExtractToDirectory(zip, Path.Combine(dir, "model"));
        return SizCaTaskFactory.CreateAllTaskForEvaluate(new[] { Path.Combine(dir, "model", task.Id.ToString()) }, isDllExecute: true).ChildItems.Single();
    }
}
