/*
 * Runs the Lot tool once per input CSV, either in-process through Main or as a started ExeName
 * process, each time writing to its own GUID-named file in WorkspaceDir. It then merges the first
 * row of every result into one table written to OutputFileName. The header comes from the first
 * result, and each merged row's index column is renumbered by position. The temporary results are
 * deleted only after a successful merge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.Lot.NetCore;
using Program = Welbetor.SytaTia.ML.Tools.Lot.NetCore.Program;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc;

public class ProcCmd_AvgVar : ProcCmd
{
    public List<string> InputFileNames { get; set; }

    public ProcCmd_AvgVar()
    {
        ExeName = "Welbetor.SytaTia.ML.Tools.Lot.NetCore.exe";
        CmdType = CommandType.AvgVar;
        InputFileNames = new List<string>();
    }

    public override ReturnCode DoWork(bool isDllExecute = false)
    {
        // With an empty InputFileNames list the loop never runs, so UnknownError is returned and
        // nothing is written.
        ReturnCode res = ReturnCode.UnknownError;

        List<string> outputfiles = new List<string>();

        foreach (string path in InputFileNames)
        {
            string output = WorkspaceDir + System.Guid.NewGuid().ToString() + ".csv";

            string[] arg = { "-in", path, "-out", output, "-index", IndexLabel, "-ex", ExLabel };

            int ret;
            if (isDllExecute)
            {
                ret = Program.Main(arg);
            }
            else
            {
                ret = ProcStart(arg);
            }

            if (ret == 0)
            {
                res = ReturnCode.Success;
            }
            else
            {
                res = ReturnCode.ProcessExitCodeIsNot0;
            }

            // res reflects only the latest run; the loop stops at the first non-zero exit code,
            // which leaves res as ProcessExitCodeIsNot0 and skips the merge.
            if (ret != 0)
            {
                break;
            }
            outputfiles.Add(output);
        }

        if (res == ReturnCode.Success)
        {
            DSDataTable outdata = new DSDataTable();

            int i = 0;
            foreach (string output in outputfiles)
            {
                CSVReader reader = new CSVReader();
                DSDataTable tmp = reader.ReadDSDataTable(output);

                int index = tmp.GetColumnIndex(IndexLabel);

                if (outdata.RowCnt == 0)
                {
                    outdata.SetHeader(tmp.ColumnNames);
                }

                List<string> row = tmp.Rows.FirstOrDefault().ToList();
                if (index >= 0)
                {
                    // Example: three inputs give merged rows whose index column reads 0, 1 and 2,
                    // in InputFileNames order.
                    row[index] = i.ToString();
                }

                outdata.AddValues(row);
                i++;
            }
            outdata.WriteCSVFile(OutputFileName);

            foreach (string op in outputfiles)
            {
                File.Delete(op);
            }
        }

        return res;
    }
}
