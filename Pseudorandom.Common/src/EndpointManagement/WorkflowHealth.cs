/*
 * Records a workflow's compatibility as a status and a message, in the same shape as ServerHealth;
 * IsHealthy is true only for COMPATIBLE.
 */
namespace Pseudorandom.Common.EndpointManagement
{
    public class WorkflowHealth
    {
        public enum HealthStatus { INITIALIZING, PENDING, INCOMPATIBLE, COMPATIBLE }

        public HealthStatus Status { get; private set; }
        public string Message { get; private set; }
        public bool IsHealthy => Status == HealthStatus.COMPATIBLE;

        #region Lifecycle
        public WorkflowHealth()
        {
            Status = HealthStatus.INITIALIZING;
            Message = "Workflow initializing.";
        }

        private WorkflowHealth(HealthStatus status, string msg) { Status = status; Message = msg; }
        /// <summary>
        /// Unlike the server factories, each of these takes its message from the caller, so the
        /// text depends on where the state is created.
        /// </summary>
        internal static WorkflowHealth Incompatible(string msg) => new WorkflowHealth(HealthStatus.INCOMPATIBLE, msg);
        internal static WorkflowHealth Pending(string msg) => new WorkflowHealth(HealthStatus.PENDING, msg);
        internal static WorkflowHealth Compatible(string msg) => new WorkflowHealth(HealthStatus.COMPATIBLE, msg);
        #endregion
    }
}
