using System;

namespace Eft.Launcher.Services.SiteCommunicationService
{
    public interface ISiteCommunicationService : IDisposable
    {
    }
}
