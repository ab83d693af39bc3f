using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.CentralManagement;
using Rhino.UI;

namespace Pseudorandom.UI
{
    /// <summary>
    /// Shows an error report to the user and, when they agree, sends it to the analytics API in
    /// the background.
    /// </summary>
    public static class ErrorManager
    {
        /// <summary>
        /// A null report (the plug-in is not licensed or configured) is only shown, never sent.
        /// </summary>
        public static void ShowErrorReport(string title, Exception exception = null, JObject additionalData = null)
        {
            string message = exception?.Message ?? "A problem report with the plug-in's logs is ready.";
            if (additionalData == null)
            {
                Dialogs.ShowMessage(message + " The report cannot be sent while the plug-in is not licensed and configured.", title, ShowMessageButton.OK, ShowMessageIcon.Error);
                return;
            }
            if (Dialogs.ShowMessage(message + " Send this report to the developers?", title, ShowMessageButton.YesNo, ShowMessageIcon.Error) == ShowMessageResult.Yes)
            {
                _ = AnalyticsAPIReporter.SendToApi(additionalData.ToString(Formatting.None), AnalyticsAPIReporter.reportErrorRequestPath);
            }
        }
    }
}
