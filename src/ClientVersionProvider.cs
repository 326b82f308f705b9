/*
 * Reads the product version from the entry assembly's file version resource once, at construction,
 * and returns that cached string on every call.
 */
using System.Diagnostics;
using System.Reflection;

namespace TransferAgentService
{
    class ClientVersionProvider : IClientVersionProvider
    {
        private string _versionName;
        public ClientVersionProvider()
        {
            _versionName = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
        }
        public string GetVersionName()
        {
            return _versionName;
        }
    }
}
