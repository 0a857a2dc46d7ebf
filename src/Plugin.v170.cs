/*
 * Rebalances tamed non-player creatures: it triples their normal maximum health, scales their
 * attack damage to 0.35, and replaces fed regeneration with 1% of maximum health per call. Taming
 * snapshots the creature's pre-tame maximum, and Apply stores the base and tripled maximum in the
 * creature's ZDO under a marker. Once that is stored, the SetMaxHealth and GetMaxHealth patches
 * force that saved value, so later game resets cannot undo it. A once-per-second scan also catches
 * tamed creatures without a current marker, moving values from older key sets. All patches are
 * removed together if any one fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Zenberen.WolfBalance 
{
[BepInPlugin(Id, "TamedWolfBalance", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "zenberen.tamedwolfbalance";
    public const string Version = "1.7.0";
    /// <summary>
    /// Worked example: a normal maximum of 200 becomes 600.
    /// </summary>
    internal const float HealthFactor = 3f;
    internal const float DamageFactor = 0.35f;
    internal const float RegenerationFactor = 0.01f;
    /// <summary>
    /// Three generations of ZDO keys; the newest set is written and the two older sets are only
    /// read for migration.
    /// </summary>
    internal const string Marker = "zenberen_twb_alltamed_v170";
    internal const string BaseKey = "zenberen_twb_alltamed_basehp_v170";
    internal const string MaxKey = "zenberen_twb_alltamed_maxhp_v170";
    internal const string PreviousMarker = "zenberen_twb_alltamed_v160";
    internal const string PreviousBaseKey = "zenberen_twb_alltamed_basehp_v160";
    internal const string PreviousMaxKey = "zenberen_twb_alltamed_maxhp_v160";
    internal const string LegacyMarker = "zenberen_twb_newtame_v150";
    internal const string LegacyMaxKey = "zenberen_twb_newtame_maxhp_v150";
    internal static ManualLogSource Log;
    private Harmony harmony;
    /// <summary>
    /// Set only after every patch applied, so the scan never runs with a partial patch set.
    /// </summary>
    private bool ready;
    private float scanTimer;

    private void Awake()
    {
        Log = Logger;
        Logger.LogInfo("TWB " + Version + " LOADING: " + typeof(Plugin).Assembly.Location);
        harmony = new Harmony(Id);
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
            ready = true;
            Logger.LogInfo("TWB " + Version + " READY | all tamed creatures | HP x3 | damage x0.35 | fed regeneration 1% per tick");
        }
        catch (System.Exception ex)
        {
            harmony.UnpatchSelf();
            Logger.LogError("TWB " + Version + " PATCH FAILED; no balance patches active: " + ex);
        }
    }

    private void Update()
    {
        if (!ready)
        {
            return;
        }

        // Unscaled time keeps the one-second scan cadence independent of the game's time scale.
        scanTimer -= Time.unscaledDeltaTime;
        if (scanTimer > 0f)
        {
            return;
        }
        scanTimer = 1f;
        List<Character> characters = Character.GetAllCharacters();
        for (int index = 0; index < characters.Count; index++)
        {
            // An override of 0 makes Apply use the creature's current maximum as its normal
            // maximum.
            Apply(characters[index], 0f);
        }
    }

    private void OnDestroy()
    {
        ready = false;
        if (harmony != null)
        {
            harmony.UnpatchSelf();
        }
        Log = null;
    }

    internal static bool Positive(float value)
    {
        // Rejects zero, negatives, NaN and infinities, so every stored or computed health value is
        // finite and above zero.
        return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static bool IsTamedCreature(Character c)
    {
        return c != null && !c.IsPlayer() && c.IsTamed();
    }

    internal static ZDO Data(Character c)
    {
        if (c == null)
        {
            return null;
        }
        ZNetView view = c.GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    internal static bool SavedMaximum(ZDO zdo, out float maximum)
    {
        maximum = 0f;
        if (zdo == null)
        {
            return false;
        }
        // Markers are checked newest first, so a creature carrying several key sets uses the
        // newest saved maximum.
        if (zdo.GetBool(Marker, false))
        {
            maximum = zdo.GetFloat(MaxKey, 0f);
        }
        else if (zdo.GetBool(PreviousMarker, false))
        {
            maximum = zdo.GetFloat(PreviousMaxKey, 0f);
        }
        else if (zdo.GetBool(LegacyMarker, false))
        {
            maximum = zdo.GetFloat(LegacyMaxKey, 0f);
        }
        return Positive(maximum);
    }

    internal static bool Target(Character c, out float maximum)
    {
        maximum = 0f;
        // True only for tamed non-players whose ZDO holds a usable saved maximum; this gates both
        // health patches.
        return IsTamedCreature(c) && SavedMaximum(Data(c), out maximum);
    }

    internal static bool Plan(float currentMaximum, float currentHealth, float normalMaximum, out float targetMaximum, out float targetHealth)
    {
        targetMaximum = 0f;
        targetHealth = 0f;
        if (!Positive(currentMaximum) || !Positive(currentHealth) || !Positive(normalMaximum))
        {
            return false;
        }
        float maximum = normalMaximum * HealthFactor;
        if (!Positive(maximum))
        {
            return false;
        }
        targetMaximum = maximum;
        // Keeps the health fraction and caps it at full. Example: health 150 of maximum 200 with
        // normal 200 gives target 600 and health 0.75 × 600 = 450.
        targetHealth = System.Math.Min(1f, currentHealth / currentMaximum) * maximum;
        return Positive(targetHealth);
    }

    internal static void Apply(Character c, float normalOverride)
    {
        if (!IsTamedCreature(c) || !c.IsOwner() || c.IsDead())
        {
            return;
        }
        ZDO zdo = Data(c);
        if (zdo == null)
        {
            return;
        }
        // A current marker without a usable saved maximum falls through, so the creature is
        // recomputed rather than skipped.
        if (zdo.GetBool(Marker, false) && SavedMaximum(zdo, out _))
        {
            return;
        }

        // For creatures with older markers this read already returns the older saved maximum
        // through ReadMaxPatch, and the migration branches below replace it anyway.
        float maximum = c.GetMaxHealth();
        float currentHealth = c.GetHealth();
        float normalMaximum = Positive(normalOverride) ? normalOverride : maximum;
        bool migrated = false;
        if (zdo.GetBool(PreviousMarker, false) && Positive(zdo.GetFloat(PreviousMaxKey, 0f)))
        {
            maximum = zdo.GetFloat(PreviousMaxKey, 0f);
            normalMaximum = zdo.GetFloat(PreviousBaseKey, 0f);
            if (!Positive(normalMaximum))
            {
                // Fallback assumes the older data stored five times the normal maximum. Example: a
                // saved 1000 gives normal 200 and a new target of 600.
                normalMaximum = maximum / 5f;
            }
            migrated = true;
        }
        else if (zdo.GetBool(LegacyMarker, false) && Positive(zdo.GetFloat(LegacyMaxKey, 0f)))
        {
            maximum = zdo.GetFloat(LegacyMaxKey, 0f);
            // Legacy data stored three times the normal maximum. Example: a saved 900 gives normal
            // 300, so the target stays 900.
            normalMaximum = maximum / 3f;
            migrated = true;
        }

        float target;
        float health;
        if (!Plan(maximum, currentHealth, normalMaximum, out target, out health))
        {
            return;
        }

        // The ZDO must be written before SetMaxHealth, because WriteMaxPatch replaces the argument
        // with the saved maximum. With older keys still in place, it would write the old value
        // instead.
        zdo.Set(BaseKey, normalMaximum);
        zdo.Set(MaxKey, target);
        zdo.Set(Marker, true);
        c.SetMaxHealth(target);
        c.SetHealth(health);
        if (Log != null)
        {
            Log.LogInfo("TWB " + (migrated ? "MIGRATED" : "APPLIED") + " | ZDO=" + c.GetZDOID() + " | normalMax=" + normalMaximum.ToString("0.##") + " | HP=" + c.GetHealth().ToString("0.##") + "/" + target.ToString("0.##") + " | damage=x0.35");
        }
    }

    /// <summary>
    /// Matches Heal's instance signature so the transpiler can swap the call directly. Characters
    /// without a Tameable, or not tamed, heal by the original amount.
    /// </summary>
    internal static void HealRegeneration(Character c, float amount, bool showText)
    {
        if (c == null)
        {
            return;
        }
        if (IsTamedCreature(c))
        {
            Tameable tameable = c.GetComponent<Tameable>();
            if (tameable != null)
            {
                // Hungry, non-owned, dead or zero-health tamed creatures get no regeneration at
                // all, not the original amount.
                if (tameable.IsHungry() || !c.IsOwner() || c.IsDead() || !Positive(c.GetHealth()))
                {
                    return;
                }
                float maximum = c.GetMaxHealth();
                if (!Positive(maximum))
                {
                    return;
                }
                // Example: a maximum of 600 heals 6 per call, whatever amount the game passed.
                amount = maximum * RegenerationFactor;
            }
        }
        c.Heal(amount, showText);
    }

    /// <summary>
    /// Harmony passes this from Prefix to Postfix; the default value (Eligible false) means skip.
    /// </summary>
    internal struct TameSnapshot
    {
        internal bool Eligible;
        internal float Maximum;
    }

    [HarmonyPatch(typeof(Tameable), "Tame", new Type[] { })]
    internal static class TamePatch
    {
        // Runs first so the maximum is read before other prefixes can change it.
        [HarmonyPriority(Priority.First)]
        internal static void Prefix(Tameable __instance, out TameSnapshot __state)
        {
            __state = new TameSnapshot();
            Character character = __instance.GetComponent<Character>();
            // Only an owned, living creature that is not yet tamed qualifies; already-tamed ones
            // are left to the scan.
            if (character == null || character.IsPlayer() || character.IsTamed() || !character.IsOwner() || character.IsDead())
            {
                return;
            }
            if (Data(character) == null)
            {
                return;
            }
            float maximum = character.GetMaxHealth();
            if (!Positive(maximum))
            {
                return;
            }
            // The pre-tame maximum becomes the normal maximum that Apply triples.
            __state = new TameSnapshot { Eligible = true, Maximum = maximum };
        }

        [HarmonyPriority(Priority.Last)]
        internal static void Postfix(Tameable __instance, TameSnapshot __state)
        {
            if (__state.Eligible)
            {
                // Apply checks IsTamed again, so if taming did not take effect nothing is written.
                Apply(__instance.GetComponent<Character>(), __state.Maximum);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "SetMaxHealth", new Type[] { typeof(float) })]
    internal static class WriteMaxPatch
    {
        [HarmonyPriority(Priority.Last)]
        internal static void Prefix(Character __instance, ref float __0)
        {
            float maximum;
            if (Target(__instance, out maximum))
            {
                __0 = maximum;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "GetMaxHealth", new Type[] { })]
    internal static class ReadMaxPatch
    {
        [HarmonyPriority(Priority.Last)]
        internal static void Postfix(Character __instance, ref float __result)
        {
            float maximum;
            if (Target(__instance, out maximum))
            {
                __result = maximum;
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "ModifyDamage", new Type[] { typeof(HitData), typeof(float) })]
    internal static class DamagePatch
    {
        // Marks HitData already scaled, so repeated ModifyDamage calls on one hit do not compound
        // the 0.35 factor. Entries disappear when the HitData is collected.
        private static readonly ConditionalWeakTable<HitData, object> adjusted = new ConditionalWeakTable<HitData, object>();

        [HarmonyPriority(Priority.Last)]
        internal static void Postfix(Humanoid ___m_character, HitData __0)
        {
            if (__0 == null || !IsTamedCreature(___m_character))
            {
                return;
            }
            if (adjusted.TryGetValue(__0, out _))
            {
                return;
            }
            adjusted.Add(__0, new object());
            // Scales every damage type of the hit by DamageFactor.
            __0.m_damage.Modify(DamageFactor);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "UpdateRegeneration", new Type[] { typeof(float) })]
    internal static class RegenerationPatch
    {
        // Swaps the Heal call in UpdateRegeneration for HealRegeneration. The stack already holds
        // the instance, amount and flag, matching the static method's parameters, so the opcode
        // becomes a plain Call.
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo original = typeof(Character).GetMethod("Heal", new Type[] { typeof(float), typeof(bool) });
            // NonPublic finds the internal static method; the float and bool parameters must stay
            // aligned with Heal.
            MethodInfo replacement = typeof(Plugin).GetMethod("HealRegeneration", BindingFlags.Static | BindingFlags.NonPublic);
            int replaced = 0;
            foreach (CodeInstruction instruction in code)
            {
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                    && Equals(instruction.operand, original))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced++;
                }
            }
            // Zero or several matches throw here, which makes PatchAll fail in Awake and unpatches
            // everything.
            if (replaced != 1)
            {
                throw new InvalidOperationException("TWB: unrecognized BaseAI.UpdateRegeneration layout (Heal calls: " + replaced + ").");
            }
            return code;
        }
    }
}
} // namespace Zenberen.WolfBalance
