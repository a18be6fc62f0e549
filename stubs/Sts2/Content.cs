// Stand-in for the game's content: plain data for one character with its card pool, the curse and
// colorless pools, the monsters the spawn effects name, and the powers, potions, orbs and relics
// that the effects name or draw from.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.ValueProps;

namespace MegaCrit.Sts2.Core.Models.Cards
{
    // A card that deals its damage to the target and gives its owner its block.
    public abstract class PlainCard(int cost, CardType type, TargetType target, int damage = 0, int block = 0)
        : CardModel(cost, type, type == CardType.Curse ? CardRarity.Curse : CardRarity.Common, target)
    {
        protected internal override async Task OnPlay(PlayerChoiceContext choiceContext, CardPlay cardPlay)
        {
            if (damage > 0 && cardPlay.Target != null) await CreatureCmd.Damage(choiceContext, cardPlay.Target, damage, ValueProp.Move, Owner.Creature);
            if (block > 0) await CreatureCmd.GainBlock(Owner.Creature, block, ValueProp.Move, cardPlay);
        }
    }

    public sealed class Strike() : PlainCard(1, CardType.Attack, TargetType.AnyEnemy, damage: 6);
    public sealed class HeavySlash() : PlainCard(2, CardType.Attack, TargetType.AnyEnemy, damage: 14);
    public sealed class Flurry() : PlainCard(-1, CardType.Attack, TargetType.AnyEnemy, damage: 5);
    public sealed class Defend() : PlainCard(1, CardType.Skill, TargetType.Self, block: 5);
    public sealed class Brace() : PlainCard(2, CardType.Skill, TargetType.Self, block: 12);

    public sealed class Starfall() : PlainCard(0, CardType.Skill, TargetType.AnyEnemy, damage: 10)
    {
        protected override int CanonicalStarCost => 2;
    }

    public sealed class Rage() : PlainCard(1, CardType.Power, TargetType.Self)
    {
        protected internal override Task OnPlay(PlayerChoiceContext choiceContext, CardPlay cardPlay)
            => PowerCmd.Apply<StrengthPower>(choiceContext, Owner.Creature, 2, Owner.Creature, this);
    }

    public sealed class Fortify() : PlainCard(1, CardType.Power, TargetType.Self)
    {
        protected internal override Task OnPlay(PlayerChoiceContext choiceContext, CardPlay cardPlay)
            => PowerCmd.Apply<DexterityPower>(choiceContext, Owner.Creature, 2, Owner.Creature, this);
    }

    public sealed class Regret() : PlainCard(1, CardType.Curse, TargetType.None);
    public sealed class Doubt() : PlainCard(1, CardType.Curse, TargetType.None);
    public sealed class Flash() : PlainCard(0, CardType.Skill, TargetType.Self, block: 4);
    public sealed class Jab() : PlainCard(0, CardType.Attack, TargetType.AnyEnemy, damage: 4);
}

namespace MegaCrit.Sts2.Core.Models.CardPools
{
    public sealed class AdventurerCardPool : CardPoolModel
    {
        public override IEnumerable<CardModel> AllCards => new CardModel[]
        {
            ModelDb.Card<Strike>(), ModelDb.Card<HeavySlash>(), ModelDb.Card<Flurry>(), ModelDb.Card<Defend>(),
            ModelDb.Card<Brace>(), ModelDb.Card<Starfall>(), ModelDb.Card<Rage>(), ModelDb.Card<Fortify>()
        };
    }

    public sealed class CurseCardPool : CardPoolModel
    {
        public override IEnumerable<CardModel> AllCards => new CardModel[] { ModelDb.Card<Regret>(), ModelDb.Card<Doubt>() };
    }

    public sealed class ColorlessCardPool : CardPoolModel
    {
        public override IEnumerable<CardModel> AllCards => new CardModel[] { ModelDb.Card<Flash>(), ModelDb.Card<Jab>() };
    }
}

namespace MegaCrit.Sts2.Core.Models.Characters
{
    public sealed class Adventurer : CharacterModel
    {
        public override int StartingHp => 80;

        public override int StartingGold => 99;

        public override CardPoolModel CardPool => ModelDb.CardPool<AdventurerCardPool>();

