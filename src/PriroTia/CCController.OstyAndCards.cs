/*
 * Carries out the combat effects that a caller asks for by numeric id. The effects summon, damage
 * or heal the Osty ally, move cards into the hand from the draw or exhaust pile, generate random
 * attack, skill, power, curse or colorless cards, and discard, exhaust or upgrade a random card in
 * hand. Every method follows the same gate sequence: combat check, target player, effect-specific
 * preconditions, and then the check flag. When check is true, the method reports Success without
 * touching game state. Any failed precondition reports Retry for the id and returns before the
 * effect runs. The card generators share the choiceover field, so the card picked on one call
 * feeds the client-side filter of the next generator call.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Creatures;
using System.Linq;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Monsters;
using MegaCrit.Sts2.Core.ValueProps;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Audio.Debug;
using MegaCrit.Sts2.Core.Factories;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Multiplayer.Game;

namespace PriroTia;
public partial class CCController : Node2D
{
    /// <summary>
    /// Summons Osty for the target player with an amount of 5 once combat and a target player are
    /// confirmed.
    /// </summary>
    public async Task summon(int id, string arg, bool check)
    {
        if (!IsCombat(id))
        {
            Retry(id);
            return;
        }

        // Players are read from the combat state on every call rather than cached, so the target
        // is resolved against the current fight.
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

        await OstyCmd.Summon(new BlockingPlayerChoiceContext(), player, 5, null);
        Success(id);
    }

    /// <summary>
    /// Deals 5 damage to the Osty ally owned by the target player, passing that same creature as
    /// both the target and the source argument.
    /// </summary>
    public async Task odamage(int id, string arg, bool check)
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

        // Osty is located among the combat allies by monster type and pet owner, so a player with
        // no summoned Osty gets Retry here.
        var enemy = CombatManager.Instance.DebugOnlyGetState().Allies.FirstOrDefault(c => c.Monster is Osty && c.PetOwner == player);
        if (enemy == null)
        {
            Retry(id);
            return;
        }
        // An Osty whose TotalHealth is zero or below is treated as unavailable, so the effect is
        // deferred instead of hitting a dead ally.
        if (TotalHealth(enemy) <= 0)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }

        await CreatureCmd.Damage(new BlockingPlayerChoiceContext(), enemy, 5, DamageProps.card, enemy);
        Success(id);
    }

    /// <summary>
    /// Heals the target player's Osty by 5 and reports Retry while it is already at or above max
    /// HP, so a full heal is never spent.
    /// </summary>
    public async Task oheal(int id, string arg, bool check)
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

        var enemy = CombatManager.Instance.DebugOnlyGetState().Allies.FirstOrDefault(c => c.Monster is Osty && c.PetOwner == player);
        if (enemy == null)
        {
            Retry(id);
            return;
        }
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

        await CreatureCmd.Heal(enemy, 5, true);
        Success(id);
    }

    /// <summary>
    /// Draws one card into the hand by moving the top draw-pile card and firing its drawn event,
    /// with a sound cue.
    /// </summary>
    public async Task draw(int id, string arg, bool check)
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

        // Retries only when the draw and discard piles are both empty, so a state with cards only
        // in the discard pile passes this gate.
        if (PileType.Draw.GetPile(player).Cards.Count + PileType.Discard.GetPile(player).Cards.Count == 0)
        {
            Retry(id);
            return;
        }

        // A hand of 10 or more cards blocks the draw; the same limit guards every effect here that
        // adds a card to the hand.
        if (PileType.Hand.GetPile(player).Cards.Count >= 10)
        {
            Retry(id);
            return;
        }

        if (check)
        {
            Success(id);
            return;
        }

        var hand = PileType.Hand.GetPile(player);
        var drawPile = PileType.Draw.GetPile(player);

        // Runs before the draw pile is read because the earlier gate allows the draw pile itself
        // to be empty while the discard pile is not.
        await CardPileCmd.ShuffleIfNecessary(new BlockingPlayerChoiceContext(), player);

        var card = drawPile.Cards.FirstOrDefault();
        await CardPileCmd.Add(card, hand, CardPilePosition.Top, null, false);

        // InvokeDrawn is called after the card reaches the hand, so draw-triggered behaviour sees
        // the card in its new pile.
        card.InvokeDrawn();

        NDebugAudioManager.Instance?.Play("card_deal.mp3", 0.25f);

        Success(id);
    }

    /// <summary>
    /// Works like draw but takes the first card of the exhaust pile with no shuffle step, returning
    /// an exhausted card to the hand.
    /// </summary>
    public async Task drawexhaust(int id, string arg, bool check)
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

        // Zero exhausted cards means there is nothing to return, so the request is retried.
        if (PileType.Exhaust.GetPile(player).Cards.Count <= 0)
        {
            Retry(id);
            return;
        }

        if (PileType.Hand.GetPile(player).Cards.Count >= 10)
        {
            Retry(id);
            return;
        }

        if (check)
        {
            Success(id);
            return;
        }

        var hand = PileType.Hand.GetPile(player);
        var exhaustPile = PileType.Exhaust.GetPile(player);

        var card = exhaustPile.Cards.FirstOrDefault();
        await CardPileCmd.Add(card, hand, CardPilePosition.Top, null, false);

        card.InvokeDrawn();

        NDebugAudioManager.Instance?.Play("card_deal.mp3", 0.25f);

        Success(id);
    }

    /// <summary>
    /// Adds a random attack from the player's unlocked character pool to the hand, free to play
    /// this turn.
    /// </summary>
    public async Task attcard(int id, string arg, bool check)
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

        if (PileType.Hand.GetPile(player).Cards.Count >= 10)
        {
            Retry(id);
            return;
        }

        if (check)
        {
            Success(id);
            return;
        }

        // Asks the factory for 3 distinct attack candidates using the combat card-generation RNG
        // of the run.
        List<CardModel> cards = CardFactory.GetDistinctForCombat(player, player.Character.CardPool.GetUnlockedCards(player.UnlockState, player.RunState.CardMultiplayerConstraint)
            .Where(c => c.Type == CardType.Attack), 3, player.RunState.Rng.CombatCardGeneration).ToList();
        // On a client the candidates are narrowed to the one whose Id matches choiceover. For
        // example, if the candidates are A, B and C and choiceover holds B's id, only B remains
        // and is taken directly.
        if (nettype == NetGameType.Client)
        {
            cards = cards.Where(t => t.Id.ToString() == choiceover).ToList();
        }

        CardModel card;
        // With exactly one candidate no random pick is made. Otherwise randomize(cards.Count)
        // supplies the index, e.g. 0 to 2 for three candidates.
        if (cards.Count == 1) card = cards[0];
        else card = cards[randomize(cards.Count)];
        // The chosen id is written back to choiceover, which all the card generators share, so a
        // later call reads this value.
        choiceover = card.Id.ToString();

        // The card is made free before it enters combat, so it arrives in the hand already at zero
        // cost for the current turn.
        card.SetToFreeThisTurn();
        
        await CardPileCmd.AddGeneratedCardToCombat(card, PileType.Hand, player);

        Success(id);

    }

    /// <summary>
    /// Same flow as attcard but filters the character pool to skills: 3 distinct candidates, the
    /// client filter on choiceover, a pick, and a free card added to the hand.
    /// </summary>
    public async Task skillcard(int id, string arg, bool check)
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

        if (PileType.Hand.GetPile(player).Cards.Count >= 10)
        {
            Retry(id);
            return;
        }

        if (check)
        {
            Success(id);
            return;
        }

        // The filter uses CardType.Skill; the rest of the generation matches the attack version.
        List<CardModel> cards = CardFactory.GetDistinctForCombat(player, player.Character.CardPool.GetUnlockedCards(player.UnlockState, player.RunState.CardMultiplayerConstraint)
            .Where(c => c.Type == CardType.Skill), 3, player.RunState.Rng.CombatCardGeneration).ToList();
        if (nettype == NetGameType.Client)
        {
            cards = cards.Where(t => t.Id.ToString() == choiceover).ToList();
        }

        CardModel card;
        if (cards.Count == 1) card = cards[0];
        else card = cards[randomize(cards.Count)];
        choiceover = card.Id.ToString();

        card.SetToFreeThisTurn();

        await CardPileCmd.AddGeneratedCardToCombat(card, PileType.Hand, player);

        Success(id);

    }

    /// <summary>
    /// Same flow as attcard restricted to power cards, with the generated card made free this turn.
    /// </summary>
    public async Task powcard(int id, string arg, bool check)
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

        if (PileType.Hand.GetPile(player).Cards.Count >= 10)
        {
            Retry(id);
            return;
        }

        if (check)
        {
            Success(id);
            return;
        }

        List<CardModel> cards = CardFactory.GetDistinctForCombat(player, player.Character.CardPool.GetUnlockedCards(player.UnlockState, player.RunState.CardMultiplayerConstraint)
            .Where(c => c.Type == CardType.Power), 3, player.RunState.Rng.CombatCardGeneration).ToList();
        if (nettype == NetGameType.Client)
        {
            cards = cards.Where(t => t.Id.ToString() == choiceover).ToList();
        }

        CardModel card;
        if (cards.Count == 1) card = cards[0];
        else card = cards[randomize(cards.Count)];
        choiceover = card.Id.ToString();


        card.SetToFreeThisTurn();

        await CardPileCmd.AddGeneratedCardToCombat(card, PileType.Hand, player);

        Success(id);
    }

    /// <summary>
    /// Generates a curse from the shared curse pool rather than the character pool and adds it to
    /// the hand.
    /// </summary>
    public async Task cursecard(int id, string arg, bool check)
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

        if (PileType.Hand.GetPile(player).Cards.Count >= 10)
        {
            Retry(id);
            return;
        }

        if (check)
        {
            Success(id);
            return;
        }

        // Candidates come from the curse card pool, still 3 distinct cards and the same RNG stream
        // as the other generators.
        List<CardModel> cards = CardFactory.GetDistinctForCombat(player, ModelDb.CardPool<CurseCardPool>().GetUnlockedCards(player.UnlockState, player.RunState.CardMultiplayerConstraint),
            3, player.RunState.Rng.CombatCardGeneration).ToList();
        if (nettype == NetGameType.Client)
        {
            cards = cards.Where(t => t.Id.ToString() == choiceover).ToList();
        }

        CardModel card;
        if (cards.Count == 1) card = cards[0];
        else card = cards[randomize(cards.Count)];
        choiceover = card.Id.ToString();

        // Unlike the other generators there is no SetToFreeThisTurn call, so the curse enters the
        // hand with its normal cost.
        await CardPileCmd.AddGeneratedCardToCombat(card, PileType.Hand, player);

        Success(id);

    }

    /// <summary>
    /// Generates a card from the colorless pool, ignoring card type, and adds it to the hand free
    /// this turn.
    /// </summary>
    public async Task colorcard(int id, string arg, bool check)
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

        if (PileType.Hand.GetPile(player).Cards.Count >= 10)
        {
            Retry(id);
            return;
        }

        if (check)
        {
            Success(id);
            return;
        }

        List<CardModel> cards = CardFactory.GetDistinctForCombat(player, ModelDb.CardPool<ColorlessCardPool>().GetUnlockedCards(player.UnlockState, player.RunState.CardMultiplayerConstraint),
            3, player.RunState.Rng.CombatCardGeneration).ToList();
        if(nettype == NetGameType.Client)
        {
            cards = cards.Where(t => t.Id.ToString() == choiceover).ToList();
        }

        CardModel card;
        if (cards.Count == 1) card = cards[0];
        else card = cards[randomize(cards.Count)];
        choiceover = card.Id.ToString();

        card.SetToFreeThisTurn();

        await CardPileCmd.AddGeneratedCardToCombat(card, PileType.Hand, player);

        Success(id);

    }

    /// <summary>
    /// Discards one random card from the target player's hand, and retries when the hand is empty.
    /// </summary>
    public async Task discard(int id, string arg, bool check)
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

        if (PileType.Hand.GetPile(player).Cards.Count < 1)
        {
            Retry(id);
            return;
        }

        var targets = PileType.Hand.GetPile(player).Cards;
        // The random card is picked before the check branch, so randomize runs even for a
        // check-only call.
        var card = targets[randomize(targets.Count)];

        if (check)
        {
            Success(id);
            return;
        }

        await CardCmd.Discard(new BlockingPlayerChoiceContext(), card);

        Success(id);

    }

    /// <summary>
    /// Exhausts one random card from the hand using the same selection as discard, including
    /// picking the card before the check branch.
    /// </summary>
    public async Task exhaust(int id, string arg, bool check)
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

        if (PileType.Hand.GetPile(player).Cards.Count < 1)
        {
            Retry(id);
            return;
        }

        var targets = PileType.Hand.GetPile(player).Cards;
        var card = targets[randomize(targets.Count)];

        if (check)
        {
            Success(id);
            return;
        }

        await CardCmd.Exhaust(new BlockingPlayerChoiceContext(), card);

        Success(id);

    }

    /// <summary>
    /// Upgrades one random upgradable card in hand and retries when the hand is empty or holds no
    /// upgradable card.
    /// </summary>
    public async Task upgrade(int id, string arg, bool check)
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

        if (PileType.Hand.GetPile(player).Cards.Count < 1)
        {
            Retry(id);
            return;
        }

        // Only cards reporting IsUpgradable are eligible. For example, a five-card hand with two
        // upgradable cards gives randomize a range of 2.
        var targets = PileType.Hand.GetPile(player).Cards.Where(c => c.IsUpgradable).ToList();
        if (targets.Count() < 1)
        {
            Retry(id);
            return;
        }
        var card = targets[randomize(targets.Count())];

        if (check)
        {
            Success(id);
            return;
        }

        // The upgrade is shown with the horizontal-layout preview style, and this call is not
        // awaited, unlike the other effects.
        CardCmd.Upgrade(card, CardPreviewStyle.HorizontalLayout);

        Success(id);

    }

}
