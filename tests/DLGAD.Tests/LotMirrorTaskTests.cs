/*
 * Drives task groups 2 and 3 as a caller would. The factory composite is narrowed to one task
 * type, trained on labelled tables, exported and reloaded. The loaded task then scores new normal
 * and abnormal tables. Lot writes whole lot files, Rows writes row-level files, and Score runs
 * tables through AddLabel, Preprocess and Evaluate, flattening the results to class, index and
 * score. Tests need enough scores whose sign matches the class, positive for normal and negative
 * for abnormal. One test instead hands a filled composite to CancelAfterTraining.
 */
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;
using static DLGAD.Tests.TaskRun;

namespace DLGAD.Tests;

/// <summary>Tasks driven as a caller drives them: composite train, export, re-import, evaluate.</summary>
[Collection("tools")]
public class LotMirrorTaskTests
{
    /// <summary>A lot file: id, a, b, c over 20 rows; abnormal lots are shifted and noisier.</summary>
    static string Lot(string dir, bool normal, int seed)
    {
        // Normal lots follow sin(i/3) and cos(i/4) plus noise under 0.3, with c in [0, 1).
        // Abnormal lots scale the wave by 3 and shift it by 2, so their c lies in [2, 5).
        var r = new Random(seed);
        double k = normal ? 1 : 3, m = normal ? 0 : 2;
        // The file name joins the class prefix and the seed, so the distinct seeds used here never
        // overwrite one another.
        return Csv.Write(dir, $"{(normal ? "ok" : "ng")}{seed}.csv", new[] { "id,a,b,c" }.Concat(Enumerable.Range(0, 20).Select(i =>
            $"{i},{m + k * Math.Sin(i / 3.0) + r.NextDouble() * 0.3},{m + k * Math.Cos(i / 4.0) + r.NextDouble() * 0.3},{m + k * r.NextDouble()}")).ToArray());
    }

    /// <summary>Rows id, a, b: normal near 0, abnormal near 3.</summary>
    static string Rows(string dir, bool normal, int seed, int count)
    {
        var r = new Random(seed);
        // a and b are m plus a uniform in [0, 1): that is [0, 1) for normal rows and [3, 4) for
        // abnormal ones.
        double m = normal ? 0 : 3;
        return Csv.Write(dir, $"rows{seed}.csv", new[] { "id,a,b" }.Concat(Enumerable.Range(0, count).Select(i =>
            $"{i},{m + r.NextDouble()},{m + r.NextDouble()}")).ToArray());
    }

    /// <summary>Trains the task through its composite, exports, re-imports and returns the loaded task.</summary>
    static SizCaTaskItem TrainExportImport(Guid group, Type task, string dir, IEnumerable<SizCaDataTable> inputs, string index)
    {
        var comp = SizCaTaskFactory.CreateAllTask(isDllExecute: true).First(c => c.Id == group);
        // Selection compares the exact type, so a subclass of the given type stays unselected.
        comp.ChildItems.ForEach(t => t.IsSelected = t.GetType() == task);
        comp.IndexLabel = index;
        comp.ExLabel = DefineString.DEFAULT_CLASSIFICATION_EXLABEL;
        foreach (var t in inputs) comp.InputDataList.Add(t.Id, t);
        return ExportAndReload(comp, Train(comp), dir);
    }

    /// <summary>(class, index, ScoredLabel) of each scored result row; the data goes into InputDataList as the tasks' log lines expect;
    /// SVMOutput pads short files with blank rows.</summary>
    static List<(RawDataTypes type, string index, double score)> Score(SizCaTaskItem task, IEnumerable<SizCaDataTable> data)
    {
        foreach (var d in data) task.InputDataList.Add(d.Id, d);
        // Each result table is flattened row by row, with the index cell read as text. A
        // ScoredLabel that does not parse becomes NaN and is then filtered out.
        return task.Evaluate(task.Preprocess(task.AddLabel(data))).SelectMany(t => t.Rows.Select(r => (type: t.RawDataType,
            index: Convert.ToString(r[t.GetColumnIndex(task.IndexLabel)]), score: double.TryParse(Convert.ToString(r[t.GetColumnIndex("ScoredLabel")]), out var v) ? v : double.NaN)))
            .Where(s => !double.IsNaN(s.score)).ToList();
    }

