namespace TorreBex.Models
{
    /// <summary>Trạng thái của một bước cài đặt / gỡ cài đặt.</summary>
    public enum PhaseStatus
    {
        Pending,
        InProgress,
        Done,
        Failed
    }
}
