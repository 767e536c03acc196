namespace TorreBex.Services
{
    /// <summary>Kênh cập nhật của máy: stable (latest/) hoặc beta (staging/).</summary>
    internal enum UpdateChannel
    {
        Stable,
        Beta
    }
}
