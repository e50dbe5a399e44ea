/*
 * Runs the data tools in-process through their Main methods on small CSV files in fresh temp
 * folders, then checks the return codes, output headers and the rows kept. Csv creates each folder
 * and file, and Rows reads an output back. Most calls pass -index Time and -ex ex. Success should
 * return 0 and bad input -1. One test changes the process-wide current directory for a short time.
 */
using RemoveOutliers = Welbetor.SytaTia.ML.Tools.RemoveOutliers.NetCore.Program;
using ExcludeVar0 = Welbetor.SytaTia.ML.Tools.ExcludeVar0.NetCore.Program;
using ExcludeOutlier = Welbetor.SytaTia.ML.Tools.ExcludeOutlier.NetCore.Program;
using SplitColumn = Welbetor.SytaTia.ML.Tools.SplitColumn.NetCore.Program;
using Cor = Welbetor.SytaTia.ML.Tools.Cor.NetCore.Program;
using DataAlign = Welbetor.SytaTia.ML.Tools.DataAlign.NetCore.Program;

namespace DLGAD.Tests;

/// <summary>Temp folder and CSV helpers shared by the tool tests.</summary>
public static class Csv
{
    /// <summary>
    /// Each call makes a new folder named from a GUID in "N" format (32 hex digits, no hyphens), so
    /// tests can reuse file names like in.csv without clashing.
    /// </summary>
    public static string Dir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dlgad_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Write(string dir, string name, params string[] lines)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>Rows of a CSV without its header, split on commas; empty/blank padding rows dropped.</summary>
    public static List<string[]> Rows(string path) =>
        File.ReadAllLines(path).Skip(1).Where(l => l.Trim(' ', ',').Length > 0).Select(l => l.Split(',')).ToList();
}

/// <summary>
/// xUnit runs tests in the same collection one at a time rather than in parallel, which keeps the
/// current-directory switch below from affecting other tool runs.
/// </summary>
[Collection("tools")]
public class DataToolTests
{
    // 8 rows: row 8 holds an outlier in a; c is constant
    static readonly string[] Data =
    {
        "Time,a,b,c,ex",
        "1,1.0,2.0,5,1", "2,1.1,2.2,5,1", "3,0.9,1.9,5,1", "4,1.2,2.1,5,1",
        "5,1.0,2.3,5,1", "6,1.1,2.0,5,1", "7,0.95,2.05,5,1", "8,50,2.1,5,1",
    };

    /// <summary>
    /// In row 8, a is 50 while the other rows sit near 1. So only row 8 should go, and the Time
    /// column should read 1 to 7 in order.
    /// </summary>
    [Fact]
    public void RemoveOutliers_drops_the_outlier_row()
    {
        var dir = Csv.Dir();
        var input = Csv.Write(dir, "in.csv", Data);
        var output = Path.Combine(dir, "out.csv");
        Assert.Equal(0, RemoveOutliers.Main(new[] { "-in", input, "-out", output, "-index", "Time", "-ex", "ex" }));
        Assert.Equal(Enumerable.Range(1, 7).Select(i => i.ToString()), Csv.Rows(output).Select(r => r[0]));

        // s is constant but for one value: the farthest Grubbs' statistic can reach (t = infinity)
        input = Csv.Write(dir, "spike.csv", "Time,a,s,ex", "1,1.0,0,1", "2,1.2,0,1", "3,0.9,0,1", "4,1.1,0,1", "5,1.0,1,1", "6,0.95,0,1", "7,1.05,0,1");
        // Traced: the mean of s is 1/7 and the spike is 6/7 above it. The sample sd is
        // sqrt((6/7)/6) = 0.378, so G = 6/sqrt(7) = 2.27, which equals (n-1)/sqrt(n) for n = 7.
        // Only row 5 may be dropped.
        Assert.Equal(0, RemoveOutliers.Main(new[] { "-in", input, "-out", output, "-index", "Time", "-ex", "ex" }));
        Assert.Equal(new[] { "1", "2", "3", "4", "6", "7" }, Csv.Rows(output).Select(r => r[0]));
    }

    /// <summary>
    /// c is 5 in every row, so its variance is zero. It must vanish from the header while all 8
    /// rows stay.
    /// </summary>
    [Fact]
    public void ExcludeVar0_drops_the_constant_column()
    {
        var dir = Csv.Dir();
        var output = Path.Combine(dir, "out.csv");
        Assert.Equal(0, ExcludeVar0.Main(new[] { "-in", Csv.Write(dir, "in.csv", Data), "-out", output, "-index", "Time", "-ex", "ex" }));
        Assert.Equal("Time,a,b,ex", File.ReadLines(output).First());
        Assert.Equal(8, Csv.Rows(output).Count);
    }

