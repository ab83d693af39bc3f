/*
 * Contract for a phased service that can be initialized, activated and shut down.
 */
using Microsoft.Extensions.Logging;

namespace Pseudorandom.Common.CentralManagement
{
    public interface IStartupService
    {
        StartupPhase Phase { get; }
        void InitializeService();
        void ActivateService();
        void ShutdownService();
    }
}
