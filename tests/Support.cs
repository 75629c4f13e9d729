/*
 * Shared fixtures for the tests: recorders standing in for the host's logger, telemetry and
 * app-state adapters, a Host that bundles them into LoadParametersV2 and loads them into the
 * shared parameter mailbox, assertions that unpack F# choice results, and a small HTTP server.
 * UtilitiesV2 helpers reach the adapters through that mailbox, so the Host constructed last
 * decides where their logs and telemetry go, which is why tests run one at a time. TestServer
 * records every request as a line that tests count or search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Addon.Common;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;

// The parameter mailbox is shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class RecordingLogger : ILoggerAdapterV1
    {
        /// <summary>
        /// One line per call: level, add-on id, version and message separated by spaces.
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        public void Error(string addonId, int addonVersion, string message) => Lines.Add($"Error {addonId} {addonVersion} {message}");
        public void Warn(string addonId, int addonVersion, string message) => Lines.Add($"Warn {addonId} {addonVersion} {message}");
        public void Info(string addonId, int addonVersion, string message) => Lines.Add($"Info {addonId} {addonVersion} {message}");
        public void Debug(string addonId, int addonVersion, string message) => Lines.Add($"Debug {addonId} {addonVersion} {message}");
    }

    public sealed class RecordingTelemetry : ITelemetryAdapterV1
    {
        /// <summary>
        /// Action name, details and metadata as received; the add-on id and version are dropped.
        /// </summary>
        public readonly List<Tuple<string, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>> Actions = new List<Tuple<string, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>>();

        public void TrackAddonAction(string addonId, int addonVersion, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
        {
            Actions.Add(Tuple.Create(action, details, metaData));
        }

        /// <summary>
        /// A new list of action names, in the order tracked.
        /// </summary>
        public List<string> Names => Actions.Select(a => a.Item1).ToList();
    }

    public sealed class MemoryAppState : IAppStateDataStoreAdapterV1
    {
        public readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

        /// <summary>
        /// A missing key gives None, which C# sees as null.
        /// </summary>
        public FSharpOption<string> RequestEntry(string key) => Entries.TryGetValue(key, out string value) ? FSharpOption<string>.Some(value) : null;

        /// <summary>
        /// Overwrites an existing entry, which tests use to change a value mid-test.
        /// </summary>
        public void AddEntry(string key, string value) => Entries[key] = value;
    }

    /// <summary>Fresh recording adapters, loaded into the shared parameter mailbox.</summary>
    public sealed class Host
    {
        public readonly RecordingLogger Logger = new RecordingLogger();
        public readonly RecordingTelemetry Telemetry = new RecordingTelemetry();
        public readonly MemoryAppState AppState = new MemoryAppState();
        public readonly LoadParametersV2 Parameters;

        /// <summary>
        /// The reader defaults to null for tests that do not read devices.
        /// </summary>
        public Host(IReaverAdapter.V2.IReaverAdapterV2 reaver = null)
        {
            Parameters = new LoadParametersV2(Telemetry, Logger, reaver, AppState);
            // Loading here replaces the parameters an earlier Host posted.
            UtilitiesV2.ParameterStateV2.Post(UtilitiesV2.LoadParameterMsgsV2.NewLoad(Parameters));
        }

        /// <summary>
        /// The add-on identity shared by all tests; its id and version 20 appear in every log line.
        /// </summary>
        public static readonly HostStandIns.HostAddon Addon = new HostStandIns.HostAddon("GALDAVIK.PerKey.KB.FW.V20", 20);
    }

    public static class Choices
    {
        /// <summary>
        /// Asserts the success case and returns its value; any other case fails the test.
        /// </summary>
        public static T Ok<T, E>(FSharpChoice<T, E> choice) => Assert.IsType<FSharpChoice<T, E>.Choice1Of2>(choice).Item;

        public static E Failure<T, E>(FSharpChoice<T, E> choice) => Assert.IsType<FSharpChoice<T, E>.Choice2Of2>(choice).Item;

        /// <summary>
        /// Asserts a DoNotTrigger failure and returns the first item of its payload, the reason.
        /// </summary>
        public static string Reason<T>(FSharpChoice<T, Utilities.ChoiceMessage> choice) => Assert.IsType<Utilities.ChoiceMessage.DoNotTrigger>(Failure(choice)).Item.Item1;

        /// <summary>
        /// Asserts an Action failure and returns the value of its optional second item, the
        /// details.
        /// </summary>
        public static string ActionDetails<T>(FSharpChoice<T, Utilities.ChoiceMessage> choice) => Assert.IsType<Utilities.ChoiceMessage.Action>(Failure(choice)).Item.Item2.Value;
    }

    /// <summary>
    /// A small HTTP server on 127.0.0.1: serves Files by path with their ETag (when set), honours
    /// HEAD and "Range: bytes=N-" (206, or 416 past the end); other paths give 404.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public readonly Dictionary<string, (byte[] Body, string ETag)> Files = new Dictionary<string, (byte[], string)>();
        public readonly List<string> Requests = new List<string>();
        private readonly HttpListener listener = new HttpListener();
        public readonly string Root;

        public TestServer()
        {
            // Binds a throwaway listener to port 0 to learn a free port, then hands that port to
            // HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Root);
            listener.Start();
            // Serves on a thread-pool thread until the listener stops.
            Task.Run(Serve);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose stops the listener, which ends the loop.
                    return;
                }
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                string range = request.Headers["Range"];
                lock (Requests)
                {
                    // Recorded as method, path and any Range value, such as "GET /fw.bin
                    // bytes=150000-".
                    Requests.Add(request.HttpMethod + " " + request.Url.AbsolutePath + (range == null ? "" : " " + range));
                }
                if (!Files.TryGetValue(request.Url.AbsolutePath, out var file))
                {
                    response.StatusCode = 404;
                    response.Close();
                    continue;
                }
                if (file.ETag != null)
                {
                    response.Headers["ETag"] = file.ETag;
                }
                // Only the open-ended form is read: "bytes=150000-" gives 150000; without a Range
                // header the whole body is sent.
                long start = range == null ? 0 : long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                // For a 300000-byte body a start of 300000 or more gives 416 with no body.
                if (start >= file.Body.Length && range != null)
                {
                    response.StatusCode = 416;
                    response.Close();
                    continue;
                }
                if (range != null)
                {
                    response.StatusCode = 206;
                    // For start 150000 of 300000 bytes this is "bytes 150000-299999/300000".
                    response.Headers["Content-Range"] = $"bytes {start}-{file.Body.Length - 1}/{file.Body.Length}";
                }
                // The length counts the bytes from start to the end, also for HEAD, which sends
                // the headers only.
                response.ContentLength64 = file.Body.Length - start;
                if (request.HttpMethod != "HEAD")
                {
                    response.OutputStream.Write(file.Body, (int)start, (int)(file.Body.Length - start));
                }
                response.Close();
            }
        }

        /// <summary>
        /// Counts recorded lines that begin with the prefix, so "GET" counts GETs of any path, with
        /// or without Range.
        /// </summary>
        public int Count(string prefix)
        {
            lock (Requests)
            {
                return Requests.Count(r => r.StartsWith(prefix, StringComparison.Ordinal));
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
