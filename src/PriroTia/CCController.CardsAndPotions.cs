/*
 * Runs crowd-control effects on the target player's hand and potion belt, and only during combat.
 * Each public method takes an effect id, an argument string and a check flag. Each one does the
 * same things in the same order. It returns Retry(id) when combat isn't active, when
 * GetTargetPlayer finds no player, or when nothing qualifies. With check set, it reports
 * Success(id) and changes nothing. Otherwise it applies the change and reports Success(id). All
 * player, hand and potion reads go through the state returned by
 * CombatManager.Instance.DebugOnlyGetState().
 */
using Godot;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Collections.Generic;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Models.Potions;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Entities.Potions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Audio;
using MegaCrit.Sts2.Core.Audio.Debug;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Exceptions;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Extensions;
using HarmonyLib;

namespace PriroTia {

    public partial class CCController : Node2D {
        /// <summary>
        /// Turns one randomly chosen upgraded card in the target player's hand back to its base
        /// version with CardCmd.Downgrade.
        /// </summary>
        public async Task downgrade(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            // An empty hand is a Retry; the effect waits for a state where it can act.
            if(PileType.Hand.GetPile(player).Cards.Count < 1) {
                Retry(id);
                return;
            }
            // Only upgraded cards qualify, so a hand of all base cards also ends in Retry.
            List<CardModel> cards = PileType.Hand.GetPile(player).Cards.Where(c => c.IsUpgraded).ToList();
            if(cards.Count() < 1) {
                Retry(id);
                return;
            }
            // The random pick is made before the check branch, so randomize runs even on a
            // check-only call, unlike in costup.
            CardModel card = cards[randomize(cards.Count())];
            if(check) {
                Success(id);
                return;
            }
            CardCmd.Downgrade(card);
            Success(id);
        }

        /// <summary>
        /// Raises the cost of one random non-X card in hand by one for the rest of this combat.
        /// </summary>
        public async Task costup(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            if(PileType.Hand.GetPile(player).Cards.Count < 1) {
                Retry(id);
                return;
            }
            // X-cost cards are excluded for both energy and star costs, since a resolved number
            // can't be raised for them.
            List<CardModel> cards = PileType.Hand.GetPile(player).Cards.Where(c => !(c.EnergyCost.CostsX || c.HasStarCostX)).ToList();
            if(cards.Count() < 1) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            // The pick happens only after the check branch, so check mode just proves that at
            // least one eligible card exists.
            CardModel card = cards[randomize(cards.Count())];
            int energy = card.EnergyCost.GetResolved();
            int stars = card.CurrentStarCost;
            // Star cost is raised only when the card already has one, so cards without stars never
            // gain a star cost.
            if(stars > 0) {
                card.SetStarCostThisCombat(stars + 1);
            }
            // Energy rises when the card already costs energy, or as a fallback when it has no
            // star cost. For example: energy 0 and stars 0 becomes energy 1; energy 0 and stars 2
            // becomes stars 3 only; energy 1 and stars 1 becomes energy 2 and stars 2.
            // InvokeEnergyCostChanged follows the energy setter so that listeners see the new
            // cost.
            if(energy > 0 || stars <= 0) {
                card.EnergyCost.SetThisCombat(energy + 1);
                card.InvokeEnergyCostChanged();
            }
            Success(id);
        }

        /// <summary>
        /// Lowers the cost of one random non-X card that has some energy or star cost by one, for
        /// this combat.
        /// </summary>
        public async Task costdown(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            if(PileType.Hand.GetPile(player).Cards.Count < 1) {
                Retry(id);
                return;
            }
            // Cards costing 0 energy and 0 stars are filtered out, so a cost can never be pushed
            // below zero.
            List<CardModel> cards = PileType.Hand.GetPile(player).Cards.Where(c => !(c.EnergyCost.CostsX || c.HasStarCostX) && (c.EnergyCost.GetResolved() > 0 || c.CurrentStarCost > 0)).ToList();
            if(cards.Count() < 1) {
                Retry(id);
                return;
            }
            CardModel card = cards[randomize(cards.Count())];
            int energy = card.EnergyCost.GetResolved();
            int stars = card.CurrentStarCost;
            // Retries if the chosen card has nothing left to lower; this mirrors the filter above.
            if(stars <= 0 && energy <= 0) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            // Both costs drop when both are positive. For example, energy 2 and stars 1 becomes
            // energy 1 and stars 0. A card with energy 0 and stars 3 changes only its stars, to 2.
            if(stars > 0) {
                card.SetStarCostThisCombat(stars - 1);
            }
            if(energy > 0) {
                card.EnergyCost.SetThisCombat(energy - 1);
                card.InvokeEnergyCostChanged();
            }
            Success(id);
        }

