/*
 * Collects named pass/fail check results in a dictionary and derives an overall status and
 * readable messages from them. An empty collection means INITIALIZING; any failed entry means
 * UNHEALTHY.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pseudorandom.Common.CentralManagement
{
    public class PluginHealth
    {
        /// <summary>
        /// HEALTHY requires every logged test to pass. A single failed entry makes the status
        /// UNHEALTHY.
        /// </summary>
        public enum HealthStatus { INITIALIZING, UNHEALTHY, HEALTHY }

        // Test name as key, Pass:Failed<bool>, Message<string> as tuple
        private Dictionary<string, (bool, string)> testLogs = new Dictionary<string, (bool, string)>();

        public HealthStatus Status
        {
            get
            {
                if (!testLogs.Any())
                {
                    return HealthStatus.INITIALIZING;
                }

                // Example: Licensing failed and Configuration passed gives UNHEALTHY.
                bool isHealthy = testLogs.All(test => test.Value.Item1);
                return isHealthy ? HealthStatus.HEALTHY : HealthStatus.UNHEALTHY;
            }
        }

        public string Message
        {
            get
            {
                if (!testLogs.Any())
                {
                    return "Initializing.";
                }

                // Each entry becomes "Name: message (Passed)" or "Name: message (Failed)", and
                // entries are joined with "; ".
                return string.Join("; ", testLogs.Select(test => $"{test.Key}: {test.Value.Item2} ({(test.Value.Item1 ? "Passed" : "Failed")})"));
            }
        }

        public string ErrorMessage
        {
            get
            {
                if (!testLogs.Any())
                {
                    return "Initializing.";
                }

                var errors = testLogs.Where(test => !test.Value.Item1).Select(test => $"{test.Key}: {test.Value.Item2}");
                // Only failures are listed. With entries present but none failing, this returns
                // "All tests passed.".
                return errors.Any() ? string.Join("; ", errors) : "All tests passed.";
            }
        }

        public void LogTestResult(string testName, bool result, string message)
        {
            // Assigning by key means that logging the same test name again replaces the earlier
            // result.
            testLogs[testName] = (result, message);
        }

        public bool IsHealthy => Status == HealthStatus.HEALTHY;

    }
}
