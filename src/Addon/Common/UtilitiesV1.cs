/*
 * Reads device and property trees and app-state settings, and makes one HTTP HEAD request for an
 * ETag. Trees are flattened depth-first into F# lists, and the property search runs over all of
 * them in that order, so the service tag is the first matching value found. App-state entries
 * decide whether downloads are blocked and which proxy, if any, the HEAD request's HttpClient goes
 * through. Results are F# options (null meaning None) or Choices, with Choice2Of2 carrying a
 * ChoiceMessage such as DoNotTrigger or Except instead of a thrown exception.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class UtilitiesV1
    {
        /// <summary>Parent first, then each child's whole subtree in child order.</summary>
        public static FSharpList<DeviceV1> FlattenDeviceTreeV1(DeviceV1 device)
        {
            // Pre-order recursion: a root A whose children are B (with child C) and D gives [A; B;
            // C; D]; a device with no children gives a one-element list.
            return FSharpList<DeviceV1>.Cons(device, ListModule.OfSeq(device.children.SelectMany(child => FlattenDeviceTreeV1(child))));
        }

        public static FSharpList<DevicePropertyV1> FlattenPropertyTreeV1(DevicePropertyV1 property)
        {
            // Same pre-order walk over a property and its nested properties.
            return FSharpList<DevicePropertyV1>.Cons(property, ListModule.OfSeq(property.properties.SelectMany(child => FlattenPropertyTreeV1(child))));
        }

        /// <summary>
        /// First value of the first property anywhere in the tree, nested properties included,
        /// whose key equals key ignoring case; None when there is none.
        /// </summary>
        public static FSharpOption<string> FindDeviceTreePropV1(string key, DeviceV1 device)
        {
            // Devices in pre-order, then each device's properties in pre-order, so the first hit
            // is the earliest in that walk; a matching key with no values is skipped and the
            // search goes on.
            DevicePropertyV1 found = FlattenDeviceTreeV1(device)
                .SelectMany(d => d.properties.SelectMany(FlattenPropertyTreeV1))
                .FirstOrDefault(p => string.Equals(p.key, key, StringComparison.OrdinalIgnoreCase) && !p.values.IsEmpty);
            // FirstOrDefault gives null when nothing matched, which becomes None; otherwise only
            // the head of the values list is returned.
            return found == null ? null : FSharpOption<string>.Some(found.values.Head);
        }

        public static FSharpOption<string> GetServiceTagV1(FSharpOption<DeviceV1> root)
        {
            // A None root gives None without searching; the key is compared ignoring case, so
            // "ServiceTag" also matches.
            return root == null ? null : FindDeviceTreePropV1("servicetag", root.Value);
        }

        /// <summary>The app-state entry addon.download.allowed = "false" blocks downloads.</summary>
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadAllowedV1(IAppStateDataStoreAdapterV1 appstate)
        {
            FSharpOption<string> allowed = appstate.RequestEntry("addon.download.allowed");
            // A missing entry allows downloads; the ordinal, case-sensitive compare means only the
            // exact text "false" blocks, not "False".
            if (allowed != null && string.Equals(allowed.Value, "false"))
            {
                return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("download_not_allowed", null)));
            }
            return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
        }

        public static FSharpOption<Utilities.ProxySettings> GetProxySettingsV1(IAppStateDataStoreAdapterV1 appstate)
        {
            // The address alone decides whether a proxy is used; username and password are passed
            // on as options exactly as found.
            FSharpOption<string> address = appstate.RequestEntry("proxy.address");
            return address == null ? null : FSharpOption<Utilities.ProxySettings>.Some(new Utilities.ProxySettings(address.Value, appstate.RequestEntry("proxy.username"), appstate.RequestEntry("proxy.password")));
        }

        public static FSharpOption<WebProxy> CreateWebProxyV1(IAppStateDataStoreAdapterV1 appstate)
        {
            FSharpOption<Utilities.ProxySettings> settings = GetProxySettingsV1(appstate);
            if (settings == null)
            {
                return null;
            }
            WebProxy proxy = new WebProxy(settings.Value.address);
            if (settings.Value.username != null)
            {
                // Credentials are set only when a username is stored; a missing password becomes
                // the empty string.
                proxy.Credentials = new NetworkCredential(settings.Value.username.Value, settings.Value.password == null ? "" : settings.Value.password.Value);
            }
            return FSharpOption<WebProxy>.Some(proxy);
        }

        /// <summary>The server's ETag of url, asked with HEAD through the proxy-aware client.</summary>
        public static FSharpChoice<string, Utilities.ChoiceMessage> ETagRequestV1(string url, IAppStateDataStoreAdapterV1 appstate)
        {
            // Any exception from building the client, sending or reading the reply becomes Except
            // with "failure_etag_request", so callers never see it thrown.
            try
            {
                using HttpClient client = OptionModule.DefaultWith(new UtilitiesV2.DefaultClientFactory(), OptionModule.Map(new UtilitiesV2.ClientHandlerFactory(), OptionModule.Map(new UtilitiesV2.ProxyHandlerFactory(), CreateWebProxyV1(appstate))));
                using HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Head, url));
                // A reply without an ETag header is DoNotTrigger "etag_missing", kept apart from
                // Except so callers can tell a missing tag from a failed request.
                if (response.Headers.ETag == null)
                {
                    return FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("etag_missing", null)));
                }
                // Tag is the entity tag with its quotes, the same form the download code stores
                // and compares.
                return FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2(response.Headers.ETag.Tag);
            }
            catch (Exception ex)
            {
                return FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_etag_request")));
            }
        }

        /// <summary>
        /// The add-on type is generic and passed through untouched, so one helper works for any
        /// add-on value.
        /// </summary>
        public interface IDownloadResumeHelper
        {
            FSharpChoice<Unit, Utilities.ChoiceMessage> Download<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources resources);
        }

        [Serializable]
        public sealed class DefaultDownloadResumeHelper : IDownloadResumeHelper
        {
            public FSharpChoice<Unit, Utilities.ChoiceMessage> Download<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources resources)
            {
                return UtilitiesV2.DownloadWithResumeV2(addon, appstate, resources);
            }
        }

        /// <summary>A whole-file request, or a ranged one resuming at offset bytes of a file whose ETag is etag.</summary>
        [Serializable]
        public abstract class REQUEST_TYPE
        {
            /// <summary>
            /// The internal constructor keeps the cases to FULL and PARTIAL outside this assembly.
            /// </summary>
            internal REQUEST_TYPE()
            {
            }

            public static REQUEST_TYPE FULL { get; } = new _FULL();

            /// <summary>
            /// offset is the number of bytes already on disk, where a ranged request picks up.
            /// </summary>
            public static REQUEST_TYPE NewPARTIAL(string etag, long offset)
            {
                return new PARTIAL(etag, offset);
            }

            [Serializable]
            internal sealed class _FULL : REQUEST_TYPE
            {
            }

            [Serializable]
            public sealed class PARTIAL : REQUEST_TYPE
            {
                internal readonly string etag;
                internal readonly long offset;

                internal PARTIAL(string etag, long offset)
                {
                    this.etag = etag;
                    this.offset = offset;
                }
            }
        }
    }
}
