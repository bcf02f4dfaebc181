/*
 * Sends usage events and exceptions to Application Insights through one lazily built
 * TelemetryClient that every method reaches via GetAppInsightsClient. The setter methods write
 * instance, session, entity, operation, user and screen details into the client context, so every
 * later event or exception carries them. ConvertGAEventToAIEvent turns a query-style event string
 * into an EventStruct that TrackEvent sends, and AddEvent wraps a bare name the same way. The
 * m_bEnabled switch silences tracking but not the setters.
 */
namespace DisplayUI.Integrations
{
    using System;
    using System.Collections.Generic;
    using Microsoft.ApplicationInsights;
    using Microsoft.ApplicationInsights.Channel;
    using Microsoft.ApplicationInsights.DataContracts;
    using Microsoft.ApplicationInsights.Extensibility;

    public static class ApplicationInsights
    {
        /// <summary>
        /// Null until first use; every method goes through GetAppInsightsClient, so this is the
        /// only client.
        /// </summary>
        private static TelemetryClient m_pTelemetry = null;
        public static bool m_bEnabled { get; set; } = true;
        /// <summary>
        /// Read only when the client is first built, so SetEnvironment must run before any other
        /// call here for its choice to take effect.
        /// </summary>
        private static bool m_bProductionEnvironment = false;

        private static TelemetryClient GetAppInsightsClient()
        {
            if (m_pTelemetry == null)
            {
                // Get the client.
                TelemetryConfiguration config = new TelemetryConfiguration();
                if (m_bProductionEnvironment)
                {
                    config.InstrumentationKey = "<PRODUCTION_INSTRUMENTATION_KEY>";
                }
                else
                {
                    config.InstrumentationKey = "<DEVELOPMENT_INSTRUMENTATION_KEY>";
                }

                // Use InMemory function to prevent lose merics when switching URL.
                config.TelemetryChannel = new InMemoryChannel();
                m_pTelemetry = new TelemetryClient(config);
                // Get client's information.
                m_pTelemetry.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
            }

            return m_pTelemetry;
        }

        public static void SetEnvironment(bool p_bProduction)
        {
            m_bProductionEnvironment = p_bProduction;
        }

        public static void SetVersion(string p_sVersion)
        {
            GetAppInsightsClient().Context.Component.Version = p_sVersion;
        }

        public static void SetInstanceID(string p_sID)
        {
            // The same ID is stored both as a global property and as the context user ID, so every
            // item carries it in both places.
            GetAppInsightsClient().Context.GlobalProperties["InstanceID"] = p_sID;
            GetAppInsightsClient().Context.User.Id = p_sID;
        }

        public static void SetPresentSessionID(string p_sClientID, string p_sAllowID)
        {
            // Add in GlobalProperites is the only way to update the dataModel that in eventTelemetry.Context.GlobalProperties.
            // see https://github.com/Microsoft/ApplicationInsights-Xamarin/issues/55
            GetAppInsightsClient().Context.GlobalProperties["ClientID"] = p_sClientID;
            GetAppInsightsClient().Context.GlobalProperties["AllowedID"] = p_sAllowID;
        }

        public static void ClearPresentSessionID()
        {
            // Removing a key that is not present does nothing, so this can run when no session was
            // set.
            GetAppInsightsClient().Context.GlobalProperties.Remove("ClientID");
            GetAppInsightsClient().Context.GlobalProperties.Remove("AllowedID");
        }

        public static void SetEntityID(string p_sID)
        {
            // Null or empty IDs are ignored, so the previous value stays attached instead of being
            // cleared.
            if (!string.IsNullOrEmpty(p_sID))
                GetAppInsightsClient().Context.GlobalProperties["EntityID"] = p_sID;
        }

        public static void SetOperationID(string p_sID)
        {
            if (!string.IsNullOrEmpty(p_sID))
                GetAppInsightsClient().Context.GlobalProperties["OperationID"] = p_sID;
        }

        public static void SetAuthenticatedUserID(string p_sID)
        {
            // An empty ID clears the authenticated user rather than storing an empty string.
            if (string.IsNullOrEmpty(p_sID))
                GetAppInsightsClient().Context.User.AuthenticatedUserId = null;
            else
                GetAppInsightsClient().Context.User.AuthenticatedUserId = p_sID;
        }

        public static void SetScreenResolution(string p_sRes)
        {
            GetAppInsightsClient().Context.GlobalProperties["ScreenResolution"] = p_sRes;
        }

        /// example: p_sGAEvent = "interactionType=Display&ea=Ack.ItemGroup.Failed&el=Item%20Ack%20failed."
        public static EventStruct ConvertGAEventToAIEvent(string p_sGAEvent)
        {
            if (string.IsNullOrEmpty(p_sGAEvent))
                return null;

            // Keys are found only at the start or after an "&" (so "label=" is not "el="): with "&"
            // put in front, the index of "&ea=" is the index of "ea=" in p_sGAEvent.
            int nEventIndex = ("&" + p_sGAEvent).IndexOf("&ea=");
            int nLabelIndex = ("&" + p_sGAEvent).IndexOf("&el=");
            // Without "ea=" there is no event name, so null is returned and TrackEvent ignores it.
            if (nEventIndex == -1)
                return null;

            // Each value runs to the next "&", whichever order the keys come in.
            string sEvent = p_sGAEvent.Substring(nEventIndex + 3).Split('&')[0];

            EventStruct pResult = new EventStruct();
            // Only "%20" is decoded; any other percent escape stays as written.
            pResult.m_sEvent = sEvent.Replace("%20", " ");
            if (nLabelIndex > -1)
            {
                // label save to Properties.
                pResult.m_pProperties = new Dictionary<string, string>();
                // The label is the value of "el=", here "Item Ack failed.".
                pResult.m_pProperties.Add("Label", p_sGAEvent.Substring(nLabelIndex + 3).Split('&')[0].Replace("%20", " "));
            }

            return pResult;
        }

        public static void AddEvent(string p_sEvent)
        {
            TrackEvent(new EventStruct() { m_sEvent = p_sEvent });
        }

        public static void TrackEvent(EventStruct p_pStruct)
        {
            // When disabled, the event is dropped silently.
            if (m_bEnabled == false)
                return;

            if (p_pStruct != null)
                GetAppInsightsClient().TrackEvent(p_pStruct.m_sEvent, p_pStruct.m_pProperties, p_pStruct.m_pMetrics);
        }

        public static void TrackException(Exception ex)
        {
            if (ex != null && m_bEnabled)
            {
                var excep = new ExceptionTelemetry(ex);
                GetAppInsightsClient().TrackException(excep);
                // Events wait in the in-memory channel's buffer, but each exception is flushed at
                // once so it is sent without waiting for the buffer.
                Flush(); // clear out sent transport data.
            }
        }

        internal static void Flush()
        {
            GetAppInsightsClient().Flush();
        }

        /// <summary>
        /// m_pProperties is filled only when a label exists; otherwise both dictionaries stay null.
        /// </summary>
        public class EventStruct
        {
            public string m_sEvent = "";
            public Dictionary<string, string> m_pProperties;
            public Dictionary<string, double> m_pMetrics;
        }
    }
}
