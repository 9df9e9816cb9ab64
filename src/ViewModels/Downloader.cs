/*
 * Downloads an installation file in two steps that must be called in order: LocateAsync posts the
 * current Download to "locate" through the inherited PostJsonAsync and replaces it with the
 * server's reply, which must carry the Uri; DownloadAsync then streams that Uri to a file in
 * BufferSize chunks. DownloadProgress reports a percentage after each chunk, but only when the
 * response declares a positive length.
 */
namespace DaltaDor.Bootstrapper.ViewModels
{
    using Interfaces;
    using DaltaDor.Models;
    using SoftwareApi;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// Allow to download the installation files from Update
    /// </summary>
    public class Downloader : SoftwareClient, IDownloader
    {
        /// <summary>
        /// Allow to get the current download progress
        /// </summary>
        internal event System.Action<byte> DownloadProgress;

        public Downloader(Download download)
        {
            this.Download = download;
            // The 81920-byte size serves both as the read buffer and as the file stream's internal
            // buffer.
            this.BufferSize = 81920;
        }

        /// <summary>
        /// Gets the instance containing the <see cref="DaltaDor.Bootstrapper.ViewModels.Downloader"/> data.
        /// </summary>
        public Download Download { get; private set; }

        /// <summary>
        /// Gets or sets the size of the buffer to use when downloading
        /// files.
        /// </summary>
        public uint BufferSize { get; set; }

        public async Task LocateAsync(System.Threading.CancellationToken cancellationToken)
        {
            // The reply replaces the whole Download object, including its Uri.
            this.Download = await this.PostJsonAsync<Download>(
                this.Download,
                "locate",
                cancellationToken);
        }

        public async Task DownloadAsync(string filePath, System.Threading.CancellationToken cancellationToken)
        {
            // Thrown when Download is null or has no Uri, which is the state before a successful
            // LocateAsync.
            if (this.Download?.Uri == null)
            {
                throw new System.ArgumentNullException(
                    @"No download Uri located. Please call 'LocateAsync' first.");
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks rather than buffered in memory.
            using var response = await this.HttpClient.GetAsync(
                this.Download.Uri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            // A non-success status throws before any file is created.
            response.EnsureSuccessStatusCode();

            // A missing Content-Length becomes -1, and a missing or zero length turns progress
            // reporting off.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            var canReportProgress = totalBytes > 0;

            using (var contentStream = await response.Content.ReadAsStreamAsync())
            {
                // File.Create overwrites any file that already exists at filePath.
                using (var fileStream = File.Create(
                    filePath,
                    System.Convert.ToInt32(this.BufferSize),
                    FileOptions.None))
                {
                    var buffer = new byte[(int)this.BufferSize];
                    long totalBytesDownloaded = 0;

                    int bytesRead;
                    while ((bytesRead = await contentStream.ReadAsync(
                        buffer,
                        0,
                        buffer.Length,
                        cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(
                            buffer,
                            0,
                            bytesRead,
                            cancellationToken);

                        totalBytesDownloaded += bytesRead;

                        if (canReportProgress)
                        {
                            // Example: with 52,428,800 bytes in total and 26,214,400 downloaded,
                            // 26,214,400 * 100 / 52,428,800 = 50; the event fires once per chunk,
                            // so the same value can repeat.
                            var percentage = (byte)(totalBytesDownloaded * 100 / totalBytes);
                            this.DownloadProgress?.Invoke(percentage);
                        }
                    }
                }
            }
        }
    }
}
