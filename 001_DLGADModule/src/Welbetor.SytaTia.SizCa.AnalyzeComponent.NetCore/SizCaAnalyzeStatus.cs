/*
 * Analysis states numbered zero to eight in declared order; NotExecute is the default of an unset
 * field.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    public enum SizCaAnalyzeStatus
    {
        NotExecute,
        Executing,
        Preprocess,
        Training,
        Evaluating,
        Executed,
        Canceled,
        Success,
        Fail,
    }
}
