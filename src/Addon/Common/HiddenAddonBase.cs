using System;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class HiddenAddonBase
    {
        /// <summary>
        /// What the host calls on a hidden add-on: checkTriggering to ask whether to offer it,
        /// handleAction to run it, verification to ask whether a restart is awaited.
        /// </summary>
        [Serializable]
        public abstract class V1_2
        {
            public abstract FSharpChoice<FSharpOption<string>, Utilities.ChoiceMessage> verification(IAppStateDataStoreAdapterV1 appstate, FSharpFunc<string, Unit> logger);

            public abstract FSharpChoice<string, Utilities.ChoiceMessage> checkTriggering(LoadParametersV2 loadParameters, IAppStateDataStoreAdapterV1 appstate, IAddonV2 hiddenAddon);

            public abstract FSharpChoice<Unit, Utilities.ChoiceMessage> handleAction(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon);
        }
    }
}
