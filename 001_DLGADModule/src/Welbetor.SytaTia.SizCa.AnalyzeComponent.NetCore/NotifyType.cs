/*
 * Notification kinds, valued from Start = 0 through Exception = 3.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    public enum NotifyType
    {
        Start,
        Update,
        End,
        Exception,
    }
}
