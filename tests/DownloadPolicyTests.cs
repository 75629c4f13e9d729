/*
 * Checks the download and network helpers of UtilitiesV2 against an in-memory app state: whether
 * downloads are allowed, how proxy entries are read and turned into a WebProxy, and how an ETag is
 * fetched from a local TestServer. Each helper is an F# function value invoked with the app state,
 * with the URL taken first where there is one, and its outcome is unpacked through the Choices
 * assertions. Entries are added to the app state step by step, so each assertion sees the entries
 * added before it.
 */
using System.Net;
using System.Net.Sockets;
using Addon.Common;
using Xunit;

namespace Tests
{
    public class DownloadPolicyTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from an empty store.
        /// </summary>
        private readonly MemoryAppState appstate = new MemoryAppState();

        /// <summary>
        /// Without an entry the result is the success case; setting the entry to "false" turns it
        /// into a DoNotTrigger with reason "download_not_allowed".
        /// </summary>
        [Fact]
        public void DownloadAllowedV2AllowsUnlessTheSettingIsFalse()
        {
            Choices.Ok(UtilitiesV2.DownloadAllowedV2.Invoke(appstate));
            appstate.AddEntry("addon.download.allowed", "false");
            Assert.Equal("download_not_allowed", Choices.Reason(UtilitiesV2.DownloadAllowedV2.Invoke(appstate)));
        }

        [Fact]
        public void GetProxySettingsV2ReadsTheProxyEntries()
        {
            // No "proxy.address" entry gives None, which F# options expose to C# as null.
            Assert.Null(UtilitiesV2.GetProxySettingsV2.Invoke(appstate));
            appstate.AddEntry("proxy.address", "http://127.0.0.1:3128");
            appstate.AddEntry("proxy.username", "user");
            Utilities.ProxySettings settings = UtilitiesV2.GetProxySettingsV2.Invoke(appstate).Value;
            Assert.Equal(("http://127.0.0.1:3128", "user"), (settings.address, settings.username.Value));
            // The user name comes back as Some, while a missing "proxy.password" entry leaves the
            // password None.
            Assert.Null(settings.password);
        }

        [Fact]
        public void CreateWebProxyV2GivesCredentialsOnlyWithAUserName()
        {
            Assert.Null(UtilitiesV2.CreateWebProxyV2.Invoke(appstate));
            appstate.AddEntry("proxy.address", "http://127.0.0.1:3128");
            WebProxy proxy = UtilitiesV2.CreateWebProxyV2.Invoke(appstate).Value;
            Assert.Equal("http://127.0.0.1:3128/", proxy.Address.ToString());
            // An address without a user name gives a proxy with no credentials.
            Assert.Null(proxy.Credentials);

            appstate.AddEntry("proxy.username", "user");
            appstate.AddEntry("proxy.password", "secret");
            // Once a user name is stored, the proxy carries a NetworkCredential built from the
            // user name and password entries.
            NetworkCredential credential = Assert.IsType<NetworkCredential>(UtilitiesV2.CreateWebProxyV2.Invoke(appstate).Value.Credentials);
            Assert.Equal(("user", "secret"), (credential.UserName, credential.Password));
        }

        [Fact]
        public void ETagRequestV2GivesTheServersETagOrTheReasonThereIsNone()
        {
            using TestServer server = new TestServer();
            // The ETag keeps its quotes, as HTTP sends it; a null ETag makes TestServer omit the
            // header.
            server.Files["/tagged"] = (new byte[] { 1 }, "\"v1\"");
            server.Files["/untagged"] = (new byte[] { 1 }, null);

            Assert.Equal("\"v1\"", Choices.Ok(UtilitiesV2.ETagRequestV2.Invoke(server.Root + "tagged").Invoke(appstate)));
            // The request is a HEAD with no Range header, so the ETag is read without fetching the
            // body.
            Assert.Equal("HEAD /tagged", server.Requests[0]);
            // A response without an ETag header is a DoNotTrigger "etag_missing", not a failure.
            Assert.Equal("etag_missing", Choices.Reason(UtilitiesV2.ETagRequestV2.Invoke(server.Root + "untagged").Invoke(appstate)));

            // Port 0 lets the system pick a free port; stopping the listener at once leaves
            // nothing listening there, so the request is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // A refused connection ends in an Except failure whose second item is
            // "failure_etag_request".
            Utilities.ChoiceMessage.Except refused = Assert.IsType<Utilities.ChoiceMessage.Except>(Choices.Failure(UtilitiesV2.ETagRequestV2.Invoke($"http://127.0.0.1:{port}/").Invoke(appstate)));
            Assert.Equal("failure_etag_request", refused.Item.Item2);
        }
    }
}
