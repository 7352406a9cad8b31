/*
 * Creates the client for one branch's site communication.
 */
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.SiteCommunicationService;

namespace PriteRix.Services.SiteCommunication
{
    public interface ISiteCommunicationServiceFactory
    {
        ISiteCommunicationService CreateSiteCommunicationService(Branch branch);
    }
}
