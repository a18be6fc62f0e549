// Stand-in for the game's models: the canonical card, power, potion, orb, monster, character,
// card pool and relic definitions, and ModelDb, which finds them by scanning the loaded assemblies
// for subtypes of AbstractModel, as the game does for mods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Models;

public record ModelId(string Entry)
{
    public override string ToString() => Entry;
}

public abstract class AbstractModel
{
    // The class name in SCREAMING_SNAKE_CASE: BowlbugRock is BOWLBUG_ROCK.
    public ModelId Id => new(Regex.Replace(GetType().Name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToUpperInvariant());

    public bool IsMutable { get; private set; }

    public virtual bool ShouldPlay(CardModel card, AutoPlayType autoPlayType) => true;

    internal virtual AbstractModel MutableClone()
    {
        var copy = (AbstractModel)MemberwiseClone();
        copy.IsMutable = true;
        return copy;
    }
}

public static class AbstractModelExtensions
{
    public static T ToMutable<T>(this T model) where T : AbstractModel => (T)model.MutableClone();
}

public static class ModelDb
{
    private static readonly Dictionary<Type, AbstractModel> canonical = new();

    public static IEnumerable<Type> AllAbstractModelSubtypes => AppDomain.CurrentDomain.GetAssemblies()
        .Where(a => a == typeof(AbstractModel).Assembly || a.GetReferencedAssemblies().Any(r => r.Name == typeof(AbstractModel).Assembly.GetName().Name))
        .SelectMany(a => a.GetTypes())
        .Where(t => t.IsSubclassOf(typeof(AbstractModel)) && !t.IsAbstract);

    public static IEnumerable<MonsterModel> Monsters => All<MonsterModel>();

    public static IEnumerable<PotionModel> AllPotions => All<PotionModel>();

    public static IEnumerable<RelicModel> AllRelics => All<RelicModel>();

    public static T Card<T>() where T : CardModel => (T)Get(typeof(T));

    public static T Potion<T>() where T : PotionModel => (T)Get(typeof(T));

    public static T CardPool<T>() where T : CardPoolModel => (T)Get(typeof(T));

    public static PowerModel DebugPower(Type type) => (PowerModel)Get(type);

    private static IEnumerable<T> All<T>() => AllAbstractModelSubtypes.Where(t => t.IsSubclassOf(typeof(T))).Select(t => (T)(object)Get(t));

    private static AbstractModel Get(Type type)
    {
        if (!canonical.TryGetValue(type, out var model)) canonical[type] = model = (AbstractModel)Activator.CreateInstance(type);
        return model;
    }
}

public class CardEnergyCost
{
    private readonly int canonical;
    private int? thisCombat;
    internal int? thisTurn;

    // A canonical cost below zero stands for X.
    internal CardEnergyCost(int canonical) => this.canonical = canonical;

    public bool CostsX => canonical < 0;

    public int GetResolved() => thisTurn ?? thisCombat ?? Math.Max(canonical, 0);

    public void SetThisCombat(int cost) => thisCombat = cost;

    internal CardEnergyCost Copy() => (CardEnergyCost)MemberwiseClone();
}

public abstract class CardModel : AbstractModel
{
    private int? starCostThisCombat;
    private int? starCostThisTurn;

    protected CardModel(int energyCost, CardType type, CardRarity rarity, TargetType targetType)
    {
        EnergyCost = new CardEnergyCost(energyCost);
        Type = type;
        TargetType = targetType;
    }

    public CardType Type { get; }

    public TargetType TargetType { get; }

    public CardEnergyCost EnergyCost { get; private set; }

    public Player Owner { get; internal set; }

    public CardPile Pile { get; internal set; }

    public int CurrentUpgradeLevel { get; internal set; }

    public event Action Drawn;

    public event Action EnergyCostChanged;

    // Not virtual, as in the game; the name comes from the id: HEAVY_SLASH is "Heavy Slash".
    public string Title
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => string.Join(" ", Id.Entry.Split('_').Select(w => w[0] + w.Substring(1).ToLowerInvariant()));
    }

    public virtual string PortraitPath => "";

    public virtual string BetaPortraitPath => "";

    public virtual bool CanBeGeneratedByModifiers => true;

    protected internal virtual bool ShouldGlowRedInternal => false;

    public virtual int MaxUpgradeLevel => 1;

    public virtual IEnumerable<CardKeyword> CanonicalKeywords => new List<CardKeyword>();

    public virtual bool HasTurnEndInHandEffect => false;

    protected virtual int CanonicalStarCost => 0;

    public bool HasStarCostX => false;