    [Fact]
    public void ExcludeOutlier_drops_rows_past_val_and_keeps_constant_columns()
    {
        var dir = Csv.Dir();
        var output = Path.Combine(dir, "out.csv");
        // With -val 2, the test expects row 8 alone to go. Seven remaining rows show that c, whose
        // spread is zero, removes no rows.
        Assert.Equal(0, ExcludeOutlier.Main(new[] { "-in", Csv.Write(dir, "in.csv", Data), "-val", "2", "-out", output, "-index", "Time", "-ex", "ex" }));
        Assert.Equal(7, Csv.Rows(output).Count);
        Assert.DoesNotContain(Csv.Rows(output), r => r[0] == "8");
    }

    [Fact]
    public void SplitColumn_keeps_the_named_columns()
    {
        var dir = Csv.Dir();
        var output = Path.Combine(dir, "out.csv");
        // Only a and c stay, in the order given, with neither Time nor ex. The last row is row 8's
        // 50 and 5.
        Assert.Equal(0, SplitColumn.Main(new[] { "-in", Csv.Write(dir, "in.csv", Data), "-out", output, "-column", "a,c", "-index", "Time", "-ex", "ex" }));
        Assert.Equal("a,c", File.ReadLines(output).First());
        Assert.Equal(new[] { "50", "5" }, Csv.Rows(output).Last());
    }

