/*
 * Analysis kind; None is zero, the default of an unset field.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// 解析タイプ
    /// </summary>
    public enum AnalyzeType
    {
        None,
        Classification,
        Regression
    }
}
