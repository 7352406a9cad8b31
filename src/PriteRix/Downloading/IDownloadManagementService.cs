namespace PriteRix.Downloading
{
    public interface IDownloadManagementService
    {
    }
}
