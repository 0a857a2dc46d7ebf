// Stand-in for the game: its creatures, their saved data, taming, hits and regeneration, with only
// the members that the plugin and its host call, each doing its plain work.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each creature keeps its health, maximum health and tamed flag as named values in the ZDO that
/// its ZNetView creates in Awake, and Character reads and writes them there. Character looks up its
/// ZNetView in its own Awake, so the ZNetView must be added first. BaseAI heals 2 points once its
/// timer reaches 10 seconds, then restarts the timer, and Heal never raises health above the
/// maximum.
/// </summary>
public struct ZDOID
{
    public long UserID;
    public uint ID;

    public override string ToString() => UserID + ":" + ID;
}

// A creature's saved data, shared between peers; only its owner writes it.
public class ZDO
{
    public const long LocalSession = 1;
    private static uint nextID;
    private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
    public long m_owner = LocalSession;
    public readonly ZDOID m_uid = new ZDOID { UserID = LocalSession, ID = ++nextID };

    public bool IsOwner() => m_owner == LocalSession;

    public float GetFloat(string name, float defaultValue) => floats.TryGetValue(name, out float value) ? value : defaultValue;

    public bool GetBool(string name, bool defaultValue) => bools.TryGetValue(name, out bool value) ? value : defaultValue;

    public void Set(string name, float value) => floats[name] = value;

    public void Set(string name, bool value) => bools[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo.IsOwner();
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    protected ZNetView m_nview;
    public bool m_dead;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    private void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;

    public bool IsOwner() => m_nview.IsOwner();

    public bool IsDead() => m_dead;

    // The stand-in has no players.
    public bool IsPlayer() => false;

    public bool IsTamed() => m_nview.GetZDO().GetBool("tamed", false);

    public void SetTamed(bool tamed) => m_nview.GetZDO().Set("tamed", tamed);

    public float GetHealth() => m_nview.GetZDO().GetFloat("health", 0f);

    public void SetHealth(float health) => m_nview.GetZDO().Set("health", health);

    public float GetMaxHealth() => m_nview.GetZDO().GetFloat("max_health", 0f);

    public void SetMaxHealth(float health) => m_nview.GetZDO().Set("max_health", health);

    public void Heal(float hp, bool showText)
    {
        SetHealth(Math.Min(GetHealth() + hp, GetMaxHealth()));
    }
}

public class Humanoid : Character
{
}

public class Tameable : MonoBehaviour
{
    private bool m_fed;

    public void Tame() => GetComponent<Character>().SetTamed(true);

    public void Feed() => m_fed = true;

    public bool IsHungry() => !m_fed;
}

public struct DamageTypes
{
    public float m_slash;

    public void Modify(float multiplier)
    {
        m_slash *= multiplier;
    }
}

public class HitData
{
    public DamageTypes m_damage;
}

public class Attack
{
    public Humanoid m_character;

    public void ModifyDamage(HitData hitData, float damageFactor)
    {
        hitData.m_damage.Modify(damageFactor);
    }
}

public class BaseAI : MonoBehaviour
{
    public const float RegenerationInterval = 10f;
    public const float RegenerationAmount = 2f;
    private Character m_character;
    private float m_regenTimer;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    // Every interval the creature heals the game's own amount, through one call of Heal.
    public void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer >= RegenerationInterval)
        {
            m_regenTimer = 0f;
            m_character.Heal(RegenerationAmount, true);
        }
    }
}
