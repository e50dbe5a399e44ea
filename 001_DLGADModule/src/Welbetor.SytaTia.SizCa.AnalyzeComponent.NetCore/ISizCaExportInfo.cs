/*
 * Declares rank, raw-data and error enums plus an interface exposing input and result file lists
 * as getter-only properties.
 */
using System.Collections.Generic;


namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// Ranks ascend numerically from None = 0 through E = 1 to SS = 7, so comparing values orders
    /// ranks.
    /// </summary>
    public enum Ranks
    {
        None,
        E,
        D,
        C,
        B,
        A,
        S,
        SS
    }

    public enum RawDataTypes
    {
        abnormal,
        normal,
        prediction,
        training,
        none = 99
    }

    public interface ISizCaExportInfo
    {
        List<SizCaFileInfo> InputFileList { get; }
        List<SizCaFileInfo> ResultFileList { get; }
    }

    public enum Errors
    {
        Success,
        Fail
    }
}
