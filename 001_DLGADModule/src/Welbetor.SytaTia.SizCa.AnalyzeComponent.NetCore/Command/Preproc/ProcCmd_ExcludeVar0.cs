/*
 * Runs the ExcludeVar0 tool on InputFileName and writes OutputFileName, passing the index and ex
 * labels through, either in-process via Main when isDllExecute is true or as a started ExeName
 * process otherwise.
 */
using Program = Welbetor.SytaTia.ML.Tools.ExcludeVar0.NetCore.Program;
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;

public class ProcCmd_ExcludeVar0 : ProcCmd
{
    public ProcCmd_ExcludeVar0()
    {
        ExeName = "Welbetor.SytaTia.ML.Tools.ExcludeVar0.NetCore.exe";
        CmdType = CommandType.ExcludeVar0;
    }

    public override ReturnCode DoWork(bool isDllExecute = false)
    {
        ReturnCode res = ReturnCode.UnknownError;

        string[] arg = { "-in", InputFileName, "-out", OutputFileName, "-index", IndexLabel, "-ex", ExLabel };

        int ret;
        if (isDllExecute)
        {
            ret = Program.Main(arg);
        }
        else
        {
            ret = ProcStart(arg);
        }

        // A zero exit code gives Success and any other code gives ProcessExitCodeIsNot0.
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
