namespace Synevan.Shared
{
    /// <summary>
    /// Базовий інтерфейс класу завантаження даних
    /// </summary>
    public interface IDownloader
    {
        /// <summary>
        /// Завантажити данні у форматі тексту
        /// </summary>
        /// <param name="url">Uri</param>
        string DownloadText(string url);
    }
}
