/*
 * Distinguishes group components from item components; Group is zero.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// コンポーネントのタイプ
    /// </summary>
    public enum ComponentType
    {
        Group,
        Item
    }
}
