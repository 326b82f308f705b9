using System.IO;

namespace TransferAgentService.Xml
{
    class XmlFileDeviceConfigProvider : IDeviceConfigProvider
    {
        public IDeviceConfig Get(string source)
        {
            try
            {
                // Open the text file using a stream reader.
                using (StreamReader sr = File.OpenText(source))
                {
                    // Read the stream as a string, and return it to the calling code.
                    string xml = sr.ReadToEnd();
                    // Parsing errors raised by the inner provider are already
                    // DeviceConfigExceptions and pass through; only IO errors from opening or
                    // reading the file are wrapped here.
                    return new XmlDeviceConfigProvider().Get(xml);
                }
            }
            catch (IOException e)
            {
                throw new DeviceConfigException("error fetching configuration from file: " + source + " - " + e.Message);
            }
        }
    }
}
