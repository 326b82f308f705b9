/*
 * Declares a source of root certificates, returned as an X.509 certificate collection.
 */
using System.Security.Cryptography.X509Certificates;

namespace TransferAgentService {
    interface ITrustedRootCertProvider {
        X509Certificate2Collection GetTrustedRootCerts();
    }
}
