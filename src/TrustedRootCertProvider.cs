/*
 * Loads the bundled .pem resources as X509 certificates once, at construction. It hands out that
 * collection as the trusted roots used when a server chain is rebuilt.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace TransferAgentService
{
    class TrustedRootCertProvider : ITrustedRootCertProvider
    {
        X509Certificate2Collection loadedCertificates = new X509Certificate2Collection();
        public TrustedRootCertProvider(ILogger<TrustedRootCertProvider> logger, IResourceLoader resourceLoader)
        {
            var pemTexts = resourceLoader.LoadResourcesEndingWith(".pem");
            logger.LogInformation($"Found certificates: {pemTexts.Length}");
            // The try wraps the whole loop, so a CryptographicException on one certificate stops
            // the loading of later ones, while those already added are kept.
            try
            {
                foreach (var pemText in pemTexts)
                {
                    var certificate = new X509Certificate2(GetBytesFromPEM(pemText, "CERTIFICATE"));
                    if (!certificate.Thumbprint.Length.Equals(0))
                    {
                        this.loadedCertificates.Add(certificate);
                        logger.LogDebug($"Adding cert with thumbprint: {certificate.Thumbprint}");
                    }
                }
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                logger.LogError("Failed to load certificate: " + e.Message);
                logger.LogDebug($"Exception details: ", e);
            }
        }
        private byte[] GetBytesFromPEM(string pemString, string section)
        {
            string header = $"-----BEGIN {section}-----";
            string footer = $"-----END {section}-----";

            int start = pemString.IndexOf(header, StringComparison.Ordinal);
            if (start < 0)
                return null;

            start += header.Length;
            // Here end is the body length, not a position: with the header at index 0, start
            // becomes 27, and a footer at index 1000 gives a length of 973.
            int end = pemString.IndexOf(footer, start, StringComparison.Ordinal) - start;

            if (end < 0)
                return null;

            // Convert.FromBase64String skips the line breaks inside the body.
            return Convert.FromBase64String(pemString.Substring(start, end));
        }

        public X509Certificate2Collection GetTrustedRootCerts()
        {
            return loadedCertificates;
        }
    }
}
