// Stand-in for the host's downloader: fetches a resource with HttpClient; None on any failure.
using System;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;

namespace HostStandIns
{
    public sealed class HttpDownloader : IDownloaderV1
    {
        public FSharpOption<byte[]> DownloadByteArray(Uri uri)
        {
            try
            {
                using HttpClient client = new HttpClient();
                return FSharpOption<byte[]>.Some(client.GetByteArrayAsync(uri).GetAwaiter().GetResult());
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException || ex is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
