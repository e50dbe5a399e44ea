/*
 * Runs the Lot and MirrorLANNOVEX command-line tools in process through their Main entry points on
 * small CSV files written to a fresh directory, and checks exit codes and output files. The mirror
 * test first trains a linear C_SVC model with SVMTrain, and MirrorLANNOVEX then reads that model
 * file along with the same training CSV.
 */
using Lot = Welbetor.SytaTia.ML.Tools.Lot.NetCore.Program;
using MirrorLANNOVEX = Welbetor.SytaTia.ML.Tools.MirrorLANNOVEX.NetCore.Program;
using SVMTrain = Welbetor.SytaTia.ML.Tools.SVMTrain.NetCore.Program;

namespace DLGAD.Tests;

/// <summary>
/// Because these tests share the "tools" collection, xUnit does not run them in parallel with the
/// other test classes in that collection.
/// </summary>
[Collection("tools")]
public class LotMirrorTests
{
    [Fact]
    public void Lot_writes_one_row_of_column_averages_and_variances()
    {
        var dir = Csv.Dir();
        var input = Csv.Write(dir, "lot.csv", "id,a,b,ex", "7,1,10,1", "8,2,20,1", "9,3,60,1", "10,6,30,1");
        var output = Path.Combine(dir, "out.csv");
        // Lot collapses the four input rows into one row. Here the id it keeps is 7, the first
        // row's, and ex keeps its value 1.
        Assert.Equal(0, Lot.Main(new[] { "-in", input, "-out", output, "-index", "id", "-ex", "ex" }));
        Assert.Equal("id,a_Avg,a_Var,b_Avg,b_Var,ex", File.ReadLines(output).First());
        // 母分散: a = 1,2,3,6 -> 3, 3.5 / b = 10,20,60,30 -> 30, 350
        Assert.Equal(new[] { new[] { "7", "3", "3.5", "30", "350", "1" } }, Csv.Rows(output));
    }

    [Fact]
    public void Lot_fails_on_a_non_numeric_feature_column()
    {
        var dir = Csv.Dir();
        var input = Csv.Write(dir, "lot.csv", "id,a,name,ex", "1,1,x,1", "2,2,y,1");
        var output = Path.Combine(dir, "out.csv");
        // The text column makes Lot exit with -1, and no output file is written at all.
        Assert.Equal(-1, Lot.Main(new[] { "-in", input, "-out", output, "-index", "id", "-ex", "ex" }));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void Mirror_adds_each_row_reflected_through_the_boundary_with_the_opposite_label()
    {
        var dir = Csv.Dir();
        // 原点対称の2クラス: 線形SVMの境界は x1 + x2 = 0、(a, b) の鏡像は (-b, -a)
        var train = Csv.Write(dir, "train.csv", "id,x1,x2,ex",
            "1,1,1,1", "2,1.5,2,1", "3,2,1.5,1", "4,-1,-1,-1", "5,-1.5,-2,-1", "6,-2,-1.5,-1");
        var model = Path.Combine(dir, "svm.xml");
        var output = Path.Combine(dir, "mirror.csv");
        // The argument string is split on spaces, so the temporary paths must not contain any.
        Assert.Equal(0, SVMTrain.Main(("-trainfile " + train + " -svmtype C_SVC -kernel LINEAR -c 1 -gamma 0.5 -nu 0.5 -eps 0.1 -coef 0 -degree 3 -modelfile " + model + " -index id -ex ex").Split(' ')));
        Assert.Equal(0, MirrorLANNOVEX.Main(new[] { "-in", train, "-out", output, "-modelfile", model, "-index", "id", "-ex", "ex" }));

        Assert.Equal("id,x1,x2,ex", File.ReadLines(output).First());
        var input = Csv.Rows(train);
        var rows = Csv.Rows(output);
        Assert.Equal(12, rows.Count);
        // The output holds the six input rows unchanged, then one mirrored row for each input row
        // in the same order. For example, row 2 at (1.5, 2) with ex 1 becomes (-2, -1.5) with ex
        // -1.
        Assert.Equal(input, rows.Take(6));
        foreach (var (src, m) in input.Zip(rows.Skip(6)))
        {
            Assert.Equal(src[0], m[0]);
            Assert.Equal(-double.Parse(src[3]), double.Parse(m[3]));
            Assert.Equal(-double.Parse(src[2]), double.Parse(m[1]), 6);
            Assert.Equal(-double.Parse(src[1]), double.Parse(m[2]), 6);
        }
    }
}
