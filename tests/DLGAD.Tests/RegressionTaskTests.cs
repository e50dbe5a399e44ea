/*
 * Drives the regression tasks the way a caller does. A composite gets index and target labels plus
 * a training table, TaskRun trains it, and the trained task, or an exported and reloaded copy,
 * scores a separate prediction table. Training uses rows 0-59 and scoring uses rows 100-119 of the
 * same synthetic formula, so predictions can be checked against the known Target column. Other
 * tests check that STARDOM export is the same under different cultures, that cancelling just as
 * training starts ends cleanly, and that training data lacking the target column is refused.
 */
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskRegression;
using Welbetor.SytaTia.SizCa.Resource.NetStandard;
using static DLGAD.Tests.TaskRun;

namespace DLGAD.Tests;

/// <summary>
/// The regression tasks through a SizCaTaskComposite: train, export, re-import, evaluate.
/// The model factor and the RandomForest task need the random-forest stand-in (stubs/) on PATH.
/// </summary>
[Collection("tools")]
public class RegressionTaskTests
{
    // Target = 3a - 2b + 10 with a small wobble
    static string[] Data(int n, int from) => new[] { "Time,a,b,Target" }.Concat(Enumerable.Range(from, n).Select(i =>
        $"{i},{i % 10 * 0.5},{i % 7 * 0.3},{3 * (i % 10 * 0.5) - 2 * (i % 7 * 0.3) + 10 + i % 3 * 0.05}")).ToArray();

    /// <summary>
    /// Children are matched by exact runtime type, so only the requested child of task group 5 ends
    /// up selected and every other child is deselected.
    /// </summary>
    static SizCaTaskComposite Group5(Type selected)
    {
        var comp = SizCaTaskFactory.CreateAllTask(isDllExecute: true).Single(c => c.Id == SizCaTaskFactory.TaskGroup5);
        comp.ChildItems.ForEach(t => t.IsSelected = t.GetType() == selected);
        return comp;
    }

    /// <summary>The composite with its labels set and 60 training rows added.</summary>
    static SizCaTaskComposite WithTraining(SizCaTaskComposite comp, string dir)
    {
        comp.IndexLabel = "Time";
        comp.ExLabel = DefineString.DEFAULT_REGRESSION_EXLABEL;
        var train = Table(Csv.Write(dir, "train.csv", Data(60, 0)), RawDataTypes.training);
        comp.InputDataList.Add(train.Id, train);
        return comp;
    }

    /// <summary>Trains the selected task on 60 rows, optionally exports and re-imports it, and scores 20 new rows.</summary>
    static (SizCaTaskRegression task, List<double> score, List<double> target) Run(SizCaTaskComposite comp, string dir, bool reimport)
    {
        // Run returns this trained task even when scoring uses the reloaded copy, so model factors
        // are always read from the trained one.
        var task = (SizCaTaskRegression)Train(WithTraining(comp, dir));
        var t = reimport ? ExportAndReload(comp, task, dir) : task;
        // Rows 100-119 follow the same formula as training. For i = 103: a = 1.5, b = 5 * 0.3 =
        // 1.5, and Target = 4.5 - 3 + 10 + 0.05 = 11.55.
        var test = Table(Csv.Write(dir, "test.csv", Data(20, 100)), RawDataTypes.prediction);
        t.InputDataList.Add(test.Id, test);
        // The test table is preprocessed before Evaluate, and exactly one result table is expected
        // for the single input.
        var result = t.Evaluate(t.Preprocess(new[] { test })).Single();
        return (task, result.GetColumnValue("ScoredLabel").Select(Convert.ToDouble).ToList(),
            test.GetColumnValue("Target").Select(Convert.ToDouble).ToList());
    }

    /// <summary>
    /// Zip stops at the shorter list, so callers check the score count separately.
    /// </summary>
    static double MeanAbsError(List<double> a, List<double> b) => a.Zip(b, (x, y) => Math.Abs(x - y)).Average();

    [Fact]
    public void PolarBear_trains_with_model_factor_and_predicts_Target_after_reimport()
    {
        var dir = Csv.Dir();
        var (task, score, target) = Run(Group5(typeof(PolarBear)), dir, true);
        Assert.Equal(20, score.Count);
        Assert.True(MeanAbsError(score, target) < 0.3);
        // model factor by the random forest: one importance per feature
        Assert.Equal(new[] { "a", "b" }, task.SizCaResultRegression.ModelFactor.Keys.OrderBy(k => k));
    }

