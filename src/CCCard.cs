/*
 * A curse card that carries an effect id and its arguments, and hands that effect to CCController
 * when played. The effect, rng, choice, viewer and players fields are set from outside before the
 * card is used. effectName turns the id into a display title. OnPlay removes the "multi" and
 * "every" markers from the id and forwards it with the other values to
 * CCController.instance.ExecuteCommand. The card exhausts, plays itself if it is still in hand at
 * turn end, and while it sits in hand it stops other cards from being played except by auto-play.
 */
using System;
using System.Collections.Generic;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.ValueProps;
using PriroTia;
using System.Linq;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Entities.Players;
using Godot;

/// <summary>
/// This card can only be added by the PriroTia mod, it runs its effect through the CCController when played.
/// </summary>
public class CCCard : CardModel
{
	/// <summary>
	/// The card takes no target. This lets OnTurnEndInHand auto-play it with a null target.
	/// </summary>
	public CCCard() : base(2, CardType.Curse, CardRarity.Curse, TargetType.None) {}

	/// <summary>
	/// The command id. It is read both by effectName and by OnPlay. effectName copes with null by
	/// falling to its default title, but OnPlay calls Replace on it, so it must be set before the
	/// card is played.
	/// </summary>
	public string effect;
	/// <summary>
	/// Forwarded to ExecuteCommand unchanged; this card never reads it.
	/// </summary>
	public int rng;
	/// <summary>
	/// Forwarded to ExecuteCommand unchanged, like rng.
	/// </summary>
	public string choice;
	/// <summary>
	/// Forwarded to ExecuteCommand as its last argument.
	/// </summary>
	public string viewer;
	/// <summary>
	/// Player ids forwarded to the controller. OnPlay also passes this list to String.Join for its
	/// log line, so it needs to be non-null by play time.
	/// </summary>
	public List<ulong> players;

	/// <summary>
	/// Both portrait paths point to the same texture, so the card looks the same whichever portrait
	/// the game picks.
	/// </summary>
	public override string PortraitPath => "res://PriroTia/textures/cards/PriroTia_CCCard.png";

	public override string BetaPortraitPath => "res://PriroTia/textures/cards/PriroTia_CCCard.png";

