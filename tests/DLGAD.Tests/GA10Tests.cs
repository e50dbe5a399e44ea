/*
 * Tests the GA10 anomaly detector two ways. Its Main trains a model zip from normal rows and then
 * scores a test file. A Beetle2 task is also trained in a composite, exported, reloaded and scored
 * through EvaluateEngine. Both paths end in AssertScores, which needs every far-off row below zero
 * and most normal rows above.
 */
using Sushi.AI.EvaluateEngine.NetCore;
using System.IO.Compression;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;
using GA10 = Welbetor.SytaTia.ML.GA10.AnomalyDetector.AnomalyDetector;

namespace DLGAD.Tests;

/// <summary>The GA10 program start and the one-class tasks behind it.</summary>
[Collection("tools")]
public class GA10Tests
{
    // a normal cluster around (20, 50, 1); every 4th test row far off at (10, 55, -3)
    static string[] Rows(int n, int seed, bool withFar)
    {
        var rnd = new Random(seed);
        // The sum of three uniforms minus 1.5 lies in [-1.5, 1.5) and peaks at 0. So G(20, 0.5)
        // falls between 19.25 and 20.75.
        double G(double m, double s) => m + s * (rnd.NextDouble() + rnd.NextDouble() + rnd.NextDouble() - 1.5);
        // Far rows are i = 3, 7, 11 and so on, and only when withFar is set. Their c near -3 lies
        // far from the normal c of 1 ± 0.15.
        return new[] { "Time,a,b,c" }.Concat(Enumerable.Range(0, n).Select(i => withFar && i % 4 == 3
            ? $"{i},{G(10, 0.5)},{G(55, 1)},{G(-3, 0.1)}" : $"{i},{G(20, 0.5)},{G(50, 1)},{G(1, 0.1)}")).ToArray();
    }

    static void AssertScores(string result, int n)
    {
        // Column 4 is ScoredLabel, after Time, a, b and c.
        var scores = Csv.Rows(result).Select(r => double.Parse(r[4])).ToList();
        Assert.Equal(n, scores.Count);
        Assert.All(scores.Where((_, i) => i % 4 == 3), s => Assert.True(s < 0));
        var normal = scores.Where((_, i) => i % 4 != 3).ToList();
        // With 20 rows, 15 are normal, so at least 8 of them must score above zero.
        Assert.True(normal.Count(s => s > 0) > normal.Count / 2);
    }

    [Fact]
    public void Train_then_Evaluate_scores_far_off_rows_below_zero()
    {
        var dir = Csv.Dir();
        var model = Path.Combine(dir, "model.zip");
        // Arguments are key=value pairs. 120 normal rows with seed 1 train the model, and 20 rows
        // with seed 2 are scored.
        Assert.Equal(0, GA10.Main(new[] { "type=Train", "train=" + Csv.Write(dir, "normal.csv", Rows(120, 1, false)), "model=" + model }));
        var result = Path.Combine(dir, "result.csv");
        Assert.Equal(0, GA10.Main(new[] { "type=Evaluate", "model=" + model, "evaluate=" + Csv.Write(dir, "test.csv", Rows(20, 2, true)), "result=" + result }));
        Assert.Equal("Time,a,b,c,ScoredLabel", File.ReadLines(result).First());
        AssertScores(result, 20);
    }

    /// <summary>
    /// The first set names training data but no model path, and the second gives only a model. The
    /// relative files named are never created.
    /// </summary>
    [Theory]
    [InlineData("type=Train", "train=normal.csv")]
    [InlineData("type=Predict", "model=model.zip")]
    public void Argument_errors_return_minus_1(params string[] args) => Assert.Equal(-1, GA10.Main(args));

    [Fact]
    public void Beetle2_trains_in_a_composite_and_evaluates_after_reimport()
    {
        var dir = Csv.Dir();
        var composite = new SizCaTaskComposite { Id = Guid.NewGuid(), IndexLabel = "Time", ExLabel = DefineString.DEFAULT_CLASSIFICATION_EXLABEL };
        composite.ChildItems.Add(new Beetle2(true));
        var data = new SizCaDataTable { FullFilePath = Csv.Write(dir, "normal.csv", Rows(120, 3, false)), RawDataType = RawDataTypes.normal, Id = 1 };
        string msg = "";
        // ReadFile reports any failure through msg, which becomes the assertion message.
        Assert.True(data.ReadFile(ref msg), msg);
        composite.InputDataList.Add(data.Id, data);
        Assert.True(composite.CanAnalyze(ref msg), msg);
        // CanAnalyze, PrepareAnalyze and Analyze run in this order, and the status must then be
        // Success.
        composite.PrepareAnalyze();
        composite.Analyze();
        Assert.Equal(SizCaAnalyzeStatus.Success, composite.GetAnalyzeStatus());
        var model = Path.Combine(dir, "model.zip");
        Assert.True(composite.ExportModel(model));
        using (var zip = ZipFile.OpenRead(model)) Assert.NotNull(zip.GetEntry("InputFileList.xml"));

        // The using declaration disposes the engine at the end of the test. LoadProject rebuilds
        // the composite from the zip, which must hold just the Beetle2.
        using var engine = EvaluateEngine.CreateInstance();
        var loaded = engine.LoadProject(model, false);
        Assert.IsType<Beetle2>(Assert.Single(loaded.ChildItems));
        var result = Path.Combine(dir, "result.csv");
        Assert.Equal(0, engine.Evaluate(loaded, Csv.Write(dir, "test.csv", Rows(20, 4, true)), result));
        AssertScores(result, 20);
    }
}
