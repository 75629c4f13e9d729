/*
 * Tests the resumable download of UtilitiesV2 against a local TestServer serving a 300000-byte
 * file. The download writes to a local file and keeps the server's ETag and the file length in
 * app-state entries named in the resources; later calls use them to choose between a full
 * download, resuming with a Range request, or keeping the file. The tests cut the local file,
 * change the served body and ETag, or preset entries, then check the file, the requests the server
 * saw and the telemetry details.
 */
using System;
using System.IO;
using System.Linq;
using Addon.Common;
using Xunit;

namespace Tests
{
    public class ResumableDownloadTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        private readonly Host host = new Host();
        /// <summary>
        /// A unique folder under the temp path, deleted in Dispose.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "resume-" + Guid.NewGuid());
        /// <summary>
        /// The source URL, the local file path, and the app-state keys for the ETag and the length.
        /// </summary>
        private readonly Utilities.ResumeDownloaderResources resources;
        private readonly byte[] body = new byte[300_000];

        public ResumableDownloadTests()
        {
            // A fixed seed gives the same body on every run.
            new Random(7).NextBytes(body);
            server.Files["/fw.bin"] = (body, "\"v1\"");
            resources = new Utilities.ResumeDownloaderResources(new Uri(server.Root + "fw.bin"), Path.Combine(folder, "fw.bin"), "dl.etag", "dl.length");
        }

        public void Dispose()
        {
            server.Dispose();
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> Download() => UtilitiesV2.DownloadWithResumeV2(Host.Addon, host.AppState, resources);

        /// <summary>
        /// Truncates the local file, as an interrupted download would leave it.
        /// </summary>
        private void CutLocalFile(long length)
        {
            using FileStream file = new FileStream(resources.localFile, FileMode.Open);
            file.SetLength(length);
        }

        [Fact]
        public void DownloadWithResumeV2WritesTheWholeFileAndKeepsItsETagAndLength()
        {
            Choices.Ok(Download());
            Assert.Equal(body, File.ReadAllBytes(resources.localFile));
            // The stored length is the body's 300000 bytes.
            Assert.Equal(("\"v1\"", "300000"), (host.AppState.Entries["dl.etag"], host.AppState.Entries["dl.length"]));
            Assert.Equal(new[] { "DownloadStart", "DownloadComplete" }, host.Telemetry.Names);
            // The first telemetry action of a fresh download has details "get_full".
            Assert.Equal("get_full", host.Telemetry.Actions[0].Item2.Value);
        }

        [Fact]
        public void ACutOffDownloadIsResumedAndACompleteFileIsNotFetchedAgain()
        {
            Choices.Ok(Download());
            CutLocalFile(150_000);
            // Half the file is on disk and the ETag is unchanged, so only the rest is requested,
            // from byte 150000.
            Choices.Ok(Download());

            Assert.Equal(body, File.ReadAllBytes(resources.localFile));
            Assert.Contains("GET /fw.bin bytes=150000-", server.Requests);
            // Actions 0 and 1 are the first download's start and completion, so action 2 is the
            // second call's start.
            Assert.Equal("get_partial", host.Telemetry.Actions[2].Item2.Value);
            Assert.Equal("150000", host.Telemetry.Actions[2].Item3.Value["range_start"]);

            // The file is now whole, so no further GET is made and the last action reports
            // "file_on_disk".
            Choices.Ok(Download());
            Assert.Equal(2, server.Count("GET"));
            Assert.Equal("file_on_disk", host.Telemetry.Actions.Last().Item2.Value);
        }

        [Fact]
        public void AChangedETagLeadsToAFullDownload()
        {
            Choices.Ok(Download());
            CutLocalFile(150_000);
            byte[] changed = body.Reverse().ToArray();
            server.Files["/fw.bin"] = (changed, "\"v2\"");
            // With the ETag changed from v1 to v2 the partial file is not resumed but fetched in
            // full, without a Range header.
            Choices.Ok(Download());

            Assert.Equal(changed, File.ReadAllBytes(resources.localFile));
            Assert.Equal(2, server.Count("GET /fw.bin"));
            Assert.DoesNotContain(server.Requests, r => r.Contains("bytes="));
            Assert.Equal("\"v2\"", host.AppState.Entries["dl.etag"]);
        }

        [Fact]
        public void FailedRequestsEndInChoice2Of2()
        {
            // A copy of the resources pointing at a path the server does not know, which gives
            // 404.
            Utilities.ResumeDownloaderResources missing = resources with { url = new Uri(server.Root + "missing.bin") };
            Assert.Equal("notfound", Choices.ActionDetails(UtilitiesV2.DownloadWithResumeV2(Host.Addon, host.AppState, missing)));

            Directory.CreateDirectory(folder);
            // A 400000-byte local file with a stored ETag matching the server makes the resume
            // start at or past the 300000-byte end, so TestServer answers 416; the error is
            // reported and the local file deleted.
            File.WriteAllBytes(resources.localFile, new byte[400_000]);
            host.AppState.AddEntry("dl.etag", "\"v1\"");
            host.AppState.AddEntry("dl.length", "300000");
            Assert.Equal("requestedrangenotsatisfiable", Choices.ActionDetails(Download()));
            Assert.False(File.Exists(resources.localFile));

            int requests = server.Requests.Count;
            // A disallowed download is refused before any request reaches the server.
            host.AppState.AddEntry("addon.download.allowed", "false");
            Assert.Equal("download_not_allowed", Choices.Reason(Download()));
            Assert.Equal(requests, server.Requests.Count);
        }

        [Fact]
        public void ConditionalDownloadWithResumeV2SkipsAnUnchangedFileAndFetchesAChangedOne()
        {
            // The second call finds the file unchanged and skips the GET.
            Choices.Ok(UtilitiesV2.ConditionalDownloadWithResumeV2(Host.Addon, host.AppState, resources));
            Choices.Ok(UtilitiesV2.ConditionalDownloadWithResumeV2(Host.Addon, host.AppState, resources));
            Assert.Equal(1, server.Count("GET"));
            Assert.Equal("file_on_disk", host.Telemetry.Actions.Last().Item2.Value);

            byte[] changed = body.Reverse().ToArray();
            server.Files["/fw.bin"] = (changed, "\"v2\"");
            // A new body and ETag make the conditional download fetch and replace the file.
            Choices.Ok(UtilitiesV2.ConditionalDownloadWithResumeV2(Host.Addon, host.AppState, resources));
            Assert.Equal(changed, File.ReadAllBytes(resources.localFile));
        }
    }
}
