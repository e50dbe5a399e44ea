/*
 * Runs the LDA train and evaluate tools in sequence. Training writes an XML model from a CSV
 * indexed by id, with ex as the ±1 label, and evaluation rescores that same file. A second test
 * checks that a text feature makes training fail and leaves no model file.
 */
using LDATrain = Welbetor.SytaTia.ML.Tools.LDATrain.NetCore.Program;
using LDAEvaluate = Welbetor.SytaTia.ML.Tools.LDAEvaluate.NetCore.Program;

namespace DLGAD.Tests;

[Collection("tools")]
public class LDATests
{
    [Fact]
    public void Train_then_evaluate_scores_each_row_with_the_sign_of_its_ex()
    {
        var dir = Csv.Dir();
        // Six rows near the origin have ex 1 and six near (5, 5) have ex -1, so a straight line
        // separates them.
        var data = Csv.Write(dir, "train.csv", "id,a,b,ex",
            "1,0.1,0.3,1", "2,0.5,-0.2,1", "3,-0.3,0.1,1", "4,0.2,0.6,1", "5,-0.4,-0.5,1", "6,0.0,0.2,1",
            "7,5.2,4.8,-1", "8,4.7,5.1,-1", "9,5.5,5.6,-1", "10,4.9,4.4,-1", "11,5.1,5.0,-1", "12,4.6,5.3,-1");
        var model = Path.Combine(dir, "lda.xml");
        var result = Path.Combine(dir, "result.csv");
        Assert.Equal(0, LDATrain.Main(new[] { "-trainfile", data, "-modelfile", model, "-index", "id", "-ex", "ex" }));
        Assert.Equal(0, LDAEvaluate.Main(new[] { "-evafile", data, "-modelfile", model, "-out", result, "-index", "id", "-ex", "ex" }));
        var ex = Csv.Rows(data).ToDictionary(r => r[0], r => double.Parse(r[3]));
        var rows = Csv.Rows(result);
        Assert.Equal(12, rows.Count);
        // Result rows are matched to the input by id, and each row's fourth cell must share the
        // sign of its ex.
        Assert.All(rows, r => Assert.Equal(Math.Sign(ex[r[0]]), Math.Sign(double.Parse(r[3]))));
    }

    [Fact]
    public void Train_fails_on_a_non_numeric_feature_and_writes_no_model()
    {
        var dir = Csv.Dir();
        var data = Csv.Write(dir, "train.csv", "id,a,name,ex", "1,0.1,x,1", "2,0.5,y,1", "3,5.2,z,-1", "4,4.7,w,-1");
        var model = Path.Combine(dir, "lda.xml");
        Assert.Equal(-1, LDATrain.Main(new[] { "-trainfile", data, "-modelfile", model, "-index", "id", "-ex", "ex" }));
        Assert.False(File.Exists(model));
    }
}
