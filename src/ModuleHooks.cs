using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using JalvoRia.Core;

namespace JalvoRia
{
    /// <summary>Conexión de remiendos GENÉRICA: conecta los momentos
    /// declarados por cada module, sin tipos del juego fijos en el código
    /// compartido; cada module declara los suyos.</summary>
    internal static class ModuleHooks
    {
        public static void Apply(Harmony harmony)
        {
            var register = new HarmonyMethod(AccessTools.Method(typeof(ModuleHooks), nameof(OnRegister)));
            var attack   = new HarmonyMethod(AccessTools.Method(typeof(ModuleHooks), nameof(OnAttack)));

            int soundHooks = 0;
            bool anySoundFallback = false;

            // One set is shared across every module and companion type, so a method declared twice
            // is patched only once.
            var patched = new HashSet<string>(StringComparer.Ordinal);

            foreach (var state in ModuleRegistry.All)
            {
                foreach (var methodName in state.Module.RegisterMethods)
                    Patch(harmony, state, state.GameType, methodName, register, false, patched);

                foreach (var methodName in state.Module.AttackMethods)
                    Patch(harmony, state, state.GameType, methodName, attack, true, patched);

                // Los companion types (sub-tipos que no descienden del padre)
                // reciben sus remiendos adicionales definidos en el module:
                // el registro es uno solo y los momentos se leen de donde estén.
                var companionModule = state.Module as ICompanionModule;
                if (companionModule != null)
                {
                    var extras = companionModule.CompanionRegisterMethods;
                    if (extras != null)
                    {
                        foreach (var companionType in state.CompanionTypes)
                        {
                            foreach (var methodName in extras)
                                Patch(harmony, state, companionType, methodName, register, false, patched);
                        }
                    }
                }

                // The Sound hook is global and installed at most once. Only a module that enables
                // it and has something to match against can turn it on.
                anySoundFallback |= state.Config.UseSoundHook &&
                                    (state.Module.AttackSoundFields.Count > 0
                                     || state.Module.IsFallback
                                     || state.Module.AttackOnly
                                     || state.CompanionTypes.Count > 0);
            }

            if (anySoundFallback)
                soundHooks = PatchSoundPlay(harmony);

            ZenvefenSoundsPlugin.LogInfo(
                $"[ZenvefenSounds] hooks ready · modules={ModuleRegistry.All.Count} " +
                $"· Sound hooks x{soundHooks}");
        }

        /// <summary>Patches comunes para los métodos declarados por un
        /// module. `required` marca si su ausencia merece un aviso; si no,
        /// la ausencia solo se informa.</summary>
        static void Patch(Harmony harmony, ModuleState state, Type type, string methodName,
                          HarmonyMethod postfix, bool required, HashSet<string> patched)
        {
            try
            {
                var method = AccessTools.Method(type, methodName);
                // A missing method is reported before the duplicate check, so every module that
                // asks for it logs it.
                if (method == null)
                {
                    string msg = $"[ZenvefenSounds] {state.Module.Id}: cannot find {type.Name}.{methodName} in this game version.";
                    if (required) ZenvefenSoundsPlugin.LogWarn(msg);
                    else ZenvefenSoundsPlugin.LogInfo(msg);
                    return;
                }

                // The key is the type's full name plus the method name, so the same method name on
                // different types is patched separately.
                var key = type.FullName + "." + methodName;
                if (!patched.Add(key)) return;
                harmony.Patch(method, postfix: postfix);
                ZenvefenSoundsPlugin.LogInfo(
                    $"[ZenvefenSounds] {state.Module.Id}: hook OK → {type.Name}.{methodName}");
            }
            catch (Exception e)
            {
                ZenvefenSoundsPlugin.LogWarn(
                    $"[ZenvefenSounds] {state.Module.Id}: could not patch {type.Name}.{methodName}: {e.Message}");
            }
        }

