/*
 * Decides whether device URLs use https: the default is true, and only an optional UseHTTPS
 * configuration value can switch it off.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TransferAgentService
{
    class DevConfigProvider : IExtraConfigProvider
    {
        private readonly bool UseHTTPS = true;

        public DevConfigProvider(IConfiguration configuration, ILogger<DevConfigProvider> logger)
        {
            var section = configuration.GetSection("UseHTTPS");
            if (section.Exists()) {
                // Boolean.Parse accepts only true or false in any letter case, so any other text
                // throws and stops construction.
                UseHTTPS &= Boolean.Parse(section.Value);
                if (!UseHTTPS) {
                    logger.LogInformation("Ignoring SSL - will use clear http.");
                }
            }
        }
        public bool useHttps()
        {
            return UseHTTPS;
        }
    }
}
