/*
 * Handles requests, each identified by an id, that change a run's state: potion slots, gold,
 * energy, stars, orb slots and orbs, enemy Strength, Dexterity, Frail and block, or ending the
 * current combat. Each method checks its own preconditions in a fixed order: combat state where
 * needed, then a target player or at least one enemy, then value bounds. If any check fails it
 * reports Retry(id) and stops. When check is true it reports Success(id) without touching the
 * game, so a caller can test feasibility before committing; otherwise it awaits the game command
 * and then reports Success. Only gold and block requests read arg, parsing it with int.Parse; the
 * rest ignore it.
 */
using Godot;
using MegaCrit.Sts2.Core.Models.Orbs;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Gold;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Rooms;
using System.Threading.Tasks;
using System.Linq;
using MegaCrit.Sts2.Core.ValueProps;

namespace PriroTia;

public partial class CCController : Node2D
{
    /// <summary>
    /// Adds one potion slot to the target player, capped at 12; for example, a player already
    /// holding 12 slots gets Retry and stays at 12.
    /// </summary>
    public async Task potslotup(int id, string arg, bool check)
    {
        // ToList copies the current players into a new list before GetTargetPlayer chooses from
        // it; potion slots and gold do not require IsCombat, but still read this combat state.
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        // A null target means no player could be chosen, so the request is retried rather than
        // failed.
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.MaxPotionCount >= 12)
        {
            Retry(id);
            return;
        }

        // Dry run: every rejecting check above has already run, so Success here means the real
        // call would pass the same checks.
        if (check) { Success(id); return; }