    [Fact]
    public void Cor_gives_the_pearson_coefficient_and_NA_for_a_constant_column()
    {
        var dir = Csv.Dir();
        var output = Path.Combine(dir, "out.csv");
        var input = Csv.Write(dir, "in.csv", "Time,x,y,z,k,ex", "1,1,2,3,0.1,1", "2,2,4,3,0.1,1", "3,3,5,3,0.1,1", "4,4,4,3,0.1,1", "5,5,6,3,0.1,1", "6,6,7,3,0.1,1");
        // Worked: the means are 3.5 and 28/6, the cross sum is 15, and the squared sums are 17.5
        // and 15.33. So r = 15/sqrt(268.3) = 0.916.
        Assert.Equal(0, Cor.Main(new[] { "-in", input, "-out", output, "-index", "Time", "-ex", "ex" }));
        var rows = Csv.Rows(output);
        double[] x = { 1, 2, 3, 4, 5, 6 }, y = { 2, 4, 5, 4, 6, 7 };
        double mx = x.Average(), my = y.Average();
        var r = x.Zip(y, (a, b) => (a - mx) * (b - my)).Sum() / Math.Sqrt(x.Sum(a => (a - mx) * (a - mx)) * y.Sum(b => (b - my) * (b - my)));
        // Cell 0 of a row holds its label, so cells 2, 3 and 4 of x's row pair x with y, z and k.
        // z is exactly 3 throughout and must give NA.
        Assert.Equal(r, double.Parse(rows[0][2]), 10);
        Assert.Equal("NA", rows[0][3]);
        Assert.Equal("NA", rows[0][4]); // sd of the 0.1s is about 1e-17, not 0
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DataAlign_gives_one_row_per_standard_row(bool withIndex)
    {
        var dir = Csv.Dir();
        var standard = Csv.Write(dir, "std.csv", "Time,a,b", "1,0,0", "2,1,2", "3,2,4", "4,3,6", "5,4,8", "6,5,10");
        var input = Csv.Write(dir, "in.csv", "Time,a,b,z", "1,0,0,9", "2,0.1,2,9", "3,2,4.1,9", "4,2.1,6,9", "5,4,8,9", "6,5,10,9", "7,5.1,10.1,9", "8,5,10,9");
        var output = Path.Combine(dir, "out.csv");
        var args = new List<string> { "-in", input, "-standard", standard, "-out", output };
        if (withIndex) args.AddRange(new[] { "-index", "Time" });
        Assert.Equal(0, DataAlign.Main(args.ToArray()));
        // The input's header, including the z column that the standard lacks, must survive. The
        // output must have exactly the standard's 6 rows, not the input's 8, with or without
        // -index.
        Assert.Equal("Time,a,b,z", File.ReadLines(output).First());
        Assert.Equal(6, Csv.Rows(output).Count);
    }

    [Theory]
    [InlineData(new[] { "Time,a", "1,0", "2,0", "3,1" }, new[] { "Time,a", "1,0", "2,0", "3,2" })]
    // the input lacks the standard's column a: aligned on b alone
    [InlineData(new[] { "Time,a,b", "1,0,0", "2,5,0", "3,9,1" }, new[] { "Time,b", "1,0", "2,0", "3,2" })]
    public void DataAlign_follows_the_least_cost_warping_path(string[] standardLines, string[] inputLines)
    {
        var dir = Csv.Dir();
        var output = Path.Combine(dir, "out.csv");
        // Both cases compare the values 0,0,1 against 0,0,2. On the least-cost path each row pairs
        // with the row of the same number, so Time comes back as 1, 2, 3.
        Assert.Equal(0, DataAlign.Main(new[] { "-in", Csv.Write(dir, "in.csv", inputLines), "-standard", Csv.Write(dir, "std.csv", standardLines), "-out", output, "-index", "Time" }));
        // path (0,0),(1,1),(2,2) costs 1; a greedy walk from the origin takes (0,0),(1,0),(1,1),(2,1),(2,2) for 2
        Assert.Equal(new[] { "1", "2", "3" }, Csv.Rows(output).Select(r => r[0]));
    }

    [Fact]
    public void A_date_column_with_a_number_like_cell_is_passed_over()
    {
        var dir = Csv.Dir();
        // d is a date column ("3.1" reads as March 1st): not numeric, as its first row says
        var input = Csv.Write(dir, "in.csv", "Time,a,b,d,ex", "1,1.0,2,2024/01/01,1", "2,1.2,5,3.1,1", "3,0.9,4,2024/01/03,1", "4,1.1,3,2024/01/04,1");
        var output = Path.Combine(dir, "out.csv");
        // All three tools must return 0 here. By contrast, a column of text in every row makes
        // them return -1 in the last test.
        Assert.Equal(0, ExcludeVar0.Main(new[] { "-in", input, "-out", output, "-index", "Time", "-ex", "ex" }));
        Assert.Equal("Time,a,b,d,ex", File.ReadLines(output).First());
        Assert.Equal(0, ExcludeOutlier.Main(new[] { "-in", input, "-val", "2", "-out", output, "-index", "Time", "-ex", "ex" }));
        Assert.Equal(4, Csv.Rows(output).Count);
        Assert.Equal(0, Cor.Main(new[] { "-in", input, "-out", output, "-index", "Time", "-ex", "ex" }));
        // The Cor header quotes each name and starts with an empty name for the label column. It
        // lists only a and b, leaving out Time, ex and d.
        Assert.Equal("\"\",\"a\",\"b\"", File.ReadLines(output).First());
    }

    [Fact]
    public void Output_without_a_folder_part_is_written()
    {
        var dir = Csv.Dir();
        var input = Csv.Write(dir, "in.csv", Data);
        var cwd = Directory.GetCurrentDirectory();
        try
        {
            // The current directory is process-wide, so it is switched only around this call and
            // restored in finally even if Main throws. "plain.csv" has no folder part and must
            // land in dir.
            Directory.SetCurrentDirectory(dir);
            Assert.Equal(0, SplitColumn.Main(new[] { "-in", input, "-out", "plain.csv", "-column", "a", "-index", "Time", "-ex", "ex" }));
        }
        finally { Directory.SetCurrentDirectory(cwd); }
        Assert.True(File.Exists(Path.Combine(dir, "plain.csv")));
    }

    [Fact]
    public void Missing_input_and_non_numeric_feature_fail_with_minus_one()
    {
        var dir = Csv.Dir();
        var bad = Csv.Write(dir, "bad.csv", "Time,a,ex", "1,x,1", "2,y,1", "3,z,1");
        var missing = Path.Combine(dir, "none.csv");
        // Each tool is tried twice: once with an input path that does not exist, and once with a
        // file whose only feature holds text in every row.
        foreach (Func<string[], int> main in new Func<string[], int>[] { RemoveOutliers.Main, ExcludeVar0.Main, Cor.Main })
        {
            Assert.Equal(-1, main(new[] { "-in", missing, "-out", Path.Combine(dir, "o.csv"), "-index", "Time", "-ex", "ex" }));
            Assert.Equal(-1, main(new[] { "-in", bad, "-out", Path.Combine(dir, "o.csv"), "-index", "Time", "-ex", "ex" }));
        }
        // SplitColumn without -column
        Assert.Equal(-1, SplitColumn.Main(new[] { "-in", Csv.Write(dir, "in.csv", Data), "-out", Path.Combine(dir, "o.csv"), "-index", "Time", "-ex", "ex" }));
    }
}
