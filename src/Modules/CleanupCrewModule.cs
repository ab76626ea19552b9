/*
 * Describes the Cleanup Crew character. It is an attack-only module tied to EnemyParent enemies
 * whose internal name contains "cleanup". It also lists a companion head type whose laugh sound
 * field is watched as well.
 */
using System;
using System.Collections.Generic;
using JalvoRia.Core;

namespace JalvoRia.Modules
{
    // Matched by internal name under EnemyParent. It speaks on its attacks and on the
    // laugh of its companion head (EnemyBombThrowerHead).
    internal sealed class CleanupCrewModule : ICharacterModule, ICompanionModule
    {
        public string Id => "crewvoice";
        public string DisplayName => "Cleanup Crew";
        public string GameTypeName => "EnemyParent";
        /// <summary>
        /// Per EnemyNameFilter.Matches this is a case-insensitive substring. It only seeds the
        /// EnemyName config entry, which the user may replace with '|'-separated terms.
        /// </summary>
        public string EnemyNameMatch => "cleanup";
        public bool IsFallback => false;
        /// <summary>
        /// With AttackOnly set, ModuleConfig marks the radius and interval settings as ignored. A
        /// schema migration resets them to the zero defaults below and turns DetectAttackBySound
        /// back on.
        /// </summary>
        public bool AttackOnly => true;

        public IReadOnlyList<string> ReservedNames { get; } = Array.Empty<string>();

        public IReadOnlyList<string> RegisterMethods { get; } = new[] { "Awake", "Start", "OnSpawn", "Update" };
        public IReadOnlyList<string> AttackMethods { get; } = Array.Empty<string>();
        public IReadOnlyList<string> AttackSoundFields { get; } = Array.Empty<string>();

        public float DefaultHeaderRadius => 0f;     // this character only speaks on its attacks
        public float DefaultAttackCooldown => 0.5f;
        public float DefaultChaseRadius => 0f;
        public float DefaultChaseInterval => 0f;

        public SfxSet Sounds { get; set; }

        public IReadOnlyList<string> CompanionTypeNames { get; } = new[] { "EnemyBombThrowerHead" };
        public IReadOnlyList<string> CompanionRegisterMethods { get; } = new[] { "Awake", "Update" };
        public IReadOnlyList<string> CompanionSoundFields { get; } = new[] { "soundLaugh" };
    }
}
