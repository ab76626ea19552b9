/*
 * Builds a fresh list of the four character modules on each call; ApmModule is last and the only
 * one with IsFallback true.
 */
using System.Collections.Generic;
using JalvoRia.Core;

namespace JalvoRia.Modules
{
    internal static class ModuleCatalog
    {
        public static IReadOnlyList<ICharacterModule> Create()
        {
            return new List<ICharacterModule>
            {
                new HuntsmanModule(),
                new CleanupCrewModule(),
                new HeadmanModule(),
                new ApmModule()
            };
        }
    }
}
