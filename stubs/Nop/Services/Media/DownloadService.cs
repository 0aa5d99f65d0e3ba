// Stand-in for nopCommerce's download service: downloadable files stored through a repository.
using System.Threading.Tasks;
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

public partial interface IDownloadService
{
    Task<Download> GetDownloadByIdAsync(int downloadId);
    Task InsertDownloadAsync(Download download);
    Task DeleteDownloadAsync(Download download);
}

public partial class DownloadService : IDownloadService
{
    protected readonly IRepository<Download> _downloadRepository;

    public DownloadService(IRepository<Download> downloadRepository)
    {
        _downloadRepository = downloadRepository;
    }

    public virtual Task<Download> GetDownloadByIdAsync(int downloadId) => _downloadRepository.GetByIdAsync(downloadId);

    public virtual Task InsertDownloadAsync(Download download) => _downloadRepository.InsertAsync(download);

    public virtual Task DeleteDownloadAsync(Download download) => _downloadRepository.DeleteAsync(download);
}