	// display name for the card
	public string effectName() {
		// Unknown or null effect ids fall through to the generic "PriroTia" title rather than
		// failing, so a new effect id still shows a name until a case is added here.
		switch (effect) {
			default:
				return "PriroTia";
			// Matching is on the whole id string. A name is shown only for ids listed exactly
			// here, and any near miss such as "Win" or "win " gets the default title.
			case "win":
				return "Win Fight";
			case "endturn":
				return "End Turn";
			// The spawn ids come in spawn, spawn2 and spawn3 forms, and each id is listed on its
			// own. The title uses only the part after the underscore.
			case "spawn_Nibbit":
				return "Spawn Nibbit";
			case "spawn_TwigSlimeM":
				return "Spawn Twig Slime";
			case "spawn_Inklet":
				return "Spawn Inklet";
			case "spawn_SlitheringStrangler":
				return "Spawn Strangler";
			case "spawn_VineShambler":
				return "Spawn Shambler";
			case "spawn2_BowlbugRock":
				return "Spawn Bowlbug";
			case "spawn2_ThievingHopper":
				return "Spawn Hopper";
			case "spawn2_Myte":
				return "Spawn Myte";
			case "spawn2_TheObscura":
				return "Spawn The Obscura";
			case "spawn2_LouseProgenitor":
				return "Spawn Louse Progenitor";
			case "spawn3_DevotedSculptor":
				return "Spawn Sculptor";
			case "spawn3_ScrollOfBiting":
				return "Spawn Scroll of Biting";
			case "spawn3_FrogKnight":
				return "Spawn Frog Knight";
			case "spawn3_CubexConstruct":
				return "Spawn Cubex Construct";
			case "spawn3_SlimedBerserker":
				return "Spawn Slimed Berserker";
			
			case "energyup":
				return "Gain Energy";
			case "energydown":
				return "Lose Energy";
			case "starsup":
				return "Gain 1 Star";
			case "starsdown":
				return "Lose 1 Star";
			case "orbslotsup":
				return "Gain an Orb Slot";
			case "orbslotsdown":
				return "Lose an Orb Slot";
			case "chdark":
				return "Channel Dark";
			case "chfrost":
				return "Channel Frost";
			case "chglass":
				return "Channel Glass";
			case "chlightning":
				return "Channel Lightning";
			case "chplasma":
				return "Channel Plasma";
			case "evoke":
				return "Evoke Orb";
			case "passive":
				return "Trigger Orb Passives";
			case "odamage":
				return "Damage Osty";
			case "oheal":
				return "Heal Osty";
			case "summon":
				return "Summon Osty";
			
			// The number after the underscore in these ids is repeated in the title, e.g.
			// "golddown_25" shows "Lose 25 Gold". An amount with no case, such as "goldup_50",
			// falls through to the default title.
			case "goldup_10":
				return "Gain 10 Gold";
			case "goldup_25":
				return "Gain 25 Gold";
			case "goldup_100":
				return "Gain 100 Gold";
			case "golddown_10":
				return "Lose 10 Gold";
			case "golddown_25":
				return "Lose 25 Gold";
			case "golddown_100":
				return "Lose 100 Gold";
			case "damage_5":
				return "Damage Player 5";
			case "damage_15":
				return "Damage Player 15";
			case "heal_5":
				return "Heal Player 5";
			case "heal_15":
				return "Heal Player 15";
			case "fullheal":
				return "Full Heal Player";
			// These two ids also carry a number after the underscore, but their titles leave it
			// out.
			case "maxhpup_5":
				return "Increase Player Max HP";
			case "maxhpdown_5":
				return "Decrease Player Max HP";
			case "kill":
				return "Kill Player";
			case "blockup_5":
				return "Give Player 5 Block";
			case "blockup_15":
				return "Give Player 15 Block";
			case "blockdown_5":
				return "Take Player 5 Block";
			case "blockdown_15":
				return "Take Player 15 Block";
			case "strup":
				return "Gain 1 Strength";
			case "strdown":
				return "Lose 1 Strength";
			case "dexup":
				return "Gain 1 Dexterity";
			case "dexdown":
				return "Lose 1 Dexterity";
			case "weakup":
				return "Gain 1 Weak";
			case "weakdown":
				return "Lose 1 Weak";
			case "frailup":
				return "Gain 1 Frail";
			case "fraildown":
				return "Lose 1 Frail";
			case "intanup":
				return "Gain 1 Intangible";
			case "intandown":
				return "Lose 1 Intangible";
			case "vulnup":
				return "Gain 1 Vulnerable";
			case "vulndown":
				return "Lose 1 Vulnerable";
			case "addpow":
				return "Give Random Power";
			case "rempow":
				return "Remove Random Power";

			case "estrup":
				return "Give Random Enemy 1 Strength";
			case "estrdown":
				return "Random Enemy Lose 1 Strength";
			case "edexup":
				return "Give Random Enemy 1 Dexterity";
			case "edexdown":
				return "Random Enemy Lose 1 Dexterity";
			case "eweakup":
				return "Give Random Enemy 1 Weak";
			case "eweakdown":
				return "Random Enemy Lose 1 Weak";
			case "efrailup":
				return "Give Random Enemy 1 Frail";
			case "efraildown":
				return "Random Enemy Lose 1 Frail";
			case "eintanup":
				return "Give Random Enemy 1 Intangible";
			case "eintandown":
				return "Random Enemy Lose 1 Intangible";
			case "evulnup":
				return "Give Random Enemy 1 Vulnerable";
			case "evulndown":
				return "Random Enemy Lose 1 Vulnerable";
			
			// "eaddpow" and "erempow" reuse the same titles as "addpow" and "rempow". The player
			// can't tell from the title alone which side the power change targets.
			case "eaddpow":
				return "Give Random Power";
			case "erempow":
				return "Remove Random Power";
			case "edamage_5":
				return "Damage Random Enemy 5";
			case "edamage_15":
				return "Damage Random Enemy 15";
			case "eheal_5":
				return "Heal Random Enemy 5";
			case "eheal_15":
				return "Heal Random Enemy 15";
			case "efullheal":
				return "Full Heal Random Enemy";
			case "ekill":
				return "Kill Random Enemy";
			case "eblockup_5":
				return "Give Random Enemy 5 Block";
			case "eblockup_15":
				return "Give Random Enemy 15 Block";
			case "eblockdown_5":
				return "Take Random Enemy 5 Block";
			case "eblockdown_15":
				return "Take Random Enemy 15 Block";

			case "crelic":
				return "Give Random Common Relic";
			case "urelic":
				return "Give Random Uncommon Relic";
			case "rrelic":
				return "Give Random Rare Relic";
			case "srelic":
				return "Give Random Shop Relic";
			case "takerelic":
				return "Take Random Relic";
			
			case "draw":
				return "Draw a Card";
			case "discard":
				return "Discard a Card";
			case "exhaust":
				return "Exhaust a Card";
			case "upgrade":
				return "Upgrade a Card";
			case "downgrade":
				return "Downgrade a Card";
			case "costup":
				return "Increase Cost of a Card";
			case "costdown":
				return "Decrease Cost of a Card";
			case "freecard":
				return "Make a Card Free This Turn";
			case "playcard":
				return "Play a Random Card";
			case "attcard":
				return "Add a Random Attack";
			case "skillcard":
				return "Add a Random Skill";
			case "cursecard":
				return "Add a Random Curse";
			case "colorcard":
				return "Add a Random Colorless Card";
			case "powcard":
				return "Add a Random Power";
			case "drawexhaust":
				return "Add an Exhausted Card to Hand";
			
			case "movemap":
				return "Randomly Move Next Map Node";
			case "chestmap":
				return "Place Chest at Next Map Node";
			case "elitemap":
				return "Place Elite at Next Map Node";
			case "shopmap":
				return "Place Shop at Next Map Node";
			case "restmap":
				return "Place Rest Site at Next Map Node";
			case "eventmap":
				return "Place Event at Next Map Node";

			case "givepot":
				return "Give Random Potion";
			case "attpot":
				return "Give Flex Potion";
			case "defpot":
				return "Give Block Potion";
			case "firepot":
				return "Give Fire Potion";
			case "energypot":
				return "Give Energy Potion";
			case "regenpot":
				return "Give Regen Potion";
			case "swiftpot":
				return "Give Swift Potion";
			case "takepot":
				return "Take Random Potion";
			case "potslotup":
				return "Gain a Potion Slot";
			case "potslotdown":
				return "Lose a Potion Slot";

			// The multi and every variants get their own titles here, but OnPlay strips those
			// words before dispatch. For example, "multienergyup" and "everyenergyup" both run as
			// "energyup". Anything that separates them downstream has to come from the other
			// forwarded values, such as players.
			case "multienergyup":
				return "Ally Gains Energy";
			case "everyenergyup":
				return "All Players Gain Energy";
			case "multienergydown":
				return "Ally Loses Energy";
			case "everyenergydown":
				return "All Players Lose Energy";

			case "multistarsup":
				return "Ally Gains 1 Star";
			case "everystarsup":
				return "All Players Gain 1 Star";
			case "multistarsdown":
				return "Ally Loses 1 Star";
			case "everystarsdown":
				return "All Players Lose 1 Star";
			
			case "multigoldup_10":
				return "Ally Gains 10 Gold";
			case "everygoldup_10":
				return "All Players Gain 10 Gold";
			case "multigoldup_25":
				return "Ally Gains 25 Gold";
			case "everygoldup_25":
				return "All Players Gain 25 Gold";
			case "multigoldup_100":
				return "Ally Gains 100 Gold";
			case "everygoldup_100":
				return "All Players Gain 100 Gold";
			case "multigolddown_10":
				return "Ally Loses 10 Gold";
			case "everygolddown_10":
				return "All Players Lose 10 Gold";
			case "multigolddown_25":
				return "Ally Loses 25 Gold";
			case "everygolddown_25":
				return "All Players Lose 25 Gold";
			case "multigolddown_100":
				return "Ally Loses 100 Gold";
			case "everygolddown_100":
				return "All Players Lose 100 Gold";

			case "multidamage_5":
				return "Damage Ally 5";
			case "everydamage_5":
				return "Damage All Players 5";
			case "multidamage_15":
				return "Damage Ally 15";
			case "everydamage_15":
				return "Damage All Players 15";
			case "multiheal_5":
				return "Heal Ally 5";
			case "everyheal_5":
				return "Heal All Players 5";
			case "multiheal_15":
				return "Heal Ally 15";
			case "everyheal_15":
				return "Heal All Players 15";
			case "multifullheal":
				return "Full Heal Ally";
			case "everyfullheal":
				return "Full Heal All Players";
			
			case "multiblockup_5":
				return "Give Ally 5 Block";
			case "everyblockup_5":
				return "Give All Players 5 Block";
			case "multiblockup_15":
				return "Give Ally 15 Block";
			case "everyblockup_15":
				return "Give All Players 15 Block";
			case "multiblockdown_5":
				return "Take Ally 5 Block";
			case "everyblockdown_5":
				return "Take All Players 5 Block";
			case "multiblockdown_15":
				return "Take Ally 15 Block";
			case "everyblockdown_15":
				return "Take All Players 15 Block";

			case "multistrup":
				return "Ally Gains 1 Strength";
			case "everystrup":
				return "All Players Gain 1 Strength";
			case "multistrdown":
				return "Ally Loses 1 Strength";
			case "everystrdown":
				return "All Players Lose 1 Strength";
			case "multidexup":
				return "Ally Gains 1 Dexterity";
			case "everydexup":
				return "All Players Gain 1 Dexterity";
			case "multidexdown":
				return "Ally Loses 1 Dexterity";
			case "everydexdown":
				return "All Players Lose 1 Dexterity";
			case "multiweakup":
				return "Ally Gains 1 Weak";
			case "everyweakup":
				return "All Players Gain 1 Weak";
			case "multiweakdown":
				return "Ally Loses 1 Weak";
			case "everyweakdown":
				return "All Players Lose 1 Weak";
			case "multifrailup":
				return "Ally Gains 1 Frail";
			case "everyfrailup":
				return "All Players Gain 1 Frail";
			case "multifraildown":
				return "Ally Loses 1 Frail";
			case "everyfraildown":
				return "All Players Lose 1 Frail";
			case "multiintanup":
				return "Ally Gains 1 Intangible";
			case "everyintanup":
				return "All Players Gain 1 Intangible";
			case "multiintandown":
				return "Ally Loses 1 Intangible";
			case "everyintandown":
				return "All Players Lose 1 Intangible";
			case "multivulnup":
				return "Ally Gains 1 Vulnerable";
			case "everyvulnup":
				return "All Players Gain 1 Vulnerable";
			case "multivulndown":
				return "Ally Loses 1 Vulnerable";
			case "everyvulndown":
				return "All Players Lose 1 Vulnerable";
			
			case "multidraw":
				return "Ally Draws a Card";
			case "everydraw":
				return "All Players Draw a Card";
			case "multidiscard":
				return "Ally Discards a Card";
			case "everydiscard":
				return "All Players Discard a Card";

			case "multigivepot":
				return "Give Ally Random Potion";
			case "everygivepot":
				return "Give All Players Random Potion";
		}
	}

