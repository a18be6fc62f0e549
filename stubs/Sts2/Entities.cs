// Stand-in for the game's entities: players with their gold, potions, relics, piles and combat
// resources, creatures with HP, block and powers, and the enums the mod names.
using System.Collections.Generic;
using System.Linq;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Potions;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Entities.Players
{
    public class Player
    {
        private readonly List<PotionModel> potionSlots = new() { null, null, null };

        internal readonly List<RelicModel> relics = new();

        public Player(ulong netId, CharacterModel character)
        {
            NetId = netId;
            Character = character;
            Creature = new Creature(character.Id.Entry, character.StartingHp, CombatSide.Player) { Player = this };
            Gold = character.StartingGold;
            Deck = character.StartingDeck.Select(c => c.ToMutable()).ToList();
            Deck.ForEach(c => c.Owner = this);
        }

        public ulong NetId { get; }

        public CharacterModel Character { get; }

        public Creature Creature { get; }

        public int Gold { get; internal set; }

        public List<CardModel> Deck { get; }

        public RunState RunState { get; internal set; }

        public UnlockState UnlockState { get; } = new();

        public PlayerCombatState PlayerCombatState { get; internal set; } = new();

        public int MaxPotionCount => potionSlots.Count;

        // One entry a slot, null where the slot is empty.
        public IReadOnlyList<PotionModel> PotionSlots => potionSlots;

        public IEnumerable<PotionModel> Potions => potionSlots.Where(p => p != null);

        public IReadOnlyList<RelicModel> Relics => relics;

        public PotionProcureResult AddPotionInternal(PotionModel potion)
        {
            int slot = potionSlots.IndexOf(null);
            if (slot < 0) return new PotionProcureResult { success = false };
            potionSlots[slot] = potion;
            potion.Owner = this;
            return new PotionProcureResult { success = true };
        }

        internal void RemovePotion(PotionModel potion) => potionSlots[potionSlots.IndexOf(potion)] = null;

        internal void SetPotionSlots(int count)
        {
            while (potionSlots.Count < count) potionSlots.Add(null);
            if (potionSlots.Count > count) potionSlots.RemoveRange(count, potionSlots.Count - count);
        }
    }

    public class PlayerCombatState
    {
        public int Energy { get; internal set; }

        public int MaxEnergy { get; internal set; } = 3;

        public int Stars { get; internal set; }

        public OrbQueue OrbQueue { get; } = new();

        internal readonly CardPile Draw = new(PileType.Draw);
        internal readonly CardPile Hand = new(PileType.Hand);
        internal readonly CardPile Discard = new(PileType.Discard);
        internal readonly CardPile Exhaust = new(PileType.Exhaust);
    }

    public class OrbQueue
    {
        internal readonly List<OrbModel> orbs = new();

        public int Capacity { get; internal set; } = 3;

        public IReadOnlyList<OrbModel> Orbs => orbs;
    }
}

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
    public class Creature
    {
        internal readonly List<PowerModel> powers = new();

        public Creature(string name, int maxHp, CombatSide side)
        {
            Name = name;
            MaxHp = CurrentHp = maxHp;
            Side = side;
        }

        public string Name { get; }

        public int MaxHp { get; private set; }

        public int CurrentHp { get; private set; }

        public int Block { get; internal set; }

        public CombatSide Side { get; }

        public bool IsStunned { get; internal set; }

        public MonsterModel Monster { get; internal set; }

        // The player this creature is, or null for a monster.
        public Player Player { get; internal set; }

        // The player whose pet this is (Osty), or null.
        public Player PetOwner { get; internal set; }

        public IReadOnlyList<PowerModel> Powers => powers;

        public T GetPower<T>() where T : PowerModel => powers.OfType<T>().FirstOrDefault();

        public void SetMaxHpInternal(int maxHp) => MaxHp = maxHp;

        public void SetCurrentHpInternal(int hp) => CurrentHp = hp;

        public void RemoveAllPowersInternalExcept(PowerModel except) => powers.RemoveAll(p => p != except);
    }
}

namespace MegaCrit.Sts2.Core.Entities.Cards
{
    public enum CardType
    {
        Attack,
        Skill,
        Power,
        Curse
    }

    public enum CardRarity
    {
        Basic,
        Common,
        Uncommon,
        Rare,
        Curse
    }

    public enum TargetType
    {
        None,
        Self,
        AnyEnemy
    }

    public enum CardKeyword
    {
        Exhaust
    }

    public enum AutoPlayType
    {
        None,
        Default,
        Hand
    }

    public enum PileType
    {
        Draw,
        Hand,
        Discard,
        Exhaust
    }

    public enum CardPilePosition
    {
        Top,
        Bottom
    }

    public record CardPlay(CardModel Card, Creature Target);

    public class CardPile
    {
        private readonly List<CardModel> cards = new();

        internal CardPile(PileType type) => Type = type;

        public PileType Type { get; }

        // The first card is the top of the pile.
        public IReadOnlyList<CardModel> Cards => cards;

        internal void Add(CardModel card, CardPilePosition position = CardPilePosition.Bottom)
        {
            card.Pile?.Remove(card);
            card.Pile = this;
            cards.Insert(position == CardPilePosition.Top ? 0 : cards.Count, card);
        }

        internal void Remove(CardModel card)
        {
            cards.Remove(card);
            card.Pile = null;
        }
    }

    public static class PileTypeExtensions
    {
        public static CardPile GetPile(this PileType type, Player player) => type switch
        {
            PileType.Draw => player.PlayerCombatState.Draw,
            PileType.Hand => player.PlayerCombatState.Hand,
            PileType.Discard => player.PlayerCombatState.Discard,
            _ => player.PlayerCombatState.Exhaust
        };
    }
}

namespace MegaCrit.Sts2.Core.Entities.Potions
{
    public struct PotionProcureResult
    {
        public bool success;
    }
}

namespace MegaCrit.Sts2.Core.Entities.Gold
{
    public enum GoldLossType
    {
        Lost,
        Spent
    }
}

namespace MegaCrit.Sts2.Core.ValueProps
{
    public enum ValueProp
    {
        Move,
        Unpowered
    }

    public static class DamageProps
    {
        public const ValueProp card = ValueProp.Move;
    }
}

namespace MegaCrit.Sts2.Core.Combat
{
    public enum CombatSide
    {
        Player,
        Enemy
    }
}
