/*
 * Runs the Cor tool on InputFileName and writes OutputFileName, calling its Main directly when
 * isDllExecute is true or starting ExeName as a process otherwise.
 */
using Program = Welbetor.SytaTia.ML.Tools.Cor.NetCore.Program;
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;

public class ProcCmd_Cor : ProcCmd
{
    public ProcCmd_Cor()
    {
        ExeName = "Welbetor.SytaTia.ML.Tools.Cor.NetCore.exe";
        CmdType = CommandType.Cor;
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

        // Exit code 0 maps to Success and any other value to ProcessExitCodeIsNot0, so
        // UnknownError is never returned.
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
