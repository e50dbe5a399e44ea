using System.Globalization;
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
        // Each table gets a fresh id from the shared generator.
        var t = new SizCaDataTable { FullFilePath = path, RawDataType = type, Id = IdGenerator.GetInstance().GetId() };
        string err = "";
        // err carries the reason for a failed read into the assert message.
        Assert.True(t.ReadFile(ref err), err);
        return t;
    }

    /// <summary>CanAnalyze, PrepareAnalyze and Analyze; returns the selected task and the messages of the exception events.</summary>
    static (SizCaTaskItem task, List<string> errors) Analyze(SizCaTaskComposite comp)
    {
        string msg = "";
        Assert.True(comp.CanAnalyze(ref msg), msg);
        var errors = new List<string>();
        // This is hooked before PrepareAnalyze so exceptions raised during preparation are
        // collected too; the assignment replaces any earlier handler.
        comp.ExceptionEvt = e => errors.Add(e.Message);
        comp.PrepareAnalyze();
        comp.Analyze();
        // Exactly one task must be selected, otherwise Single throws.
        return (comp.ChildItems.Single(t => t.IsSelected), errors);
    }

    /// <summary>Analyzes the composite; returns the selected task, which must have succeeded.</summary>
    public static SizCaTaskItem Train(SizCaTaskComposite comp)
    {
        var (task, errors) = Analyze(comp);
        Assert.True(task.GetAnalyzeStatus() == SizCaAnalyzeStatus.Success, string.Join("; ", errors));
        return task;
    }

    /// <summary>A composite holding one new in-process task of the given type, selected.</summary>
    public static SizCaTaskComposite Alone(Type type)
    {
        var comp = new SizCaTaskComposite();
        // Only a constructor whose first parameter is named isDllExecute is taken; First throws if
        // the type has none.
        var ctor = type.GetConstructors().First(c => c.GetParameters().FirstOrDefault()?.Name == "isDllExecute");
        // Optional parameters keep their defaults and every other one gets true, so isDllExecute
        // is true and each required parameter must accept a bool.
        comp.ChildItems.Add((SizCaTaskItem)ctor.Invoke(ctor.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : true).ToArray()));
        // The task is selected so that Analyze finds it through Single.
        comp.ChildItems[0].IsSelected = true;
        return comp;
    }

    /// <summary>Runs the composite and cancels it from the callback that announces "Start Training...", so that training runs
    /// to its end and then meets the cancel: the task must end Canceled without an exception event.</summary>
    public static void CancelAfterTraining(SizCaTaskComposite comp)
    {
        // The match is on exact text, so a changed progress message would leave the run uncanceled
        // and the status check below would fail.
        comp.UpdateEvt = e => { if (e.Message == "Start Training...") comp.AnalyzeCancel(); };
        var (task, errors) = Analyze(comp);
        Assert.Empty(errors);
        Assert.Equal(SizCaAnalyzeStatus.Canceled, task.GetAnalyzeStatus());
    }

    /// <summary>Exports the task's STARDOM file to path with the given current culture and returns its text.</summary>
    public static string ExportStardom(SizCaTaskItem task, string path, string culture)
    {
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        // Any culture-dependent formatting in the file follows the given culture; finally restores
        // the previous culture even when the export throws or fails the assert.
        try { Assert.True(task.Export2EstimationData(ExportTypes.STARDOM, path)); }
        finally { CultureInfo.CurrentCulture = old; }
        return File.ReadAllText(path);
    }

    /// <summary>Exports the composite to a zip in dir, extracts it and loads the task's folder with CreateAllTaskForEvaluate.</summary>
    public static SizCaTaskItem ExportAndReload(SizCaTaskComposite comp, SizCaTaskItem task, string dir)
    {
        var zip = Path.Combine(dir, "model.zip");
        Assert.True(comp.ExportModel(zip));
        // ExtractToDirectory throws if an extracted file already exists, so dir must not hold an
        // earlier model folder.
        ZipFile.ExtractToDirectory(zip, Path.Combine(dir, "model"));
        // The archive holds one folder per task id, and Single requires that folder to load
        // exactly one task.
        return SizCaTaskFactory.CreateAllTaskForEvaluate(new[] { Path.Combine(dir, "model", task.Id.ToString()) }, isDllExecute: true).ChildItems.Single();
    }
}
