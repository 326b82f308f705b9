/*
 * Turns an HTTP response body into the interface type the caller names. Two reply shapes go
 * through System.Text.Json, the device configuration text goes to the injected provider, and any
 * other type is refused. Only the body string is read; the status code is not checked.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TransferAgentService
{
    class DefaultResponseToObjectMapper : IResponseToObjectMapper
    {
        private readonly IDeviceConfigProvider deviceConfigProvider;
        public DefaultResponseToObjectMapper(IDeviceConfigProvider deviceConfigProvider)
        {
            this.deviceConfigProvider = deviceConfigProvider;
        }
        public async Task<T> GetObjectFromResponse<T>(HttpResponseMessage response)
        {
            Type type = typeof(T);
            // The match is on the exact requested type, so asking for a concrete class or a
            // derived interface falls through to NotSupportedException.
            if (typeof(ICameraConfigResponse) == type )
            {
                // Casting through object lets the generic T receive the concrete class.
                return (T)(object)JsonSerializer.Deserialize<CameraConfigResponseJson>(
                    await response.Content.ReadAsStringAsync()
                    );
            } else if (typeof(IDeviceConfig) == type )
            {
                return (T)(object)deviceConfigProvider.Get(await response.Content.ReadAsStringAsync());
            } else if (typeof(IDockProtocolEndpointConfig) == type)
            {
                return (T)(object)JsonSerializer.Deserialize<DockProtocolEndpointConfigJson>(
                    await response.Content.ReadAsStringAsync()
                    );
            } else
            {
                throw new NotSupportedException();
            }
        }
    }
}
