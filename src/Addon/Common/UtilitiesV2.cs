/*
 * Gives add-ons a V2 set of shared helpers built around one mailbox of LoadParametersV2 messages:
 * a Load message carries parameters, and a GetAdapters message carries a reply channel that gets
 * an optional LoadParametersV2 back. Telemetry and logging calls post GetAdapters with
 * PostAndReply, pick the adapters out of the reply, and do nothing when it is None. The download,
 * manifest, service-tag and translation helpers each build their tracking and logging functions
 * first. They then run a step object through Utilities.RunWorkflow with the either builder, so
 * failure comes back as Choice2Of2 holding a ChoiceMessage. The remaining properties expose
 * function values for device trees, service tags, proxies and ETag requests.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using FSharp.Data;
using FSharp.Data.Runtime;
using FSharp.Data.Runtime.BaseTypes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;

namespace Addon.Common
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class UtilitiesV2
  {
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract partial class LoadParameterMsgsV2 : IEquatable<LoadParameterMsgsV2>, IStructuralEquatable
    {
      /// <summary>
      /// The constructor is internal, so code outside the assembly cannot derive from the union and
      /// builds messages only through NewLoad and NewGetAdapters.
      /// </summary>
      [DebuggerNonUserCode]
      internal LoadParameterMsgsV2()
      {
      }

      /// <summary>
      /// Wraps the parameters in the Load case, which reports Tag 0.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static LoadParameterMsgsV2 NewLoad(LoadParametersV2 item)
      {
        return new LoadParameterMsgsV2.Load(item);
      }

      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsLoad
      {
        [DebuggerNonUserCode]
        get { return this is UtilitiesV2.LoadParameterMsgsV2.Load; }
      }

      /// <summary>
      /// Wraps a reply channel in the GetAdapters case, which reports Tag 1; the channel's type
      /// means the answer is an optional LoadParametersV2, so None is a valid reply.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static LoadParameterMsgsV2 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item)
      {
        return new LoadParameterMsgsV2.GetAdapters(item);
      }

      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsGetAdapters
      {
        [DebuggerNonUserCode]
        get { return this is UtilitiesV2.LoadParameterMsgsV2.GetAdapters; }
      }

      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          // Any instance that is not GetAdapters reports 0, which, given the internal constructor,
          // is the Load case.
          return this is UtilitiesV2.LoadParameterMsgsV2.GetAdapters ? 1 : 0;
        }
      }

      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        // Backs the DebuggerDisplay attribute on the union, rendering the value with F# structural
        // %A printing.
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV2, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV2, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV2, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV2, string>, Unit, string, string, LoadParameterMsgsV2>("%+A")).Invoke(this);
      }

      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int num;
          if (this is UtilitiesV2.LoadParameterMsgsV2.Load load)
          {
            num = 0;
            // Mixes the case index into the item's hash, wrapping on overflow. With num 0, (num <<
            // 6) + (num >> 2) is 0, so the result is -1640531527 plus the item's hash.
            num = -1640531527 + (load.item.GetHashCode(comp) + ((num << 6) + (num >> 2)));
            return num;
          }
          UtilitiesV2.LoadParameterMsgsV2.GetAdapters getAdapters = (UtilitiesV2.LoadParameterMsgsV2.GetAdapters)this;
          num = 1;
          // The same mixing with num 1 gives (1 << 6) + (1 >> 2) = 64 + 0. The result is
          // -1640531527 plus the channel's hash plus 64, so the two cases differ even when their
          // item hashes match.
          num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>>(comp, getAdapters.item) + ((num << 6) + (num >> 2)));
          return num;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        // Uses F#'s generic equality comparer, the same one Equals(LoadParameterMsgsV2) passes on,
        // so equal values hash alike.
        return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          UtilitiesV2.LoadParameterMsgsV2 other = obj as UtilitiesV2.LoadParameterMsgsV2;
          if (other != null)
          {
            // Tags are compared first so the casts below cannot fail; a Load never equals a
            // GetAdapters, whatever their items.
            if (this.Tag == other.Tag)
            {
              if (this is UtilitiesV2.LoadParameterMsgsV2.Load load)
              {
                UtilitiesV2.LoadParameterMsgsV2.Load load2 = (UtilitiesV2.LoadParameterMsgsV2.Load)other;
                return load.item.Equals(load2.item, comp);
              }
              UtilitiesV2.LoadParameterMsgsV2.GetAdapters getAdapters = (UtilitiesV2.LoadParameterMsgsV2.GetAdapters)this;
              UtilitiesV2.LoadParameterMsgsV2.GetAdapters getAdapters2 = (UtilitiesV2.LoadParameterMsgsV2.GetAdapters)other;
              // Reply channels are compared with F# generic equality under the comparer the caller
              // supplied.
              return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>>(comp, getAdapters.item, getAdapters2.item);
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      public bool Equals(LoadParameterMsgsV2 obj)
      {
        // Reference equality returns true at once, before any item comparison or comparer lookup.
        if (this != obj)
        {
          if (this != null)
          {
            if (obj != null)
            {
              return this.Equals(obj, LanguagePrimitives.GenericEqualityComparer);
            }
            return false;
          }
          return obj == null;
        }
        return true;
      }
    }

    #region parameter state

    /// <summary>
    /// Returns the shared processor, so every telemetry and logging call below posts its
    /// GetAdapters request to the same queue.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpMailboxProcessor<LoadParameterMsgsV2> ParameterStateV2
    {
      get
      {
        return d.j.Common.UtilitiesV2.LoadParameterMailbox;
      }
    }

    internal static FSharpAsync<TResult> CreateParameterLoadAsync<TResult>(FSharpMailboxProcessor<UtilitiesV2.LoadParameterMsgsV2> inbox, FSharpOption<LoadParametersV2> parameters)
    {
      // Because of Delay, nothing runs until the returned async is started; ReceiveStep then
      // carries the inbox and the parameters option into the first step.
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<TResult>(new UtilitiesV2.ReceiveStep<TResult>(inbox, parameters));
    }

    #endregion

    #region telemetry

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
    public static void TelemetryAddonActionV2<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
    {
      // PostAndReply blocks the caller until the mailbox answers, and the null timeout is F#'s
      // None, so the wait has no time limit. A None reply maps to None and Iterate then skips the
      // notifier, so no telemetry is sent for that call.
      OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV2.AddonActionNotifier<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV2.TelemetryLoggerTupleSelector(), UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new UtilitiesV2.AdapterRequestMessageFactory(), null)));
    }

    #endregion

    #region logging

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static void LogAddonV2<T>(T addon, Utilities.LogLevel level, string msg)
    {
      // Same request as the telemetry helper, but only the logger adapter is kept; with a None
      // reply the message is not logged.
      OptionModule.Iterate<ILoggerAdapterV1>(new UtilitiesV2.LogMessageRequest<T>(addon, level, msg), OptionModule.Map<LoadParametersV2, ILoggerAdapterV1>(new UtilitiesV2.LoggerAdapterSelector2(), UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new UtilitiesV2.GetAdaptersMessageFactory3(), null)));
    }

    #endregion
    #region needs in reaver

    /// <summary>
    /// Exposes function values rather than methods, so callers apply them with Invoke on the
    /// returned FSharpFunc; the result is the device list as an F# list.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IReaverAdapter.V1.DeviceV1, FSharpList<IReaverAdapter.V1.DeviceV1>> FlattenDeviceTreeV2
    {
      get
      {
        return d.j.Common.UtilitiesV2.FlattenDeviceTreeFn;
      }
    }

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IReaverAdapter.V1.DevicePropertyV1, FSharpList<IReaverAdapter.V1.DevicePropertyV1>> FlattenPropertyTreeV2
    {
      get
      {
        return d.j.Common.UtilitiesV2.FlattenPropertyTreeFn;
      }
    }

    /// <summary>
    /// Curried: apply the string first and then the device; the result is an option string.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<string, FSharpFunc<IReaverAdapter.V1.DeviceV1, FSharpOption<string>>> FindDeviceTreePropV2
    {
      get
      {
        return d.j.Common.UtilitiesV2.FindDeviceTreePropFn;
      }
    }

    /// <summary>
    /// Takes an optional device, so a caller without a device can pass None directly.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<FSharpOption<IReaverAdapter.V1.DeviceV1>, FSharpOption<string>> GetServiceTagV2
    {
      get
      {
        return d.j.Common.UtilitiesV2.ServiceTagFn;
      }
    }

    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV2(IReaverAdapter.V2.IReaverAdapterV2 reaver, string suffix)
    {
      // Wraps the reaver in ReaverVersionProvider and passes it, with the suffix unchanged, to the
      // shared path helper; the path or a ChoiceMessage comes back.
      return Utilities.BuildLocalDestinationPathHelper(new UtilitiesV2.ReaverVersionProvider(reaver), suffix);
    }

    #endregion
    #region download helpers

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>> DownloadAllowedV2
    {
      get
      {
        return d.j.Common.UtilitiesV2.DownloadAllowedFn;
      }
    }

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<Utilities.ProxySettings>> GetProxySettingsV2
    {
      get
      {
        return d.j.Common.UtilitiesV2.ProxySettingsLoader;
      }
    }

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> CreateWebProxyV2
    {
      get
      {
        return d.j.Common.UtilitiesV2.WebProxyLoader;
      }
    }

    /// <summary>
    /// Curried: a string first, then the app state data store; the result is a string on success or
    /// a ChoiceMessage on failure.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> ETagRequestV2
    {
      get
      {
        return d.j.Common.UtilitiesV2.ETagRequestFn;
      }
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResumeV2<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
    {
      // A new default resume helper is created on each call and goes only to the workflow below.
      UtilitiesV1.IDownloadResumeHelper dlHelper = new UtilitiesV1.DefaultDownloadResumeHelper();
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> trackAction = new UtilitiesV2.AddonActionDispatcher<T>();
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent = new UtilitiesV2.CsvLogWriter<T>();
      // trackIfSuccess closes over addon, resources, trackAction and logAgent, so workflow steps
      // supply only the action, details, metadata and log level.
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess = new UtilitiesV2.DownloadActionLogStep<T>(addon, downloaderResources, trackAction, logAgent);

      FSharpChoice<Unit, Utilities.ChoiceMessage> either;

      try
      {
        either = Utilities.RunWorkflow<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV2.ConditionalDownloadWithResume<T>(addon, appstate, downloaderResources, dlHelper, logAgent, trackIfSuccess));
      }
      catch (Exception ex)
      {
        // Any exception escaping the workflow becomes Choice2Of2 Except tagged
        // failure_download_resume_helper, so callers get a Choice back rather than a throw.
        either = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_download_resume_helper")));
      }

      return either;
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeV2<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
    {
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> trackAction = new UtilitiesV2.AddonActionDispatcher<T>();
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent = new UtilitiesV2.CsvLogWriter<T>();
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess = new UtilitiesV2.DownloadActionLogStep<T>(addon, downloaderResources, trackAction, logAgent);
      // The generic steps the response handlers share: writeHelper writes the body to the local
      // file, tryDeleteBaseDir deletes the download folder and fails, verifyFile checks the
      // file's length, requestHeader asks the server for its ETag.
      FSharpTypeFunc writeHelper = new UtilitiesV2.WriteHelper(downloaderResources, trackIfSuccess);
      FSharpTypeFunc tryDeleteBaseDir = new UtilitiesV2.TryDeleteBaseDir(downloaderResources, trackIfSuccess);
      FSharpTypeFunc verifyFile = new UtilitiesV2.VerifyFile(downloaderResources, trackIfSuccess);
      FSharpTypeFunc requestHeader = new UtilitiesV2.RequestHeader(appstate, downloaderResources, trackIfSuccess);

      FSharpChoice<Unit, Utilities.ChoiceMessage> either;
      FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;

      try
      {
        // The failure type here is ChoiceOverload rather than ChoiceMessage; the check below
        // narrows it back.
        result = Utilities.RunWorkflow<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV2.ResumeDownloadCheck<T>(addon, appstate, downloaderResources, logAgent, trackIfSuccess, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader));
      }
      catch (Exception ex)
      {
        // Exceptions are wrapped as EarlyFailure so they take the failure branch below under the
        // same tag as the conditional variant.
        result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_download_resume_helper"))));
      }

      // Only EarlyFailure becomes Choice2Of2. Choice1Of2, and also a Choice2Of2 holding any other
      // ChoiceOverload case, both become success with unit. For example, a thrown exception
      // returns Choice2Of2 Except, while a non-early ChoiceOverload case returns Choice1Of2.
      if (result is FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 choice && choice.Item is Utilities.ChoiceOverload<Unit>.EarlyFailure earlyFailure)
      {
        FSharpChoice<Unit, Utilities.ChoiceMessage> failure = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(earlyFailure.item);

        either = failure;
      }
      else
      {
        either = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
      }

      return either;
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileV2<T>(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
    {
      // Tracking goes through ParameterStateLogger and logging through AddonLogDispatcher, not the
      // CsvLogWriter the resume downloads use; the trackAction flag is passed separately to the
      // workflow.
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> trackAction2 = new UtilitiesV2.ParameterStateLogger<T>();
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent = new UtilitiesV2.AddonLogDispatcher<T>();

      // Nothing here catches exceptions, so one that escapes the workflow reaches the caller
      // instead of becoming a ChoiceMessage.
      return Utilities.RunWorkflow<byte[], Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV2.CheckDownloadAllowed<T>(trackAction, addon, downloader, appstate, manifestUrl, trackAction2, logAgent));
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1, 1, 1, 1 })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> ServiceTagInCSVV2<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, bool trackAction)
    {
      // trackManifest has the shape of DownloadManifestFileV2 with the trackAction flag already
      // applied: it takes the addon, downloader, app state and then a URL, and yields the bytes or
      // a ChoiceMessage.
      FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> trackManifest = new UtilitiesV2.DownloadManifestFlow<T>(trackAction);
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent = new UtilitiesV2.CsvLogWriter<T>();

      // The URL, service tag, etagKey and targetedKey go unchanged to the workflow together with
      // the manifest and logging functions.
      return Utilities.RunWorkflow<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV2.ServiceTagCsvWorkflow<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, trackManifest, logAgent));
    }
    #endregion
    #region default translation

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationV2<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
    {
      // Both translation helpers log through LogMessageHandler, and both return the translated
      // string or a ChoiceMessage.
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent = new UtilitiesV2.LogMessageHandler<T>();

      // The assembly variant gives TranslationResolver the name, both languages and the
      // notification assembly to read from.
      return Utilities.RunWorkflow<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV2.TranslationResolver<T>(addon, name, language, defaultLanguage, notificationAssembly, logAgent));
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationFromJsonV2<T>(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations)
    {
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent = new UtilitiesV2.LogMessageHandler<T>();

      // Same contract as GetDefaultTranslationV2, but the translations are read from the given
      // JSON documents instead of an assembly.
      return Utilities.RunWorkflow<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV2.JsonTranslationResolver<T>(addon, name, language, defaultLanguage, jsonTranslations, logAgent));
    }

    #endregion
  }
}