        public override IEnumerable<CardModel> StartingDeck
            => Enumerable.Repeat<CardModel>(ModelDb.Card<Strike>(), 4).Concat(Enumerable.Repeat(ModelDb.Card<Defend>(), 4)).Append(ModelDb.Card<HeavySlash>());
    }
}

namespace MegaCrit.Sts2.Core.Models.Monsters
{
    public sealed class Osty() : MonsterModel(1);
    public sealed class Nibbit() : MonsterModel(42);
    public sealed class TwigSlimeM() : MonsterModel(30);
    public sealed class Inklet() : MonsterModel(36);
    public sealed class SlitheringStrangler() : MonsterModel(54);
    public sealed class VineShambler() : MonsterModel(60);
    public sealed class BowlbugRock() : MonsterModel(48);
    public sealed class ThievingHopper() : MonsterModel(40);
    public sealed class Myte() : MonsterModel(64);
    public sealed class TheObscura() : MonsterModel(120);
    public sealed class LouseProgenitor() : MonsterModel(132);
    public sealed class DevotedSculptor() : MonsterModel(96);
    public sealed class ScrollOfBiting() : MonsterModel(72);
    public sealed class FrogKnight() : MonsterModel(150);
    public sealed class CubexConstruct() : MonsterModel(120);
    public sealed class SlimedBerserker() : MonsterModel(180);
}

namespace MegaCrit.Sts2.Core.Models.Powers
{
    public sealed class StrengthPower : PowerModel;
    public sealed class DexterityPower : PowerModel;
    public sealed class WeakPower : PowerModel;
    public sealed class FrailPower : PowerModel;
    public sealed class IntangiblePower : PowerModel;
    public sealed class VulnerablePower : PowerModel;
}

namespace MegaCrit.Sts2.Core.Models.Potions
{
    public sealed class FlexPotion : PotionModel;
    public sealed class BlockPotion : PotionModel;
    public sealed class FirePotion : PotionModel;
    public sealed class EnergyPotion : PotionModel;
    public sealed class RegenPotion : PotionModel;
    public sealed class SwiftPotion : PotionModel;
}

namespace MegaCrit.Sts2.Core.Models.Orbs
{
    public sealed class DarkOrb : OrbModel;
    public sealed class GlassOrb : OrbModel;
    public sealed class PlasmaOrb : OrbModel;

    public sealed class FrostOrb : OrbModel
    {
        public override Task Passive(PlayerChoiceContext choiceContext) => CreatureCmd.GainBlock(Owner.Creature, 2, ValueProp.Unpowered, null);

        public override Task Evoke(PlayerChoiceContext choiceContext) => CreatureCmd.GainBlock(Owner.Creature, 5, ValueProp.Unpowered, null);
    }

    public sealed class LightningOrb : OrbModel
    {
        public override Task Passive(PlayerChoiceContext choiceContext) => Strike(choiceContext, 3);

        public override Task Evoke(PlayerChoiceContext choiceContext) => Strike(choiceContext, 8);

        private Task Strike(PlayerChoiceContext choiceContext, int damage)
        {
            // Both the passive and the evoke hit the first enemy listed, unlike the game, where a
            // lightning orb strikes a random enemy.
            var enemy = Combat.CombatManager.Instance.DebugOnlyGetState().Enemies.FirstOrDefault();
            return enemy == null ? Task.CompletedTask : CreatureCmd.Damage(choiceContext, enemy, damage, ValueProp.Unpowered, Owner.Creature);
        }
    }
}

namespace MegaCrit.Sts2.Core.Models.Relics
{
    public sealed class LuckyCoin : RelicModel { public override RelicRarity Rarity => RelicRarity.Common; }
    public sealed class OldBoot : RelicModel { public override RelicRarity Rarity => RelicRarity.Common; }
    public sealed class SilverBell : RelicModel { public override RelicRarity Rarity => RelicRarity.Uncommon; }
    public sealed class PaperKite : RelicModel { public override RelicRarity Rarity => RelicRarity.Uncommon; }
    public sealed class GoldenCompass : RelicModel { public override RelicRarity Rarity => RelicRarity.Rare; }
    public sealed class PhoenixFeather : RelicModel { public override RelicRarity Rarity => RelicRarity.Rare; }
    public sealed class MerchantScale : RelicModel { public override RelicRarity Rarity => RelicRarity.Shop; }
    public sealed class VelvetPouch : RelicModel { public override RelicRarity Rarity => RelicRarity.Shop; }
}
