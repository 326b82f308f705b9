/*
 * Wraps one management object that describes a Plug and Play device and answers two questions
 * about it: whether its DeviceID carries the supported prefix, and which of three DeviceType
 * values its classGuid maps to.
 */
using System;
using TransferAgentService.Windows;

namespace TransferAgentService
{
    public class PnpDeviceWrapper
    {
        private const string COMPOSITE_DEVICE_GUID = "{36fc9e60-c465-11cf-8056-444553540000}";
        private const string RNDIS_DEVICE_GUID = "{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const string SUPPORTED_DEVICES_NAME_PREFIX = "USB\\VID_2F44";

        private readonly IManagementBaseObject _mo;

        public PnpDeviceWrapper(IManagementBaseObject mo)
        {
            _mo = mo;
        }

        public string DeviceID => _mo.GetPropertyValueAsString("DeviceID");

        public bool IsSupported()
        {
            // The prefix match is case-sensitive, and any DeviceID not starting with the constant
            // returns false.
            return DeviceID.StartsWith(SUPPORTED_DEVICES_NAME_PREFIX);
        }

        public DeviceType GetDeviceType()
        {
            // String switch matching is exact, so a classGuid in different letter case or without
            // braces falls through to Other.
            switch (_mo.GetPropertyValueAsString("classGuid"))
            {
                case COMPOSITE_DEVICE_GUID:
                    return DeviceType.Composite;
                case RNDIS_DEVICE_GUID:
                    return DeviceType.Rndis;
                default:
                    return DeviceType.Other;
            }
        }
    }
}