        /// <summary>
        /// Makes the most expensive eligible card in hand free for this turn, rather than a random
        /// one.
        /// </summary>
        public async Task freecard(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            if(PileType.Hand.GetPile(player).Cards.Count < 1) {
                Retry(id);
                return;
            }
            List<CardModel> cards = PileType.Hand.GetPile(player).Cards.Where(c => !(c.EnergyCost.CostsX || c.HasStarCostX) && (c.EnergyCost.GetResolved() > 0 || c.CurrentStarCost > 0)).ToList();
            if(cards.Count() < 1) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            // Cards are ranked by energy plus star cost. OrderByDescending is a stable sort, so
            // ties keep their hand order. With costs 1, 3 and 3, the first card costing 3 is
            // picked.
            cards = cards.OrderByDescending(x => x.EnergyCost.GetResolved() + x.CurrentStarCost).ToList();
            CardModel card = cards[0];
            card.SetToFreeThisTurn();
            Success(id);
        }

        /// <summary>
        /// Auto-plays one random card from the target player's hand.
        /// </summary>
        public async Task playcard(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            if(PileType.Hand.GetPile(player).Cards.Count < 1) {
                Retry(id);
                return;
            }
            // A card must pass both its own CanPlay and the ShouldPlay hook, checked against the
            // current combat state as a hand auto-play. The hook's out model is ignored.
            List<CardModel> cards = PileType.Hand.GetPile(player).Cards.Where(c => c.CanPlay() && Hook.ShouldPlay(CombatManager.Instance.DebugOnlyGetState(), c, out AbstractModel? modelForHook, AutoPlayType.Hand)).ToList();
            if(cards.Count() < 1) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            CardModel card = cards[randomize(cards.Count())];
            // The play passes a null target and a blocking choice context. Any choice the card
            // asks for is made inside this await, before SpendResources runs on the card.
            await CardCmd.AutoPlay(new BlockingPlayerChoiceContext(), card, null, AutoPlayType.Hand);
            await card.SpendResources();
            Success(id);
        }

        /// <summary>
        /// Gives the target player one potion picked at random from every potion in
        /// ModelDb.AllPotions.
        /// </summary>
        public async Task givepot(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            IReadOnlyList<PotionModel> slots = player.PotionSlots;
            IEnumerable<PotionModel> pots = player.Potions;
            // When the potions held equal the slot count, the belt is full and the effect retries.
            // This is the only condition that check mode looks at.
            if(slots.Count() == pots.Count()) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            List<PotionModel> potions = ModelDb.AllPotions.ToList();
            // ToMutable turns the shared database model into an instance that the player can hold.
            PotionModel pot = potions[randomize(potions.Count())].ToMutable();
            // AddPotionInternal can still fail after a check passed; that case ends in Retry
            // instead of Success.
            PotionProcureResult result = player.AddPotionInternal(pot);
            if(result.success) {
                // The sound and top-bar animation use null-conditional calls, so they are skipped
                // when those UI singletons are absent, while the potion is still added. The
                // AfterPotionProcured hook is awaited before Success is reported.
                NDebugAudioManager.Instance?.Play("gain_potion.mp3");
                NRun.Instance?.GlobalUi.TopBar.PotionContainer.AnimatePotion(pot, null);
                await Hook.AfterPotionProcured(player.RunState, CombatManager.Instance.DebugOnlyGetState(), pot);
                Success(id);
            }
            else {
                Retry(id);
            }
        }