        /// <summary>Sound.Play/PlayLoop reciben todos los sonidos del juego.
        /// Se remiendan todas sus sobrecargas (PlayLoop solo si su primer
        /// parámetro es bool) y el filtrado se hace después.</summary>
        static int PatchSoundPlay(Harmony harmony)
        {
            Type soundType = GameApi.TypeByName("Sound");
            if (soundType == null)
            {
                ZenvefenSoundsPlugin.LogInfo("[ZenvefenSounds] Sound type not found: no fallback hook.");
                return 0;
            }

            int patchedCount = 0;
            int patchedLoopCount = 0;
            try
            {
                var soundPlay = new HarmonyMethod(AccessTools.Method(typeof(ModuleHooks), nameof(OnSoundPlay)));
                var soundPlayLoop = new HarmonyMethod(AccessTools.Method(typeof(ModuleHooks), nameof(OnSoundPlayLoop)));

                foreach (var method in soundType.GetMethods(
                             BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Generic and abstract methods are skipped because they have no concrete body
                    // for Harmony to patch.
                    if (method.IsGenericMethod || method.IsAbstract) continue;

                    HarmonyMethod postfix = null;
                    if (method.Name == "Play")
                        postfix = soundPlay;
                    else if (method.Name == "PlayLoop")
                    {
                        var ps = method.GetParameters();
                        // OnSoundPlayLoop reads the first argument as a bool, so any overload
                        // without one is left unpatched.
                        if (ps.Length == 0 || ps[0].ParameterType != typeof(bool)) continue;
                        postfix = soundPlayLoop;
                    }
                    else continue;

                    try
                    {
                        // Each overload is patched on its own. One overload that fails to patch
                        // does not stop the others.
                        harmony.Patch(method, postfix: postfix);
                        if (method.Name == "Play") patchedCount++;
                        else patchedLoopCount++;
                    }
                    catch (Exception e)
                    {
                        ZenvefenSoundsPlugin.LogWarn(
                            $"[ZenvefenSounds] could not patch Sound.{method.Name}({Describe(method)}): {e.Message}");
                    }
                }

                ZenvefenSoundsPlugin.LogInfo(
                    $"[ZenvefenSounds] Sound.Play x{patchedCount} · Sound.PlayLoop x{patchedLoopCount}");
            }
            catch (Exception e)
            {
                ZenvefenSoundsPlugin.LogWarn($"[ZenvefenSounds] could not patch Sound.Play: {e.Message}");
            }

            // This returns the sum of Play and PlayLoop patches; 0 means no sound hook is active.
            return patchedCount + patchedLoopCount;
        }

        static string Describe(MethodInfo method)
        {
            var parameters = method.GetParameters();
            var names = new string[parameters.Length];
            for (int i = 0; i < parameters.Length; i++) names[i] = parameters[i].ParameterType.Name;
            return string.Join(", ", names);
        }

        /// <summary>
        /// One postfix serves many methods. __originalMethod tells the registry which one fired.
        /// </summary>
        static void OnRegister(object __instance, MethodBase __originalMethod) =>
            Guard("register", () => ModuleRegistry.OnRegistered(__instance, __originalMethod));

        static void OnAttack(object __instance, MethodBase __originalMethod) =>
            Guard("attack", () => ModuleRegistry.OnAttacked(__instance, __originalMethod));

        static void OnSoundPlay(object __instance) =>
            Guard("Sound.Play", () => ModuleRegistry.OnSoundPlayed(__instance));

        /// <summary>
        /// __args gives every overload's arguments as one object array, so a single postfix fits
        /// them all.
        /// </summary>
        static void OnSoundPlayLoop(object __instance, object[] __args)
        {
            if (__args == null || __args.Length == 0) return;
            if (!(__args[0] is bool playing)) return;

            Guard("Sound.PlayLoop", () => ModuleRegistry.OnSoundLoopPlayed(__instance, playing));
        }

        /// <summary>
        /// Exceptions are caught here so an error in a postfix never propagates into the game's own
        /// method. It is only logged.
        /// </summary>
        static void Guard(string hook, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                ZenvefenSoundsPlugin.LogWarn($"[ZenvefenSounds] error in {hook}: {e.Message}");
            }
        }
    }
}