        await PlayerCmd.GainMaxPotionCount(1, player);
        Success(id);
    }

    /// <summary>
    /// Removes one potion slot but never below 1: a player with 2 slots drops to 1, and a player
    /// with 1 gets Retry.
    /// </summary>
    public async Task potslotdown(int id, string arg, bool check)
    {
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.MaxPotionCount <= 1)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        await PlayerCmd.LoseMaxPotionCount(1, player);
        Success(id);
    }

    /// <summary>
    /// Gives the target player arg gold; no upper bound is checked, so any parsed amount is
    /// applied.
    /// </summary>
    public async Task goldup(int id, string arg, bool check)
    {
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        // int.Parse throws on text that is not an integer, and this runs before the check branch,
        // so a dry run with a bad arg throws too.
        int amt = int.Parse(arg);

        if (check) { Success(id); return; }

        await PlayerCmd.GainGold(amt, player, false);
        Success(id);
    }

    /// <summary>
    /// Takes arg gold from the target player, recorded as GoldLossType.Lost, only when the player
    /// can cover the full amount.
    /// </summary>
    public async Task golddown(int id, string arg, bool check)
    {
        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        int amt = int.Parse(arg);

        // Partial payment is refused: with 30 gold, a request for 50 is retried, while a request
        // for 30 goes through and leaves 0.
        if (player.Gold < amt)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        await PlayerCmd.LoseGold(amt, player, GoldLossType.Lost);
        Success(id);
    }

    /// <summary>
    /// Grants one energy; energy lives in PlayerCombatState, so the request is only valid while
    /// IsCombat(id) holds.
    /// </summary>
    public async Task energyup(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        await PlayerCmd.GainEnergy(1, player);
        Success(id);
    }

    /// <summary>
    /// Removes one energy, requiring at least 1 so the count is never pushed below 0.
    /// </summary>
    public async Task energydown(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.Energy <= 0)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        await PlayerCmd.LoseEnergy(1, player);
        Success(id);
    }

    /// <summary>
    /// Grants one star during combat, with no upper bound checked.
    /// </summary>
    public async Task starsup(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        await PlayerCmd.GainStars(1, player);
        Success(id);
    }

    /// <summary>
    /// Removes one star; a player at 0 stars gets Retry, so the value cannot go negative through
    /// this path.
    /// </summary>
    public async Task starsdown(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.Stars <= 0)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        await PlayerCmd.LoseStars(1, player);
        Success(id);
    }

    /// <summary>
    /// Adds one orb slot, with capacity capped at 10; at 10 the request is retried.
    /// </summary>
    public async Task orbslotsup(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Capacity >= 10)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        await OrbCmd.AddSlots(player, 1);
        Success(id);
    }

    /// <summary>
    /// Removes one orb slot as long as capacity is at least 1, so capacity 1 can be taken down to
    /// 0.
    /// </summary>
    public async Task orbslotsdown(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Capacity < 1)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        OrbCmd.RemoveSlots(player, 1);
        Success(id);
    }

    /// <summary>
    /// Channels a Dark orb; like the other channel methods it requires at least one orb slot,
    /// because channeling with zero capacity is refused here rather than handed to OrbCmd.
    /// </summary>
    public async Task chdark(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Capacity < 1)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        // A fresh BlockingPlayerChoiceContext is built for each command rather than shared between
        // calls.
        var ctx = new BlockingPlayerChoiceContext();
        await OrbCmd.Channel<DarkOrb>(ctx, player);
        Success(id);
    }

    /// <summary>
    /// Same flow as chdark, channeling a Frost orb.
    /// </summary>
    public async Task chfrost(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Capacity < 1)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        var ctx = new BlockingPlayerChoiceContext();
        await OrbCmd.Channel<FrostOrb>(ctx, player);
        Success(id);
    }

    /// <summary>
    /// Same flow as chdark, channeling a Glass orb.
    /// </summary>
    public async Task chglass(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Capacity < 1)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        var ctx = new BlockingPlayerChoiceContext();
        await OrbCmd.Channel<GlassOrb>(ctx, player);
        Success(id);
    }

    /// <summary>
    /// Same flow as chdark, channeling a Lightning orb.
    /// </summary>
    public async Task chlightning(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Capacity < 1)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        var ctx = new BlockingPlayerChoiceContext();
        await OrbCmd.Channel<LightningOrb>(ctx, player);
        Success(id);
    }

    /// <summary>
    /// Same flow as chdark, channeling a Plasma orb.
    /// </summary>
    public async Task chplasma(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Capacity < 1)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        var ctx = new BlockingPlayerChoiceContext();
        await OrbCmd.Channel<PlasmaOrb>(ctx, player);
        Success(id);
    }

    /// <summary>
    /// Evokes the next orb; it needs both a slot and at least one orb present, so a player with
    /// empty slots gets Retry.
    /// </summary>
    public async Task evoke(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Capacity < 1)
        {
            Retry(id);
            return;
        }

        // Capacity alone is not enough: three empty slots give Count 0, and there would be nothing
        // to evoke.
        if (player.PlayerCombatState.OrbQueue.Orbs.Count <= 0)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        var ctx = new BlockingPlayerChoiceContext();
        await OrbCmd.EvokeNext(ctx, player, true);
        Success(id);
    }

    /// <summary>
    /// Triggers the passive of every channeled orb in queue order, awaiting each before starting
    /// the next, under the same slot and orb-count checks as evoke.
    /// </summary>
    public async Task passive(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();

        var player = GetTargetPlayer(players);
        if (player == null)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Capacity < 1)
        {
            Retry(id);
            return;
        }

        if (player.PlayerCombatState.OrbQueue.Orbs.Count <= 0)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        foreach (var orb in player.PlayerCombatState.OrbQueue.Orbs)
        {
            // Each orb gets its own choice context; the passive is run with a null final argument.
            var ctx = new BlockingPlayerChoiceContext();
            await OrbCmd.Passive(ctx, orb, null);
        }

        Success(id);
    }

    /// <summary>
    /// Ends the current combat by killing every enemy; apart from IsCombat there is no
    /// precondition, so an empty enemy list still reaches the win check.
    /// </summary>
    public async Task win(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        if (check) { Success(id); return; }

        // ToList takes a snapshot, so the loop walks a separate list while kills change the combat
        // state.
        var creatures = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        foreach (var creature in creatures)
        {
            // Powers are stripped first (RemoveAllPowersInternalExcept with null) so that they are
            // gone before Kill runs on the creature.
            creature.RemoveAllPowersInternalExcept(null);
            await CreatureCmd.Kill(creature, false);
        }
        // The win condition is checked once, only after all enemies have been killed.
        await CombatManager.Instance.CheckWinCondition();

        Success(id);
    }

    /// <summary>
    /// Gives one Strength to one enemy picked by the index from randomize(enemies.Count); at least
    /// one enemy must exist.
    /// </summary>
    public async Task estrup(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        // In this method the enemy is picked after the check branch, so a dry run never makes the
        // random pick.
        var enemy = enemies[randomize(enemies.Count)];

        var ctx = new BlockingPlayerChoiceContext();
        await PowerCmd.Apply<StrengthPower>(ctx, enemy, 1, null, null);

        Success(id);
    }

    /// <summary>
    /// Lowers one random enemy's Strength by one: with no Strength power it applies -1, otherwise
    /// it decrements the existing power.
    /// </summary>
    public async Task estrdown(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }

        // Here the random pick happens before the check branch, so each dry run also calls
        // randomize, and a later real call picks again.
        var enemy = enemies[randomize(enemies.Count)];

        if (check) { Success(id); return; }

        // Example: an enemy with Strength 2 goes to 1 through Decrement, while an enemy with no
        // Strength gets a new power of -1.
        var existingPower = enemy.GetPower<StrengthPower>();
        if (existingPower == null)
        {
            var ctx = new BlockingPlayerChoiceContext();
            await PowerCmd.Apply<StrengthPower>(ctx, enemy, -1, null, null);
        }
        else
        {
            await PowerCmd.Decrement(existingPower);
        }

        Success(id);
    }

    /// <summary>
    /// Gives one Dexterity to one randomly picked enemy.
    /// </summary>
    public async Task edexup(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }

        var enemy = enemies[randomize(enemies.Count)];

        if (check) { Success(id); return; }

        var ctx = new BlockingPlayerChoiceContext();
        await PowerCmd.Apply<DexterityPower>(ctx, enemy, 1, null, null);

        Success(id);
    }

    /// <summary>
    /// Lowers one random enemy's Dexterity by one, with the same absent-power fallback to -1 as
    /// estrdown.
    /// </summary>
    public async Task edexdown(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }

        var enemy = enemies[randomize(enemies.Count)];

        if (check) { Success(id); return; }

        var existingPower = enemy.GetPower<DexterityPower>();
        if (existingPower == null)
        {
            var ctx = new BlockingPlayerChoiceContext();
            await PowerCmd.Apply<DexterityPower>(ctx, enemy, -1, null, null);
        }
        else
        {
            await PowerCmd.Decrement(existingPower);
        }

        Success(id);
    }

    /// <summary>
    /// Gives arg block to one randomly picked enemy, applied as ValueProp.Unpowered with no source.
    /// </summary>
    public async Task eblockup(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }

        var enemy = enemies[randomize(enemies.Count)];

        int amt = int.Parse(arg);

        if (check) { Success(id); return; }

        await CreatureCmd.GainBlock(enemy, amt, ValueProp.Unpowered, null);

        Success(id);
    }

    /// <summary>
    /// Removes arg block from one random enemy, but only if that enemy alone holds at least arg
    /// block.
    /// </summary>
    public async Task eblockdown(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }

        var enemy = enemies[randomize(enemies.Count)];

        int amt = int.Parse(arg);

        // Only the picked enemy is checked: with block 5 and arg 8 it gets Retry, even if another
        // enemy holds 10 block; a retry makes a new random pick.
        if (enemy.Block < amt)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        await CreatureCmd.LoseBlock(enemy, amt);

        Success(id);
    }

    /// <summary>
    /// Applies one Frail to one randomly picked enemy.
    /// </summary>
    public async Task efrailup(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }

        var enemy = enemies[randomize(enemies.Count)];

        if (check) { Success(id); return; }

        var ctx = new BlockingPlayerChoiceContext();
        await PowerCmd.Apply<FrailPower>(ctx, enemy, 1, null, null);

        Success(id);
    }

    /// <summary>
    /// Reduces Frail on one random enemy; unlike estrdown and edexdown there is no negative
    /// fallback.
    /// </summary>
    public async Task efraildown(int id, string arg, bool check)
    {
        if (!IsCombat(id)) { Retry(id); return; }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }

        var enemy = enemies[randomize(enemies.Count)];

        // An enemy without Frail gets Retry, and this is checked before the check branch, so a dry
        // run reports the same outcome.
        var existingPower = enemy.GetPower<FrailPower>();
        if (existingPower == null)
        {
            Retry(id);
            return;
        }

        if (check) { Success(id); return; }

        await PowerCmd.Decrement(existingPower);

        Success(id);
    }
}
