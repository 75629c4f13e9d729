/*
 * A static helper module for an add-on. readFile returns a file's trimmed text as Some; on an IO
 * or access error it logs a Warn line through the host logger and returns None. cleanUpHelper
 * removes a folder and everything in it. The three tryFind functions search a sequence for a
 * product value or a keyboard hardware id and return the first match. VerificationChoice is a
 * closed result type with two cases: a found string or a ChoiceMessage error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;

/// <summary>
/// CompilationMapping with SourceConstructFlags.Module marks the class as an F# module, so F#
/// callers see its members as module functions.
/// </summary>
[CompilationMapping(SourceConstructFlags.Module)]
public static class TestInterface
{
    /// <summary>
    /// Hardware id of the per-key keyboard that the horizon_17 update is for. The real id is not in
    /// these files; this one is made up.
    /// </summary>
    public const string KeyboardHardwareId = "hid\\vid_0000&pid_0000";

    public interface IHelper
    {
        /// <summary>DoNotTrigger "reboot_required" while a restart is still awaited, else success.</summary>
        FSharpChoice<Unit, ChoiceMessage> VerifyRestart(IAppStateDataStoreAdapterV1 appstate, FSharpFunc<string, Unit> logger, DateTime restartDate);
    }

    [Serializable]
    public abstract class VerificationChoice
    {
        /// <summary>
        /// The constructor is internal, so only the two nested case classes can derive, and the set
        /// of cases stays closed.
        /// </summary>
        internal VerificationChoice()
        {
        }

        public static VerificationChoice NewVerificationFound(string item)
        {
            return new VerificationFound(item);
        }

        public static VerificationChoice NewUnexpectedError(ChoiceMessage item)
        {
            return new UnexpectedError(item);
        }

        [Serializable]
        public sealed class VerificationFound : VerificationChoice
        {
            internal readonly string item;

            internal VerificationFound(string item)
            {
                this.item = item;
            }
        }

        [Serializable]
        public sealed class UnexpectedError : VerificationChoice
        {
            internal readonly ChoiceMessage item;

            internal UnexpectedError(ChoiceMessage item)
            {
                this.item = item;
            }
        }
    }

    /// <summary>The file's text, trimmed; None, with a Warn line, when it cannot be read.</summary>
    public static FSharpOption<string> readFile(string path, string name, LoadParametersV2 loadParameters, IAddonV2 hiddenAddon)
    {
        try
        {
            // Trim drops leading and trailing whitespace, so a file that holds only a newline
            // gives Some of an empty string rather than None.
            return FSharpOption<string>.Some(File.ReadAllText(path).Trim());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only IO and access errors are caught. Any other exception, such as an
            // ArgumentException for an empty path, reaches the caller.
            loadParameters.loggerAdapter.Warn(hiddenAddon.Id, hiddenAddon.Version, name + " could not be read: " + path);
            // FSharpOption represents None as null, so callers must test IsSome rather than
            // dereference the result.
            return null;
        }
    }

    /// <summary>Deletes the add-on's destination folder and its contents when it exists.</summary>
    public static void cleanUpHelper(string path)
    {
        if (Directory.Exists(path))
        {
            // Passing true deletes the folder recursively; without it, a folder that is not empty
            // would make Delete throw.
            Directory.Delete(path, true);
        }
    }

    public static FSharpOption<string> tryFindHorizon15(IEnumerable<string> t1ProductValues)
    {
        // TryFind returns the first element equal to "horizon_15", or None for an empty or
        // non-matching sequence. The comparison is exact and case-sensitive, so "Horizon_15" does
        // not match.
        return Microsoft.FSharp.Collections.SeqModule.TryFind(FSharpFunc<string, bool>.FromConverter(value => value == "horizon_15"), t1ProductValues);
    }

    public static FSharpOption<string> tryFindHorizon17(IEnumerable<string> t1ProductValues)
    {
        // Matches exactly like tryFindHorizon15, but for "horizon_17".
        return Microsoft.FSharp.Collections.SeqModule.TryFind(FSharpFunc<string, bool>.FromConverter(value => value == "horizon_17"), t1ProductValues);
    }

    public static FSharpOption<string> tryFindKeyboardHardwareId(IEnumerable<string> hardwareIdValues)
    {
        // This is an ordinal prefix match, so an id made of KeyboardHardwareId followed by more
        // text still matches. An id that differs only in letter case does not.
        return Microsoft.FSharp.Collections.SeqModule.TryFind(FSharpFunc<string, bool>.FromConverter(value => value.StartsWith(KeyboardHardwareId, StringComparison.Ordinal)), hardwareIdValues);
    }
}
