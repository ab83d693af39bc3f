/*
 * Collects named pass/fail test results and turns them into an overall status and readable
 * messages. Each test name holds one entry, so logging the same name again replaces its earlier
 * result.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pseudorandom.Common
{
    public class PluginHealth
    {
        public enum HealthStatus
        {
            INITIALIZING,
            UNHEALTHY,
            HEALTHY
        }
    
        private Dictionary<string, (bool, string)> testLogs = new Dictionary<string, (bool, string)>();
    
        public HealthStatus Status
        {
            get
            {
                if (!testLogs.Any())
                    return HealthStatus.INITIALIZING;
    
                // One failing entry is enough for UNHEALTHY; for example, Licensing false with
                // Configuration true gives UNHEALTHY.
                return testLogs.All(test => test.Value.Item1) ? HealthStatus.HEALTHY : HealthStatus.UNHEALTHY;
            }
        }
    
        public string Message
        {
            get
            {
                if (!testLogs.Any())
                    return "Initializing.";
    
                // Each entry becomes "name: message (Passed)" or "name: message (Failed)", and
                // entries are joined by "; ".
                return string.Join("; ", testLogs.Select(test => $"{test.Key}: {test.Value.Item2} ({(test.Value.Item1 ? "Passed" : "Failed")})"));
            }
        }
    
        public string ErrorMessage
        {
            get
            {
                if (!testLogs.Any())
                    return "Initializing.";
    
                var errors = testLogs.Where(test => !test.Value.Item1).Select(test => $"{test.Key}: {test.Value.Item2}");
                // Only failing entries appear here; when entries exist and none fail, the text is
                // "All tests passed."
                return errors.Any() ? string.Join("; ", errors) : "All tests passed.";
            }
        }
    
        public void LogTestResult(string testName, bool result, string message)
        {
            testLogs[testName] = (result, message);
        }

        public bool IsHealthy => Status == HealthStatus.HEALTHY;
    }
}