    [Theory]
    [InlineData(typeof(Deer))]
    [InlineData(typeof(Giraffe))]
    [InlineData(typeof(Sai))]
    public void Lot_task_trains_on_lot_files_and_scores_one_row_per_lot_after_reimport(Type type)
    {
        var dir = Csv.Dir();
        // Eight normal lots (seeds 0 to 7) and eight abnormal lots (seeds 100 to 107) train the
        // task.
        var inputs = Enumerable.Range(0, 8).Select(i => Table(Lot(dir, true, i), RawDataTypes.normal))
            .Concat(Enumerable.Range(0, 8).Select(i => Table(Lot(dir, false, 100 + i), RawDataTypes.abnormal))).ToList();
        var task = TrainExportImport(SizCaTaskFactory.TaskGroup2, type, dir, inputs, "id");

        var scores = Score(task, Enumerable.Range(0, 3).Select(i => Table(Lot(dir, true, 50 + i), RawDataTypes.normal))
            .Concat(Enumerable.Range(0, 3).Select(i => Table(Lot(dir, false, 150 + i), RawDataTypes.abnormal))));
        Console.WriteLine($"{type.Name}: " + string.Join(" ", scores.Select(s => $"{s.type}[{s.index}]:{s.score:G4}")));
        // one row per lot, the index column holding the lot's number
        Assert.Equal(new[] { "0", "1", "2", "0", "1", "2" }, scores.Select(s => s.index));
        // More than 3 of the 6 lots, so at least 4, must score with their class's sign. The index
        // order also requires normal results before abnormal ones.
        Assert.True(scores.Count(s => Math.Sign(s.score) == (s.type == RawDataTypes.normal ? 1 : -1)) > 3);
    }

    [Theory]
    [InlineData(typeof(Deer))]
    [InlineData(typeof(Sai))]
    [InlineData(typeof(Kanahebi))]
    public void Task_cancelled_when_training_starts_ends_Canceled_without_an_exception(Type type)
    {
        var dir = Csv.Dir();
        // Alone(type) supplies the composite. Four normal and four abnormal lots are loaded before
        // CancelAfterTraining takes over.
        var comp = Alone(type);
        comp.IndexLabel = "id";
        comp.ExLabel = DefineString.DEFAULT_CLASSIFICATION_EXLABEL;
        foreach (var t in Enumerable.Range(0, 4).Select(i => Table(Lot(dir, true, i), RawDataTypes.normal))
            .Concat(Enumerable.Range(0, 4).Select(i => Table(Lot(dir, false, 100 + i), RawDataTypes.abnormal))))
            comp.InputDataList.Add(t.Id, t);
        CancelAfterTraining(comp);
    }

    [Fact]
    public void Kanahebi_trains_on_the_mirrored_set_and_scores_each_row_after_reimport()
    {
        var dir = Csv.Dir();
        // Thirty rows per class train Kanahebi, and each test row is then scored on its own rather
        // than per lot.
        var task = TrainExportImport(SizCaTaskFactory.TaskGroup3, typeof(Kanahebi), dir,
            new[] { Table(Rows(dir, true, 1, 30), RawDataTypes.normal), Table(Rows(dir, false, 2, 30), RawDataTypes.abnormal) }, "id");

        var scores = Score(task, new[] { Table(Rows(dir, true, 3, 10), RawDataTypes.normal), Table(Rows(dir, false, 4, 10), RawDataTypes.abnormal) });
        Console.WriteLine("Kanahebi: " + string.Join(" ", scores.Select(s => $"{s.type}[{s.index}]:{s.score:G4}")));
        // All 10 + 10 rows must get a parseable score, and more than half, so at least 11, must
        // match their class's sign.
        Assert.Equal(20, scores.Count);
        Assert.True(scores.Count(s => Math.Sign(s.score) == (s.type == RawDataTypes.normal ? 1 : -1)) > 10);
    }
}
