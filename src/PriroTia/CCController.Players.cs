/*
 * Holds the effect methods that ExecuteCommand finds by name through reflection; each one takes
 * (int id, string arg, bool check). Each resolves the target player from playover, tests its
 * preconditions, and records Retry or Success in results. With check set it stops there. A run
 * with id -1 goes on to apply the change through the game's commands, and its Success or Retry
 * records nothing, since those helpers ignore -1. If the state changed between the check and the
 * real run, the real run returns early and changes nothing. Random picks go through randomize,
 * which is seeded from the command's rng, so the check and the real run pick the same index when
 * the state is the same.
 */
using Godot;
using System.Linq;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.ValueProps;

namespace PriroTia;

public partial class CCController : Node2D
{
    /// <summary>
    /// Deals arg points of damage to the target player. The first test makes the effect wait for a
    /// fight, and a player who is not in the fight's player list gets Retry as well.
    /// </summary>
    public async Task damage(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        // A non-numeric arg throws here during the check. _Process catches the exception, logs it
        // and answers Failure.
        var amt = int.Parse(arg);
        // The effect is refused unless the player survives the hit, block included.
        if (TotalHealth(player.Creature) <= amt)
        {
            // Worked case: with 10 HP and 5 block the total is 15, so damage 15 retries and damage
            // 14 goes ahead.
            Retry(id);
            return;
        }
        // The check run ends here with Success, so nothing is dealt until the run with id -1.
        if (check)
        {
            Success(id);
            return;
        }
        // The player's creature is passed as both target and dealer, as edamage does with the enemy.
        await CreatureCmd.Damage(new BlockingPlayerChoiceContext(), player.Creature, amt, DamageProps.card, player.Creature);
        Success(id);
    }

    /// <summary>
    /// Kills the target player outright. The only conditions are a running fight and a target in
    /// it.
    /// </summary>
    public async Task kill(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await CreatureCmd.Kill(player.Creature, true);
        Success(id);
    }

    /// <summary>
    /// Adds arg block to the target player. Any amount that parses is accepted, so there is no
    /// Retry case beyond the fight and the target.
    /// </summary>
    public async Task blockup(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        var amt = int.Parse(arg);
        if (check)
        {
            Success(id);
            return;
        }
        await CreatureCmd.GainBlock(player.Creature, amt, ValueProp.Unpowered, null);
        Success(id);
    }

