/*
 * Sends HTTP requests through one shared HttpClient and numbers each request so its log lines can
 * be paired with its response. Bodies are logged at debug level unless the caller passes false.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace TransferAgentService
{
	class NetworkClient : INetworkClient
	{
		readonly HttpClient client;
		private readonly ILogger logger;
		private int requestCounter = 0;

		public NetworkClient(HttpClient client, ILogger<NetworkClient> logger)
		{
			this.client = client;
			this.logger = logger;
		}

		public async Task<HttpResponseMessage> Send(HttpRequestMessage request, bool logDetails = true)
		{
			int requestNumber = ++requestCounter;

			var methodName = (request.Method == HttpMethod.Get ? "GET" : "PUT");

			logger.LogInformation($"{methodName} #{requestNumber} request");
			logger.LogDebug($"{methodName} #{requestNumber} request URI: {request.RequestUri.AbsoluteUri} content: {(logDetails ? request.Content?.ReadAsStringAsync().Result : "<hidden>")}");
			var response = await sendAsyncWrapper(request);
			logger.LogInformation($"{methodName} #{requestNumber} response result: {response.StatusCode}");
			logger.LogDebug($"{methodName} #{requestNumber} response content: {(logDetails ? response.Content?.ReadAsStringAsync().Result : "<hidden>")}");

			return response;
		}

		private Task<HttpResponseMessage> sendAsyncWrapper(HttpRequestMessage request)
		{
			try
			{
				// The send runs on the thread pool and is waited on here, so the returned task is
				// already finished; a failure surfaces as AggregateException.
				var task = Task.Run(() =>
				{
					return client.SendAsync(request);
				});
				return Task.FromResult(task.Result);
			}
			catch (AggregateException e)
			{
				if (e.InnerException != null)
				{
					// Rethrowing the inner exception lets callers catch TaskCanceledException or
					// HttpRequestException directly, as the dock protocol's retry loop does.
					throw e.InnerException;
				}
				else
				{
					throw;
				}
			}
		}
	}
}
