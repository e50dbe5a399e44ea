/*
 * Writes small seeded CSV files and drives the factory's classification composites through
 * training, export and reload, scoring, cancellation and input checks. Rows and Series produce
 * reproducible data in which normal and abnormal rows are far apart. Composite turns on one child
 * of TaskGroup1 by type name, and the helpers imported from TaskRun train, export and cancel.
 * Sharing the "tools" collection keeps xUnit from running these tests in parallel with the others
 * in it.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;
using Resource = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource;
using static DLGAD.Tests.TaskRun;

namespace DLGAD.Tests;

/// <summary>Classification tasks driven through SizCaTaskFactory's composites, in-process.</summary>
[Collection("tools")]
public class ClassificationTaskTests
{
    // normal rows rise from 0 to 1, abnormal rows scatter around 3
    static string[] Rows(int n, bool normal, int seed)
    {
        // With a fixed seed the rows are the same on every run. For n = 20 and i = 10, a normal
        // row has a in [0.5, 0.55), b in [1.0, 1.05) and c in [0.25, 0.3). Abnormal a and b lie in
        // [3, 4) and c in [1.5, 2.5).
        var r = new Random(seed);
        return new[] { "a,b,c" }.Concat(Enumerable.Range(0, n).Select(i => normal
            ? $"{(double)i / n + 0.05 * r.NextDouble():0.###},{2.0 * i / n + 0.05 * r.NextDouble():0.###},{0.5 * i / n + 0.05 * r.NextDouble():0.###}"
            : $"{3 + r.NextDouble():0.###},{3 + r.NextDouble():0.###},{1.5 + r.NextDouble():0.###}")).ToArray();
    }

    // 60 hourly rows with a Time index: normal rows wave around 0, abnormal rows around 3 (Sunfish filters over 24 rows)
    static string[] Series(bool normal, int seed)
    {
        // The day is 1 + i/24 and the hour is i % 24, so row 30 is stamped day 02 at 06:00. The
        // abnormal offset of 3 is added to a and b, and the c column holds o + r.NextDouble().
        var r = new Random(seed);
        double o = normal ? 0 : 3;
        return new[] { "Time,a,b,c" }.Concat(Enumerable.Range(0, 60).Select(i =>
            $"2024/01/{1 + i / 24:00} {i % 24:00}:00,{o + Math.Sin(i / 3.0) + 0.2 * r.NextDouble():0.###},{o + Math.Cos(i / 4.0) + 0.2 * r.NextDouble():0.###},{o + r.NextDouble():0.###}")).ToArray();
    }

    /// <summary>TaskGroup1 with only the named task selected, labels set and the given tables added.</summary>
    static SizCaTaskComposite Composite(string task, params SizCaDataTable[] tables)
    {
        var comp = SizCaTaskFactory.CreateAllTask(isDllExecute: true).Single(c => c.Id == SizCaTaskFactory.TaskGroup1);
        // The name must equal the child's class name exactly, so "Egret" turns on only the Egret
        // child and every other child is deselected.
        comp.ChildItems.ForEach(t => t.IsSelected = t.GetType().Name == task);
        comp.IndexLabel = DefineString.DEFAULT_INDEXLABEL;
        comp.ExLabel = DefineString.DEFAULT_CLASSIFICATION_EXLABEL;
        foreach (var t in tables) { comp.InputDataList.Add(t.Id, t); }
        return comp;
    }

    [Theory]
    [InlineData("Egret")]    // LDA
    [InlineData("Cargamo")]  // SVM RBF
    [InlineData("Morumoto")] // SVM linear
    public void Task_trains_exports_reimports_and_scores_new_rows_by_class(string name)
    {
        var dir = Csv.Dir();
        // The model trains on 20 normal and 20 abnormal rows with seeds 1 and 2. Scoring later
        // uses new rows with seeds 3 and 4 and runs on the reloaded item, not on the trained one.
        var comp = Composite(name, Table(Csv.Write(dir, "ok.csv", Rows(20, true, 1)), RawDataTypes.normal),
            Table(Csv.Write(dir, "ng.csv", Rows(20, false, 2)), RawDataTypes.abnormal));
        var item = ExportAndReload(comp, Train(comp), dir);
        foreach (var t in new[] { Table(Csv.Write(dir, "ok2.csv", Rows(10, true, 3)), RawDataTypes.normal), Table(Csv.Write(dir, "ng2.csv", Rows(10, false, 4)), RawDataTypes.abnormal) })
        {
            item.InputDataList.Add(t.Id, t);
        }
        var scored = item.Evaluate(item.Preprocess(item.AddLabel(item.InputDataList.Values)));

        Assert.Equal(2, scored.Count);
        foreach (var s in scored)
        {
            var signs = s.GetColumnValue("ScoredLabel").Select(v => Math.Sign(Convert.ToDouble(v))).ToList();
            Assert.Equal(10, signs.Count);
            // More than 5 of the 10 rows must carry the sign of the table's class: +1 for normal,
            // -1 for abnormal. The failure message lists every sign.
            Assert.True(signs.Count(v => v == (s.RawDataType == RawDataTypes.normal ? 1 : -1)) > 5, $"{s.RawDataType}: {string.Join(",", signs)}");
        }
    }

    [Fact]
    public void Cargamo_STARDOM_export_writes_the_same_file_whatever_the_culture()
    {
        var dir = Csv.Dir();
        var comp = Composite("Cargamo", Table(Csv.Write(dir, "ok.csv", Rows(20, true, 1)), RawDataTypes.normal),
            Table(Csv.Write(dir, "ng.csv", Rows(20, false, 2)), RawDataTypes.abnormal));
        var task = Train(comp);
        // The same trained task is exported twice, once with an empty culture argument and once
        // with de-DE, and the two results must compare equal.
        Assert.Equal(ExportStardom(task, Path.Combine(dir, "inv.txt"), ""), ExportStardom(task, Path.Combine(dir, "de.txt"), "de-DE"));
    }

    [Theory]
    [InlineData(typeof(Egret))]
    [InlineData(typeof(Egret2))]
    [InlineData(typeof(Cargamo))]
    [InlineData(typeof(Cargamo2))]
    [InlineData(typeof(Kasago))]
    [InlineData(typeof(Kangaroo))]
    [InlineData(typeof(Sunfish))]
    [InlineData(typeof(Arikui))]
    [InlineData(typeof(Beetle))]
    public void Task_cancelled_when_training_starts_ends_Canceled_without_an_exception(Type type)
    {
        var dir = Csv.Dir();
        // Each type runs as its own composite with the hourly Series data and Time as the index
        // label, not the default one.
        var comp = Alone(type);
        comp.IndexLabel = "Time";
        comp.ExLabel = DefineString.DEFAULT_CLASSIFICATION_EXLABEL;
        foreach (var t in new[] { Table(Csv.Write(dir, "ok.csv", Series(true, 1)), RawDataTypes.normal), Table(Csv.Write(dir, "ng.csv", Series(false, 2)), RawDataTypes.abnormal) })
        {
            comp.InputDataList.Add(t.Id, t);
        }
        CancelAfterTraining(comp);
    }

    [Fact]
    public void CanAnalyze_is_false_without_abnormal_data()
    {
        var dir = Csv.Dir();
        var comp = Composite("Egret", Table(Csv.Write(dir, "ok.csv", Rows(5, true, 1)), RawDataTypes.normal));
        string msg = "";
        Assert.False(comp.CanAnalyze(ref msg));
        Assert.Contains(Resource.Msg_NotHaveNGData, msg);
    }

    [Fact]
    public void CanAnalyze_is_false_when_the_files_have_different_columns()
    {
        var dir = Csv.Dir();
        // Only the abnormal file's header is renamed, so its third column is d while the normal
        // file's is c.
        var comp = Composite("Egret", Table(Csv.Write(dir, "ok.csv", Rows(5, true, 1)), RawDataTypes.normal),
            Table(Csv.Write(dir, "ng.csv", Rows(5, false, 2).Select(l => l.Replace("a,b,c", "a,b,d")).ToArray()), RawDataTypes.abnormal));
        string msg = "";
        Assert.False(comp.CanAnalyze(ref msg));
        Assert.Contains(Resource.Msg_DifferentColumn, msg);
    }
}
