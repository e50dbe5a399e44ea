/*
 * Runs the DataAlign tool on InputFileName, passing StandardFileName with -standard and writing
 * OutputFileName; the tool is called in-process through Main when isDllExecute is true, and
 * otherwise ExeName is started as a process.
 */
using Program = Welbetor.SytaTia.ML.Tools.DataAlign.NetCore.Program;
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;

public class ProcCmd_DataAlign : ProcCmd
{
    public string StandardFileName { get; set; }

    public ProcCmd_DataAlign()
    {
        ExeName = "Welbetor.SytaTia.ML.Tools.DataAlign.NetCore.exe";
        CmdType = CommandType.DataAlign;
    }

    public override ReturnCode DoWork(bool isDllExecute = false)
    {
        ReturnCode res = ReturnCode.UnknownError;

        string[] arg = { "-in", InputFileName, "-out", OutputFileName, "-standard", StandardFileName, "-index", IndexLabel, "-ex", ExLabel };

        int ret;
        if (isDllExecute)
        {
            ret = Program.Main(arg);
        }
        else
        {
            ret = ProcStart(arg);
        }

        // Exit code 0 becomes Success; any other code becomes ProcessExitCodeIsNot0.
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
