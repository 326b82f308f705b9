/*
 * Turns an XML string into a validated IDeviceConfig. Get deserializes the text as DeviceConfigXml
 * and converts every failure into a DeviceConfigException. It then rejects a configuration that
 * lacks the domain name or the DNS server and appends a fixed guidance banner to those messages.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace TransferAgentService.Xml
{
    class XmlDeviceConfigProvider : IDeviceConfigProvider
    {
        XmlSerializer serializer;

        public XmlDeviceConfigProvider()
        {
            // One serializer is built per provider and reused by every Get call.
            serializer = new XmlSerializer(typeof(DeviceConfigXml));
        }

        public IDeviceConfig Get(string xml)
        {
            DeviceConfigXml config;
            try
            {
                using (TextReader reader = new StringReader(xml))
                {
                    config = (DeviceConfigXml)serializer.Deserialize(reader);
                }
            }
            catch (InvalidOperationException e) when (e.InnerException is XmlException)
            {
                // An XmlException arrives wrapped in an InvalidOperationException, so the inner
                // message is the one reported.
                throw new DeviceConfigException("Failed to parse device's config: " + e.InnerException.Message);
            }
            catch (Exception e)
            {
                // Any other failure, including an ArgumentNullException from a null xml string, is
                // reported with its own message.
                throw new DeviceConfigException("Failed while processing device's config: " + e.Message);
            }

            // A missing element or field reads as empty here because DeviceConfigXml maps nulls to
            // empty strings. The domain name is checked first, so only one problem is reported per
            // call.
            if (config.RemoteFqdn == string.Empty)
            {
                throw new DeviceConfigException("Primary Domain Name is not configured!" + configurationExceptionFullText);
            }

            if (config.DnsServer == string.Empty)
            {
                throw new DeviceConfigException("DNS Server is not configured!" + configurationExceptionFullText);
            }

            return config;
        }

        /// <summary>
        /// Begins with a line break so the banner starts on a new line after the short message.
        /// </summary>
        static string configurationExceptionFullText = "\r\n" +
            "************************ Device configuration incomplete! *********************************\r\n" +
            "* V300 USB Service requires Evidence Library (EL) instance to be configured on the device.\r\n" +
            "* Verify (or ask the administrator) the following in EL's V300 Network Defaults config tab:\r\n" +
            "* 1. ensure that Evidence Library is selected as the Event Transfer Destination,\r\n" +
            "* 2. ensure that the Primary Domain Name is populated with the domain name \r\n" +
            "*    of your EL instance,\r\n" +
            "* 3. ensure that the Primary IP field is populated in the DNS Server section.\r\n" +
            "* For further details, please refer to V300 User Manual (available on\r\n" +
            "* https://learning.vendor.example)\r\n" +
            "*******************************************************************************************\r\n" +
            "            ";
    }
}
