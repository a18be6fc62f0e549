// Stand-in for the game's commands: each does the plain state change on the stand-in's entities,
// computed from its input. Sound, animation and card previews are left out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Gold;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Monsters;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.ValueProps;

namespace MegaCrit.Sts2.Core.Commands;

public static class PlayerCmd
{
    public static Task GainGold(decimal amount, Player player, bool wasStolenBack = false)
    {
        player.Gold += (int)amount;
        return Task.CompletedTask;
    }

    public static Task LoseGold(decimal amount, Player player, GoldLossType lossType)
    {
        player.Gold = Math.Max(0, player.Gold - (int)amount);
        return Task.CompletedTask;
    }

    public static Task GainEnergy(decimal amount, Player player)
    {
        player.PlayerCombatState.Energy += (int)amount;
        return Task.CompletedTask;
    }

    public static Task LoseEnergy(decimal amount, Player player)
    {
        player.PlayerCombatState.Energy = Math.Max(0, player.PlayerCombatState.Energy - (int)amount);
        return Task.CompletedTask;
    }

    public static Task GainStars(decimal amount, Player player)
    {
        player.PlayerCombatState.Stars += (int)amount;
        return Task.CompletedTask;
    }

    public static Task LoseStars(decimal amount, Player player)
    {
        player.PlayerCombatState.Stars = Math.Max(0, player.PlayerCombatState.Stars - (int)amount);
        return Task.CompletedTask;
    }

    public static Task GainMaxPotionCount(int amount, Player player)
    {
        player.SetPotionSlots(player.MaxPotionCount + amount);
        return Task.CompletedTask;
    }

    public static Task LoseMaxPotionCount(int amount, Player player)
    {
        player.SetPotionSlots(Math.Max(0, player.MaxPotionCount - amount));
        return Task.CompletedTask;
    }

    // Hand cards with a turn-end effect run it, the rest of the hand is discarded, and the next
    // turn starts: block falls off, energy refills and five cards are drawn.
    public static async Task EndTurn(Player player, bool canBackOut)
    {
        var ctx = new BlockingPlayerChoiceContext();
        var hand = PileType.Hand.GetPile(player);
        foreach (var card in hand.Cards.Where(c => c.HasTurnEndInHandEffect).ToList())
            if (hand.Cards.Contains(card)) await card.OnTurnEndInHand(ctx);
        foreach (var card in hand.Cards.ToList())
            PileType.Discard.GetPile(player).Add(card);
        if (!CombatManager.Instance.IsInProgress) return;
        // No enemy turn runs between the hand being discarded and this next turn starting, unlike
        // the game, where the enemies act after the player ends the turn.
        player.Creature.Block = 0;
        player.PlayerCombatState.Energy = player.PlayerCombatState.MaxEnergy;
        foreach (var pile in Enum.GetValues<PileType>())
            foreach (var card in pile.GetPile(player).Cards) card.EndTurn();
        await CardPileCmd.Draw(ctx, 5, player);
    }
}

public static class CreatureCmd
{
    // Block takes the hit first, then HP; a creature at 0 HP dies.
    public static async Task Damage(PlayerChoiceContext choiceContext, Creature target, decimal amount, ValueProp props, Creature dealer)
    {
        // Powers on the dealer and the target are not read, so Strength, Weak, Vulnerable or
        // Intangible leave the amount as passed, unlike the game, where they raise, cut or cap the
        // damage taken.
        int damage = (int)amount;
        int blocked = Math.Min(target.Block, damage);
        target.Block -= blocked;
        target.SetCurrentHpInternal(Math.Max(0, target.CurrentHp - (damage - blocked)));
        if (target.CurrentHp == 0) await Kill(target);
    }

    public static Task Heal(Creature creature, decimal amount, bool playAnim = true)
    {
        creature.SetCurrentHpInternal(Math.Min(creature.MaxHp, creature.CurrentHp + (int)amount));
        return Task.CompletedTask;
    }

    public static Task GainMaxHp(Creature creature, decimal amount)
    {
        creature.SetMaxHpInternal(creature.MaxHp + (int)amount);
        creature.SetCurrentHpInternal(creature.CurrentHp + (int)amount);
        return Task.CompletedTask;
    }