    public async Task blockdown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        var amt = int.Parse(arg);
        // The player must hold at least arg block. With 5 block, 6 retries, while 5 goes ahead and
        // leaves 0.
        if (player.Creature.Block < amt)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await CreatureCmd.LoseBlock(player.Creature, amt);
        Success(id);
    }

    /// <summary>
    /// arg is ignored here: the effect always applies exactly 1 Strength. The same holds for dexup,
    /// weakup, frailup, intanup and vulnup.
    /// </summary>
    public async Task strup(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), player.Creature, 1, null, null);
        Success(id);
    }

    /// <summary>
    /// Lowers Strength by one. Unlike weakdown, it never retries for a missing power.
    /// </summary>
    public async Task strdown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        var existingPower = player.Creature.GetPower<StrengthPower>();
        // With no Strength yet the player goes to -1, as in estrdown; dexdown does the same.
        if (existingPower == null)
        {
            await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), player.Creature, -1, null, null);
        }
        else
        {
            await PowerCmd.Decrement(existingPower);
        }
        Success(id);
    }

    /// <summary>
    /// Adds 1 Dexterity to the target player, with the same gate as strup.
    /// </summary>
    public async Task dexup(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Apply<DexterityPower>(new BlockingPlayerChoiceContext(), player.Creature, 1, null, null);
        Success(id);
    }

    public async Task dexdown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        var existingPower = player.Creature.GetPower<DexterityPower>();
        if (existingPower == null)
        {
            await PowerCmd.Apply<DexterityPower>(new BlockingPlayerChoiceContext(), player.Creature, -1, null, null);
        }
        else
        {
            await PowerCmd.Decrement(existingPower);
        }
        Success(id);
    }

    /// <summary>
    /// Adds 1 Weak to the target player in a fight.
    /// </summary>
    public async Task weakup(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Apply<WeakPower>(new BlockingPlayerChoiceContext(), player.Creature, 1, null, null);
        Success(id);
    }

    public async Task weakdown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        // Without Weak there is nothing to lower, so the request retries rather than applying a
        // negative amount as strdown does. fraildown, intandown and vulndown follow the same rule.
        var existingPower = player.Creature.GetPower<WeakPower>();
        if (existingPower == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Decrement(existingPower);
        Success(id);
    }

    /// <summary>
    /// Adds 1 Frail to the target player in a fight.
    /// </summary>
    public async Task frailup(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Apply<FrailPower>(new BlockingPlayerChoiceContext(), player.Creature, 1, null, null);
        Success(id);
    }

    public async Task fraildown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        var existingPower = player.Creature.GetPower<FrailPower>();
        if (existingPower == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Decrement(existingPower);
        Success(id);
    }

    /// <summary>
    /// Adds 1 Intangible to the target player in a fight.
    /// </summary>
    public async Task intanup(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Apply<IntangiblePower>(new BlockingPlayerChoiceContext(), player.Creature, 1, null, null);
        Success(id);
    }

    public async Task intandown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        var existingPower = player.Creature.GetPower<IntangiblePower>();
        if (existingPower == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Decrement(existingPower);
        Success(id);
    }

    /// <summary>
    /// Adds 1 Vulnerable to the target player in a fight.
    /// </summary>
    public async Task vulnup(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Apply<VulnerablePower>(new BlockingPlayerChoiceContext(), player.Creature, 1, null, null);
        Success(id);
    }

    public async Task vulndown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        var existingPower = player.Creature.GetPower<VulnerablePower>();
        if (existingPower == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Decrement(existingPower);
        Success(id);
    }

    public async Task addpow(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        // The candidates are every abstract model subtype deriving from PowerModel, each mapped
        // through ModelDb.DebugPower.
        var powers = ModelDb.AllAbstractModelSubtypes
                .Where(t => t.IsSubclassOf(typeof(PowerModel)))
                .Select(ModelDb.DebugPower).ToList();
        // The index is drawn in the check run as well, so the real run lands on the same entry
        // when the list is unchanged. Because ExecuteCommand keeps one rngover for every player in
        // its loop, an "every" request gives each player the same power.
        var power = powers[randomize(powers.Count)];
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Apply(new BlockingPlayerChoiceContext(), power.ToMutable(), player.Creature, 1, null, null);
        Success(id);
    }

    public async Task rempow(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        // Picks one of the powers the target already has, so a creature with no powers gets Retry.
        var powers = player.Creature.Powers;
        if (powers.Count == 0)
        {
            Retry(id);
            return;
        }
        var existingPower = powers[randomize(powers.Count)];
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Decrement(existingPower);
        Success(id);
    }

    public async Task endturn(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        // Deliberately not awaited.
        PlayerCmd.EndTurn(player, false);
        Success(id);
    }

    /// <summary>
    /// Unlike the fight effects, heal does not test IsCombat. Its only refusal is a player already
    /// at full HP, and the arg amount is passed on as it stands.
    /// </summary>
    public async Task heal(int id, string arg, bool check)
    {
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        var amt = int.Parse(arg);
        if (player.Creature.CurrentHp >= player.Creature.MaxHp)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await CreatureCmd.Heal(player.Creature, amt, true);
        Success(id);
    }

    public async Task fullheal(int id, string arg, bool check)
    {
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (player.Creature.CurrentHp >= player.Creature.MaxHp)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        // The heal is the missing amount. At 60/80 it heals 20, which brings the player back to
        // full.
        await CreatureCmd.Heal(player.Creature, player.Creature.MaxHp - player.Creature.CurrentHp, true);
        Success(id);
    }

    /// <summary>
    /// Raises max HP by arg. Any parsed amount is accepted.
    /// </summary>
    public async Task maxhpup(int id, string arg, bool check)
    {
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        var amt = int.Parse(arg);
        if (check)
        {
            Success(id);
            return;
        }
        await CreatureCmd.GainMaxHp(player.Creature, amt);
        Success(id);
    }

    public async Task maxhpdown(int id, string arg, bool check)
    {
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        var amt = int.Parse(arg);
        // Max HP must stay above 0: with 5 max HP, 5 retries and 4 goes ahead.
        if (player.Creature.MaxHp - amt <= 0)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        // The player's creature loses arg max HP once the check above has kept at least 1 max HP.
        await CreatureCmd.LoseMaxHp(new BlockingPlayerChoiceContext(), player.Creature, amt, false);
        Success(id);
    }

    /// <summary>
    /// The four relic effects ignore arg and differ only in the rarity they hand to GiveRelic.
    /// </summary>
    public async Task crelic(int id, string arg, bool check)
    {
        await GiveRelic(id, check, RelicRarity.Common);
    }

    public async Task urelic(int id, string arg, bool check)
    {
        await GiveRelic(id, check, RelicRarity.Uncommon);
    }

    public async Task rrelic(int id, string arg, bool check)
    {
        await GiveRelic(id, check, RelicRarity.Rare);
    }

    public async Task srelic(int id, string arg, bool check)
    {
        await GiveRelic(id, check, RelicRarity.Shop);
    }

    public async Task takerelic(int id, string arg, bool check)
    {
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        if (player.Relics.Count == 0)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        // Removes one held relic, picked with the command's rng.
        await RelicCmd.Remove(player.Relics[randomize(player.Relics.Count)]);
        Success(id);
    }

    /// <summary>
    /// Gives the target player a random relic of the rarity that the player does not have yet.
    /// </summary>
    private async Task GiveRelic(int id, bool check, RelicRarity rarity)
    {
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }
        // Held relics are compared by runtime type, so a relic type the player owns is never
        // offered again.
        var relics = ModelDb.AllRelics
                .Where(r => r.Rarity == rarity && !player.Relics.Any(h => h.GetType() == r.GetType()))
                .ToList();
        if (relics.Count == 0)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        // The pick is made only in the real run; the check only needs the list to be non-empty.
        var relic = relics[randomize(relics.Count)];
        await RelicCmd.Obtain(relic.ToMutable(), player);
        Success(id);
    }
}
