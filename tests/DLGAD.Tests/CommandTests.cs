/*
 * Runs each preprocessing, training and evaluation command on CSV files written into a folder
 * whose name contains a space. Cmd sets the fields every command shares and hands back the same
 * command, so type-specific fields can be set before DoWork. Evaluate builds an evaluation command
 * through CommandFactory with an Egret task as owner and returns its ScoredLabel column. Most
 * tests use TwoClass, whose classes sit 5 apart in both features.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks.SizCaTaskClassification;

namespace DLGAD.Tests;

/// <summary>The analysis component's commands, each running its tool in-process (DoWork(true)).</summary>
[Collection("tools")]
public class CommandTests
{
    // 12 normal rows near 0 (EX 1), 12 abnormal rows near 5 (EX -1)
    static readonly string[] TwoClass = new[] { "Time,a,b,EX" }.Concat(Enumerable.Range(0, 24).Select(i =>
        $"{i},{(i < 12 ? 0 : 5) + i % 4 * 0.3},{(i < 12 ? 0 : 5) + i % 3 * 0.4},{(i < 12 ? 1 : -1)}")).ToArray();

    /// <summary>A new folder whose name has a space: the commands must hand such paths to their tools whole.</summary>
    static string Dir() => Directory.CreateDirectory(Path.Combine(Csv.Dir(), "work dir")).FullName;

    /// <summary>
    /// The output goes into dir while the input path is used as given, and WorkspaceDir gets a
    /// trailing separator. Returning T rather than ProcCmd keeps the caller's concrete type.
    /// </summary>
    static T Cmd<T>(T cmd, string dir, string input, string output) where T : ProcCmd
    {
        cmd.InputFileName = input;
        cmd.OutputFileName = Path.Combine(dir, output);
        cmd.IndexLabel = "Time";
        cmd.ExLabel = "EX";
        cmd.WorkspaceDir = dir + Path.DirectorySeparatorChar;
        return cmd;
    }

    static SizCaDataTable Read(string path)
    {
        var dt = new SizCaDataTable { FullFilePath = path };
        string err = "";
        Assert.True(dt.ReadFile(ref err), err);
        return dt;
    }

    /// <summary>Evaluates through CommandFactory and returns the ScoredLabel column.</summary>
    static List<double> Evaluate(CommandType type, string dir, string input, string model)
    {
        using var task = new Egret(true) { IndexLabel = "Time", ExLabel = "EX" };
        var output = Path.Combine(dir, "eva.csv");
        var cmd = CommandFactory.CreateEvaCommand(input, output, model, type, task);
        Assert.Equal(ReturnCode.Success, cmd.DoWork(true));
        return Read(output).GetColumnValue("ScoredLabel").Select(Convert.ToDouble).ToList();
    }

    [Fact]
    public void Preprocessing_commands_write_their_tool_output()
    {
        var dir = Dir();
        // Every row gains a constant "c d" column of 7. One extra row, Time 24 with a = 50, sits
        // far from the rest. ExcludeVar0 is expected to drop "c d", and RemoveOutliers to drop
        // that row.
        var input = Csv.Write(dir, "in.csv", TwoClass.Select((l, i) => i == 0 ? l + ",c d" : l + ",7").Append("24,50,0.2,1,7").ToArray());

        Assert.Equal(ReturnCode.Success, Cmd(new ProcCmd_ExcludeVar0(), dir, input, "var0.csv").DoWork(true));
        Assert.Equal(new[] { "Time", "a", "b", "EX" }, Read(Path.Combine(dir, "var0.csv")).ColumnNames);

        Assert.Equal(ReturnCode.Success, Cmd(new ProcCmd_RemoveOutliers(), dir, input, "ro.csv").DoWork(true));
        Assert.DoesNotContain(Csv.Rows(Path.Combine(dir, "ro.csv")), r => r[0] == "24");

        var split = Cmd(new ProcCmd_SplitColumn(), dir, input, "split.csv");
        // The column with a space in its name must come through the split.
        split.IncludeColumns = new List<string> { "Time", "b", "c d" };
        Assert.Equal(ReturnCode.Success, split.DoWork(true));
        Assert.Equal(new[] { "Time", "b", "c d" }, Read(split.OutputFileName).ColumnNames);

        var cor = Cmd(new ProcCmd_Cor(), dir, Path.Combine(dir, "var0.csv"), "cor.csv");
        Assert.Equal(ReturnCode.Success, cor.DoWork(true));
        Assert.Equal(2, Csv.Rows(cor.OutputFileName).Count);

        var align = Cmd(new ProcCmd_DataAlign(), dir, input, "align.csv");
        // The standard file is the header plus TwoClass rows 0 to 5, and the aligned output must
        // have 6 rows.
        align.StandardFileName = Csv.Write(dir, "std.csv", TwoClass.Take(7).ToArray());
        Assert.Equal(ReturnCode.Success, align.DoWork(true));
        Assert.Equal(6, Read(align.OutputFileName).RowCnt);

        // AvgVar reads its inputs from InputFileNames, so InputFileName is left null. It gets two
        // input files and must produce two result rows.
        var avg = Cmd(new ProcCmd_AvgVar(), dir, null, "avgvar.csv");
        avg.InputFileNames = new List<string> { input, Path.Combine(dir, "ro.csv") };
        Assert.Equal(ReturnCode.Success, avg.DoWork(true));
        Assert.Equal(2, Csv.Rows(avg.OutputFileName).Count);
    }

    [Fact]
    public void Standardize_Exec_and_Normalize_DoWork_scale_the_feature_columns_only()
    {
        var dir = Dir();
        var input = Csv.Write(dir, "in.csv", TwoClass);
        var data = Read(input);
        var std = new ProcCmd_Standardize { IndexLabel = "Time", ExLabel = "EX" };
        // The statistics are computed from data with CalAvgStd before Exec applies them to the
        // in-memory table.
        std.CalAvgStd(data);
        var s = std.Exec(data);
        Assert.Equal(0.0, s.GetColumnValue("a").Average(Convert.ToDouble), 10);
        // Column a holds 0, 0.3, 0.6 and 0.9 three times each in the first 12 rows and the same
        // values plus 5 after, so its mean is 2.95. After scaling, its mean must be 0 and its root
        // mean square, here the population standard deviation, must be 1.
        Assert.Equal(1.0, Math.Sqrt(s.GetColumnValue("a").Average(v => Math.Pow(Convert.ToDouble(v), 2))), 10);
        Assert.Equal(data.GetColumnValue("EX"), s.GetColumnValue("EX"));

        // Normalize has no Exec: it works on files
        var nor = Cmd(new ProcCmd_Normalize(), dir, input, "nor.csv");
        // Column b ranges from 0 to 5.8, so a value of 5.4 must come out as 5.4 / 5.8, about
        // 0.931.
        nor.CalMinMax(data);
        Assert.Equal(ReturnCode.Success, nor.DoWork(true));
        var n = Read(nor.OutputFileName);
        Assert.Equal(0.0, n.GetColumnValue("b").Min(Convert.ToDouble), 10);
        Assert.Equal(1.0, n.GetColumnValue("b").Max(Convert.ToDouble), 10);
        Assert.Equal(data.GetColumnValue("Time"), n.GetColumnValue("Time"));

        // a missing input file is a failure, not an empty output
        foreach (var cmd in new ProcCmd[] { Cmd(std, dir, Path.Combine(dir, "none.csv"), "std_none.csv"), Cmd(nor, dir, Path.Combine(dir, "none.csv"), "nor_none.csv") })
        {
            // Both commands, already configured above, now point at a file that does not exist.
            // Neither may succeed or leave an output file behind.
            Assert.NotEqual(ReturnCode.Success, cmd.DoWork(true));
            Assert.False(File.Exists(cmd.OutputFileName));
        }
    }

    [Fact]
    public void HPF_standardizes_each_value_against_its_moving_window()
    {
        var dir = Dir();
        // Column a is 0, 1, 0, 1, 0, 10 for t0 to t5.
        var input = Csv.Write(dir, "in.csv", new[] { "Time,a" }.Concat(Enumerable.Range(0, 6).Select(i => $"t{i},{(i == 5 ? 10 : i % 2)}")).ToArray());
        var hpf = Cmd(new ProcCmd_HPF(3), dir, input, "hpf.csv");
        Assert.Equal(ReturnCode.Success, hpf.DoWork(true));
        var rows = Csv.Rows(hpf.OutputFileName);
        // With a window of 3, the first two rows have no full window and are dropped, so the
        // output starts at t2.
        Assert.Equal(new[] { "t2", "t3", "t4", "t5" }, rows.Select(r => r[0]));
        double[] w = { 1, 0, 10 };
        // The last row's window is 1, 0, 10. Its mean is 11/3 ≈ 3.667 and its population deviation
        // ≈ 4.497, so the expected value is about 1.408.
        Assert.Equal((10 - w.Average()) / Math.Sqrt(w.Average(x => Math.Pow(x - w.Average(), 2))), double.Parse(rows[3][1]), 10);
    }

    [Fact]
    public void SVMTrainRBFGS1_writes_a_model_that_SVMEvaluate_scores_by_class()
    {
        var dir = Dir();
        var input = Csv.Write(dir, "in.csv", TwoClass);
        var train = Cmd(new ProcCmd_SVMTrainRBFGS1(), dir, input, "svm.xml");
        Assert.Equal(ReturnCode.Success, train.DoWork(true));
        var prop = new XmlReader().Read<SVMModelFileProperty>(train.OutputFileName)
            .ChildItems.First(p => p.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
        // The model XML names a separate model file through its MODELPROPERTY entry, and that file
        // must exist.
        Assert.True(File.Exists(prop.Value));

        var scores = Evaluate(CommandType.SVMEvaluate, dir, input, train.OutputFileName);
        Assert.Equal(24, scores.Count);
        // The training rows are scored: rows 0 to 11 must be positive and rows 12 to 23 negative,
        // matching their EX values.
        Assert.All(scores.Select((v, i) => (v, i)), p => Assert.Equal(p.i < 12 ? 1 : -1, Math.Sign(p.v)));
    }

    [Fact]
    public void OneClassSVMTrain_writes_a_model_from_normal_rows()
    {
        var dir = Dir();
        // Take(13) keeps the header and the 12 normal rows, and the command gets one nu value and
        // two gamma values.
        var input = Csv.Write(dir, "in.csv", TwoClass.Take(13).ToArray());
        var train = Cmd(new ProcCmd_OneClassSVMTrain { NuList = new[] { 0.1 }, GammaList = new[] { 0.1, 1.0 } }, dir, input, "oc.xml");
        Assert.Equal(ReturnCode.Success, train.DoWork(true));
        var prop = new XmlReader().Read<SVMModelFileProperty>(train.OutputFileName)
            .ChildItems.First(p => p.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
        Assert.True(File.Exists(prop.Value));
    }

    [Fact]
    public void LDATrain_writes_a_model_that_LDAEvaluate_scores_by_class()
    {
        var dir = Dir();
        var input = Csv.Write(dir, "in.csv", TwoClass);
        var train = Cmd(new ProcCmd_LDATrain(), dir, input, "lda.xml");
        Assert.Equal(ReturnCode.Success, train.DoWork(true));
        Assert.NotNull(train.LDAModel);

        var scores = Evaluate(CommandType.LDAEvaluate, dir, input, train.OutputFileName);
        Assert.Equal(24, scores.Count);
        Assert.All(scores.Select((v, i) => (v, i)), p => Assert.Equal(p.i < 12 ? 1 : -1, Math.Sign(p.v)));
    }

    [Fact]
    public void RFTrain_passes_the_tool_output_to_the_status_callback()
    {
        var dir = Dir();
        var lines = new List<string>();
        var train = Cmd(new ProcCmd_RFTrain { UpdateEvt = lines.Add }, dir, Csv.Write(dir, "in.csv", TwoClass), "rf.sav");
        // Unlike the other tests, this one calls DoWork with no argument. Every line passed to
        // UpdateEvt is collected, and one must start with "Train done".
        Assert.Equal(ReturnCode.Success, train.DoWork());
        Assert.Contains(lines, l => l.StartsWith("Train done"));
    }

    [Fact]
    public void SVRTrain_writes_a_model_that_ESVREvaluate_scores_per_row()
    {
        var dir = Dir();
        // EX is exactly 2a + b + 5. For i = 7: a = 0.7, b = 0.4 and EX = 6.8.
        var input = Csv.Write(dir, "in.csv", new[] { "Time,a,b,EX" }.Concat(Enumerable.Range(0, 30).Select(i =>
            $"{i},{i * 0.1},{i % 5 * 0.2},{2 * i * 0.1 + i % 5 * 0.2 + 5}")).ToArray());
        var train = Cmd(new ProcCmd_SVRTrain(), dir, input, "svr.xml");
        Assert.Equal(ReturnCode.Success, train.DoWork(true));

        var scores = Evaluate(CommandType.ESVREvaluate, dir, input, train.OutputFileName);
        Assert.Equal(30, scores.Count);
        var target = Csv.Rows(input).Select(r => double.Parse(r[3])).ToList();
        // Scores are compared with EX from the fourth CSV column, and the mean absolute error over
        // the 30 training rows must stay under 0.5.
        Assert.True(scores.Zip(target, (s, t) => Math.Abs(s - t)).Average() < 0.5);
    }

    [Theory]
    [InlineData(CommandType.ESVMTrain)]
    [InlineData(CommandType.ESVMTrain2)]
    [InlineData(CommandType.ESVMTrain_x)]
    public void ESVM_trainers_report_a_failed_sub_model(CommandType type)
    {
        // a text-only feature column: every sub-model training fails
        var dir = Csv.Dir();
        // Each data row keeps its Time and EX but gets "x" as its only feature.
        var input = Csv.Write(dir, "in.csv", TwoClass.Select((l, i) => i == 0 ? "Time,a,EX" : $"{l.Split(',')[0]},x,{l.Split(',')[3]}").ToArray());
        // Every branch is assigned to a ProcCmd_ESVMTrain variable, so the ESVMTrain2 and
        // ESVMTrain_x commands are of that type. The _x variant gets small sub-model and sampling
        // counts.
        ProcCmd_ESVMTrain train = type switch
        {
            CommandType.ESVMTrain => new ProcCmd_ESVMTrain(),
            CommandType.ESVMTrain2 => new ProcCmd_ESVMTrain2(),
            _ => new ProcCmd_ESVMTrain_x { SubModelCnt = 2, PosSamplingCnt = 10, NegSamplingCnt = 10 },
        };
        Assert.NotEqual(ReturnCode.Success, Cmd(train, dir, input, "esvm.xml").DoWork(true));
    }

    [Fact]
    public void ESVMTrain_without_EX_0_or_below_rows_fails_instead_of_hanging()
    {
        var dir = Csv.Dir();
        var input = Csv.Write(dir, "in.csv", TwoClass.Take(13).ToArray());
        // The input has only EX 1 rows. Running on the thread pool means a hang shows up as a
        // false one-minute Wait instead of blocking the test run.
        var run = Task.Run(() => Cmd(new ProcCmd_ESVMTrain(), dir, input, "esvm.xml").DoWork(true));
        Assert.True(run.Wait(TimeSpan.FromMinutes(1)));
        Assert.NotEqual(ReturnCode.Success, run.Result);
    }

    [Theory]
    [InlineData(CommandType.ESVMEvaluate)]
    [InlineData(CommandType.ESVMEvaluate2)]
    [InlineData(CommandType.ESVMEvaluate_x)]
    public void ESVM_evaluators_remove_their_copies_and_report_a_missing_sub_model(CommandType type)
    {
        var dir = Csv.Dir();
        var input = Csv.Write(dir, "in.csv", TwoClass);
        var train = Cmd(new ProcCmd_ESVMTrain(), dir, input, "esvm.xml");
        Assert.Equal(ReturnCode.Success, train.DoWork(true));
        var missing = Path.Combine(dir, "missing.xml");
        // This model file lists a single sub-model path that does not exist.
        new XmlWriter().Write(missing, new List<string> { Path.Combine(dir, "none.xml") });

        using var task = new Egret(true) { IndexLabel = "Time", ExLabel = "EX" };
        var ws = Csv.Dir();
        // The trained model must evaluate with Success, while the one pointing at a missing
        // sub-model must give ProcessExitCodeIsNot0.
        foreach (var (model, expected) in new[] { (train.OutputFileName, ReturnCode.Success), (missing, ReturnCode.ProcessExitCodeIsNot0) })
        {
            var cmd = CommandFactory.CreateEvaCommand(input, Path.Combine(dir, "eva.csv"), model, type, task);
            // A separate, initially empty workspace lets the test check that the evaluator leaves
            // no files there, after a success and after a failure alike.
            cmd.WorkspaceDir = ws + Path.DirectorySeparatorChar;
            Assert.Equal(expected, cmd.DoWork(true));
            Assert.Empty(Directory.GetFiles(ws));
        }
    }
}
