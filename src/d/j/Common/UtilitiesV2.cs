/*
 * Holds one shared instance of each helper behind Addon.Common.UtilitiesV2: a mailbox processor,
 * started as soon as it is created, and function objects over device trees, device properties, app
 * state, proxy settings and ETag requests. Every field is static readonly and set once during type
 * initialization, before the first read of any of them, so all callers share the same mailbox and
 * the same function objects. The helpers that take two arguments are curried FSharpFunc values:
 * the outer function takes the first argument and returns a function that takes the second.
 * DebuggerBrowsable Never keeps the fields out of debugger variable views.
 */
using System.Diagnostics;
using System.Net;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace d.j.Common
{
    /// <summary>The module values behind Addon.Common.UtilitiesV2's public values.</summary>
    static class UtilitiesV2
    {
        /// <summary>
        /// Start runs the receive loop from first use; the mailbox answers one message at a time.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2> LoadParameterMailbox =
            FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2>.Start(new Addon.Common.UtilitiesV2.ParameterMailboxLoop(), null);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<DeviceV1, FSharpList<DeviceV1>> FlattenDeviceTreeFn = new Addon.Common.UtilitiesV2.DeviceTreeFlattener();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>> FlattenPropertyTreeFn = new Addon.Common.UtilitiesV2.PropertyTreeFlattener();

        /// <summary>
        /// This is curried: apply the string first, then a DeviceV1, to get an optional string.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<string, FSharpFunc<DeviceV1, FSharpOption<string>>> FindDeviceTreePropFn = new Addon.Common.UtilitiesV2.DeviceTreePropertyFinder();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<FSharpOption<DeviceV1>, FSharpOption<string>> ServiceTagFn = new Addon.Common.UtilitiesV2.ServiceTagGetter();

        /// <summary>
        /// The first choice case carries Unit and the second carries a ChoiceMessage, the same
        /// result shape as IHelper.VerifyRestart.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Addon.Common.Utilities.ChoiceMessage>> DownloadAllowedFn = new Addon.Common.UtilitiesV2.DownloadAllowedCheck();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<Addon.Common.Utilities.ProxySettings>> ProxySettingsLoader = new Addon.Common.UtilitiesV2.ProxySettingsGetter();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> WebProxyLoader = new Addon.Common.UtilitiesV2.WebProxyFactory();

        /// <summary>
        /// This is curried like FindDeviceTreePropFn: the string comes first, then the app-state
        /// store. The answer is either a string or a ChoiceMessage.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>>> ETagRequestFn = new Addon.Common.UtilitiesV2.ETagRequester();
    }
}
