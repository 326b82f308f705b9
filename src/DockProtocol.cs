/*
 * Speaks a small JSON-over-HTTP message protocol to the device's Dock endpoint. Each message class
 * carries a msg_type that is serialized into the body and also appended to the api path. Every
 * request goes through the injected network client, and the response mapper converts the replies.
 * The hello message is retried on timeouts and request failures. The camera configuration is
 * fetched in two steps: the device first returns a uri, which is then read in full.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Text;
using TransferAgentService.TransferManagement;

namespace TransferAgentService
{
    class DockProtocol : IDockProtocol
    {
        private readonly INetworkClient networkClient;
        private readonly string version;
		private readonly string apiVersion;

		private readonly string baseUri;
        private readonly IResponseToObjectMapper responseMapper;
        private string baseApiUri => baseUri + "api/";

        public DockProtocol(INetworkClient networkClient, ITransferDeviceConfig transferDeviceConfig, IResponseToObjectMapper responseMapper,
            IClientVersionProvider versionProvider, IExtraConfigProvider extraConfigProvider, string apiVersion = IDockProtocol.ApiVersion )
        {
            this.networkClient = networkClient;
            this.responseMapper = responseMapper;
            this.version = versionProvider.GetVersionName();
			this.apiVersion = apiVersion;

            baseUri = (extraConfigProvider.useHttps() ?  "https://" : "http://" ) + transferDeviceConfig.DeviceIp + "/Dock/";
        }

        #region helpers
        private Task<HttpResponseMessage> Get(DockProtocolRequest body)
        {
			var httpRequest = CreateRequest(HttpMethod.Get, body);
			return networkClient.Send(httpRequest);
        }
		private Task<HttpResponseMessage> Get(string resourceUrl)
		{
			var httpRequest = new HttpRequestMessage() { Method = HttpMethod.Get, RequestUri = new Uri(resourceUrl) };
			// This direct fetch passes false, so the debug log hides the request and response
			// bodies, here the device configuration text.
			return networkClient.Send(httpRequest, false);
		}
		private HttpRequestMessage CreateRequest(HttpMethod method, DockProtocolRequest body)
		{
			// IncludeFields is needed because the message classes expose public readonly fields,
			// which System.Text.Json skips by default; serializing with the runtime type keeps
			// fields declared on subclasses, such as version and api_version.
			var options = new JsonSerializerOptions { IncludeFields = true };
			return new HttpRequestMessage
			{
				Method = method,
				RequestUri = new Uri(baseApiUri + body.msg_type),
				Content = new StringContent(
					JsonSerializer.Serialize(body, body.GetType(), options),
					Encoding.UTF8,
					"application/json")
			};
		}
        private Task<HttpResponseMessage> Put(DockProtocolRequest body)
        {
			var httpRequest = CreateRequest(HttpMethod.Put, body);
			return networkClient.Send(httpRequest);
        }
        #endregion
        #region protocol messages
        public async Task<bool> SendConnectionReady()
        {
            var response = await Put(new ConnectionReadyMessage());

            // A null response counts as failure; exceptions from the send are not caught here and
            // reach the caller.
            return response?.IsSuccessStatusCode == true;
        }
        /**
		 * Retries the given request up to numberOfRetries times on timeouts (TaskCanceledException) and request failures (HttpRequestException).
		 */
        private async Task<HttpResponseMessage> PutWithRetries(DockProtocolRequest body, int numberOfRetries)
        {
            // Example with numberOfRetries 3: failures at counter 1 and 2 are retried, the third
            // failure finds 3 < 3 false and rethrows, so at most three attempts are made.
            int counter = 1;
            while (true)
            {
                try
                {
					// A fresh request is built on each attempt because HttpClient refuses to send
					// the same HttpRequestMessage twice.
					var httpRequest = CreateRequest(HttpMethod.Put, body);
					return await networkClient.Send(httpRequest);
                }
                catch (Exception e)
                {
                    if ((e is TaskCanceledException || e is HttpRequestException) && counter++ < numberOfRetries)
                    {
                        // try again
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
        public async Task<IDockProtocolEndpointConfig> SendSayHello()
        {
            var response = await PutWithRetries(new SayHelloMessage(version, apiVersion), 3);

            return await responseMapper.GetObjectFromResponse<IDockProtocolEndpointConfig>(response);
        }

        public async Task<IDeviceConfig> GetCameraConfig()
        {
            var response = await Get(new GetCameraConfigMessage());
            var cameraConfigResponse = await responseMapper.GetObjectFromResponse<ICameraConfigResponse>(response);
            // The returned uri must be absolute, since new Uri(string) throws for a relative one.
            response = await Get(cameraConfigResponse.uri);
            return await responseMapper.GetObjectFromResponse<IDeviceConfig>(response);
        }
        #endregion
    }

    class DockProtocolRequest
    {
        public readonly string msg_type;
        public DockProtocolRequest(string msgType)
        {
            msg_type = msgType;
        }
    }
    internal class SayHelloMessage : DockProtocolRequest
    {
        public readonly string version;
        public readonly string api_version;
        public SayHelloMessage(string version, string apiVersion) : base("say_hello")
        {
            this.api_version = apiVersion;
			this.version = version;
        }
    }

    internal class ConnectionReadyMessage : DockProtocolRequest
    {
        public ConnectionReadyMessage() : base("connection_ready")
        {
        }
    }

    internal class GetCameraConfigMessage : DockProtocolRequest
    {
        public GetCameraConfigMessage() : base("get_camera_config")
        {
        }
    }
}
