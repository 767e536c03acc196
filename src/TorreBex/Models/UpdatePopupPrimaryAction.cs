namespace TorreBex.Models
{
    /// <summary>Hành động của nút chính trong cửa sổ cập nhật.</summary>
    public enum UpdatePopupPrimaryAction
    {
        None,
        InstallUpdate,
        CloseRevit
    }
}