        /// <summary>
        /// Same flow as givepot, but always grants a FlexPotion.
        /// </summary>
        public async Task attpot(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            IReadOnlyList<PotionModel> slots = player.PotionSlots;
            IEnumerable<PotionModel> pots = player.Potions;
            if(slots.Count() == pots.Count()) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            // A fixed potion type replaces the random pick; the slot check, failure Retry and
            // procure hook are unchanged.
            PotionModel pot = ModelDb.Potion<FlexPotion>().ToMutable();
            PotionProcureResult result = player.AddPotionInternal(pot);
            if(result.success) {
                NDebugAudioManager.Instance?.Play("gain_potion.mp3");
                NRun.Instance?.GlobalUi.TopBar.PotionContainer.AnimatePotion(pot, null);
                await Hook.AfterPotionProcured(player.RunState, CombatManager.Instance.DebugOnlyGetState(), pot);
                Success(id);
            }
            else {
                Retry(id);
            }
        }

        /// <summary>
        /// Same flow as givepot, but always grants a BlockPotion.
        /// </summary>
        public async Task defpot(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            IReadOnlyList<PotionModel> slots = player.PotionSlots;
            IEnumerable<PotionModel> pots = player.Potions;
            if(slots.Count() == pots.Count()) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            PotionModel pot = ModelDb.Potion<BlockPotion>().ToMutable();
            PotionProcureResult result = player.AddPotionInternal(pot);
            if(result.success) {
                NDebugAudioManager.Instance?.Play("gain_potion.mp3");
                NRun.Instance?.GlobalUi.TopBar.PotionContainer.AnimatePotion(pot, null);
                await Hook.AfterPotionProcured(player.RunState, CombatManager.Instance.DebugOnlyGetState(), pot);
                Success(id);
            }
            else {
                Retry(id);
            }
        }

        /// <summary>
        /// Same flow as givepot, but always grants a FirePotion.
        /// </summary>
        public async Task firepot(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            IReadOnlyList<PotionModel> slots = player.PotionSlots;
            IEnumerable<PotionModel> pots = player.Potions;
            if(slots.Count() == pots.Count()) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            PotionModel pot = ModelDb.Potion<FirePotion>().ToMutable();
            PotionProcureResult result = player.AddPotionInternal(pot);
            if(result.success) {
                NDebugAudioManager.Instance?.Play("gain_potion.mp3");
                NRun.Instance?.GlobalUi.TopBar.PotionContainer.AnimatePotion(pot, null);
                await Hook.AfterPotionProcured(player.RunState, CombatManager.Instance.DebugOnlyGetState(), pot);
                Success(id);
            }
            else {
                Retry(id);
            }
        }

        /// <summary>
        /// Same flow as givepot, but always grants an EnergyPotion.
        /// </summary>
        public async Task energypot(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            IReadOnlyList<PotionModel> slots = player.PotionSlots;
            IEnumerable<PotionModel> pots = player.Potions;
            if(slots.Count() == pots.Count()) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            PotionModel pot = ModelDb.Potion<EnergyPotion>().ToMutable();
            PotionProcureResult result = player.AddPotionInternal(pot);
            if(result.success) {
                NDebugAudioManager.Instance?.Play("gain_potion.mp3");
                NRun.Instance?.GlobalUi.TopBar.PotionContainer.AnimatePotion(pot, null);
                await Hook.AfterPotionProcured(player.RunState, CombatManager.Instance.DebugOnlyGetState(), pot);
                Success(id);
            }
            else {
                Retry(id);
            }
        }

        /// <summary>
        /// Same flow as givepot, but always grants a SwiftPotion.
        /// </summary>
        public async Task swiftpot(int id, string arg, bool check) {
            if(!IsCombat(id)) {
                Retry(id);
                return;
            }
            List<Player> players = CombatManager.Instance.DebugOnlyGetState().Players.ToList();
            Player? player = GetTargetPlayer(players);
            if(player == null) {
                Retry(id);
                return;
            }
            IReadOnlyList<PotionModel> slots = player.PotionSlots;
            IEnumerable<PotionModel> pots = player.Potions;
            if(slots.Count() == pots.Count()) {
                Retry(id);
                return;
            }
            if(check) {
                Success(id);
                return;
            }
            PotionModel pot = ModelDb.Potion<SwiftPotion>().ToMutable();
            PotionProcureResult result = player.AddPotionInternal(pot);
            if(result.success) {
                NDebugAudioManager.Instance?.Play("gain_potion.mp3");
                NRun.Instance?.GlobalUi.TopBar.PotionContainer.AnimatePotion(pot, null);
                await Hook.AfterPotionProcured(player.RunState, CombatManager.Instance.DebugOnlyGetState(), pot);
                Success(id);
            }
            else {
                Retry(id);
            }
        }
    }
}
