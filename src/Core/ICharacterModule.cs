/*
 * Describes one character the plugin handles: its identifiers, the enemy name to match, default
 * radii, chase interval and attack cooldown, lists of method and field names to look up, and the
 * sound set it plays.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalvoRia.Core
{
    internal interface ICharacterModule
    {
        string Id { get; }
        string DisplayName { get; }
        string GameTypeName { get; }
        string EnemyNameMatch { get; }
        bool IsFallback { get; }
        bool AttackOnly { get; }

        float DefaultHeaderRadius { get; }
        float DefaultChaseRadius { get; }
        float DefaultChaseInterval { get; }
        float DefaultAttackCooldown { get; }

        IReadOnlyList<string> ReservedNames { get; }
        IReadOnlyList<string> RegisterMethods { get; }
        IReadOnlyList<string> AttackMethods { get; }
        IReadOnlyList<string> AttackSoundFields { get; }

        SfxSet Sounds { get; set; }
    }
}
