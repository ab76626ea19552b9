using BepInEx.Configuration;

namespace JalvoRia.Core
{
    internal sealed class ModuleConfig
    {
        // Bumping it resets the proximity values of fallback/attack-only characters
        // and re-enables their attack-sound hook once.
        private const int SchemaVersion = 3;

        public ConfigEntry<bool> Enabled { get; private set; }
        public ConfigEntry<string> EnemyName { get; private set; }
        public ConfigEntry<float> HeaderRadius { get; private set; }
        public ConfigEntry<float> ChaseRadius { get; private set; }
        public ConfigEntry<float> ChaseInterval { get; private set; }
        public ConfigEntry<float> AttackCooldown { get; private set; }
        public ConfigEntry<float> Volume { get; private set; }
        public ConfigEntry<bool> DetectAttackBySound { get; private set; }

        public static ModuleConfig Bind(ICharacterModule module, ConfigFile config, float globalVolume)
        {
            var cfg = new ModuleConfig();
            string section = $"Character: {module.DisplayName}";

            cfg.Enabled = config.Bind(section, "Enabled", true, $"Enables the sounds of {module.DisplayName}.");
            cfg.HeaderRadius = config.Bind(section, "HeaderRadius", module.DefaultHeaderRadius,
                module.AttackOnly
                    ? "Ignored: this character only speaks on its attacks (no proximity header)."
                    : $"Distance (m) at which {module.DisplayName} has to get close to a player for its header to play, once per map. 0 disables it.");
            cfg.EnemyName = config.Bind(section, "EnemyName", module.EnemyNameMatch ?? string.Empty,
                module.IsFallback
                    ? "Extra filter on the enemy's internal name. Empty = every enemy that does not already " +
                      "have a module of its own (Huntsman, Cleanup Crew, Headman...). Several words can be separated with '|'."
                    : "Text the enemy's internal name must contain for this character to play. " +
                      "Several words can be separated with '|'. Empty = no filter. " +
                      "With VerboseLog enabled, the console writes the name of every enemy that spawns, so you can fine-tune it.");
            cfg.ChaseRadius = config.Bind(section, "ChaseRadius", module.DefaultChaseRadius,
                module.AttackOnly
                    ? "Ignored: this character only speaks on its attacks (no proximity phrases)."
                    : $"Distance (m) at which {module.DisplayName} counts as chasing a player and starts dropping phrases. 0 disables them.");
            cfg.ChaseInterval = config.Bind(section, "PhraseInterval", module.DefaultChaseInterval,
                module.AttackOnly
                    ? "Ignored: this character only speaks on its attacks (no proximity phrases)."
                    : "Seconds between chase phrases of the same enemy (a ±25 % jitter is applied so several heads do not talk in unison).");
            cfg.AttackCooldown = config.Bind(section, "AttackCooldown", module.DefaultAttackCooldown,
                "Minimum seconds between two attack sounds of the same enemy (avoids duplicates between hooks).");
            cfg.Volume = config.Bind(section, "Volume", globalVolume, "Volume for this character (0-1).");

            ConfigEntry<int> schema = config.Bind(
                section, "ConfigSchemaVersion", 1, "Internal: do not edit. Used to migrate values from older versions.");
            bool changed = false;
            if (schema.Value < SchemaVersion)
            {
                if (module.IsFallback || module.AttackOnly)
                {
                    cfg.HeaderRadius.Value = module.DefaultHeaderRadius;
                    cfg.ChaseRadius.Value = module.DefaultChaseRadius;
                    cfg.ChaseInterval.Value = module.DefaultChaseInterval;
                }
                schema.Value = SchemaVersion;
                changed = true;
                ZenvefenSoundsPlugin.LogInfo($"[ZenvefenSounds] {module.Id}: config migrated to schema {SchemaVersion}.");
            }

            cfg.DetectAttackBySound = config.Bind(section, "DetectAttackBySound", true,
                module.AttackOnly
                    ? "Required: this character only speaks through the game's attack sounds. Leave it on."
                    : "Extra hook on the game's attack sound. Leave it on unless you hear doubled sounds.");
            // Attack-only characters need this hook; the migration turns it back on once.
            if (changed && module.AttackOnly && !cfg.DetectAttackBySound.Value)
            {
                cfg.DetectAttackBySound.Value = true;
                ZenvefenSoundsPlugin.LogInfo($"[ZenvefenSounds] {module.Id}: DetectAttackBySound re-enabled (attack-only).");
            }
            if (changed) { try { config.Save(); } catch { } }

            return cfg;
        }

        public bool IsEnabled => Enabled?.Value ?? true;
        public string NameMatch => EnemyName?.Value ?? string.Empty;
        public float Radius => HeaderRadius?.Value ?? 0f;
        public float Chase => ChaseRadius?.Value ?? 0f;
        public float PhraseInterval => ChaseInterval?.Value ?? 0f;
        public float Cooldown => AttackCooldown?.Value ?? 0f;
        public float Level => Volume?.Value ?? 1f;
        public bool UseSoundHook => DetectAttackBySound?.Value ?? true;
    }
}
