using System;
using System.Collections.Generic;
using JalvoRia.Core;

namespace JalvoRia.Modules
{
    // Fallback character: EnemyName empty + IsFallback, so it receives every enemy that has
    // no module of its own and does not match the names other modules claim.
    internal sealed class ApmModule : ICharacterModule
    {
        public string Id => "apm";
        public string DisplayName => "APM (other enemies)";
        public string GameTypeName => "EnemyParent";
        public string EnemyNameMatch => null;
        /// <summary>
        /// With IsFallback set and no EnemyNameMatch, the filter accepts any named enemy whose name
        /// contains none of the claimed names.
        /// </summary>
        public bool IsFallback => true;
        public bool AttackOnly => true;

        public IReadOnlyList<string> ReservedNames { get; } = Array.Empty<string>();

        public IReadOnlyList<string> RegisterMethods { get; } = new[] { "Awake", "Start", "OnSpawn", "Update" };
        public IReadOnlyList<string> AttackMethods { get; } = Array.Empty<string>();
        public IReadOnlyList<string> AttackSoundFields { get; } = Array.Empty<string>();

        public float DefaultHeaderRadius => 0f;     // this character only speaks on its attacks
        /// <summary>
        /// This is one second between attack sounds of the same enemy. It is used as the config
        /// default.
        /// </summary>
        public float DefaultAttackCooldown => 1f;
        public float DefaultChaseRadius => 0f;
        public float DefaultChaseInterval => 0f;

        public SfxSet Sounds { get; set; }
    }
}
