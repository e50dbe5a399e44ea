/*
 * Runs the ExcludeOutlier tool on InputFileName with ExcludeVal passed as -val, writing
 * OutputFileName, either in-process through Main or by starting ExeName.
 */
using Program = Welbetor.SytaTia.ML.Tools.ExcludeOutlier.NetCore.Program;
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;

public class ProcCmd_ExcludeOutlier : ProcCmd
{
    public double ExcludeVal { get; set; }

    public ProcCmd_ExcludeOutlier()
    {
        ExeName = "Welbetor.SytaTia.ML.Tools.ExcludeOutlier.NetCore.exe";
        // -val is 5 unless the caller sets ExcludeVal before DoWork.
        ExcludeVal = 5d;
        CmdType = CommandType.ExcludeOutlier;
    }

    public override ReturnCode DoWork(bool isDllExecute = false)
    {
        ReturnCode res = ReturnCode.UnknownError;

        string[] arg = { "-in", InputFileName, "-val", ExcludeVal.ToString(), "-out", OutputFileName, "-index", IndexLabel, "-ex", ExLabel };

        int ret;
        if (isDllExecute)
        {
            ret = Program.Main(arg);
        }
        else
        {
            ret = ProcStart(arg);
        }


        // A zero exit code maps to Success, and anything else maps to ProcessExitCodeIsNot0.
        if (ret == 0)
        {
            res = ReturnCode.Success;
        }
        else
        {
            res = ReturnCode.ProcessExitCodeIsNot0;
        }

        return res;
    }
}
