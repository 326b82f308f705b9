using System;
using System.Threading.Tasks;

namespace TransferAgentService
{
    /// <summary>
    /// Implements the IAsyncDelayer interface by invoking the underlying Task.Delay calls.
    /// </summary>
    public class AsyncDelayer : IAsyncDelayer
    {
        /// <summary>
        /// Thin wrapper so that waits can be replaced in tests.
        /// </summary>
        public Task Delay(TimeSpan duration)
        {
            return Task.Delay(duration);
        }

        public Task Delay(int milliseconds)
        {
            return Task.Delay(milliseconds);
        }
    }
}
