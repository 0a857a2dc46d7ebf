// Does the part of the mod loader and the game that starts the plugin, and no more: each argument
// MAX:HEALTH spawns a creature that is tamed, hits once, and regenerates one interval fed.
using System;
using System.Globalization;
using UnityEngine;
using Zenberen.WolfBalance;

GameObject loader = new GameObject();
loader.AddComponent<Plugin>();
foreach (string argument in args)
{
    string[] parts = argument.Split(':');
    GameObject creature = new GameObject();
    creature.AddComponent<ZNetView>();
    Humanoid character = creature.AddComponent<Humanoid>();
    Tameable tameable = creature.AddComponent<Tameable>();
    BaseAI ai = creature.AddComponent<BaseAI>();
    character.SetMaxHealth(float.Parse(parts[0], CultureInfo.InvariantCulture));
    character.SetHealth(float.Parse(parts[1], CultureInfo.InvariantCulture));
    tameable.Tame();
    string tamed = character.GetHealth() + "/" + character.GetMaxHealth();

    Time.unscaledDeltaTime = 1f;
    loader.SendMessage("Update");
    HitData hit = new HitData();
    hit.m_damage.m_slash = 10f;
    new Attack { m_character = character }.ModifyDamage(hit, 1f);
    tameable.Feed();
    ai.UpdateRegeneration(BaseAI.RegenerationInterval);
    Console.WriteLine(argument + ": tamed " + tamed + ", damage " + hit.m_damage.m_slash + ", regenerated " + character.GetHealth() + "/" + character.GetMaxHealth());
    UnityEngine.Object.Destroy(creature);
}
UnityEngine.Object.Destroy(loader);
