using System;
using SyleMex_webservice.Ai;

namespace SyleMex_webservice.Ai
{
    /// <summary>Whether the permission for the hands' read is granted — one home for the answer, so that two callers cannot draw two different conclusions from the same state.</summary>
    public static class AiPermissions
    {
        public const string Granted = "granted";
        public const string Needed = "needed";
        public const string Unknown = "unknown";

        public static string Of(AgentHandsAvailability? hands, bool? adminSetupDone)
        {
            // Granted wins over every other signal: either the hands are available or the admin
            // setup is known to be done.
            if (hands?.IsAvailable == true || adminSetupDone == true) return Granted;
            // Anything else is unknown, including absent hands and any other availability code.
            if (adminSetupDone == false
                || hands?.Code == "AiHandsAdminSetupNeeded") return Needed;
            return Unknown;
        }

        /// <summary>Same answer from the components: null when either is absent, and
        /// a setup state that cannot be read counts as not known.</summary>
        public static string? Of(IAgentHands? hands, IAgentHandsSetup? setup)
        {
            if (hands is null || setup is null) return null;
            bool? adminDone;
            // Reading State may throw. Any exception leaves the admin setup unknown instead of
            // failing the status request.
            try { adminDone = setup.State.AdminSetupDone; }
            // A state that cannot be read leaves the admin setup unknown.
            catch (Exception) { adminDone = null; }
            return Of(hands.Availability, adminDone);
        }
    }
}
