/*
 * Drives the plugin the way a running game would: Load adds the Plugin component, Frame feeds it
 * one frame of time through Update, Spawn and Tamed build creatures, and destroying the loader
 * unloads it. A creature tamed through Tameable.Tame is scaled at once, while one only flagged
 * with SetTamed waits for the plugin's periodic scan, so each test picks one path on purpose. The
 * expected numbers follow one rule: taming triples the normal maximum (100 becomes 300) and keeps
 * the health fraction.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Zenberen.WolfBalance;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the plugin as the loader and the engine do; Harmony's patches and the game's
// list of characters are process-wide, so nothing is left behind.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Destroying this object is how a test unloads the plugin; after that the game's own results
    /// are expected again.
    /// </summary>
    private readonly GameObject loader = new GameObject();
    private readonly List<GameObject> creatures = new List<GameObject>();

    public void Dispose()
    {
        // Destroying a creature runs Character.OnDestroy, which drops it from the list that
        // GetAllCharacters returns, so a later scan never sees it.
        creatures.ForEach(UnityEngine.Object.Destroy);
        UnityEngine.Object.Destroy(loader);
    }

    private void Load()
    {
        loader.AddComponent<Plugin>();
    }

    /// <summary>
    /// In ScanScalesATamedCreatureOncePerSecond a creature flagged after a 0.5 s frame is still at
    /// 100 after the next 0.5 s frame and at 300 after the one after that, while in the migration
    /// tests one Frame(1f) is enough for a scan.
    /// </summary>
    private void Frame(float seconds)
    {
        Time.unscaledDeltaTime = seconds;
        loader.SendMessage("Update");
    }

    private Humanoid Spawn(float maximum, float health)
    {
        GameObject creature = new GameObject();
        creatures.Add(creature);
        // ZNetView must come first because Character.Awake looks it up, and BaseAI after Humanoid
        // because its Awake looks up the Character.
        creature.AddComponent<ZNetView>();
        Humanoid character = creature.AddComponent<Humanoid>();
        creature.AddComponent<Tameable>();
        creature.AddComponent<BaseAI>();
        // The maximum is set before health, and the creature is left untamed.
        character.SetMaxHealth(maximum);
        character.SetHealth(health);
        return character;
    }

    private Humanoid Tamed(float maximum, float health)
    {
        Humanoid character = Spawn(maximum, health);
        // Taming through Tameable is scaled at once, with no Frame needed, as
        // TameTriplesTheMaximumAndKeepsTheFraction shows.
        character.GetComponent<Tameable>().Tame();
        return character;
    }

    /// <summary>
    /// One HitData goes through every ModifyDamage call with factor 1, so any change comes from the
    /// plugin; on a tamed creature two calls turn 10 into 3.5, one scaling by 0.35 rather than two.
    /// </summary>
    private static float Hit(Humanoid character, int times = 1)
    {
        HitData hit = new HitData();
        hit.m_damage.m_slash = 10f;
        Attack attack = new Attack { m_character = character };
        for (int time = 0; time < times; time++)
        {
            attack.ModifyDamage(hit, 1f);
        }
        return hit.m_damage.m_slash;
    }

    private static float Regenerate(Character character)
    {
        // One full RegenerationInterval makes BaseAI call Heal exactly once, so the returned
        // health shows a single regeneration step.
        character.GetComponent<BaseAI>().UpdateRegeneration(BaseAI.RegenerationInterval);
        return character.GetHealth();
    }

    [Fact]
    public void LoadPatchesTheGame()
    {
        Assert.Equal(100f, Tamed(100f, 100f).GetMaxHealth());
        Load();
        Assert.Equal(300f, Tamed(100f, 100f).GetMaxHealth());
        UnityEngine.Object.Destroy(loader);
        // After the loader is destroyed a new tame keeps the game's 100.
        Assert.Equal(100f, Tamed(100f, 100f).GetMaxHealth());
    }

    [Fact]
    public void RegenerationWithoutExactlyOneHealCallFailsThePatch()
    {
        // An empty instruction list holds no Heal call, so the transpiler must throw instead of
        // returning the code unchanged.
        Assert.Throws<InvalidOperationException>(() => Plugin.RegenerationPatch.Transpiler(new List<CodeInstruction>()));
    }

    [Fact]
    public void TameTriplesTheMaximumAndKeepsTheFraction()
    {
        Load();
        Character character = Tamed(100f, 50f);
        // 50 of 100 is half, so the new 300 maximum gives 150 health.
        Assert.Equal(150f, character.GetHealth());
        Assert.Equal(300f, character.GetMaxHealth());
        ZDO zdo = Plugin.Data(character);
        // The saved data keeps the normal maximum 100, the tripled 300 and the marker that the
        // creature was scaled.
        Assert.Equal(100f, zdo.GetFloat(Plugin.BaseKey, 0f));
        Assert.Equal(300f, zdo.GetFloat(Plugin.MaxKey, 0f));
        Assert.True(zdo.GetBool(Plugin.Marker, false));
    }

    [Fact]
    public void ScanScalesATamedCreatureOncePerSecond()
    {
        Load();
        Frame(0.5f);
        Character character = Spawn(100f, 100f);
        character.SetTamed(true);
        Frame(0.5f);
        Assert.Equal(100f, character.GetMaxHealth());
        Frame(0.5f);
        Assert.Equal(300f, character.GetMaxHealth());
        Assert.Equal(300f, character.GetHealth());
    }

    [Fact]
    public void MaximumIsPinnedToTheSavedValue()
    {
        Load();
        Character character = Tamed(100f, 100f);
        character.SetMaxHealth(50f);
        // While loaded, SetMaxHealth(50) does not hold, and the next lines show GetMaxHealth
        // reading the saved MaxKey.
        Assert.Equal(300f, character.GetMaxHealth());
        Plugin.Data(character).Set(Plugin.MaxKey, 360f);
        Assert.Equal(360f, character.GetMaxHealth());
        UnityEngine.Object.Destroy(loader);
        // After unload the stored maximum is still 300, so the 50 was never written and the 360
        // lived only in the saved key.
        Assert.Equal(300f, character.GetMaxHealth());
    }

    [Fact]
    public void TamedHitsAreScaledOnce()
    {
        Load();
        // The third argument is the number of decimal places compared.
        Assert.Equal(3.5f, Hit(Tamed(100f, 100f), 2), 4);
        Assert.Equal(10f, Hit(Spawn(100f, 100f)));
    }

    [Fact]
    public void FedTamedCreaturesRegenerateOnePercent()
    {
        Load();
        Character fed = Tamed(100f, 50f);
        fed.GetComponent<Tameable>().Feed();
        // 150 plus one percent of the 300 maximum gives 153, in place of the game's flat amount.
        Assert.Equal(153f, Regenerate(fed));
        // A tamed creature that was not fed gains nothing.
        Assert.Equal(150f, Regenerate(Tamed(100f, 50f)));
        Assert.Equal(50f + BaseAI.RegenerationAmount, Regenerate(Spawn(100f, 50f)));
        Character withoutTameable = Spawn(100f, 50f);
        // Without a Tameable the tamed flag alone does not switch the creature to the percentage
        // rule.
        UnityEngine.Object.Destroy(withoutTameable.GetComponent<Tameable>());
        withoutTameable.SetTamed(true);
        Assert.Equal(50f + BaseAI.RegenerationAmount, Regenerate(withoutTameable));
    }

    [Fact]
    public void UnloadRestoresTheGame()
    {
        Load();
        Humanoid character = Tamed(100f, 100f);
        UnityEngine.Object.Destroy(loader);
        character.SetMaxHealth(50f);
        Assert.Equal(50f, character.GetMaxHealth());
        // After unload SetMaxHealth takes effect and hits keep their full 10.
        Assert.Equal(10f, Hit(character));
    }

    [Theory]
    [InlineData(0f, 50f, 100f)]
    [InlineData(100f, -1f, 100f)]
    [InlineData(100f, 50f, float.NaN)]
    [InlineData(float.PositiveInfinity, 50f, 100f)]
    public void PlanRefusesBadInputs(float maximum, float health, float normal)
    {
        // A zero or infinite maximum, a negative health or a NaN normal maximum each make Plan
        // return false.
        Assert.False(Plugin.Plan(maximum, health, normal, out _, out _));
    }

    [Fact]
    public void PlanCapsTheFractionAtFull()
    {
        // Health 150 above the maximum 100 is capped at a full fraction, so both outputs become
        // 300.
        Assert.True(Plugin.Plan(100f, 150f, 100f, out float maximum, out float health));
        Assert.Equal(300f, maximum);
        Assert.Equal(300f, health);
    }

    [Theory]
    [InlineData(Plugin.PreviousMarker, Plugin.PreviousMaxKey, 500f, 120f, 360f)]
    [InlineData(Plugin.PreviousMarker, Plugin.PreviousMaxKey, 500f, 0f, 300f)]
    [InlineData(Plugin.LegacyMarker, Plugin.LegacyMaxKey, 300f, 0f, 300f)]
    public void ScanMigratesOlderData(string marker, string maxKey, float saved, float savedBase, float expected)
    {
        Load();
        Character character = Spawn(100f, 100f);
        ZDO zdo = Plugin.Data(character);
        zdo.Set(marker, true);
        zdo.Set(maxKey, saved);
        // Expected maxima: a base of 120 gives 360, a base of 0 gives 300, and the legacy 300
        // stays 300.
        zdo.Set(Plugin.PreviousBaseKey, savedBase);
        character.SetTamed(true);
        Frame(1f);
        Assert.Equal(expected, character.GetMaxHealth());
        // Health keeps its fraction of the saved maximum, for example 100 / 500 × 360 = 72.
        Assert.Equal(100f / saved * expected, character.GetHealth(), 3);
    }

    [Theory]
    [InlineData(240f, 240f)]
    [InlineData(0f, 300f)]
    public void CurrentMarkerWinsUnlessItsMaximumIsBad(float savedMaximum, float expected)
    {
        Load();
        Character character = Spawn(100f, 100f);
        ZDO zdo = Plugin.Data(character);
        zdo.Set(Plugin.Marker, true);
        // A saved 240 wins over the previous marker's 500, while a saved 0 is treated as bad and
        // the maximum is worked out again as 300.
        zdo.Set(Plugin.MaxKey, savedMaximum);
        zdo.Set(Plugin.PreviousMarker, true);
        zdo.Set(Plugin.PreviousMaxKey, 500f);
        character.SetTamed(true);
        Frame(1f);
        Assert.Equal(expected, character.GetMaxHealth());
    }

    [Theory]
    [InlineData("untamed")]
    [InlineData("dead")]
    [InlineData("owned elsewhere")]
    [InlineData("zero health")]
    public void ScanLeavesOthersAlone(string kind)
    {
        Load();
        Character character = Spawn(100f, kind == "zero health" ? 0f : 100f);
        character.SetTamed(kind != "untamed");
        character.m_dead = kind == "dead";
        // Owner 2 differs from ZDO.LocalSession, so IsOwner is false.
        Plugin.Data(character).m_owner = kind == "owned elsewhere" ? 2 : ZDO.LocalSession;
        Frame(1f);
        // In every case the maximum stays at 100.
        Assert.Equal(100f, character.GetMaxHealth());
    }
}
