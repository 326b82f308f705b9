using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;


namespace TransferAgentService
{
    class CustomSSLValidationHttpClientHandler : HttpClientHandler
    {
        public CustomSSLValidationHttpClientHandler(ITrustedRootCertProvider trustedRootCertProvider)
        {
            // A certificate that passes normal validation is accepted as is. One whose only error
            // is its chain has the chain rebuilt with the bundled roots, and is accepted only if it
            // ends at one of them; any other error, such as a host name mismatch, is refused.
            this.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
            {
                if (sslPolicyErrors.Equals(System.Net.Security.SslPolicyErrors.None))
                {
                    return true;
                }
                if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    return false;
                }
                var trustedRootCerts = trustedRootCertProvider.GetTrustedRootCerts();
                X509Chain customChain = new X509Chain();
                // net48 has no custom trust store: the bundled roots are offered as extra
                // certificates and an untrusted root is allowed, so the root is checked below.
                customChain.ChainPolicy.ExtraStore.AddRange(trustedRootCerts);

                // No revocation lookup is made, so building the chain does not depend on reaching
                // CRL or OCSP servers.
                customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                customChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

                if (customChain.Build(new X509Certificate2(cert)))
                {
                    // The chain also builds for any self-signed certificate, so its last element
                    // must be one of the bundled roots.
                    var root = customChain.ChainElements[customChain.ChainElements.Count - 1].Certificate;
                    foreach (var rootCert in trustedRootCerts)
                    {
                        if (rootCert.Thumbprint == root.Thumbprint)
                        {
                            return true;
                        }
                    }
                }
                return false;
            };
        }
    }
}
