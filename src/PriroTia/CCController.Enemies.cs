/*
 * Crowd-control actions that change enemies in the current fight: each public method here handles
 * one request id, an argument string and a check flag. Every method first makes sure a combat is
 * running and that a fitting target exists, reporting Retry when the moment is wrong and Failure
 * when the argument names nothing. When check is true the method reports Success after validation
 * and changes nothing, so a caller can test a request before running it. Otherwise it applies the
 * effect through the game's command classes and reports Success. The three spawn variants share
 * the spawned collection, which caps how many summoned monsters may be added.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PriroTia;
using Godot;
using MegaCrit.Sts2.addons.mega_text;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Debug;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Models.Monsters;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Debug;
using MegaCrit.Sts2.Core.Nodes.GodotExtensions;
using MegaCrit.Sts2.Core.Nodes.Rewards;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Screens.Capstones;
using MegaCrit.Sts2.Core.Nodes.TopBar;
using MegaCrit.Sts2.Core.Nodes.Utilities;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Rooms.Events.Builtin;
using MegaCrit.Sts2.Core.Rooms.Merchants;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Rewards;
using MegaCrit.Sts2.Core.ValueProps;

namespace PriroTia;

public partial class CCController : Node2D
{
    /// <summary>
    /// Gives one Weak stack to an enemy picked through randomize. If not in combat or there are no
    /// enemies, it reports Retry.
    /// </summary>
    public async Task eweakup(int id, string arg, bool check)
    {
		if (!IsCombat(id))
        {
			Retry(id);
			return;
        }

        // The enemy list is copied with ToList so it can be indexed by the value randomize returns
        // for its count.
        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
			Retry(id);
			return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        // The check path stops here, after a target has been found but before any power is
        // applied.
        if (check)
        {
            Success(id);
			return;
        }
        // Applying 1 adds to any Weak the enemy already has. The null arguments pass no applier
        // and no source card.
        await PowerCmd.Apply<WeakPower>(new BlockingPlayerChoiceContext(), enemy, 1, null, null);
        Success(id);
    }


    /// <summary>
    /// Removes one Weak stack from a randomly picked enemy. The pick happens before the power
    /// lookup, so the request is retried when the chosen enemy has no Weak, even if another enemy
    /// has it.
    /// </summary>
    public async Task eweakdown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        var existingPower = enemy.GetPower<WeakPower>();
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
        // Decrement lowers the existing power instance by one stack instead of removing it
        // outright.
        await PowerCmd.Decrement(existingPower);
        Success(id);
    }


    /// <summary>
    /// Gives one Vulnerable stack to a random enemy. It follows the same guard, check and apply
    /// order as eweakup.
    /// </summary>
    public async Task evulnup(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Apply<VulnerablePower>(new BlockingPlayerChoiceContext(), enemy, 1, null, null);
        Success(id);
    }


    /// <summary>
    /// Removes one Vulnerable stack from a random enemy. It reports Retry if that enemy has none.
    /// </summary>
    public async Task evulndown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        var existingPower = enemy.GetPower<VulnerablePower>();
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
    /// Gives one Intangible stack to a random enemy, using the same flow as eweakup.
    /// </summary>
    public async Task eintanup(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        if (check)
        {
            Success(id);
            return;
        }
        await PowerCmd.Apply<IntangiblePower>(new BlockingPlayerChoiceContext(), enemy, 1, null, null);
        Success(id);
    }


    /// <summary>
    /// Removes one Intangible stack from a random enemy. It reports Retry when the picked enemy
    /// lacks the power.
    /// </summary>
    public async Task eintandown(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        var existingPower = enemy.GetPower<IntangiblePower>();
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
    /// Applies one stack of a power picked at random from every power model type the model database
    /// knows. The power is picked before the enemy list is checked.
    /// </summary>
    public async Task eaddpow(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        // Collects every subtype of PowerModel and maps each one to its model through
        // ModelDb.DebugPower.
        var powers = ModelDb.AllAbstractModelSubtypes
                .Where(t => t.IsSubclassOf(typeof(PowerModel)))
                .Select(ModelDb.DebugPower).ToList();
        var power = powers[randomize(powers.Count)];

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        if (check)
        {
            Success(id);
            return;
        }
        // ToMutable is applied to the chosen model before it is handed to PowerCmd.Apply together
        // with the enemy.
        await PowerCmd.Apply(new BlockingPlayerChoiceContext(), power.ToMutable(), enemy, 1, null, null);
        Success(id);
    }

    /// <summary>
    /// Takes one stack off a random power on a random enemy. An enemy with no powers leads to
    /// Retry.
    /// </summary>
    public async Task erempow(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        var powers = enemy.Powers;
        if (powers.Count == 0)
        {
            Retry(id);
            return;
        }
        // The second randomize call chooses among that enemy's powers. The null check guards the
        // chosen entry before it is decremented.
        var existingPower = powers[randomize(powers.Count)];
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
    /// Kills a random enemy. The check path only confirms that combat is running and an enemy
    /// exists.
    /// </summary>
    public async Task ekill(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }
        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        if (check)
        {
            Success(id);
            return;
        }

        await CreatureCmd.Kill(enemy, true);
        Success(id);
    }

    /// <summary>
    /// Deals arg points of damage to a random enemy, but only if the hit would not finish it off.
    /// </summary>
    public async Task edamage(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }
        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        // arg must be an integer string. int.Parse throws on anything else, and that happens
        // before any outcome is reported.
        var amt = int.Parse(arg);
        // The request is retried when the damage would reach the enemy's TotalHealth. For example,
        // with TotalHealth 10, an amount of 10 gives Retry and an amount of 9 goes ahead.
        if (TotalHealth(enemy) <= amt)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        // The enemy is passed as its own damage source, with card damage properties.
        await CreatureCmd.Damage(new BlockingPlayerChoiceContext(), enemy, amt, DamageProps.card, enemy);
        Success(id);
    }

    /// <summary>
    /// Heals a random enemy by arg points. The only gate is that the enemy is below its maximum HP,
    /// so the amount is not limited to the missing HP here.
    /// </summary>
    public async Task eheal(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }
        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        var amt = int.Parse(arg);
        if (enemy.CurrentHp >= enemy.MaxHp)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        await CreatureCmd.Heal(enemy, amt, true);
        Success(id);
    }

    /// <summary>
    /// Restores a random enemy to full HP. An enemy already at full gives Retry.
    /// </summary>
    public async Task efullheal(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }
        var enemies = CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();
        if (enemies.Count == 0)
        {
            Retry(id);
            return;
        }
        var enemy = enemies[randomize(enemies.Count)];
        if (enemy.CurrentHp >= enemy.MaxHp)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        // The heal amount is the missing HP. For example, 30 of 50 HP heals 20.
        await CreatureCmd.Heal(enemy, enemy.MaxHp - enemy.CurrentHp, true);
        Success(id);
    }

    /// <summary>
    /// Summons the monster named by arg onto the enemy side, then shrinks and weakens it according
    /// to the current act.
    /// </summary>
    public async Task spawn(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        // The spawned collection is shared by all three spawn methods. A request is accepted only
        // while it holds at most two entries, so one more summon makes at most three.
        if (spawned.Count() > 2)
        {
            Retry(id);
            return;
        }

        arg = arg.ToUpper().Replace("_", "");
        // Ids are matched after uppercasing and removing underscores, so "fog_mog", "FOGMOG" and
        // "fogmog" all select the same entry. The first match wins; no match fails the request.
        var model = ModelDb.Monsters.Where(c => c.Id.Entry.ToUpper().Replace("_", "") == arg).FirstOrDefault();
        if (model == null)
        {
            Failure(id);
            return;
        }
        // The dry run stops before the sound and any state change, so it shows whether a summon
        // slot, combat and the monster are available.
        if (check)
        {
            Success(id);
            return;
        }
        // This is the first step with a visible effect. It plays the summon sound before the
        // creature is added.
        SfxCmd.Play("event:/sfx/enemy/enemy_attacks/fogmog/fogmog_summon");
        var combatState = CombatManager.Instance.DebugOnlyGetState();
        // The monster model is made mutable and added to the live combat state, and the creature
        // that comes back is tracked in spawned.
        var enemy = await CreatureCmd.Add(model.ToMutable(), combatState, CombatSide.Enemy, null);
        var node = NCombatRoom.Instance?.GetCreatureNode(enemy);
        spawned.Add(enemy);
        // Each summon is offset from its default spot according to how many are tracked once it
        // has been added. With counts of 1, 2 and 3 the X shift is -50, +300 and +650, and every
        // summon is raised by 125.
        node.GlobalPosition = new Vector2(node.GlobalPosition.X - 400 + 350 * spawned.Count(), node.GlobalPosition.Y - 125);
        var runState = RunManager.Instance.DebugOnlyGetState();
        // Act index 0 divides max HP by 3 with integer division, so 100 becomes 33. Current HP is
        // then set to that new maximum, and Strength goes down by 4.
        if (runState.CurrentActIndex == 0)
        {
            enemy.SetMaxHpInternal(enemy.MaxHp / 3);
            enemy.SetCurrentHpInternal(enemy.MaxHp);
            await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), enemy, -4, null, null);
            node.Scale = new Vector2(0.5f, 0.5f);
        }
        if (runState.CurrentActIndex == 1)
        {
            enemy.SetMaxHpInternal(enemy.MaxHp / 2);
            enemy.SetCurrentHpInternal(enemy.MaxHp);
            await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), enemy, -2, null, null);
            node.Scale = new Vector2(0.625f, 0.625f);
        }
        // In act index 2 this variant only rescales the node and leaves HP and Strength as they
        // are. Any other act index leaves the node unchanged.
        if (runState.CurrentActIndex == 2)
        {
            node.Scale = new Vector2(0.75f, 0.75f);
        }
        await CreatureCmd.Stun(enemy); // battle start actions used, so just stun, but do this last
        Success(id);
    }


    /// <summary>
    /// This is the same summon flow as spawn with heavier cuts. Max HP is divided by 4, 3 and 2 and
    /// Strength is lowered by 5, 3 and 1 for act indexes 0, 1 and 2.
    /// </summary>
    public async Task spawn2(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        if (spawned.Count() > 2)
        {
            Retry(id);
            return;
        }

        arg = arg.ToUpper().Replace("_", "");
        var model = ModelDb.Monsters.Where(c => c.Id.Entry.ToUpper().Replace("_", "") == arg).FirstOrDefault();
        if (model == null)
        {
            Failure(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        SfxCmd.Play("event:/sfx/enemy/enemy_attacks/fogmog/fogmog_summon");
        var combatState = CombatManager.Instance.DebugOnlyGetState();
        var enemy = await CreatureCmd.Add(model.ToMutable(), combatState, CombatSide.Enemy, null);
        var node = NCombatRoom.Instance?.GetCreatureNode(enemy);
        spawned.Add(enemy);
        node.GlobalPosition = new Vector2(node.GlobalPosition.X - 400 + 350 * spawned.Count(), node.GlobalPosition.Y - 125);
        var runState = RunManager.Instance.DebugOnlyGetState();
        if (runState.CurrentActIndex == 0)
        {
            // For example, 100 max HP becomes 25, and the creature starts at that full reduced
            // value.
            enemy.SetMaxHpInternal(enemy.MaxHp / 4);
            enemy.SetCurrentHpInternal(enemy.MaxHp);
            await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), enemy, -5, null, null);
            node.Scale = new Vector2(0.5f, 0.5f);
        }
        if (runState.CurrentActIndex == 1)
        {
            enemy.SetMaxHpInternal(enemy.MaxHp / 3);
            enemy.SetCurrentHpInternal(enemy.MaxHp);
            await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), enemy, -3, null, null);
            node.Scale = new Vector2(0.625f, 0.625f);
        }
        if (runState.CurrentActIndex == 2)
        {
            enemy.SetMaxHpInternal(enemy.MaxHp / 2);
            enemy.SetCurrentHpInternal(enemy.MaxHp);
            await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), enemy, -1, null, null);
            node.Scale = new Vector2(0.75f, 0.75f);
        }
        await CreatureCmd.Stun(enemy); // battle start actions used, so just stun, but do this last
        Success(id);
    }

    /// <summary>
    /// This is the same summon flow with the heaviest cuts. Max HP is divided by 6, 4 and 3 and
    /// Strength is lowered by 6, 4 and 2 for act indexes 0, 1 and 2.
    /// </summary>
    public async Task spawn3(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        if (spawned.Count() > 2)
        {
            Retry(id);
            return;
        }

        arg = arg.ToUpper().Replace("_", "");
        var model = ModelDb.Monsters.Where(c => c.Id.Entry.ToUpper().Replace("_", "") == arg).FirstOrDefault();
        if (model == null)
        {
            Failure(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        SfxCmd.Play("event:/sfx/enemy/enemy_attacks/fogmog/fogmog_summon");
        var combatState = CombatManager.Instance.DebugOnlyGetState();
        var enemy = await CreatureCmd.Add(model.ToMutable(), combatState, CombatSide.Enemy, null);
        var node = NCombatRoom.Instance?.GetCreatureNode(enemy);
        spawned.Add(enemy);
        node.GlobalPosition = new Vector2(node.GlobalPosition.X - 400 + 350 * spawned.Count(), node.GlobalPosition.Y - 125);
        var runState = RunManager.Instance.DebugOnlyGetState();
        if (runState.CurrentActIndex == 0)
        {
            // For example, 100 max HP becomes 16 through integer division, and current HP is set
            // to 16.
            enemy.SetMaxHpInternal(enemy.MaxHp / 6);
            enemy.SetCurrentHpInternal(enemy.MaxHp);
            await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), enemy, -6, null, null);
            node.Scale = new Vector2(0.5f, 0.5f);
        }
        if (runState.CurrentActIndex == 1)
        {
            enemy.SetMaxHpInternal(enemy.MaxHp / 4);
            enemy.SetCurrentHpInternal(enemy.MaxHp);
            await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), enemy, -4, null, null);
            node.Scale = new Vector2(0.625f, 0.625f);
        }
        if (runState.CurrentActIndex == 2)
        {
            enemy.SetMaxHpInternal(enemy.MaxHp / 3);
            enemy.SetCurrentHpInternal(enemy.MaxHp);
            await PowerCmd.Apply<StrengthPower>(new BlockingPlayerChoiceContext(), enemy, -2, null, null);
            node.Scale = new Vector2(0.75f, 0.75f);
        }
        await CreatureCmd.Stun(enemy); // battle start actions used, so just stun, but do this last
        Success(id);
    }
}
