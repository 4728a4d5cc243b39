/*
 * Keeps the Ghost Hauler's shop price at the stock Hauler's price plus Premium. Configure gives
 * the Ghost its own copy of the stock Value asset. BeginShop runs before the shop gathers items
 * and shifts that copy's roll range up by Premium, converted through the shop's value multiplier.
 * Rolls are still random, so the GetValue postfix pairs a stock shop instance with a Ghost shop
 * instance as they roll. On the master or in singleplayer it then sets the Ghost's price to the
 * stock price plus Premium and sends it to other clients by RPC.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace PrilaRex;

static class GhostPrice
{
    static readonly FieldInfo Price = AccessTools.Field(typeof(ItemAttributes), "value");
    static readonly FieldInfo Multiplier = AccessTools.Field(typeof(ShopManager), "itemValueMultiplier");
    const float CreditsPerUnit = 1000f;
    internal const int Premium = 10;
    static Item stock;
    static Item ghost;
    static ItemAttributes pending;

    internal static void Install(Harmony hooks)
    {
        if (Price == null || Multiplier == null)
            throw new MissingFieldException("Hauler shop price fields unavailable.");
        hooks.Patch(AccessTools.Method(typeof(ShopManager), "GetAllItemsFromStatsManager"),
            prefix: new HarmonyMethod(typeof(GhostPrice), nameof(BeginShop)));
        hooks.Patch(AccessTools.Method(typeof(ItemAttributes), "GetValue"),
            postfix: new HarmonyMethod(typeof(GhostPrice), nameof(OnPriceRolled)));
    }

    internal static Value Configure(Item original, Item variant)
    {
        if (!original || !original.value || !variant || original == variant)
            throw new ArgumentException("Expected a separate Ghost and a priced stock Hauler.");
        stock = original;
        ghost = variant;
        // Copies the asset so widening the Ghost's range leaves the stock asset untouched.
        ghost.value = UnityEngine.Object.Instantiate(stock.value);
        ghost.value.name = "Value Ghost Hauler";
        // Applies the range at once; without a ShopManager the multiplier falls back to 4.
        BeginShop(ShopManager.instance);
        return ghost.value;
    }

    // Runs before ShopManager gathers the shop items.
    static void BeginShop(ShopManager __instance)
    {
        pending = null;
        if (!stock || !ghost || !stock.value || !ghost.value) return;
        float multiplier = __instance ? (float)Multiplier.GetValue(__instance) : 4f;
        // A zero or negative multiplier also falls back to 4.
        if (multiplier <= 0f) multiplier = 4f;
        // With multiplier 4, the shift is 1000 × 10 / 4 = 2500, added to both the minimum and the
        // maximum.
        float shift = CreditsPerUnit * Premium / multiplier;
        ghost.value.valueMin = stock.value.valueMin + shift;
        ghost.value.valueMax = stock.value.valueMax + shift;
    }

    // Pairs a rolled stock price with a rolled Ghost price and keeps the Ghost
    // at the stock price plus the Premium.
    static void OnPriceRolled(ItemAttributes __instance, bool ___shopItem)
    {
        if (!___shopItem || !stock || !ghost ||
            (__instance.item != stock && __instance.item != ghost) ||
            !SemiFunc.IsMasterClientOrSingleplayer())
            return;

        // Starts a new pair when nothing is pending, when the same kind rolls twice (the later one
        // replaces the earlier), or when the scenes differ.
        if (!pending || pending.item == __instance.item || pending.gameObject.scene != __instance.gameObject.scene)
        {
            pending = __instance;
            return;
        }
        ItemAttributes stockInstance = __instance.item == stock ? __instance : pending;
        ItemAttributes ghostInstance = __instance.item == ghost ? __instance : pending;
        pending = null;
        // A stock roll of 27 sets the Ghost to 37; if it is already 37, nothing is sent.
        int target = (int)Price.GetValue(stockInstance) + Premium;
        if ((int)Price.GetValue(ghostInstance) == target) return;
        Price.SetValue(ghostInstance, target);
        // Other clients are sent the price only in multiplayer and only when the Ghost has a valid
        // view ID.
        if (!GameManager.Multiplayer()) return;
        var view = ghostInstance.GetComponent<Photon.Pun.PhotonView>();
        if (view && view.ViewID != 0)
            view.RPC("GetValueRPC", Photon.Pun.RpcTarget.Others, target);
    }
}
