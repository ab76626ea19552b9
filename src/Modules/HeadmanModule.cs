/*
 * Describes the Headman character. It is attack-only and bound to EnemyParent enemies whose
 * internal name contains "headman", with no companion types and no proximity speech.
 */
using System;
using System.Collections.Generic;
using JalvoRia.Core;

namespace JalvoRia.Modules
{
    // Matched by internal name under EnemyParent; speaks only on its attacks.
    internal sealed class HeadmanModule : ICharacterModule
    {
        public string Id => "headvoice";
        public string DisplayName => "Headman";
        public string GameTypeName => "EnemyParent";
        /// <summary>
        /// This is matched case-insensitively as a substring of the enemy's internal name and only
        /// seeds the editable EnemyName setting.
        /// </summary>
        public string EnemyNameMatch => "headman";
        public bool IsFallback => false;
        public bool AttackOnly => true;

        public IReadOnlyList<string> ReservedNames { get; } = Array.Empty<string>();

        public IReadOnlyList<string> RegisterMethods { get; } = new[] { "Awake", "Start", "OnSpawn", "Update" };
        public IReadOnlyList<string> AttackMethods { get; } = Array.Empty<string>();
        public IReadOnlyList<string> AttackSoundFields { get; } = Array.Empty<string>();

        /// <summary>
        /// A zero header radius disables the header; ModuleConfig also restores this zero on
        /// migration because AttackOnly is true.
        /// </summary>
        public float DefaultHeaderRadius => 0f;     // this character only speaks on its attacks
        public float DefaultAttackCooldown => 0.5f;
        public float DefaultChaseRadius => 0f;
        public float DefaultChaseInterval => 0f;

        public SfxSet Sounds { get; set; }
    }
}
