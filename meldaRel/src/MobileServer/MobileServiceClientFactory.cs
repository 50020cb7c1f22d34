/*
 * Creates mobile service clients: one for whatever endpoint configuration name the caller passes,
 * and one for the fixed token endpoint name that is used only for signing in.
 */
using meldaRel.MobileServer;

namespace meldaRel.MobileServer
{
    internal class MobileServiceClientFactory : IMobileServiceClientFactory
    {
        private const string tokenEndpoint = "XMLBasedMobileComm";

        public IMobileServiceClient CreateMobileServiceClient(string endpoint)
        {
            return new MobileServiceClient(endpoint);
        }

        public IMobileServiceClient CreateMobileServiceClientForToken()
        {
            return new MobileServiceClient(tokenEndpoint);
        }
    }
}
