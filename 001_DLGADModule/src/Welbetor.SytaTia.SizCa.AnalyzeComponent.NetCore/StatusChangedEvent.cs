/*
 * Plain carrier for a status notice: sender id and name, notice type, run status and message text.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// 解析状態の通知内容
    /// </summary>
    public class StatusChangedEvent
    {
        public Guid SenderId { get; set; }
        public string SenderName { get; set; }
        public NotifyType NotifyType { get; set; }
        public SizCaAnalyzeStatus RunStatus { get; set; }
        public string Message { get; set; }
    }
}