	// main card function
	protected override Task OnPlay(PlayerChoiceContext choiceContext, CardPlay cardPlay)
	{
		// These logs record the raw effect id, before "multi" or "every" are removed, so a logged
		// id may differ from the id the controller receives.
		GD.Print("[PriroTia] Recieved Effect Card with effect - " + effect);
		GD.Print("[PriroTia] Effect Player List - " + String.Join(" ", players));
		
		// A local copy is edited, so the effect field itself keeps the prefixed id and effectName
		// still finds its multi and every titles after play.
		string c = effect;
		// Replace removes every occurrence anywhere in the string, not only at the start.
		// "multiblockdown_15" becomes "blockdown_15", and "everyheal_5" becomes "heal_5" on the
		// next line. No listed id contains either word anywhere else.
		c = c.Replace("multi", "");
		c = c.Replace("every", "");
		
		// The task comes straight from the controller, so the card's play finishes only when the
		// command's work does. The arguments are the same as in CCGameAction.ExecuteAction,
		// including the fixed -1.
		return CCController.instance.ExecuteCommand(c, -1, rng, choice, players, viewer);
	}

	/// <summary>
	/// Setting this to false keeps the card out of cards produced by modifiers, so it enters play
	/// only by being added directly.
	/// </summary>
	public override bool CanBeGeneratedByModifiers => false;

