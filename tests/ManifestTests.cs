/*
 * Tests the manifest download and the service-tag CSV check of UtilitiesV2 against a local
 * TestServer, using the host's HTTP downloader and a fresh Host whose app state, logger and
 * telemetry record what the helpers do. Each test gets its own server serving a small manifest and
 * a tag list, both with ETags.
 */
using System.Text;
using Addon.Common;
using HostStandIns;
using Xunit;

namespace Tests
{
    public class ManifestTests : System.IDisposable
    {
        private readonly TestServer server = new TestServer();
        private readonly Host host = new Host();
        private readonly HttpDownloader downloader = new HttpDownloader();

        public ManifestTests()
        {
            server.Files["/manifest.json"] = (Encoding.UTF8.GetBytes("{}"), "\"m1\"");
            // A header row and two tags; the second is lower case and padded with spaces, which
            // tests how tags are compared.
            server.Files["/tags.csv"] = (Encoding.UTF8.GetBytes("tag,model\nABC1234,horizon\n  xyz9876 ,horizon\n"), "\"c1\"");
        }

        public void Dispose() => server.Dispose();

        [Fact]
        public void DownloadManifestFileV2ReturnsTheBytesAndReportsStartAndCompletion()
        {
            string url = server.Root + "manifest.json";
            // With the first argument true, the download is reported to telemetry as DownloadStart
            // and DownloadComplete.
            Assert.Equal("{}", Encoding.UTF8.GetString(Choices.Ok(UtilitiesV2.DownloadManifestFileV2(true, Host.Addon, downloader, host.AppState, url))));
            Assert.Equal(new[] { "DownloadStart", "DownloadComplete" }, host.Telemetry.Names);

            // With it false, no telemetry is sent, but the same two messages are still logged,
            // right after those of the first call.
            Choices.Ok(UtilitiesV2.DownloadManifestFileV2(false, Host.Addon, downloader, host.AppState, url));
            Assert.Equal(2, host.Telemetry.Actions.Count);
            Assert.Equal(new[] { "Info GALDAVIK.PerKey.KB.FW.V20 20 DownloadStart: " + url, "Info GALDAVIK.PerKey.KB.FW.V20 20 DownloadComplete: " + url }, host.Logger.Lines.GetRange(2, 2));
        }

        [Fact]
        public void DownloadManifestFileV2FailsOnARelativeUrlAFailedDownloadOrWhenNotAllowed()
        {
            // A relative URL fails before any request, a 404 gives an Action with details
            // "downloading", and a disallowed download gives DoNotTrigger.
            Assert.Equal("Failed to parse url", Choices.ActionDetails(UtilitiesV2.DownloadManifestFileV2(false, Host.Addon, downloader, host.AppState, "manifest.json")));
            Assert.Equal("downloading", Choices.ActionDetails(UtilitiesV2.DownloadManifestFileV2(false, Host.Addon, downloader, host.AppState, server.Root + "missing.json")));
            host.AppState.AddEntry("addon.download.allowed", "false");
            Assert.Equal("download_not_allowed", Choices.Reason(UtilitiesV2.DownloadManifestFileV2(false, Host.Addon, downloader, host.AppState, server.Root + "manifest.json")));
        }

        [Fact]
        public void ServiceTagInCSVV2TellsWhetherTheTagIsListed()
        {
            // "XYZ9876" matches the padded lower-case entry, so comparison ignores case and
            // surrounding spaces; the CSV's ETag and the verdict "true" are stored under the given
            // keys.
            Choices.Ok(UtilitiesV2.ServiceTagInCSVV2(Host.Addon, downloader, host.AppState, server.Root + "tags.csv", "XYZ9876", "csv.etag", "csv.targeted", true));
            Assert.Equal(("\"c1\"", "true"), (host.AppState.Entries["csv.etag"], host.AppState.Entries["csv.targeted"]));
            Assert.Equal(new[] { "DownloadStart", "DownloadComplete" }, host.Telemetry.Names);

            // An unlisted tag gives "not_targeted" and stores "false".
            Assert.Equal("not_targeted", Choices.Reason(UtilitiesV2.ServiceTagInCSVV2(Host.Addon, downloader, host.AppState, server.Root + "tags.csv", "NOPE000", "csv.etag2", "csv.targeted2", false)));
            Assert.Equal("false", host.AppState.Entries["csv.targeted2"]);
        }

        [Fact]
        public void ServiceTagInCSVV2KeepsTheVerdictWhileTheCsvIsUnchanged()
        {
            // A stored ETag equal to the server's and a stored verdict of "false" give
            // "not_targeted" without any GET, even though the tag is listed.
            host.AppState.AddEntry("csv.etag", "\"c1\"");
            host.AppState.AddEntry("csv.targeted", "false");
            Assert.Equal("not_targeted", Choices.Reason(UtilitiesV2.ServiceTagInCSVV2(Host.Addon, downloader, host.AppState, server.Root + "tags.csv", "ABC1234", "csv.etag", "csv.targeted", false)));
            Assert.Equal(0, server.Count("GET"));

            // Changing only the ETag makes the CSV be fetched again and the tag found.
            server.Files["/tags.csv"] = (server.Files["/tags.csv"].Body, "\"c2\"");
            Choices.Ok(UtilitiesV2.ServiceTagInCSVV2(Host.Addon, downloader, host.AppState, server.Root + "tags.csv", "ABC1234", "csv.etag", "csv.targeted", false));
            Assert.Equal(1, server.Count("GET"));
        }
    }
}
