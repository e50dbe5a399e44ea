/*
 * Export targets; None is zero and is the default.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    public enum ExportTypes
    {
        None,
        STARDOM
    }
}
