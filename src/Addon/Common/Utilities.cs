/*
 * Shared building blocks for the add-on's steps, which return an FSharpChoice whose failure side
 * is always a ChoiceMessage, either an action to report, a reason not to offer the add-on, or a
 * tagged exception. The shared either builder chains such steps so that the first Choice2Of2 ends
 * a workflow, and the small wrappers expose its Run, Delay, Using and option conversion to C#. The
 * path and translation helpers fail with DoNotTrigger, which tells the host not to offer the
 * add-on. LogLevel tags drive how log messages are routed to the logger adapter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using FSharp.Data;
using FSharp.Data.Runtime.BaseTypes;
using FSharpx;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Utilities
    {
        /// <summary>
        /// The actions an add-on reports. The case name is the telemetry action name and the log
        /// text.
        /// </summary>
        public enum AddonActionStrings
        {
            ProcessComplete,
            TaskComplete,
            SetAppstateValue,
            Parsing,
            Verification,
            DownloadStart,
            DownloadComplete,
            FailureServiceTagCsv
        }

        [Serializable]
        public sealed class LogLevel
        {
            public static class Tags
            {
                /// <summary>
                /// Tags are constants so they can be case labels in a switch on Tag; the log
                /// routing sends any tag other than Warn, Info or Debug to Error, so Error also
                /// serves as the fallback.
                /// </summary>
                public const int Error = 0;
                public const int Warn = 1;
                public const int Info = 2;
                public const int Debug = 3;
            }

            /// <summary>
            /// The private constructor makes the four static instances below the only LogLevel
            /// values, so code reads Tag rather than building new levels.
            /// </summary>
            private LogLevel(int tag)
            {
                Tag = tag;
            }

            public int Tag { get; }

            public static LogLevel Error { get; } = new LogLevel(Tags.Error);
            public static LogLevel Warn { get; } = new LogLevel(Tags.Warn);
            public static LogLevel Info { get; } = new LogLevel(Tags.Info);
            public static LogLevel Debug { get; } = new LogLevel(Tags.Debug);
        }

        /// <summary>
        /// The failure of every step: an action to report, a reason not to offer the add-on, or an
        /// exception with a tag.
        /// </summary>
        [Serializable]
        public abstract class ChoiceMessage
        {
            /// <summary>
            /// The internal constructor means only types in this assembly can derive, so the nested
            /// cases below are the union's cases.
            /// </summary>
            internal ChoiceMessage()
            {
            }

            /// <summary>
            /// The tuple is (action, optional detail, optional property map); the download chain
            /// builds (FailureServiceTagCsv, Some "downloading", None) when a download yields
            /// nothing.
            /// </summary>
            public static ChoiceMessage NewAction(Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item)
            {
                return new Action(item);
            }

            /// <summary>
            /// The tuple is (reason, optional detail); the translation lookup builds
            /// ("translation_missing", Some "en_title") for language "en" and name "title".
            /// </summary>
            public static ChoiceMessage NewDoNotTrigger(Tuple<string, FSharpOption<string>> item)
            {
                return new DoNotTrigger(item);
            }

            public static ChoiceMessage NewExcept(Tuple<Exception, string> item)
            {
                return new Except(item);
            }

            /// <summary>
            /// Lets a caller tell "do not offer" apart from a real failure without testing the case
            /// type.
            /// </summary>
            public bool IsDoNotTrigger => this is DoNotTrigger;

            [Serializable]
            public sealed class Action : ChoiceMessage
            {
                internal readonly Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item;

                internal Action(Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item)
                {
                    this.item = item;
                }

                public Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> Item => item;

                /// <summary>
                /// Writes the case name, then the tuple's own ToString; the host example prints
                /// this text when a step fails.
                /// </summary>
                public override string ToString() => "Action " + item;
            }

            [Serializable]
            public sealed class DoNotTrigger : ChoiceMessage
            {
                internal readonly Tuple<string, FSharpOption<string>> item;

                internal DoNotTrigger(Tuple<string, FSharpOption<string>> item)
                {
                    this.item = item;
                }

                public Tuple<string, FSharpOption<string>> Item => item;

                public override string ToString() => "DoNotTrigger " + item;
            }

            [Serializable]
            public sealed class Except : ChoiceMessage
            {
                internal readonly Tuple<Exception, string> item;

                internal Except(Tuple<Exception, string> item)
                {
                    this.item = item;
                }

                public Tuple<Exception, string> Item => item;

                /// <summary>
                /// Writes the tag before the exception's Message, so tag "parse" with message "Bad"
                /// gives "Except (parse, Bad)"; Item1 must be non-null for this to succeed.
                /// </summary>
                public override string ToString() => "Except (" + item.Item2 + ", " + item.Item1.Message + ")";
            }
        }

        /// <summary>
        /// The short-circuit value of the resumable download: a failure, or a success that needs no
        /// further step (the file is already complete).
        /// </summary>
        [Serializable]
        public abstract class ChoiceOverload<T>
        {
            internal ChoiceOverload()
            {
            }

            public static ChoiceOverload<T> NewEarlyFailure(ChoiceMessage item)
            {
                return new EarlyFailure(item);
            }

            public static ChoiceOverload<T> NewEarlySuccess(T item)
            {
                return new EarlySuccess(item);
            }

            [Serializable]
            public sealed class EarlyFailure : ChoiceOverload<T>
            {
                internal readonly ChoiceMessage item;

                internal EarlyFailure(ChoiceMessage item)
                {
                    this.item = item;
                }
            }

            [Serializable]
            public sealed class EarlySuccess : ChoiceOverload<T>
            {
                internal readonly T item;

                internal EarlySuccess(T item)
                {
                    this.item = item;
                }
            }
        }

        /// <summary>Proxy settings read from app state.</summary>
        [Serializable]
        public sealed record ProxySettings(string address, FSharpOption<string> username, FSharpOption<string> password);

        /// <summary>
        /// What a resumable download works on: the url, the local file, and the
        /// app-state keys of the cached ETag and of the cached total length.
        /// </summary>
        [Serializable]
        public sealed record ResumeDownloaderResources(Uri url, string localFile, string etagKey, string contentLengthKey);

        /// <summary>
        /// One builder instance serves every workflow; its Bind runs the next step only on
        /// Choice1Of2 and passes the first Choice2Of2 through unchanged.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static Choice.EitherBuilder either { get; } = new Choice.EitherBuilder();

        /// <summary>Runs a workflow body in the builder: <c>builder { body }</c>.</summary>
        public static FSharpChoice<T, E> RunWorkflow<T, E>(Choice.EitherBuilder builder, FSharpFunc<Unit, FSharpChoice<T, E>> body)
        {
            // Delay wraps the body without running it and Run then invokes it, so the body's side
            // effects happen once, inside this call.
            return builder.Run(builder.Delay(body));
        }

        /// <summary><c>use resource = ...</c> inside the builder: runs the body, then disposes.</summary>
        public static TResult UsingResource<TResource, TResult>(Choice.EitherBuilder builder, TResource resource, FSharpFunc<TResource, TResult> body) where TResource : IDisposable
        {
            return builder.Using(resource, body);
        }

        public static FSharpChoice<T, E> OptionToChoice<E, T>(E error, FSharpOption<T> option)
        {
            // Some x becomes Choice1Of2 x and None becomes Choice2Of2 error; the error value is
            // built by the caller even when the option is Some.
            return Choice.ofOption(error, option);
        }

        /// <summary>(parsed, date) of an ISO 8601 text such as 2026-12-14T08:00:00Z, the date in UTC.</summary>
        public static Tuple<bool, DateTime> ParseISO8601(string text)
        {
            // AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal converts
            // an offset, so 10:00 at +02:00 becomes 08:00 UTC; unparsable text gives (false,
            // DateTime.MinValue).
            bool parsed = DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime date);
            return new Tuple<bool, DateTime>(parsed, date);
        }

        /// <summary>
        /// CommonApplicationData/Reaver/&lt;reaver version&gt;/&lt;suffix&gt;, or DoNotTrigger
        /// "reaver_version_missing" when the reaver reports no version.
        /// </summary>
        public static FSharpChoice<string, ChoiceMessage> BuildLocalDestinationPathHelper(FSharpFunc<Unit, FSharpOption<Version>> getReaverVersion, string suffix)
        {
            // Null is passed as the Unit argument.
            FSharpOption<Version> version = getReaverVersion.Invoke(null);
            // A None FSharpOption is null, so this null test is the None check.
            if (version == null)
            {
                return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("reaver_version_missing", null)));
            }
            // Version 1.0 with suffix "Drivers\X" gives
            // <CommonApplicationData>\Reaver\1.0\Drivers\X; the suffix must be relative, because
            // Path.Combine discards the earlier parts when a later part is rooted.
            return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Reaver", version.Value.ToString(), suffix));
        }

        /// <summary>
        /// Looks the text up in the documents in order; each is an object keyed by language, each
        /// language an object of name to text.
        /// </summary>
        public static FSharpChoice<string, ChoiceMessage> GetTranslationFromJson(string name, string language, IJsonDocument[] jsonTranslations)
        {
            // The documents are searched in array order.
            return FindTranslation(name, language, jsonTranslations.Select(document => document.JsonValue));
        }

        /// <summary>Same lookup over the assembly's manifest resources ending in ".json".</summary>
        public static FSharpChoice<string, ChoiceMessage> GetTranslation(string name, string language, Assembly notificationAssembly)
        {
            // Select is lazy, so each resource is opened and parsed only when the search reaches
            // it, and a match stops later resources from being read; the search order follows
            // GetManifestResourceNames, and invalid JSON in a resource that is reached makes Parse
            // throw out of the lookup.
            IEnumerable<JsonValue> documents = notificationAssembly.GetManifestResourceNames()
                .Where(resource => resource.EndsWith(".json", StringComparison.Ordinal))
                .Select(resource =>
                {
                    using StreamReader reader = new StreamReader(notificationAssembly.GetManifestResourceStream(resource));
                    // The using declaration disposes the reader, and with it the resource stream,
                    // after ReadToEnd and before the parsed value is returned.
                    return JsonValue.Parse(reader.ReadToEnd());
                });
            return FindTranslation(name, language, documents);
        }

        private static FSharpChoice<string, ChoiceMessage> FindTranslation(string name, string language, IEnumerable<JsonValue> documents)
        {
            foreach (JsonValue document in documents)
            {
                FSharpOption<JsonValue> texts = JsonExtensions.TryGetProperty(document, language);
                // A document without the language is skipped, not treated as a failure.
                FSharpOption<JsonValue> text = texts == null ? null : JsonExtensions.TryGetProperty(texts.Value, name);
                if (text != null)
                {
                    // The first document that holds both the language and the name decides the
                    // result, and later documents are not consulted.
                    return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(JsonExtensions.AsString(text.Value, null));
                }
            }
            // The lookup reaches this point only when no document had the pair, including when the
            // sequence is empty; the detail joins language and name with an underscore.
            return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("translation_missing", FSharpOption<string>.Some(language + "_" + name))));
        }
    }
}
