using System.Reflection;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;

namespace PriroTia;

/// <summary>
/// The game calls Initialize once the mod is loaded: it applies the patches and starts the
/// controller.
/// </summary>
[ModInitializer(nameof(Initialize))]
public class PriroTiaMod
{
    public static void Initialize()
    {
        new Harmony("PriroTia").PatchAll(Assembly.GetExecutingAssembly());
        ((SceneTree)Engine.GetMainLoop()).Root.AddChild(new CCController());
        GD.Print("[PriroTia] Loaded");
    }
}

/// <summary>
/// A CCCard is titled with the name of its effect.
/// </summary>
[HarmonyPatch(typeof(CardModel), nameof(CardModel.Title), MethodType.Getter)]
public static class CCCardTitlePatch
{
    public static void Postfix(CardModel __instance, ref string __result)
    {
        if (__instance is CCCard card) __result = card.effectName();
    }
}
