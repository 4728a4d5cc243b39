/*
 * Spawns one extra Ghost Hauler on the truck deck on mission levels, when both the Elephant Cart
 * and Elephant truck add-ons are loaded. The owner calls Tick repeatedly. It resets on each new
 * LevelGenerator, then polls every 0.25 s to find the cart and tractor and probe for free deck
 * space, giving up after a deadline. The vehicle is spawned with a tag in its Photon instantiation
 * data, so the ItemVehicle.Awake postfix on each client marks it with TruckGhost and fills its
 * battery. A prefix on StatsManager.ItemFetchName skips the original method for items marked this
 * way.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using UnityEngine;

namespace PrilaRex;

sealed class GhostParking
{
    /// <summary>
    /// Sent as the only instantiation datum; OnRoomVehicle requires exactly one element equal to
    /// it.
    /// </summary>
    const string Tag = "lorvinia.ghosthauler.truck.v1";
    /// <summary>
    /// Sideways offsets in metres, centre first and then alternating sides. Every distance is tried
    /// at one offset before moving to the next offset.
    /// </summary>
    static readonly float[] Offsets = [0f, .4f, -.4f, .8f, -.8f];
    /// <summary>
    /// Distances along the rig's forward axis from the cart's position, nearest first.
    /// </summary>
    static readonly float[] Distances = [3.45f, 3.9f, 4.5f, 5.25f];
    readonly Type cartType, rigType;
    readonly ManualLogSource log;
    readonly Item item;
    LevelGenerator current;
    bool finished;
    float nextCheck, deadline;
    Transform rig;
    Vector3 cartSlot;

    GhostParking(Type cart, Type rig, ManualLogSource log, Item item)
    {
        cartType = cart;
        rigType = rig;
        this.log = log;
        this.item = item;
    }

    static Type OptionalType(string guid, string name)
    {
        // Returns null when the plugin is not loaded, has no instance, or lacks the type, because
        // GetType is called with throwOnError false.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo plugin) ||
            !plugin.Instance)
            return null;
        return plugin.Instance.GetType().Assembly.GetType(name, false);
    }

    internal static GhostParking Install(Harmony hooks, ManualLogSource log, Item item, bool enabled)
    {
        // The patches are installed even when disabled, so tagged vehicles spawned by another
        // client are still prepared here.
        hooks.Patch(AccessTools.Method(typeof(ItemVehicle), "Awake"),
            postfix: new HarmonyMethod(typeof(GhostParking), nameof(OnRoomVehicle)));
        hooks.Patch(AccessTools.Method(typeof(StatsManager), nameof(StatsManager.ItemFetchName)),
            prefix: new HarmonyMethod(typeof(GhostParking), nameof(IsPersistent)));
        if (!enabled) return null;
        Type cart = OptionalType("lorvinia.elephantcart", "LorviniaElephantCart.ElephantCart");
        Type rig = OptionalType("lorvinia.elephanttruck", "LorviniaElephant.ElephantRig");
        // Returns null unless both add-on types resolve.
        if (cart == null || rig == null) return null;
        log.LogInfo("Elephant Cart detected. Truck Ghost enabled for missions.");
        return new GhostParking(cart, rig, log, item);
    }

    /// <summary>
    /// Returning false skips the original ItemFetchName for TruckGhost items. Null attributes
    /// always run the original.
    /// </summary>
    static bool IsPersistent(ItemAttributes __1) => !__1 || !__1.GetComponent<TruckGhost>();

    static void OnRoomVehicle(ItemVehicle __instance)
    {
        PhotonView view = __instance.GetComponent<PhotonView>();
        object[] data = view ? view.InstantiationData : null;
        if (data is { Length: 1 } && Tag.Equals(data[0]))
            Prepare(__instance.gameObject);
    }

    static void Prepare(GameObject obj)
    {
        // Runs on a spawn both from the Awake postfix and from Tick's direct call, so the
        // component check keeps the setup from running twice.
        if (obj.GetComponent<TruckGhost>()) return;
        obj.AddComponent<TruckGhost>();
        ItemBattery battery = obj.GetComponent<ItemBattery>();
        if (battery) battery.batteryLife = 100f;
        ItemVolume volume = obj.GetComponentInChildren<ItemVolume>();
        // Moves the item volume to the vehicle's root position.
        if (volume) volume.transform.position = obj.transform.position;
    }

    internal void Tick()
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (!level || !level.Generated) return;
        float now = Time.unscaledTime;
        // On a new level, all search state resets and there are 20 s to find the cart and tractor.
        if (current != level)
        {
            current = level;
            finished = false;
            rig = null;
            nextCheck = now;
            deadline = now + 20f;
        }
        if (finished || now < nextCheck) return;
        nextCheck = now + .25f;
        try
        {
            // Work for this level ends on non-master clients, outside levels, or at the deadline.
            // The warning appears only if the rig was found, meaning the deck search timed out.
            if (SemiFunc.IsNotMasterClient() || !SemiFunc.RunIsLevel() || now >= deadline)
            {
                if (rig && now >= deadline)
                    log.LogWarning("No clear deck behind the Elephant Cart. Skipping the extra Ghost this level.");
                finished = true;
                return;
            }
            if (!rig)
            {
                Component cart = UnityEngine.Object.FindFirstObjectByType(cartType) as Component;
                if (!cart) return;
                Component tractor = UnityEngine.Object.FindFirstObjectByType(rigType) as Component;
                if (!tractor) return;
                cartSlot = tractor.transform.InverseTransformPoint(cart.transform.position);
                // The cart must sit within 4 m sideways and between 4 and 14 m behind the tractor
                // in the tractor's local space. A slot of (0.5, y, −9) passes; (0, y, −2) is
                // rejected and retried at the next check.
                if (Mathf.Abs(cartSlot.x) > 4f || cartSlot.z is < -14f or > -4f) return;
                rig = tractor.transform;
                // Once the rig is found, the deck search gets its own 10 s.
                deadline = now + 10f;
            }

            if (!FindSpace(rig, cartSlot, out Vector3 position, out Quaternion rotation)) return;
            // Marked finished before the spawn, so an existing TruckGhost also ends this level's
            // work and only one is ever parked.
            finished = true;
            if (UnityEngine.Object.FindFirstObjectByType<TruckGhost>()) return;
            // In multiplayer it is spawned as a PUN room object, which belongs to the room rather
            // than the master client.
            GameObject obj = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, rotation, 0,
                    new object[] { Tag })
                : UnityEngine.Object.Instantiate(item.prefab.Prefab, position, rotation);
            if (!obj) throw new InvalidOperationException("Unable to instantiate the truck Ghost.");
            Prepare(obj);
            log.LogInfo("Parked one mission Ghost Hauler behind the Elephant Cart at " +
                rig.InverseTransformPoint(position) + ".");
        }
        catch (Exception error)
        {
            finished = true;
            log.LogError("Skipping truck Ghost for this level. " + error);
        }
    }

    static bool FindSpace(Transform deck, Vector3 slot, out Vector3 position, out Quaternion rotation)
    {
        // Syncs transforms so the raycasts see the truck's current pose. The Ghost is rotated to
        // face opposite the deck's forward axis. Probing starts at the cart's local x and z at a
        // fixed deck height.
        Physics.SyncTransforms();
        rotation = Quaternion.LookRotation(-deck.forward, Vector3.up);
        Vector3 origin = deck.TransformPoint(slot.x, 2.057425f, slot.z);
        foreach (float offset in Offsets)
        foreach (float distance in Distances)
        {
            Vector3 probe = origin + deck.forward * distance + deck.right * offset;
            // A ray from 0.32 m above the probe, 0.5 m long, must hit a near-level surface (normal
            // y ≥ 0.98) inside the deck's hierarchy.
            if (!Physics.Raycast(probe + Vector3.up * .32f, Vector3.down, out RaycastHit hit, .5f,
                    ~0, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < .98f || !hit.transform.IsChildOf(deck))
                continue;
            // The box is centred 0.82 m above the hit, with half extents 1.04 × 0.75 × 1.68, and
            // must overlap no collider; the vehicle is then placed 0.26 m above the hit.
            if (!Physics.CheckBox(hit.point + Vector3.up * .82f, new Vector3(1.04f, .75f, 1.68f),
                    rotation, ~0, QueryTriggerInteraction.Ignore))
            {
                position = hit.point + Vector3.up * .26f;
                return true;
            }
        }
        position = Vector3.zero;
        return false;
    }
}

// Marks this Ghost Hauler as a mission truck Ghost.
sealed class TruckGhost : MonoBehaviour { }
