/*
 * Transport under the controller client: connect or reset, typed requests addressed as
 * "VERB:path", and file upload. TOut needs a parameterless constructor.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public interface IRestFetcher : IDisposable
    {
        void Connect();

        void ResetConnection();

        /// <summary>The location is "VERB:path", e.g. "GET:/authorization/".</summary>
        TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new();

        /// <summary>
        /// The tests expect an upload location without a verb prefix, such as
        /// "/logs/d1?hostname=controller.test".
        /// </summary>
        Task UploadAsync(string location, string filePath, AuthorizationHeader header);
    }
}
