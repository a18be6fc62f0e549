/*
 * Tries each effect code on a fresh one- or two-player fight. Every Stage.Check is paired with a
 * Stage.Run of the same code, so a refused effect is also shown to change nothing. Each test steps
 * a value up and down to its limits and checks the numbers reached. It then ends combat and shows
 * which codes still work outside a fight. Where an effect chooses at random, Pick predicts the
 * enemy, card or potion it will hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Models.Orbs;
using MegaCrit.Sts2.Core.Models.Potions;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using Xunit;

namespace PriroTia.Tests;

// Effects run through ExecuteCommand on a stand-in fight; Yes: the check passes and the run lands,
// No: the check retries and the run changes nothing.
public class EffectTests
{
    /// <summary>
    /// The code doubles as the assertion message, naming the failing step.
    /// </summary>
    static void Yes(Player p, params string[] codes)
    {
        foreach (var c in codes) { Assert.True(Stage.Check(c, p) == CCStatus.Success, c); Stage.Run(c, p); }
    }

    static void No(Player p, params string[] codes)
    {
        // Runs even after a Retry answer, so the assertions after it prove the refused effect left
        // the state alone.
        foreach (var c in codes) { Assert.True(Stage.Check(c, p) == CCStatus.Retry, c); Stage.Run(c, p); }
    }

    static string[] Times(int n, string code) => Enumerable.Repeat(code, n).ToArray();

    /// <summary>
    /// Built anew on each read, so it reflects enemies killed or spawned since.
    /// </summary>
    static List<Creature> Foes => CombatManager.Instance.DebugOnlyGetState().Enemies.ToList();

    // What randomize picks with rng 1.
    static T Pick<T>(IEnumerable<T> items) => items.ElementAt(new Random(1).Next(items.Count()));

    static void Leave() => CombatManager.Instance.EndCombat();

    static List<CardModel> Of(PileType t, Player p) => t.GetPile(p).Cards.ToList();

    [Fact]
    public void PlayerResourcesStepWithinTheirBounds()
    {
        var p = Stage.Fight();
        var s = p.PlayerCombatState;
        Yes(p, "energyup", "starsup");
        // Energy starts at 3 and stars at 0, so one step up each gives (4, 1); four energydown
        // steps then reach 0.
        Assert.Equal((4, 1), (s.Energy, s.Stars));
        Yes(p, [.. Times(4, "energydown"), "starsdown"]);
        No(p, "energydown", "starsdown");
        Assert.Equal((0, 0), (s.Energy, s.Stars));

        // Potion slots start at 3: nine steps reach the cap of 12, and eleven steps down reach the
        // floor of 1.
        Yes(p, Times(9, "potslotup"));
        No(p, "potslotup");
        Assert.Equal(12, p.MaxPotionCount);
        Yes(p, Times(11, "potslotdown"));
        No(p, "potslotdown");
        Assert.Equal(1, p.MaxPotionCount);

        // Outside a fight energy and stars refuse to change, but potion slots still move.
        Leave();
        No(p, "energyup", "starsup");
        Assert.Equal((0, 0), (s.Energy, s.Stars));
        Yes(p, "potslotup");
        Assert.Equal(2, p.MaxPotionCount);
    }

    [Fact]
    public void OrbEffectsFillSlotsEvokeAndRunPassives()
    {
        var p = Stage.Fight();
        var q = p.PlayerCombatState.OrbQueue;
        var foe = Foes[0];
        int hp = foe.CurrentHp;
        Yes(p, "chfrost", "chlightning", "chdark", "passive");
        // One passive pass over the frost, lightning and dark orbs gives 2 block and 3 damage.
        Assert.Equal((2, hp - 3), (p.Creature.Block, foe.CurrentHp));
        Yes(p, "chglass");
        // The queue holds 3 orbs, so channelling glass pushes out the oldest, frost, and block
        // rises from 2 to 7.
        Assert.Equal(7, p.Creature.Block);
        Yes(p, "evoke", "chplasma");
        // Evoke fires the oldest orb, lightning, for 8 more: hp - 3 - 8 = hp - 11.
        Assert.Equal(hp - 11, foe.CurrentHp);
        Assert.Equal([typeof(DarkOrb), typeof(GlassOrb), typeof(PlasmaOrb)], q.Orbs.Select(o => o.GetType()));

        // Capacity 3 plus seven steps is the cap of 10; ten steps down reach 0 slots and drop
        // every orb, after which nothing can be channelled.
        Yes(p, Times(7, "orbslotsup"));
        No(p, "orbslotsup");
        Assert.Equal(10, q.Capacity);
        Yes(p, Times(10, "orbslotsdown"));
        No(p, "orbslotsdown", "chdark", "chfrost", "chglass", "chlightning", "chplasma");
        Assert.Equal((0, 0), (q.Capacity, q.Orbs.Count));
        Yes(p, "orbslotsup");
        // With a slot but no orb, evoke and passive have nothing to act on.
        No(p, "evoke", "passive");
        Yes(p, "chlightning");
        Leave();
        // After combat every orb code refuses, and the lone lightning orb keeps its one slot.
        No(p, "orbslotsup", "orbslotsdown", "chfrost", "evoke", "passive");
        Assert.Equal((1, typeof(LightningOrb)), (q.Capacity, q.Orbs.Single().GetType()));
    }

    [Fact]
    public void OstyEffectsTouchOnlyTheTargetPlayersOsty()
    {
        var p = Stage.Fight(2);
        var p2 = p.RunState.Players[1];
        Creature Osty(Player o) => CombatManager.Instance.DebugOnlyGetState().Allies.FirstOrDefault(c => c.PetOwner == o);
        // Before any summon the second player has no Osty, so its damage and heal codes refuse.
        No(p2, "odamage", "oheal");
        Yes(p2, "summon", "summon");
        var osty = Osty(p2);
        Assert.Null(Osty(p));
        No(p2, "oheal");
        No(p, "odamage", "oheal");
        // After two summons it has 10 max HP, and the first player, who summoned nothing, still
        // has none, so that player's codes refuse.
        Assert.Equal((10, 10), (osty.MaxHp, osty.CurrentHp));
        Yes(p2, "odamage");
        // One odamage takes it from 10 to 5; two more reach 0, after which it refuses while the
        // dead Osty stays among the allies.
        Assert.Equal(5, osty.CurrentHp);
        Yes(p2, "oheal");
        Assert.Equal(10, osty.CurrentHp);
        Yes(p2, "odamage", "odamage");
        No(p2, "odamage");
        Assert.Equal((0, osty), (osty.CurrentHp, Osty(p2)));

        Leave();
        // Outside a fight summon refuses and no Osty appears.
        No(p2, "summon");
        Assert.Null(Osty(p2));
    }

    [Fact]
    public void EnemyPowerEffectsChangeThePickedEnemysPowers()
    {
        var p = Stage.Fight();
        var foe = Pick(Foes);
        // With no powers there is nothing for erempow to take off.
        No(p, "erempow");
        Yes(p, "eaddpow");
        Assert.Equal(1, Assert.Single(foe.Powers).Amount);
        Yes(p, "erempow");
        Assert.Empty(foe.Powers);

        int Amt<T>() where T : PowerModel => foe.GetPower<T>()?.Amount ?? 0;
        (string, Func<int>, bool)[] powers = [("estr", Amt<StrengthPower>, true), ("edex", Amt<DexterityPower>, true),
            ("eweak", Amt<WeakPower>, false), ("efrail", Amt<FrailPower>, false), ("evuln", Amt<VulnerablePower>, false), ("eintan", Amt<IntangiblePower>, false)];
        // Two ups and a down leave amount 1, and a second down gives 0; strength and dexterity may
        // go on to -1, while the debuffs refuse to go below 0.
        foreach (var (code, amt, negative) in powers)
        {
            Yes(p, code + "up", code + "up", code + "down");
            Assert.True(amt() == 1, code);
            Yes(p, code + "down");
            if (negative) Yes(p, code + "down");
            else No(p, code + "down");
            Assert.True(amt() == (negative ? -1 : 0), code);
        }
        // Only strength and dexterity remain, each at -1, and the other enemy was never touched.
        Assert.Equal(2, foe.Powers.Count);
        Assert.Empty(Foes.Single(f => f != foe).Powers);

        Leave();
        No(p, "estrup", "eaddpow", "erempow");
    }

    [Fact]
    public void EnemyHealthAndBlockEffectsLeaveThePickedEnemyAlive()
    {
        var p = Stage.Fight();
        var foe = Pick(Foes);
        var other = Foes.Single(f => f != foe);
        int max = foe.MaxHp;
        // At full HP with no block, heals and block loss refuse, and damage equal to max HP
        // refuses because it would kill.
        No(p, "eheal_5", "efullheal", "eblockdown_1", $"edamage_{max}");
        Assert.Equal((0, max), (foe.Block, foe.CurrentHp));
        Yes(p, "eblockup_5", "eblockdown_5", "eblockup_3");
        // With 3 block, losing 4 refuses; max + 3 damage refuses since 3 is absorbed and max would
        // kill, while max + 2 leaves 1 HP.
        No(p, "eblockdown_4", $"edamage_{max + 3}");
        Assert.Equal((3, max), (foe.Block, foe.CurrentHp));
        Yes(p, $"edamage_{max + 2}");
        Assert.Equal((0, 1), (foe.Block, foe.CurrentHp));
        // Healing 5 from 1 HP gives 6.
        Yes(p, "eheal_5");
        Assert.Equal(6, foe.CurrentHp);
        Yes(p, "efullheal");
        Assert.Equal(max, foe.CurrentHp);
        // ekill removes the enemy outright, and the fight goes on with the other one untouched.
        Yes(p, "ekill");
        Assert.Equal([other], Foes);
        Assert.True(CombatManager.Instance.IsInProgress);
        Assert.Equal((0, other.MaxHp), (other.Block, other.CurrentHp));

        Leave();
        No(p, "edamage_1", "eheal_1", "efullheal", "ekill", "eblockup_1", "eblockdown_1");
    }

    [Fact]
    public void WinKillsEveryEnemyAndEndsTheFight()
    {
        var p = Stage.Fight();
        var foes = Foes;
        // Win also clears the strength given first, and afterwards refuses because combat is over.
        Yes(p, "estrup", "win");
        Assert.All(foes, f => Assert.Equal((0, 0), (f.CurrentHp, f.Powers.Count)));
        Assert.Empty(Foes);
        Assert.False(CombatManager.Instance.IsInProgress);
        No(p, "win");
    }

    /// <summary>
    /// Per act, a spawned monster's HP is divided by its share, and it gets the listed strength and
    /// node scale; in act 0 a Nibbit gets 42 / 3 = 14 HP, -4 strength and half scale.
    /// </summary>
    [Theory]
    [InlineData(0, new[] { 3, 4, 6 }, new[] { -4, -5, -6 }, 0.5f)]
    [InlineData(1, new[] { 2, 3, 4 }, new[] { -2, -3, -4 }, 0.625f)]
    [InlineData(2, new[] { 1, 2, 3 }, new[] { 0, -1, -2 }, 0.75f)]
    public void SpawnsAddTheNamedMonsterWeakenedForTheAct(int act, int[] share, int[] strength, float scale)
    {
        var p = Stage.Fight();
        p.RunState.CurrentActIndex = act;
        // Unknown monster names answer Failure, not Retry, for each spawn code.
        foreach (var c in new[] { "spawn_Nosuch", "spawn2_Nosuch", "spawn3_Nosuch" })
        {
            Assert.Equal(CCStatus.Failure, Stage.Check(c, p));
            Stage.Run(c, p);
        }
        Yes(p, "spawn_Nibbit", "spawn2_Bowlbug_Rock", "spawn3_TwigSlimeM");
        // A second round of spawns refuses, even for a name that worked before.
        No(p, "spawn_Nibbit", "spawn2_Nibbit", "spawn3_Nibbit");
        // The two starting monsters come first, so the spawned ones are the rest, in the order
        // made.
        var added = Foes.Skip(2).ToList();
        Assert.Equal(Stage.Controller.spawned, added);
        Assert.Equal(["NIBBIT", "BOWLBUG_ROCK", "TWIG_SLIME_M"], added.Select(c => c.Monster.Id.Entry));
        int[] hp = [42, 48, 30];
        for (int i = 0; i < 3; i++)
        {
            var c = added[i];
            var node = NCombatRoom.Instance.GetCreatureNode(c);
            Assert.Equal((hp[i] / share[i], hp[i] / share[i], strength[i], true), (c.MaxHp, c.CurrentHp, c.GetPower<StrengthPower>()?.Amount ?? 0, c.IsStunned));
            // Nodes sit at y = -125 and 350 units apart from x = -50: -50, 300, 650.
            Assert.Equal((-50f + 350 * i, -125f, scale), (node.GlobalPosition.X, node.GlobalPosition.Y, node.Scale.X));
        }

        Leave();
        // With the list cleared, spawning outside a fight still refuses.
        Stage.Controller.spawned.Clear();
        No(p, "spawn_Nibbit");
        Assert.Empty(Foes);
    }

    [Fact]
    public void CardEffectsMoveCardsBetweenPiles()
    {
        var p = Stage.Fight();
        // A drawn card lands at the front of the hand.
        var top = Of(PileType.Draw, p)[0];
        Yes(p, "draw");
        Assert.Equal(top, Of(PileType.Hand, p)[0]);
        var tossed = Pick(Of(PileType.Hand, p));
        Yes(p, "discard");
        Assert.Equal([tossed], Of(PileType.Discard, p));
        var burnt = Pick(Of(PileType.Hand, p));
        Yes(p, "exhaust");
        Assert.Equal([burnt], Of(PileType.Exhaust, p));
        // The exhausted card comes back to hand; with the exhaust pile empty again, a second try
        // refuses.
        Yes(p, "drawexhaust");
        No(p, "drawexhaust");
        Assert.Equal(burnt, Of(PileType.Hand, p)[0]);
        // The 5-card hand and the 4-card draw pile hold 9 cards. After the moves above, three
        // draws empty the draw pile and the fourth reshuffles in the discarded card, so all 9 end
        // in hand.
        Yes(p, Times(4, "draw"));
        No(p, "draw");
        Assert.Equal(tossed, Of(PileType.Hand, p)[0]);
        Assert.Equal(9, Of(PileType.Hand, p).Count);

        var up = Pick(Of(PileType.Hand, p));
        Yes(p, "upgrade");
        Assert.Equal(1, up.CurrentUpgradeLevel);
        Yes(p, "downgrade");
        // With no upgraded card left, downgrade refuses.
        No(p, "downgrade");
        Assert.Equal(0, up.CurrentUpgradeLevel);
        // Nine upgrades bring each of the 9 cards to level 1, and with every card there a tenth
        // refuses.
        Yes(p, Times(9, "upgrade"));
        No(p, "upgrade");
        Assert.All(Of(PileType.Hand, p), c => Assert.Equal(1, c.CurrentUpgradeLevel));

        Yes(p, Times(9, "discard"));
        // An empty hand makes every hand-based code refuse.
        No(p, "discard", "exhaust", "upgrade", "downgrade", "costup", "costdown", "freecard", "playcard");
        Assert.Equal((0, 9), (Of(PileType.Hand, p).Count, Of(PileType.Discard, p).Count));
        Leave();
        // Outside a fight draw and the card-making codes refuse.
        No(p, "draw", "attcard", "skillcard", "powcard", "cursecard", "colorcard");
        Assert.Empty(Of(PileType.Hand, p));
    }

    [Fact]
    public void CostEffectsAndPlaycardWorkOnFittingCardsInHand()
    {
        var p = Stage.Fight();
        // Exhausts the whole hand and adds fresh copies of the given cards, so each step works on
        // a known hand.
        List<CardModel> Hand(params CardModel[] cards)
        {
            foreach (var c in Of(PileType.Hand, p)) CardCmd.Exhaust(null, c);
            foreach (var c in cards) CardPileCmd.AddGeneratedCardToCombat(c.ToMutable(), PileType.Hand, p);
            return Of(PileType.Hand, p);
        }
        (int, int) Cost(CardModel c) => (c.EnergyCost.GetResolved(), c.CurrentStarCost);

        var star = Hand(ModelDb.Card<Starfall>())[0];
        Yes(p, "costup");
        // Starfall's star cost goes from 2 to 3, then down to 1, while its energy cost stays 0.
        Assert.Equal((0, 3), Cost(star));
        Yes(p, "costdown", "costdown");
        Assert.Equal((0, 1), Cost(star));
        var flash = Hand(ModelDb.Card<Flash>())[0];
        Yes(p, "costup");
        Assert.Equal((1, 0), Cost(flash));
        Yes(p, "costdown");
        // At zero cost, costdown and freecard have nothing to lower.
        No(p, "costdown", "freecard");
        Assert.Equal((0, 0), Cost(flash));
        var x = Hand(ModelDb.Card<Flurry>())[0];
        // None of the three codes can change this card's cost.
        No(p, "costup", "costdown", "freecard");
        Assert.Equal((0, 0), Cost(x));

        var hand = Hand(ModelDb.Card<Strike>(), ModelDb.Card<Starfall>(), ModelDb.Card<Defend>());
        Yes(p, "freecard");
        // Of Strike, Starfall and Defend, only Starfall is made free.
        Assert.Equal([(1, 0), (0, 0), (1, 0)], hand.Select(Cost));

        var foe = Foes[0];
        int hp = foe.CurrentHp;
        hand = Hand(ModelDb.Card<HeavySlash>(), ModelDb.Card<Starfall>());
        Yes(p, "playcard");
        No(p, "playcard");
        // Heavy Slash is played for 14 damage and 2 energy (3 down to 1), then discarded; Starfall
        // stays in hand, and a second playcard refuses.
        Assert.Equal((hp - 14, 1), (foe.CurrentHp, p.PlayerCombatState.Energy));
        Assert.Equal([hand[1]], Of(PileType.Hand, p));
        Assert.Equal([hand[0]], Of(PileType.Discard, p));

        Leave();
        No(p, "costup", "costdown", "freecard");
        // Outside a fight costs refuse to change, so the fresh Starfall keeps its cost of 2 stars.
        Assert.Equal((0, 2), Cost(hand[1]));
    }

    [Fact]
    public void CardMakingEffectsAddACardOfTheirKindUpToAFullHand()
    {
        var p = Stage.Fight();
        var own = p.Character.CardPool;
        // Exhausting one card leaves 4 in hand, which is room for the five made cards and one
        // draw.
        Yes(p, "exhaust");
        foreach (var (code, pool, type, free) in new (string, CardPoolModel, CardType?, bool)[] {
            ("attcard", own, CardType.Attack, true), ("skillcard", own, CardType.Skill, true), ("powcard", own, CardType.Power, true),
            ("cursecard", ModelDb.CardPool<CurseCardPool>(), CardType.Curse, false), ("colorcard", ModelDb.CardPool<ColorlessCardPool>(), null, true) })
        {
            Yes(p, code);
            var c = Of(PileType.Hand, p)[^1];
            Assert.Contains(pool.AllCards, m => m.GetType() == c.GetType());
            Assert.True((type ?? c.Type) == c.Type && c.Owner == p && c.IsMutable, code);
            // Every made card costs nothing except the curse.
            Assert.True(free == (c.EnergyCost.GetResolved() + c.CurrentStarCost == 0), code);
        }
        Yes(p, "draw");
        No(p, "draw", "drawexhaust", "attcard", "skillcard", "powcard", "cursecard", "colorcard");
        // The hand stops at 10, so draw and every card-making code then refuse, with 3 cards left
        // in the draw pile and 1 exhausted.
        Assert.Equal((10, 3, 1), (Of(PileType.Hand, p).Count, Of(PileType.Draw, p).Count, Of(PileType.Exhaust, p).Count));
    }

    [Fact]
    public void PotionEffectsFillAFreeSlotAndTakeOne()
    {
        var p = Stage.Fight();
        Type[] Slots() => p.PotionSlots.Select(s => s?.GetType()).ToArray();
        // Two slot steps give 5 slots, which the five potions fill; with no free slot, swiftpot
        // and givepot refuse.
        Yes(p, "potslotup", "potslotup", "attpot", "defpot", "firepot", "energypot", "regenpot");
        No(p, "swiftpot", "givepot");
        Type[] held = [typeof(FlexPotion), typeof(BlockPotion), typeof(FirePotion), typeof(EnergyPotion), typeof(RegenPotion)];
        Assert.Equal(held, Slots());
        // takepot picks with rng 1, so both times it empties slot new Random(1).Next(5), and the
        // next potion fills that slot.
        int gone = new Random(1).Next(5);
        Yes(p, "takepot", "swiftpot");
        held[gone] = typeof(SwiftPotion);
        Assert.Equal(held, Slots());
        Yes(p, "takepot", "givepot");
        held[gone] = Pick(ModelDb.AllPotions).GetType();
        Assert.Equal(held, Slots());
        Assert.All(p.Potions, x => Assert.True(x.IsMutable && x.Owner == p));
        // Five takes empty every slot, after which takepot refuses.
        Yes(p, Times(5, "takepot"));
        No(p, "takepot");
        Assert.Empty(p.Potions);

        Yes(p, "attpot");
        Leave();
        // Outside a fight potions can be neither given nor taken, so the Flex potion keeps the
        // first slot.
        No(p, "givepot", "takepot");
        Assert.Equal([typeof(FlexPotion), null, null, null, null], Slots());
    }
}