	/// <summary>
	/// Makes the card glow red in hand.
	/// </summary>
	protected override bool ShouldGlowRedInternal => true;

	/// <summary>
	/// A maximum upgrade level of 0 means the card cannot be upgraded.
	/// </summary>
	public override int MaxUpgradeLevel => 0;

	/// <summary>
	/// A new list is built on each read and holds only Exhaust, so once played the card is removed
	/// rather than cycling back through the deck.
	/// </summary>
	public override IEnumerable<CardKeyword> CanonicalKeywords => new List<CardKeyword> {CardKeyword.Exhaust};

	/// <summary>
	/// Must be true for the card to take part in the end-of-turn hook below. Without it, the
	/// override below does nothing, and an unplayed card would simply stay in hand.
	/// </summary>
	public override bool HasTurnEndInHandEffect => true;
	
	// plays the card automatically if it is still in hand at the end of the turn
    protected override async Task OnTurnEndInHand(PlayerChoiceContext choiceContext)
    {
        // Auto-playing sends the card through OnPlay as usual. This means an effect left in hand
        // still fires at turn end.
        await CardCmd.AutoPlay(choiceContext, this, null, AutoPlayType.Default);
    }

    // while this card is in hand, other cards can only be played automatically
    public override bool ShouldPlay(CardModel card, AutoPlayType autoPlayType)
    {
        // If the card is in no pile, Pile is null and the comparison is false, so the hand rule
        // below does not apply.
        bool isInHand = Pile?.Type == PileType.Hand;
        // The result is false in just one case: this card is in hand, the card asked about is not
        // a CCCard, and the play is manual (AutoPlayType.None). With another card in hand and
        // AutoPlayType.Default, it returns true. Two CCCards in hand do not block each other.
        return !(isInHand && !(card is CCCard)) || autoPlayType != AutoPlayType.None;
    }
}
