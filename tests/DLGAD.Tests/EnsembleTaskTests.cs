/*
 * Trains one classification task inside a composite on a normal and an abnormal table, exports and
 * reloads it, then scores new rows and compares each score's sign with its class. TrainAndEvaluate
 * carries both tests, which differ only in whether the task comes from the factory or is built by
 * hand.
 */
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;
using static DLGAD.Tests.TaskRun;

namespace DLGAD.Tests;

/// <summary>The ensemble-SVM tasks through the composite: train, export, re-import, evaluate (in-process).</summary>
[Collection("tools")]
public class EnsembleTaskTests
{
    // n rows of Time,a,b,c: normal near 0, abnormal near 3
    static string[] Data(int n, double offset, int seed) => new[] { "Time,a,b,c" }.Concat(Enumerable.Range(0, n).Select(i =>
        $"{seed + i},{offset + (i * 7 + seed) % 10 * 0.1},{offset + (i * 3 + seed) % 7 * 0.15},{offset + (i * 5 + seed) % 9 * 0.1}")).ToArray();

    /// <summary>Trains the task in its composite, exports, re-imports and scores new normal and abnormal rows.</summary>
    static List<(double Score, int Class)> TrainAndEvaluate(SizCaTaskComposite comp, SizCaTaskItem task)
    {
        var dir = Csv.Dir();
        comp.ChildItems.ForEach(x => x.IsSelected = x == task);
        comp.IndexLabel = "Time";
        comp.ExLabel = DefineString.DEFAULT_CLASSIFICATION_EXLABEL;
        // Data keeps offset-0 values in 0 to 0.9 and offset-3 values in 3 to 3.9, so the classes
        // never overlap. For example, with seed 1, row 2's a is (15 % 10) * 0.1 + 3 = 3.5.
        foreach (var t in new[] { Table(Csv.Write(dir, "ok.csv", Data(24, 0, 0)), RawDataTypes.normal),
                                  Table(Csv.Write(dir, "ng.csv", Data(24, 3, 1)), RawDataTypes.abnormal) })
            comp.InputDataList.Add(t.Id, t);
        var loaded = ExportAndReload(comp, Train(comp), dir);

        var newdata = new[] { Table(Csv.Write(dir, "new_ok.csv", Data(10, 0, 5)), RawDataTypes.prediction),
                              Table(Csv.Write(dir, "new_ng.csv", Data(10, 3, 6)), RawDataTypes.prediction) };
        foreach (var t in newdata) loaded.InputDataList.Add(t.Id, t);
        var scored = loaded.Evaluate(loaded.Preprocess(newdata));
        Assert.Equal(2, scored.Count);
        // Scores from the first returned table are tagged +1 and those from the second -1. This
        // relies on Evaluate returning tables in the order new_ok, then new_ng.
        return scored.SelectMany((t, k) => t.GetColumnValue("ScoredLabel").Select(v => (Convert.ToDouble(v), k == 0 ? 1 : -1))).ToList();
    }

    static void AssertMostMatch(List<(double Score, int Class)> rows)
    {
        // 20 is the 10 + 10 new rows. At least 16 (80%) must match their class in sign, and a zero
        // score matches neither class.
        Assert.Equal(20, rows.Count);
        Assert.True(rows.Count(r => Math.Sign(r.Score) == r.Class) >= 16, string.Join(" ", rows.Select(r => $"{r.Class}:{r.Score}")));
    }

    [Fact]
    public void Hedgehog_trains_exports_reimports_and_scores_by_class()
    {
        var comp = SizCaTaskFactory.CreateAllTask(isDllExecute: true).First(c => c.Id == SizCaTaskFactory.TaskGroup1);
        AssertMostMatch(TrainAndEvaluate(comp, comp.ChildItems.OfType<Hedgehog>().Single()));
    }

    [Fact]
    public void Hedgehog_x_built_by_hand_is_reimported_by_the_factory_and_scores_by_class()
    {
        var comp = new SizCaTaskComposite();
        // As the only child of an empty composite, this task is the one TrainAndEvaluate selects.
        var task = new Hedgehog_x(true) { SubModelCnt = 5, PosSamplingCnt = 15, NegSamplingCnt = 15 };
        comp.ChildItems.Add(task);
        AssertMostMatch(TrainAndEvaluate(comp, task));
    }
}