    public int CurrentStarCost => starCostThisTurn ?? starCostThisCombat ?? CanonicalStarCost;

    public bool IsUpgradable => CurrentUpgradeLevel < MaxUpgradeLevel;

    public bool IsUpgraded => CurrentUpgradeLevel > 0;

    protected internal virtual Task OnPlay(PlayerChoiceContext choiceContext, CardPlay cardPlay) => Task.CompletedTask;

    protected internal virtual Task OnTurnEndInHand(PlayerChoiceContext choiceContext) => Task.CompletedTask;

    public void SetStarCostThisCombat(int cost) => starCostThisCombat = cost;

    public void SetToFreeThisTurn()
    {
        EnergyCost.thisTurn = 0;
        starCostThisTurn = 0;
    }

    internal void EndTurn()
    {
        EnergyCost.thisTurn = null;
        starCostThisTurn = null;
    }

    public void InvokeDrawn() => Drawn?.Invoke();

    public void InvokeEnergyCostChanged() => EnergyCostChanged?.Invoke();

    public bool CanPlay()
    {
        var state = Owner?.PlayerCombatState;
        return CombatManager.Instance.IsInProgress && Pile?.Type == PileType.Hand
            && (EnergyCost.CostsX || state.Energy >= EnergyCost.GetResolved()) && state.Stars >= CurrentStarCost;
    }

    public Task SpendResources()
    {
        var state = Owner.PlayerCombatState;
        state.Energy -= EnergyCost.CostsX ? state.Energy : Math.Min(state.Energy, EnergyCost.GetResolved());
        state.Stars -= Math.Min(state.Stars, CurrentStarCost);
        return Task.CompletedTask;
    }

    // A play by the player's own hand: refused when the card can't be paid for or a model in play
    // says no through Hook.ShouldPlay.
    public bool TryManualPlay(Creature target)
    {
        if (!CanPlay() || !Hook.ShouldPlay(CombatManager.Instance.DebugOnlyGetState(), this, out _, AutoPlayType.None)) return false;
        SpendResources();
        Play(new BlockingPlayerChoiceContext(), target).GetAwaiter().GetResult();
        return true;
    }

    // The card leaves its pile, resolves, then goes to the exhaust or discard pile; a power stays
    // in play and so leaves the piles.
    internal async Task Play(PlayerChoiceContext choiceContext, Creature target)
    {
        var player = Owner;
        Pile?.Remove(this);
        if (target == null && TargetType == TargetType.AnyEnemy)
            target = CombatManager.Instance.DebugOnlyGetState().Enemies.FirstOrDefault();
        await OnPlay(choiceContext, new CardPlay(this, target));
        if (Type == CardType.Power) return;
        var pile = CanonicalKeywords.Contains(CardKeyword.Exhaust) ? PileType.Exhaust : PileType.Discard;
        pile.GetPile(player).Add(this);
    }

    internal override AbstractModel MutableClone()
    {
        var copy = (CardModel)base.MutableClone();
        copy.EnergyCost = EnergyCost.Copy();
        copy.Drawn = null;
        copy.EnergyCostChanged = null;
        copy.Pile = null;
        return copy;
    }
}

public abstract class PowerModel : AbstractModel
{
    public int Amount { get; internal set; }

    public Creature Owner { get; internal set; }
}

public abstract class PotionModel : AbstractModel
{
    public Player Owner { get; internal set; }
}

public abstract class MonsterModel(int maxHp) : AbstractModel
{
    public int MaxHp { get; } = maxHp;
}

// An orb's passive and evoke act on its owner's fight; an orb without either does nothing.
public abstract class OrbModel : AbstractModel
{
    public Player Owner { get; internal set; }

    public virtual Task Passive(PlayerChoiceContext choiceContext) => Task.CompletedTask;

    public virtual Task Evoke(PlayerChoiceContext choiceContext) => Task.CompletedTask;
}

public abstract class CharacterModel : AbstractModel
{
    public abstract int StartingHp { get; }

    public abstract int StartingGold { get; }

    public abstract CardPoolModel CardPool { get; }

    public abstract IEnumerable<CardModel> StartingDeck { get; }
}

public abstract class CardPoolModel : AbstractModel
{
    public abstract IEnumerable<CardModel> AllCards { get; }

    public IEnumerable<CardModel> GetUnlockedCards(UnlockState unlockState, CardMultiplayerConstraint constraint) => AllCards;
}

public enum RelicRarity
{
    Common,
    Uncommon,
    Rare,
    Shop
}

public abstract class RelicModel : AbstractModel
{
    public abstract RelicRarity Rarity { get; }

    public Player Owner { get; internal set; }
}