    public static Task LoseMaxHp(PlayerChoiceContext choiceContext, Creature creature, decimal amount, bool isFromCard)
    {
        creature.SetMaxHpInternal(Math.Max(0, creature.MaxHp - (int)amount));
        creature.SetCurrentHpInternal(Math.Min(creature.CurrentHp, creature.MaxHp));
        return Task.CompletedTask;
    }

    public static Task GainBlock(Creature creature, decimal amount, ValueProp props, CardPlay cardPlay)
    {
        // Dexterity and Frail are not read, so the block gained is exactly the amount passed,
        // unlike the game, where they raise or lower the block gained from cards.
        creature.Block += (int)amount;
        return Task.CompletedTask;
    }

    public static Task LoseBlock(Creature creature, decimal amount)
    {
        creature.Block = Math.Max(0, creature.Block - (int)amount);
        return Task.CompletedTask;
    }

    // A dead monster leaves the fight, and the fight is won once no enemy is left; a dead player or
    // pet (Osty) stays in it at 0 HP.
    public static async Task Kill(Creature creature, bool force = false)
    {
        creature.SetCurrentHpInternal(0);
        if (creature.Player != null || creature.PetOwner != null) return;
        CombatManager.Instance.DebugOnlyGetState().creatures.Remove(creature);
        await CombatManager.Instance.CheckWinCondition();
    }

    public static Task<Creature> Add(MonsterModel monster, CombatState combatState, CombatSide side, string slot)
    {
        var creature = new Creature(monster.Id.Entry, monster.MaxHp, side) { Monster = monster };
        combatState.creatures.Add(creature);
        return Task.FromResult(creature);
    }

    public static Task Stun(Creature creature)
    {
        creature.IsStunned = true;
        return Task.CompletedTask;
    }
}

public static class PowerCmd
{
    public static Task Apply<T>(PlayerChoiceContext choiceContext, Creature target, decimal amount, Creature applier, CardModel cardSource) where T : PowerModel
        => Apply(choiceContext, ModelDb.DebugPower(typeof(T)).ToMutable(), target, amount, applier, cardSource);

    // A power the creature already has gains the amount; a new one is added with it.
    public static Task Apply(PlayerChoiceContext choiceContext, PowerModel power, Creature target, decimal amount, Creature applier, CardModel cardSource)
    {
        var existing = target.Powers.FirstOrDefault(p => p.GetType() == power.GetType());
        if (existing != null)
        {
            existing.Amount += (int)amount;
            if (existing.Amount == 0) target.powers.Remove(existing);
            return Task.CompletedTask;
        }
        power.Amount = (int)amount;
        power.Owner = target;
        target.powers.Add(power);
        return Task.CompletedTask;
    }

    // One stack off; a power at 0 is removed.
    public static Task Decrement(PowerModel power)
    {
        power.Amount--;
        if (power.Amount == 0) power.Owner.powers.Remove(power);
        return Task.CompletedTask;
    }
}

public static class OrbCmd
{
    public static Task AddSlots(Player player, int amount)
    {
        player.PlayerCombatState.OrbQueue.Capacity += amount;
        return Task.CompletedTask;
    }

    // Orbs beyond the new capacity are lost.
    public static void RemoveSlots(Player player, int amount)
    {
        var queue = player.PlayerCombatState.OrbQueue;
        queue.Capacity = Math.Max(0, queue.Capacity - amount);
        if (queue.orbs.Count > queue.Capacity) queue.orbs.RemoveRange(queue.Capacity, queue.orbs.Count - queue.Capacity);
    }

    // A full queue evokes its first orb to make room.
    public static async Task Channel<T>(PlayerChoiceContext choiceContext, Player player) where T : OrbModel
    {
        var queue = player.PlayerCombatState.OrbQueue;
        if (queue.Capacity < 1) return;
        if (queue.orbs.Count >= queue.Capacity) await EvokeNext(choiceContext, player, true);
        var orb = Activator.CreateInstance<T>();
        orb.Owner = player;
        queue.orbs.Add(orb);
    }

