/*
 * Tries effects on the player's own creature, powers, hand and relics. Stage.Check shows the
 * refused cases and Stage.Run applies the ones that land, both inside a fight and after EndCombat.
 */
using System.Linq;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;
using Xunit;

namespace PriroTia.Tests;

public class PlayerEffectTests
{
    [Fact]
    public void HealthEffectsChangeHpAndMaxHpWithinBounds()
    {
        var me = Stage.Fight();
        // The player starts at 80 HP, so 80 damage would kill and is refused, while 15 leaves 65.
        Assert.Equal(CCStatus.Retry, Stage.Check("damage_80", me));
        Stage.Run("damage_15", me);
        Assert.Equal(65, me.Creature.CurrentHp);

        CombatManager.Instance.EndCombat();
        // Kill is refused outside a fight, though in a new fight it takes HP to 0.
        Assert.Equal(CCStatus.Retry, Stage.Check("kill", me));
        Stage.Run("heal_5", me);
        Assert.Equal(70, me.Creature.CurrentHp);
        Stage.Run("fullheal", me);
        // At full HP both heals are refused.
        Assert.Equal(CCStatus.Retry, Stage.Check("heal_5", me));
        Assert.Equal(CCStatus.Retry, Stage.Check("fullheal", me));
        Stage.Run("maxhpup_5", me);
        // Raising max HP raises current HP too: 80 + 5 = 85 for both. Dropping 85 would leave 0
        // max HP, so it is refused.
        Assert.Equal((85, 85), (me.Creature.CurrentHp, me.Creature.MaxHp));
        Assert.Equal(CCStatus.Retry, Stage.Check("maxhpdown_85", me));
        Stage.Run("maxhpdown_5", me);
        Assert.Equal((80, 80), (me.Creature.CurrentHp, me.Creature.MaxHp));

        me = Stage.Fight();
        Stage.Run("kill", me);
        Assert.Equal(0, me.Creature.CurrentHp);
    }

    [Fact]
    public void BlockEffectsGainAndLoseBlock()
    {
        var me = Stage.Fight();
        Assert.Equal(CCStatus.Retry, Stage.Check("blockdown_5", me));
        Stage.Run("blockup_15", me);
        Stage.Run("blockdown_5", me);
        Assert.Equal(10, me.Creature.Block);
        // 10 block plus 80 HP makes 90 damage exactly lethal, so block counts towards the lethal
        // check.
        Assert.Equal(CCStatus.Retry, Stage.Check("damage_90", me));
    }

    [Fact]
    public void PowerEffectsApplyAndTakeOffStacks()
    {
        var me = Stage.Fight();
        var lowered = new[] { "weak", "frail", "intan", "vuln" };
        Assert.Equal(CCStatus.Retry, Stage.Check("rempow", me));
        foreach (var p in lowered)
        {
            // Each debuff refuses to go down from nothing.
            Assert.Equal(CCStatus.Retry, Stage.Check(p + "down", me));
            Stage.Run(p + "up", me);
        }
        Stage.Run("strup", me);
        Stage.Run("dexdown", me);
        // Powers are listed in the order applied, and dexdown with no dexterity gives -1.
        Assert.Equal([typeof(WeakPower), typeof(FrailPower), typeof(IntangiblePower), typeof(VulnerablePower), typeof(StrengthPower), typeof(DexterityPower)],
            me.Creature.Powers.Select(p => p.GetType()));
        Assert.Equal([1, 1, 1, 1, 1, -1], me.Creature.Powers.Select(p => p.Amount));

        foreach (var p in lowered) Stage.Run(p + "down", me);
        Stage.Run("strdown", me);
        // strdown and dexup bring both to 0, which removes them.
        Stage.Run("dexup", me);
        Assert.Empty(me.Creature.Powers);
        Stage.Run("addpow", me);
        Assert.Single(me.Creature.Powers);
        Stage.Run("rempow", me);
        Assert.Empty(me.Creature.Powers);
    }

    [Fact]
    public void EndTurnDropsBlockAndDealsANewHand()
    {
        var me = Stage.Fight();
        Stage.Run("blockup_5", me);
        Stage.Run("endturn", me);
        Assert.Equal(0, me.Creature.Block);
        // The new hand holds 5 cards, with 4 left to draw.
        Assert.Equal(5, PileType.Hand.GetPile(me).Cards.Count);
        Assert.Equal(4, PileType.Draw.GetPile(me).Cards.Count);

        CombatManager.Instance.EndCombat();
        Assert.Equal(CCStatus.Retry, Stage.Check("endturn", me));
    }

    [Fact]
    public void RelicEffectsGiveMissingRelicsAndTakeOne()
    {
        var me = Stage.Fight();
        CombatManager.Instance.EndCombat();
        Assert.Equal(CCStatus.Retry, Stage.Check("takerelic", me));
        // The two common relics differ, and a third crelic is refused.
        foreach (var code in new[] { "crelic", "crelic", "urelic", "rrelic", "srelic" }) Stage.Run(code, me);
        Assert.Equal(CCStatus.Retry, Stage.Check("crelic", me));
        Assert.Equal([RelicRarity.Common, RelicRarity.Common, RelicRarity.Uncommon, RelicRarity.Rare, RelicRarity.Shop],
            me.Relics.Select(r => r.Rarity));
        Assert.Equal(5, me.Relics.Select(r => r.GetType()).Distinct().Count());

        Stage.Run("takerelic", me);
        Assert.Equal(4, me.Relics.Count);
    }
}
