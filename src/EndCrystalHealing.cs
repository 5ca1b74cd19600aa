/*
 * Each physics step, finds the living crystal nearest the dragon's core within Range and publishes
 * it as the current healer, which EndCrystalVisual reads on every peer. Only the server goes on to
 * heal the dragon and to set its Immune buff to match whether any crystal lives. The shield-down
 * message is broadcast once, the first time the count reaches zero after crystals have existed.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod;

/// <summary>Each physics step, mends the dragon (server) while it's near an End Crystal and keeps its invulnerability shield in place.</summary>
internal class EndCrystalHealing : MonoBehaviour
{
    public static CharacterBody currentHealer;     // which crystal (if any) is currently healing the dragon
    public static CharacterBody dragonBody;

    public const float HealFractionPerSecond = 0.012f;
    public const float Range = 160f;

    bool hadCrystals;
    bool shieldBroken;

    void FixedUpdate()
    {
        var dragon = dragonBody;
        if (!dragon || !dragon.healthComponent || !dragon.healthComponent.alive) { currentHealer = null; return; }

        CharacterBody best = null;
        // Starting at Range means a crystal 160 units away or farther is never chosen.
        float bestDist = Range;
        foreach (var crystal in EndCrystals.Alive)
        {
            float d = Vector3.Distance(crystal.transform.position, dragon.corePosition);
            if (d < bestDist) { bestDist = d; best = crystal; }
        }
        currentHealer = best;

        if (!NetworkServer.active) return;

        if (best)
            dragon.healthComponent.Heal(dragon.healthComponent.fullHealth * HealFractionPerSecond * Time.fixedDeltaTime,
                default, false);

        UpdateShield(dragon);
    }

    void UpdateShield(CharacterBody dragon)
    {
        int crystals = EndCrystals.AliveCount;
        // Latches true, so a stage that never had crystals never sends the shield-down message.
        hadCrystals |= crystals > 0;

        int want = crystals > 0 ? 1 : 0;
        if (dragon.GetBuffCount(RoR2Content.Buffs.Immune) != want)
            dragon.SetBuffCount(RoR2Content.Buffs.Immune.buffIndex, want);

        if (crystals == 0 && hadCrystals && !shieldBroken)
        {
            shieldBroken = true;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "THEEND_SHIELD_DOWN" });
        }
    }
}