    public static async Task EvokeNext(PlayerChoiceContext choiceContext, Player player, bool dequeue)
    {
        var queue = player.PlayerCombatState.OrbQueue;
        if (queue.orbs.Count == 0) return;
        var orb = queue.orbs[0];
        if (dequeue) queue.orbs.RemoveAt(0);
        await orb.Evoke(choiceContext);
    }

    public static Task Passive(PlayerChoiceContext choiceContext, OrbModel orb, Creature target) => orb.Passive(choiceContext);
}

public static class CardCmd
{
    public static Task AutoPlay(PlayerChoiceContext choiceContext, CardModel card, Creature target, AutoPlayType autoPlayType) => card.Play(choiceContext, target);

    public static Task Discard(PlayerChoiceContext choiceContext, CardModel card)
    {
        PileType.Discard.GetPile(card.Owner).Add(card);
        return Task.CompletedTask;
    }

    public static Task Exhaust(PlayerChoiceContext choiceContext, CardModel card)
    {
        PileType.Exhaust.GetPile(card.Owner).Add(card);
        return Task.CompletedTask;
    }

    public static void Upgrade(CardModel card, CardPreviewStyle style) => card.CurrentUpgradeLevel++;

    public static void Downgrade(CardModel card) => card.CurrentUpgradeLevel--;
}

public static class CardPileCmd
{
    public static Task Add(CardModel card, CardPile pile, CardPilePosition position, AbstractModel source, bool skipVisuals)
    {
        pile.Add(card, position);
        return Task.CompletedTask;
    }

    // An empty draw pile takes the discard pile, shuffled with the run's shuffle rng.
    public static Task ShuffleIfNecessary(PlayerChoiceContext choiceContext, Player player)
    {
        var draw = PileType.Draw.GetPile(player);
        if (draw.Cards.Count > 0) return Task.CompletedTask;
        foreach (var card in player.RunState.Rng.Shuffle.Shuffle(PileType.Discard.GetPile(player).Cards)) draw.Add(card);
        return Task.CompletedTask;
    }

    public static async Task Draw(PlayerChoiceContext choiceContext, int count, Player player)
    {
        for (int i = 0; i < count; i++)
        {
            await ShuffleIfNecessary(choiceContext, player);
            var card = PileType.Draw.GetPile(player).Cards.FirstOrDefault();
            if (card == null) return;
            PileType.Hand.GetPile(player).Add(card);
            card.InvokeDrawn();
        }
    }

    public static Task AddGeneratedCardToCombat(CardModel card, PileType pileType, Player player)
    {
        card.Owner = player;
        pileType.GetPile(player).Add(card);
        return Task.CompletedTask;
    }
}

public static class PotionCmd
{
    public static Task Discard(PotionModel potion)
    {
        potion.Owner.RemovePotion(potion);
        return Task.CompletedTask;
    }
}

public static class RelicCmd
{
    public static Task<RelicModel> Obtain(RelicModel relic, Player player, int index = -1)
    {
        relic.Owner = player;
        player.relics.Insert(index < 0 ? player.relics.Count : index, relic);
        return Task.FromResult(relic);
    }

    public static Task Remove(RelicModel relic)
    {
        relic.Owner.relics.Remove(relic);
        return Task.CompletedTask;
    }
}

// Osty is the player's pet: a summon raises its HP, or brings it in with that much.
public static class OstyCmd
{
    public static Task Summon(PlayerChoiceContext choiceContext, Player player, decimal amount, AbstractModel source)
    {
        var state = CombatManager.Instance.DebugOnlyGetState();
        var osty = state.Allies.FirstOrDefault(c => c.Monster is Osty && c.PetOwner == player);
        if (osty == null)
        {
            osty = new Creature("OSTY", (int)amount, CombatSide.Player) { Monster = ModelDb.Monsters.OfType<Osty>().First(), PetOwner = player };
            state.creatures.Add(osty);
            return Task.CompletedTask;
        }
        osty.SetMaxHpInternal(osty.MaxHp + (int)amount);
        osty.SetCurrentHpInternal(osty.CurrentHp + (int)amount);
        return Task.CompletedTask;
    }
}

// Sound is not played by the stand-in.
public static class SfxCmd
{
    public static void Play(string path) {}
}
