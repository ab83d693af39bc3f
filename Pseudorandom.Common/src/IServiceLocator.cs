using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.LibraryManagement;

namespace Pseudorandom.Common
{
    /// <summary>
    /// Interface for accessing core services from other namespaces.
    /// Provides type-safe access to manager instances without generic constraint issues.
    /// </summary>
    public interface IServiceLocator
    {
        /// <summary>
        /// Typed getters per manager avoid a generic lookup; each returns that manager type
        /// directly.
        /// </summary>
        CentralManager GetCentralManager();
        PromptManager GetPromptManager();
        WorkflowManager GetWorkflowManager();
        SnapshotManager GetSnapshotManager();
        EndpointManager GetEndpointManager();
        ResultManager GetResultManager();
        LibraryManager GetLibraryManager();
    }
}
