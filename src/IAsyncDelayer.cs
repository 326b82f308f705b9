/*
 * Abstracts asynchronous waiting, given either in milliseconds or as a time span.
 */
using System;
using System.Threading.Tasks;

namespace TransferAgentService {
    public interface IAsyncDelayer {
        Task Delay(int milliseconds);
        Task Delay(TimeSpan duration);
    }
}
