using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;


namespace TransferAgentService
{
    class CustomSSLValidationHttpClientHandler : HttpClientHandler
    {
        public CustomSSLValidationHttpClientHandler(ITrustedRootCertProvider trustedRootCertProvider)
        {
            // A certificate that passes normal validation is accepted as is. Otherwise the chain
            // is rebuilt trusting only the bundled roots.
            this.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
            {
                if (sslPolicyErrors.Equals(System.Net.Security.SslPolicyErrors.None))
                {
                    return true;
                }
                var trustedRootCerts = trustedRootCertProvider.GetTrustedRootCerts();
                X509Chain customChain = new X509Chain();
                foreach (var rootCert in trustedRootCerts)
                {
                    customChain.ChainPolicy.CustomTrustStore.Add(rootCert);
                }

                // No revocation lookup is made, so building the chain does not depend on reaching
                // CRL or OCSP servers.
                customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;

                if (customChain.Build(new X509Certificate2(cert)))
                {
                    // Only the first status entry is inspected; an empty status list counts as
                    // success.
                    if (customChain.ChainStatus.Length == 0 || customChain.ChainStatus[0].Status.Equals(X509ChainStatusFlags.NoError))
                    {
                        return true;
                    }
                }
                return false;
            };
        }
    }
}
