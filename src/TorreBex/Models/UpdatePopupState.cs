namespace TorreBex.Models
{
    /// <summary>Trạng thái của cửa sổ thông báo cập nhật.</summary>
    public enum UpdatePopupState
    {
        Available,
        Downloading,
        WaitingForRevit,
        Complete
    }
}
