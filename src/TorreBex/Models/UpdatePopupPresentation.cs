namespace TorreBex.Models
{
    /// <summary>Nội dung song ngữ mà cửa sổ cập nhật hiển thị cho một trạng thái.</summary>
    internal sealed class UpdatePopupPresentation
    {
        public UpdatePopupState State { get; set; }
        public string Version { get; set; }
        public LocalizedText Headline { get; set; }
        public LocalizedText Message { get; set; }
        public LocalizedText ChannelNotice { get; set; }
        public LocalizedText InfoLabel { get; set; }
        public LocalizedText ReleaseNotes { get; set; }
        public LocalizedText ProgressLabel { get; set; }
        public double ProgressPercent { get; set; }
        public bool ShowProgress { get; set; }
        public bool ShowChannelNotice { get; set; }
        public bool ShowRevitWarning { get; set; }
        public bool ShowActions { get; set; }
        public bool IsPrimaryActionEnabled { get; set; }
        public LocalizedText PrimaryActionText { get; set; }
        public LocalizedText SecondaryActionText { get; set; }
        public UpdatePopupPrimaryAction PrimaryAction { get; set; }
    }
}
