using System;
using System.Threading.Tasks;

namespace Eft.Launcher.Services.SiteCommunicationService
{
    public interface ISiteCommunicationService : IDisposable
    {
        Task<string> GetFeedbackFormData();
    }
}
