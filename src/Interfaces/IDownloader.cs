using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Models;

namespace DaltaDor.Bootstrapper.Interfaces
{
    /// <summary>
    /// Locates a download on the update server, then fetches its file.
    /// </summary>
    public interface IDownloader
    {
        Download Download { get; }
        uint BufferSize { get; set; }

        Task LocateAsync(CancellationToken cancellationToken);

        Task DownloadAsync(string filePath, CancellationToken cancellationToken);
    }
}
