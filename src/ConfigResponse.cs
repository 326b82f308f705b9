/*
 * Plain JSON targets for two device replies, filled by System.Text.Json through their public
 * properties, plus an exception type that carries a message about a device configuration error.
 */
using System;
using System.Text.Json.Serialization;

namespace TransferAgentService
{
    class CameraConfigResponseJson : ICameraConfigResponse
    {
        public string uri { get; set; } = "";
    }

    public class DeviceConfigException : Exception
    {
        public DeviceConfigException(string message) : base(message)
        {

        }
    }

    class DockProtocolEndpointConfigJson : IDockProtocolEndpointConfig
    {
        private string _clientVersion = "";
        [JsonPropertyName("version")]
        public string clientVersion { get => _clientVersion; set => _clientVersion = value; }

        /// <summary>
        /// If the reply has no api_version key, this keeps the API version this client asks for.
        /// </summary>
        private string _apiVersion = IDockProtocol.ApiVersion;
		[JsonPropertyName("api_version")]
        public string apiVersion { get => _apiVersion; set => _apiVersion = value; }

		public override string ToString()
		{
			return "apiVersion: " + this._apiVersion + ", clientVersion: " + this._clientVersion;
		}
	}
}