    [Theory]
    [InlineData(typeof(PolarBear2))] // PolarBear: in its own test above
    [InlineData(typeof(BrownBear))]
    [InlineData(typeof(BrownBear2))]
    public void STARDOM_export_writes_the_same_file_whatever_the_culture(Type type)
    {
        var dir = Csv.Dir();
        var task = Train(WithTraining(Alone(type), dir));
        // An empty culture name gives the invariant culture. The two exported texts must be
        // identical, so no value may change with the German decimal comma.
        Assert.Equal(ExportStardom(task, Path.Combine(dir, "inv.txt"), ""), ExportStardom(task, Path.Combine(dir, "de.txt"), "de-DE"));
    }

    [Fact]
    public void Panda_predicts_Target_after_reimport()
    {
        var (task, score, target) = Run(Group5(typeof(Panda)), Csv.Dir(), true);
        Assert.Equal(20, score.Count);
        double ms = score.Average(), mt = target.Average();
        // Pearson correlation between scores and targets, computed from sums of centred values.
        var cor = score.Zip(target, (s, y) => (s - ms) * (y - mt)).Sum()
            / Math.Sqrt(score.Sum(s => (s - ms) * (s - ms)) * target.Sum(y => (y - mt) * (y - mt)));
        Assert.True(cor > 0.8, $"correlation {cor}");
        // not squeezed toward the median: the error is small against the spread of Target
        var sd = Math.Sqrt(target.Sum(y => (y - mt) * (y - mt)) / target.Count);
        var error = MeanAbsError(score, target);
        Assert.True(error < 0.3 * sd, $"error {error}, sd {sd}");
        Assert.Equal(2, task.SizCaResultRegression.ModelFactor.Count);
    }

    [Fact]
    public void RandomForest_task_trains_and_predicts_Target()
    {
        var comp = new SizCaTaskComposite { AnalyzeType = AnalyzeType.Regression };
        comp.ChildItems.Add(new RandomForest(true));
        // There is no export step here: the directly built task scores with the model it just
        // trained.
        var (_, score, target) = Run(comp, Csv.Dir(), false);
        Assert.Equal(20, score.Count);
        Assert.True(MeanAbsError(score, target) < 1.0);
    }

    [Theory]
    [InlineData(typeof(PolarBear))]
    [InlineData(typeof(PolarBear2))]
    [InlineData(typeof(BrownBear))]
    [InlineData(typeof(BrownBear2))]
    [InlineData(typeof(RandomForest))]
    public void Task_cancelled_when_training_starts_ends_Canceled_without_an_exception(Type type)
    {
        // Every listed type goes through the same cancel path, and all the assertions are in
        // CancelAfterTraining.
        CancelAfterTraining(WithTraining(Alone(type), Csv.Dir()));
    }

    [Fact]
    public void Panda_cancelled_when_training_starts_ends_Canceled_without_a_model_factor()
    {
        var comp = WithTraining(Group5(typeof(Panda)), Csv.Dir());
        CancelAfterTraining(comp);
        // After the cancel, the selected Panda must leave its model factor empty, unlike the
        // successful run, which records two entries.
        Assert.Empty(((Panda)comp.ChildItems.Single(t => t.IsSelected)).SizCaResultRegression.ModelFactor);
    }

    [Fact]
    public void CanAnalyze_refuses_training_data_without_Target()
    {
        var comp = new SizCaTaskComposite { IndexLabel = "Time", ExLabel = DefineString.DEFAULT_REGRESSION_EXLABEL };
        comp.ChildItems.Add(new PolarBear(true));
        // Cutting each line at its last comma drops the Target column and leaves the header
        // "Time,a,b".
        var data = Table(Csv.Write(Csv.Dir(), "train.csv", Data(10, 0).Select(l => l[..l.LastIndexOf(',')]).ToArray()), RawDataTypes.training);
        comp.InputDataList.Add(data.Id, data);
        string msg = "";
        // CanAnalyze reports through msg, which must include the different-column resource text.
        Assert.False(comp.CanAnalyze(ref msg));
        Assert.Contains(Resource.Msg_DifferentColumn, msg);
    }
}
