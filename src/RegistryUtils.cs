/*
 * Reads a device's ParentIdPrefix from the local machine registry, under the Enum key of the given
 * PnP id. Problems are logged rather than thrown, so the caller gets null in those cases.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Security.Cryptography.X509Certificates;

namespace TransferAgentService
{
    class RegistryUtils
    {
        private readonly ILogger<Worker> _logger;

        public RegistryUtils(ILogger<Worker> logger)
        {
            _logger = logger;
        }

        public string GetParentIdPrefix(String pnpId)
        {
            string parentPrefixId = null;

            try
            {
                // pnpId is inserted without escaping, so each backslash-separated part of it
                // becomes one subkey level.
                string registryPath = $@"SYSTEM\CurrentControlSet\Enum\{pnpId}";
                _logger.LogTrace($@"opening registry key: {registryPath}");

                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (registryKey is not null)
                    {
                        _logger.LogTrace("key opened");
                        var value = registryKey.GetValue("ParentIdPrefix");

                        if (value is not null)
                        {
                            // A value that is not stored as a string makes this cast throw; the
                            // catch below then turns that into a null result.
                            parentPrefixId = (string)value;
                        }
                        else
                        {
                            _logger.LogTrace("ParentPrefixId not found");
                        }
                    }
                    else
                    {
                        _logger.LogError("Could not open registry");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a denied access, ends with null, and the exception
                // details go only to the trace log.
                _logger.LogError("Error accessing registry");
                _logger.LogTrace($@"error occured when reading registry: {ex}");
            }

            return parentPrefixId;
        }
    }
}
