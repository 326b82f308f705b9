/*
 * Collects the text of every manifest resource in the given assembly whose name ends with a
 * suffix, in the order the assembly lists them.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Linq;

namespace TransferAgentService
{
    class FileResourceLoader : IResourceLoader
    {
        private readonly ILogger logger;
        private readonly Assembly assembly;

        public FileResourceLoader(ILogger<FileResourceLoader> logger, Assembly assembly)
        {
            this.logger = logger;
            this.assembly = assembly;
        }

        public string[] LoadResourcesEndingWith(string ending)
        {
            List<string> loadedResources = new List<string>();
            // EndsWith with no comparison argument compares using the current culture.
            assembly.GetManifestResourceNames().Where(
                str => str.EndsWith(ending)
                ).ToList().ForEach(
            resourceName =>
            {
                logger.LogDebug("Loading resource: " + resourceName);
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    // A resource that cannot be read is logged and skipped, including one with a
                    // null stream, which makes StreamReader throw. The array can therefore be
                    // shorter than the number of matching names.
                    try
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            var result = reader.ReadToEnd();
                            loadedResources.Add(result);
                        }
                    }
                    catch
                    {
                        logger.LogWarning("Failed to load resource: " + resourceName);
                    }
                }
            });
            return loadedResources.ToArray();
        }
    }
}
