/*
 * Lists the type names, registration method names and sound field names used for companion
 * objects.
 */
using System.Collections.Generic;

namespace JalvoRia.Core
{
    internal interface ICompanionModule
    {
        IReadOnlyList<string> CompanionTypeNames { get; }
        IReadOnlyList<string> CompanionRegisterMethods { get; }
        IReadOnlyList<string> CompanionSoundFields { get; }
    }
}
