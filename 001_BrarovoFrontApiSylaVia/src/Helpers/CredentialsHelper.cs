/*
 * Gets plugin credentials by authenticating through the plugin context with the PIN constant held
 * in this class.
 */
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.SylaVia.Helpers
{
    public static class CredentialsHelper
    {
        private const string Pin = "YOUR_PIN";

        public static ICredentials GetCredentials()
        {
            return PluginContext.Operations.AuthenticateByPin(Pin);
        }
    }
}
