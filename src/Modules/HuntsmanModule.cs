using System.Collections.Generic;
using JalvoRia.Core;

namespace JalvoRia.Modules
{
    // Uses its own game type (EnemyHunter); its shot (ShootRPC and the shoot sounds) is
    // the attack hook, and it also has a proximity header.
    internal sealed class HuntsmanModule : ICharacterModule
    {
        public string Id => "huntsman";
        public string DisplayName => "Huntsman";
        /// <summary>
        /// This module is found by its own game type, so it needs no EnemyNameMatch.
        /// </summary>
        public string GameTypeName => "EnemyHunter";
        public string EnemyNameMatch => null;
        public bool IsFallback => false;
        public bool AttackOnly => false;

        public IReadOnlyList<string> ReservedNames { get; } = new[] { "huntsman", "hunter" };

        public IReadOnlyList<string> RegisterMethods { get; } = new[] { "Awake", "OnSpawn", "UpdateState", "UpdateStateRPC" };
        public IReadOnlyList<string> AttackMethods { get; } = new[] { "ShootRPC" };
        public IReadOnlyList<string> AttackSoundFields { get; } = new[] { "soundShoot", "soundShootGlobal" };

        /// <summary>
        /// The header plays once per map when within 22 m of a player. 0 disables it.
        /// </summary>
        public float DefaultHeaderRadius => 22f;
        /// <summary>
        /// A short cooldown suppresses duplicates when ShootRPC and the shoot sound fields both
        /// fire for one shot.
        /// </summary>
        public float DefaultAttackCooldown => 0.25f;
        public float DefaultChaseRadius => 0f;
        public float DefaultChaseInterval => 0f;

        public SfxSet Sounds { get; set; }
    }
}
