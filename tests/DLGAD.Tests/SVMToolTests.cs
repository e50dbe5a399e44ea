/*
 * Exercises the SVM, SVR and related data tools through their Main or Exec entry points on small
 * CSV files, plus the SVM library's own train, save and load calls. Shared helpers build the
 * training and evaluation argument lists and read the ScoredLabel column back as a map from id to
 * score. Most tests use the two six-row classes around (1,1) and (-1,-1). One theory instead gives
 * each of twelve tools a nonexistent input path and checks the message written to the condition
 * file.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.MelneZa.NetStandard;
using SVMTrain = Welbetor.SytaTia.ML.Tools.SVMTrain.NetCore.Program;
using SVMEvaluate = Welbetor.SytaTia.ML.Tools.SVMEvaluate.NetCore.Program;
using SVRTrain = Welbetor.SytaTia.ML.Tools.SVRTrain.NetCore.Program;
using SVREvaluate = Welbetor.SytaTia.ML.Tools.SVREvaluate.NetCore.Program;
using LDATrain = Welbetor.SytaTia.ML.Tools.LDATrain.NetCore.Program;
using LDAEvaluate = Welbetor.SytaTia.ML.Tools.LDAEvaluate.NetCore.Program;
using Lot = Welbetor.SytaTia.ML.Tools.Lot.NetCore.Program;
using MirrorLANNOVEX = Welbetor.SytaTia.ML.Tools.MirrorLANNOVEX.NetCore.Program;
using RemoveOutliers = Welbetor.SytaTia.ML.Tools.RemoveOutliers.NetCore.Program;
using ExcludeVar0 = Welbetor.SytaTia.ML.Tools.ExcludeVar0.NetCore.Program;
using ExcludeOutlier = Welbetor.SytaTia.ML.Tools.ExcludeOutlier.NetCore.Program;
using Cor = Welbetor.SytaTia.ML.Tools.Cor.NetCore.Program;
using DataAlign = Welbetor.SytaTia.ML.Tools.DataAlign.NetCore.Program;

namespace DLGAD.Tests;

/// <summary>
/// Because these tests share the "tools" collection, xUnit does not run them in parallel with the
/// other test classes in that collection.
/// </summary>
[Collection("tools")]
public class SVMToolTests
{
    // ids 0-5: ex 1 around (1,1); ids 6-11: ex -1 around (-1,-1)
    static readonly string[] Pos = Enumerable.Range(0, 6).Select(k => $"{k},1.{k},1.{5 - k},1").ToArray();
    /// <summary>
    /// For k = 2 the rows are "2,1.2,1.3,1" and "8,-1.2,-0.7,-1".
    /// </summary>
    static readonly string[] Neg = Enumerable.Range(0, 6).Select(k => $"{k + 6},-1.{k},-0.{9 - k},-1").ToArray();

    /// <summary>
    /// Every tool run uses gamma 0.5, eps 0.1, coef 0 and degree 3, with id as the index and ex as
    /// the label column. Only the SVM type, kernel, C and nu vary.
    /// </summary>
    static string[] Train(string file, string type, string kernel, string model, string c = "1", string nu = "0.5") =>
        new[] { "-trainfile", file, "-svmtype", type, "-kernel", kernel, "-c", c, "-gamma", "0.5", "-nu", nu, "-eps", "0.1",
                "-coef", "0", "-degree", "3", "-modelfile", model, "-index", "id", "-ex", "ex" };

    static string[] Eva(string file, string model, string output) =>
        new[] { "-evafile", file, "-modelfile", model, "-out", output, "-index", "id", "-ex", "ex" };

    /// <summary>id -> ScoredLabel of an SVMEvaluate/SVREvaluate output.</summary>
    static Dictionary<string, double> Scores(string output)
    {
        // The score column is found by header name rather than position, and the id is taken from
        // the first column. A repeated id would make ToDictionary throw.
        int col = File.ReadLines(output).First().Split(',').ToList().IndexOf("ScoredLabel");
        return Csv.Rows(output).ToDictionary(r => r[0], r => double.Parse(r[col]));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CSVC_RBF_scores_each_row_with_the_sign_of_its_ex(bool negativeFirst)
    {
        var dir = Csv.Dir();
        // Both class orders are run, so the test shows that the score sign follows ex and not
        // which class comes first in the file.
        var data = Csv.Write(dir, "train.csv", new[] { "id,x1,x2,ex" }.Concat(negativeFirst ? Neg.Concat(Pos) : Pos.Concat(Neg)).ToArray());
        string model = Path.Combine(dir, "svm.xml"), output = Path.Combine(dir, "result.csv");
        Assert.Equal(0, SVMTrain.Main(Train(data, "C_SVC", "RBF", model)));
        Assert.Equal(0, SVMEvaluate.Main(Eva(data, model, output)));
        var scores = Scores(output);
        Assert.Equal(12, scores.Count);
        Assert.All(scores, s => Assert.Equal(int.Parse(s.Key) < 6 ? 1 : -1, Math.Sign(s.Value)));
    }

    [Fact]
    public void EpsilonSVR_LINEAR_follows_y_equals_2x_plus_1()
    {
        var dir = Csv.Dir();
        var train = Csv.Write(dir, "train.csv", new[] { "id,x,ex" }.Concat(Enumerable.Range(0, 12).Select(k => $"{k},{k},{2 * k + 1}")).ToArray());
        // Test points sit halfway between training points. For k = 3, x = 3.5 and the expected
        // value is 2 * 3.5 + 1 = 8, accepted from 7.85 to 8.15.
        var test = Csv.Write(dir, "test.csv", new[] { "id,x,ex" }.Concat(Enumerable.Range(0, 11).Select(k => $"{k},{k}.5,{2 * k + 2}")).ToArray());
        string model = Path.Combine(dir, "svr.xml"), output = Path.Combine(dir, "result.csv");
        Assert.Equal(0, SVRTrain.Main(Train(train, "EPSILON_SVR", "LINEAR", model)));
        Assert.Equal(0, SVREvaluate.Main(Eva(test, model, output)));
        var scores = Scores(output);
        Assert.Equal(11, scores.Count);
        Assert.All(scores, s => Assert.InRange(s.Value, 2 * int.Parse(s.Key) + 2 - 0.15, 2 * int.Parse(s.Key) + 2 + 0.15));
    }

    [Fact]
    public void OneClass_RBF_scores_a_far_point_below_zero()
    {
        var dir = Csv.Dir();
        // Removing every minus sign moves the negative rows to the positive side, so all 12
        // training rows lie near (1,1) with ex 1. For example, "6,-1.0,-0.9,-1" becomes
        // "6,1.0,0.9,1".
        var train = Csv.Write(dir, "train.csv", new[] { "id,x1,x2,ex" }.Concat(Pos).Concat(Neg.Select(r => r.Replace("-", ""))).ToArray());
        // The test file repeats the training lines, header included, and adds id 99 at (8,8), far
        // from all of them.
        var test = Csv.Write(dir, "test.csv", File.ReadAllLines(train).Append("99,8,8,1").ToArray());
        string model = Path.Combine(dir, "svm.xml"), output = Path.Combine(dir, "result.csv");
        Assert.Equal(0, SVMTrain.Main(Train(train, "ONE_CLASS", "RBF", model, nu: "0.1")));
        Assert.Equal(0, SVMEvaluate.Main(Eva(test, model, output)));
        var scores = Scores(output);
        Assert.True(scores["99"] < 0);
        // With nu at 0.1, some training rows may score below zero, so only 10 of the 12 are
        // required to score zero or more.
        Assert.True(scores.Count(s => s.Key != "99" && s.Value >= 0) >= 10);
    }

    [Fact]
    public void Saved_and_loaded_model_predicts_the_same_values()
    {
        var x = Pos.Concat(Neg).Select(r => r.Split(',')).ToList();
        // Feature indices start at 0 here: x1 is node 0 and x2 is node 1.
        var nodes = x.Select(r => new List<SVMNode> { new() { Index = 0, Value = double.Parse(r[1]) }, new() { Index = 1, Value = double.Parse(r[2]) } }).ToList();
        var model = SVM.Train(new SVMProblem { Length = x.Count, X = nodes, Y = x.Select(r => double.Parse(r[3])).ToList() },
                              new SVMParameter { SVMType = SVMType.C_SVC, KernelType = KernelType.RBF, C = 1, Gamma = 0.5 });
        var file = Path.Combine(Csv.Dir(), "model.txt");
        SVM.SVMSaveModel(file, model);
        var loaded = SVM.SVMLoadModel(file);
        // The decision values are compared exactly, so saving and loading must keep every model
        // number without loss.
        Assert.Equal(nodes.Select(n => SVM.Predict_Fx(model, n)), nodes.Select(n => SVM.Predict_Fx(loaded, n)));
    }

    [Fact]
    public void SVMTrain_keeps_each_feature_on_its_column_when_a_cell_before_it_is_empty()
    {
        var dir = Csv.Dir();
        var rows = Pos.Concat(Neg).Select(r => r.Split(',')).ToList();
        // Empties x1 of row id 0, which leaves that row with a value only for x2.
        rows[0][1] = "";
        var data = Csv.Write(dir, "train.csv", new[] { "id,x1,x2,ex" }.Concat(rows.Select(r => string.Join(",", r))).ToArray());
        string xml = "";
        // Besides the exit code, Exec hands back the model XML through xml.
        Assert.Equal(0, SVMTrain.Exec(Train(data, "C_SVC", "RBF", Path.Combine(dir, "svm.xml")), ref xml));
        // The value stored under the model property entry is what SVMLoadModel is given below.
        var file = new XmlReader().ReadMemory<SVMModelFileProperty>(xml).ChildItems.First(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY).Value;
        // 空の x1 は飛ばし、x2 は番号 1 のまま
        var nodes = rows.Select(r => new[] { 1, 2 }.Where(k => r[k] != "").Select(k => new SVMNode { Index = k - 1, Value = double.Parse(r[k]) }).ToList()).ToList();
        // This in-memory model uses the same C, gamma, nu, P and degree as the tool arguments.
        // Equal predictions on every row show the tool built the same problem, with x2 kept at
        // index 1.
        var expected = SVM.Train(new SVMProblem { Length = rows.Count, X = nodes, Y = rows.Select(r => double.Parse(r[3])).ToList() },
                                 new SVMParameter { SVMType = SVMType.C_SVC, KernelType = KernelType.RBF, C = 1, Gamma = 0.5, Nu = 0.5, P = 0.1, Degree = 3 });
        Assert.Equal(nodes.Select(n => SVM.Predict_Fx(expected, n)), nodes.Select(n => SVM.Predict_Fx(SVM.SVMLoadModel(file), n)));
    }

    [Fact]
    public void SVMTrain_rejects_a_non_positive_C()
    {
        var dir = Csv.Dir();
        var data = Csv.Write(dir, "train.csv", new[] { "id,x1,x2,ex" }.Concat(Pos).Concat(Neg).ToArray());
        var model = Path.Combine(dir, "svm.xml");
        Assert.Equal(-1, SVMTrain.Main(Train(data, "C_SVC", "RBF", model, c: "0")));
        Assert.False(File.Exists(model));
    }

    [Theory]
    [InlineData("SVMTrain")]
    [InlineData("SVMEvaluate")]
    [InlineData("SVREvaluate")]
    [InlineData("LDATrain")]
    [InlineData("LDAEvaluate")]
    [InlineData("Lot")]
    [InlineData("MirrorLANNOVEX")]
    [InlineData("RemoveOutliers")]
    [InlineData("ExcludeVar0")]
    [InlineData("ExcludeOutlier")]
    [InlineData("Cor")]
    [InlineData("DataAlign")]
    public void A_missing_input_file_is_reported_without_reading_it(string tool)
    {
        var dir = Csv.Dir();
        string none = Path.Combine(dir, "none.csv"), model = Path.Combine(dir, "none.xml"), output = Path.Combine(dir, "out.csv");
        string cond = Path.Combine(dir, "cond.txt");
        var io = new[] { "-in", none, "-out", output, "-modelfile", model, "-index", "id", "-ex", "ex", "-condition", cond };
        // Evaluate-style tools take -evafile instead of -in, and every tool also gets -condition,
        // the file whose text is read back below.
        var eva = Eva(none, model, output).Append("-condition").Append(cond).ToArray();
        int rc = tool switch
        {
            "SVMTrain" => SVMTrain.Main(Train(none, "C_SVC", "RBF", model).Append("-condition").Append(cond).ToArray()),
            "SVMEvaluate" => SVMEvaluate.Main(eva),
            "SVREvaluate" => SVREvaluate.Main(eva),
            "LDATrain" => LDATrain.Main(new[] { "-trainfile", none, "-modelfile", model, "-index", "id", "-ex", "ex", "-condition", cond }),
            "LDAEvaluate" => LDAEvaluate.Main(eva),
            "Lot" => Lot.Main(io),
            "RemoveOutliers" => RemoveOutliers.Main(io),
            "ExcludeVar0" => ExcludeVar0.Main(io),
            "ExcludeOutlier" => ExcludeOutlier.Main(io.Append("-val").Append("2").ToArray()),
            "Cor" => Cor.Main(io),
            "DataAlign" => DataAlign.Main(io.Append("-standard").Append(none).ToArray()),
            _ => MirrorLANNOVEX.Main(io),
        };
        Assert.Equal(-1, rc);
        var text = File.ReadAllText(cond);
        // The condition file must say that the input file is missing and must not also say that
        // there is no data.
        Assert.Contains("入力ファイルがありません", text);
        Assert.DoesNotContain("データがありません", text);
    }
}
