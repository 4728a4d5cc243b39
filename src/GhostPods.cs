/*
 * Drives a hauler's two front gun pods. Each frame Tick rescans for the nearest visible living
 * enemy, turns both pods with the steering or toward that target, and passes the lock state to
 * GhostControls, which calls Fire. Fire resolves shots only on the host or in single player: it
 * alternates pods, traces one ray, hurts the enemy hit and spends one of forty charge units.
 * Charge is kept in run stats under a key built from the item's instance name, refilled through
 * Harmony postfixes on ChargingStation, and mirrored to other clients by a networked event. A
 * static table from each hauler's ItemBattery to its pods lets those static hooks find the right
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace PrilaRex;

internal sealed class GhostPods : IDisposable
{
    /// <summary>
    /// Range of targeting and of unlocked shots; CanSee compares squared distance against 24 * 24 =
    /// 576.
    /// </summary>
    private const float Reach = 24f;
    /// <summary>
    /// Largest angle in degrees a pod may turn from straight ahead, used for steering follow, the
    /// aim clamp and each pod's line-of-sight check.
    /// </summary>
    private const float TurnLimit = 42f;

    internal const int Bars = 10;
    internal const int PerBar = 4;
    /// <summary>
    /// Ten bars of four give 40 shots; ReceiveCharge counts one shot as 2.5 percent of station
    /// charge, so a full refill costs 100 percent.
    /// </summary>
    internal const int Capacity = Bars * PerBar;

    private const string SavePrefix = "lorvinia.ghosthauler.plasma/";
    private static readonly FieldInfo Dead = AccessTools.Field(typeof(EnemyHealth), "dead");
    private static readonly FieldInfo Dying = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
    private static readonly FieldInfo InstanceName = AccessTools.Field(typeof(ItemAttributes), "instanceName");
    /// <summary>
    /// Maps each hauler's ItemBattery to its pods so the static station patches and the network
    /// handler can reach per-hauler charge; entries are added in RegisterPower and removed in
    /// Dispose.
    /// </summary>
    private static readonly Dictionary<ItemBattery, GhostPods> Batteries = new();

    private readonly ItemVehicle vehicle;
    private readonly Transform frame;
    private readonly Transform right;
    private readonly Transform left;
    private readonly Quaternion neutral;
    private readonly GhostControls controls;
    /// <summary>
    /// Reusable ray buffer; Trace falls back to an allocating cast when all 24 slots fill.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[24];
    private readonly int mask;
    private Enemy target;
    private float nextScan;
    /// <summary>
    /// Total shots fired, used to alternate pods and to discard network updates that are older than
    /// the local state.
    /// </summary>
    private int shots;
    private int charge = Capacity;
    private GhostPulse effects;
    private static NetworkedEvent power;
    private ItemBattery battery;
    private ItemAttributes attributes;
    private PhotonView view;
    private string saveKey;
    /// <summary>
    /// Set when the vehicle carries a TruckGhost component; such a hauler never gets a save key, so
    /// its charge is not stored.
    /// </summary>
    private bool loaner;
    /// <summary>
    /// Fraction of a shot accumulated from station charging that has not yet become a whole shot.
    /// </summary>
    private float partialUnit;
    /// <summary>
    /// Time of the next periodic charge broadcast; Broadcast pushes it four seconds ahead, and zero
    /// forces one on the next UpdatePower.
    /// </summary>
    private float nextSync;

    internal GhostPods(ItemVehicle vehicle, Transform right, Transform left)
    {
        // The pods' shared parent becomes the aiming frame, and the steering rotation at
        // construction is taken as straight ahead.
        if (!right || !left || !vehicle.steeringTransform)
            throw new InvalidOperationException("Missing front pods or steering transform.");
        this.vehicle = vehicle;
        this.right = right;
        this.left = left;
        frame = right.parent;
        neutral = vehicle.steeringTransform.localRotation;
        mask = SemiFunc.LayerMaskGetShouldHits();
        controls = new GhostControls(vehicle, Fire, () => charge);
        RegisterPower();
    }

    internal void Tick(bool enabled)
    {
        UpdatePower();
        // Clearing the target and zeroing the scan time makes the next enabled tick scan at once;
        // otherwise scanning is throttled to about fifteen times per second.
        if (!enabled || !controls.Ready)
        {
            target = null;
            nextScan = 0f;
        }
        else if (Time.time >= nextScan)
        {
            SelectTarget();
            nextScan = Time.time + 0.065f;
        }
        controls.Tick(enabled, target);
        if (effects != null) effects.Tick(enabled);
        if (!enabled) return;

        // Steering is measured against its rest rotation; DeltaAngle maps a yaw of 350 degrees to
        // -10, and a yaw of 60 is clamped to 42.
        Quaternion steering = Quaternion.Inverse(neutral)
            * vehicle.steeringTransform.localRotation;
        float turn = Mathf.Clamp(Mathf.DeltaAngle(0f,
            steering.eulerAngles.y), -TurnLimit, TurnLimit);
        Quaternion delta = Quaternion.AngleAxis(turn, Vector3.up);

        Aim(right, delta);
        Aim(left, delta);
    }

    /// <summary>
    /// Without a target, or with a target behind the frame, the pod follows the steering angle;
    /// otherwise it aims at the target's centre, capped at TurnLimit from straight ahead, turning
    /// toward it at 340 degrees per second.
    /// </summary>
    private void Aim(Transform pod, Quaternion steering)
    {
        Quaternion desired = steering;
        if (target && target.CenterTransform)
        {
            Vector3 local = frame.InverseTransformDirection(
                target.CenterTransform.position - pod.position);
            if (local.z > 0f)
                desired = Quaternion.RotateTowards(
                    Quaternion.identity, Quaternion.LookRotation(local),
                    TurnLimit);
        }
        pod.localRotation = Quaternion.RotateTowards(
            pod.localRotation, desired, 340f * Time.deltaTime);
    }

    private static bool Alive(Enemy enemy)
    {
        // Spawning and despawning enemies are never treated as alive.
        if (!enemy || !enemy.isActiveAndEnabled
            || !enemy.CenterTransform || enemy.CurrentState == EnemyState.Despawn
            || enemy.CurrentState == EnemyState.Spawn) return false;
        EnemyHealth health = enemy.GetComponent<EnemyHealth>();
        // Dead and Dying are read by reflection from EnemyHealth; either flag set, or a missing or
        // disabled health component, counts as not alive.
        return health && health.isActiveAndEnabled
            && !(bool)Dead.GetValue(health)
            && !(bool)Dying.GetValue(health);
    }

    // The turret keeps its current target while it stays visible, and only
    // then acquires the nearest other living enemy.
    private void SelectTarget()
    {
        if (CanSee(target)) return;
        target = null;
        EnemyDirector director = EnemyDirector.instance;
        if (!director || director.enemiesSpawned == null) return;

        float best = float.PositiveInfinity;
        foreach (EnemyParent parent in director.enemiesSpawned)
        {
            // Enemies whose parent or enable object is inactive are skipped; the closest by
            // squared distance from the frame wins.
            if (!parent || !parent.gameObject.activeInHierarchy
                || (parent.EnableObject && !parent.EnableObject.activeInHierarchy))
                continue;
            Enemy enemy = parent.GetComponentInChildren<Enemy>();
            if (!CanSee(enemy)) continue;
            float distance = (enemy.CenterTransform.position
                - frame.position).sqrMagnitude;
            if (distance < best) { best = distance; target = enemy; }
        }
    }

    // Limited forward cone with line of sight from either pod.
    private bool CanSee(Enemy enemy)
    {
        if (!Alive(enemy)) return false;
        Vector3 point = enemy.CenterTransform.position;
        // Distances are measured from the midpoint between the pods. The target must be at least
        // 0.36 ahead along forward, within Reach, and along / distance must be at least 0.819152;
        // a point 10 away but only 8 ahead gives 0.8 and is rejected.
        Vector3 offset = point - (right.position + left.position) * 0.5f;
        float distance = offset.magnitude;
        float along = Vector3.Dot(offset, frame.forward);
        if (along < 0.36f || offset.sqrMagnitude > Reach * Reach
            || along < 0.819152f * distance) return false;
        return Clear(right, point, enemy) || Clear(left, point, enemy);
    }

    /// <summary>
    /// A pod sees the point only if its own direction to it is within TurnLimit of forward and the
    /// ray either hits nothing before the point or first hits a collider of that enemy.
    /// </summary>
    private bool Clear(Transform pod, Vector3 point, Enemy enemy)
    {
        Vector3 direction = point - pod.position;
        if (Vector3.Angle(frame.forward, direction) > TurnLimit) return false;
        return !Trace(pod.position, direction.normalized, direction.magnitude,
            out RaycastHit hit)
            || Actor(hit.collider) == enemy;
    }

    /// <summary>
    /// Prefers the enemy referenced by an EnemyRigidbody above the collider, otherwise any Enemy
    /// among its parents; may return null.
    /// </summary>
    private static Enemy Actor(Collider surface)
    {
        EnemyRigidbody body = surface.GetComponentInParent<EnemyRigidbody>();
        return body && body.enemy
            ? body.enemy
            : surface.GetComponentInParent<Enemy>();
    }

    private bool Trace(Vector3 origin, Vector3 direction, float distance,
        out RaycastHit nearest)
    {
        RaycastHit[] found = hits;
        int count = Physics.RaycastNonAlloc(origin, direction, found, distance,
            mask, QueryTriggerInteraction.Ignore);
        // RaycastNonAlloc results are unordered and cut off at the buffer size, so a full buffer
        // may have dropped the nearest hit; RaycastAll then returns every hit.
        if (count == found.Length)
        {
            found = Physics.RaycastAll(origin, direction, distance, mask,
                QueryTriggerInteraction.Ignore);
            count = found.Length;
        }

        nearest = default;
        float best = float.PositiveInfinity;
        for (int i = 0; i < count; ++i)
        {
            RaycastHit hit = found[i];
            // Hits on the hauler's own colliders are ignored so the pods never block themselves;
            // the result is true only if some other hit was found.
            if (hit.distance < best
                && !hit.collider.transform.IsChildOf(vehicle.transform))
            {
                nearest = hit;
                best = hit.distance;
            }
        }
        return nearest.collider;
    }

    private static bool HeavyName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Spaces, hyphens and underscores are stripped and case is lowered, so Ghost-Face and
        // ghost_face both become ghostface.
        string key = name.Replace(" ", "").Replace("-", "").Replace("_", "")
            .ToLowerInvariant();
        return key.Contains("ghostface") || key.Contains("scarecrow")
            || key.Contains("huntsman") || key.Contains("huntsmen")
            || key.Contains("clown");
    }

    // Ordinary enemies take two shots; the top difficulty tier and the named
    // heavyweights take four.
    private static int Damage(EnemyHealth health)
    {
        // Without an EnemyParent, a health value of 200 or more counts as heavy. Damage is the
        // health value divided by the step count, rounded up, at least 1: health 100 ordinary
        // gives 50, health 300 heavy gives 75.
        EnemyParent parent = health.GetComponentInParent<EnemyParent>(true);
        bool heavy = parent
            ? parent.difficulty == EnemyParent.Difficulty.Difficulty3
                || HeavyName(parent.enemyName) || HeavyName(parent.name)
            : health.health >= 200;
        int steps = heavy ? 4 : 2;
        return Mathf.Max(1,
            Mathf.CeilToInt((float)health.health / steps));
    }

    private void Fire()
    {
        // Clients never spend charge here; they learn of shots through Broadcast.
        if (!frame || !frame.gameObject.activeInHierarchy
            || !SemiFunc.IsMasterClientOrSingleplayer() || charge <= 0) return;
        // Rescanning right before the shot keeps the target current even when the throttled scan
        // has not run.
        SelectTarget();
        // An even shot count fires the left pod and odd the right; ReceivePower tests the count
        // after increment, so odd there also means left.
        Transform pod = (shots & 1) == 0 ? left : right;
        Enemy enemy = Cast(pod, out Vector3 end, out bool contact);
        shots++;
        charge--;
        SaveCharge();
        // Charge is saved and broadcast before effects play and damage follows; the investigate
        // call runs whether or not an enemy was hit.
        Broadcast(true, end, contact);
        PlayShot(pod, end, contact);

        if (EnemyDirector.instance)
            EnemyDirector.instance.SetInvestigate(frame.position, 15f, false);
        // The enemy may be whatever the ray hit rather than the target, or null on a miss.
        if (!Alive(enemy)) return;
        EnemyHealth health = enemy.GetComponent<EnemyHealth>();
        health.Hurt(Damage(health), pod.forward);
    }

    private void PlayShot(Transform pod, Vector3 end, bool contact)
    {
        effects ??= new GhostPulse(frame);
        effects.Play(pod, end, contact);
    }

    // Points the pod at a clear target, then traces one straight ray along it.
    private Enemy Cast(Transform pod, out Vector3 end, out bool contact)
    {
        // Locked only if the target is still clear from this pod. A locked pod is snapped in world
        // space to face the target, overriding Aim's gradual turn, and the ray is shortened to the
        // target distance.
        bool locked = target
            && Clear(pod, target.CenterTransform.position, target);
        float distance = Reach;
        if (locked)
        {
            Vector3 toTarget = target.CenterTransform.position - pod.position;
            pod.rotation = Quaternion.LookRotation(toTarget, frame.up);
            distance = toTarget.magnitude;
        }
        if (Trace(pod.position, pod.forward, distance, out RaycastHit hit))
        {
            contact = true;
            end = hit.point;
            return Actor(hit.collider);
        }
        // When nothing blocks the shortened ray the target counts as hit; an unlocked miss ends at
        // Reach with no contact.
        contact = locked;
        end = pod.position + pod.forward * distance;
        return locked ? target : null;
    }

    public void Dispose()
    {
        UnregisterPower();
        controls.Dispose();
        if (effects != null) effects.Dispose();
    }

    internal static void InstallPower(Harmony hooks)
    {
        // A hauler whose gun is not full is added to a station's charging list.
        hooks.Patch(AccessTools.Method(typeof(ChargingStation), "UpdateItemsInRange"),
            postfix: new HarmonyMethod(typeof(GhostPods), nameof(ScanFullVehicles)));
        // Transfer only the host's measured station progress, never replaying cell drain locally.
        hooks.Patch(AccessTools.Method(typeof(ChargingStation), "ChargeItems"),
            postfix: new HarmonyMethod(typeof(GhostPods), nameof(ChargeGuns)));
        hooks.Patch(AccessTools.Method(typeof(StatsManager), "ItemRemove"),
            postfix: new HarmonyMethod(typeof(GhostPods), nameof(ForgetCharge)));
        // The networked event is created once and shared by all haulers.
        power ??= new NetworkedEvent("lorvinia.ghosthauler.plasma", ReceivePower);
    }

    private void RegisterPower()
    {
        battery = vehicle.GetComponent<ItemBattery>();
        attributes = vehicle.GetComponent<ItemAttributes>();
        loaner = vehicle.GetComponent<TruckGhost>();
        view = vehicle.GetComponent<PhotonView>();
        if (battery) Batteries[battery] = this;
    }

    private void UnregisterPower()
    {
        // ReferenceEquals is used instead of Unity's null test so a battery already destroyed is
        // still removed from the table.
        if (!ReferenceEquals(battery, null)) Batteries.Remove(battery);
    }

    // Run identity is exposed on the instantiated item, so the save key is taken from it here.
    private void UpdatePower()
    {
        if (!vehicle || !vehicle.gameObject.activeInHierarchy
            || !GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        StatsManager stats = StatsManager.instance;
        // The save key is resolved once, outside shops and the arena, after the instance name
        // appears in StatsManager.item; a stored value is clamped to 0..40, and resetting nextSync
        // broadcasts the restored charge at once.
        if (saveKey == null && !loaner && attributes && stats
            && !SemiFunc.RunIsShop() && !SemiFunc.RunIsArena())
        {
            string instance = (string)InstanceName.GetValue(attributes);
            if (!string.IsNullOrEmpty(instance) && stats.item.ContainsKey(instance))
            {
                saveKey = SavePrefix + instance;
                if (stats.runStats.TryGetValue(saveKey, out int saved))
                    charge = Mathf.Clamp(saved, 0, Capacity);
                nextSync = 0f;
            }
        }
        // In multiplayer the current state is resent every four seconds even without shots or
        // charging.
        if (Time.time >= nextSync && SemiFunc.IsMultiplayer())
            Broadcast(false, Vector3.zero, false);
    }

    private void SaveCharge()
    {
        StatsManager stats = StatsManager.instance;
        if (saveKey == null || !stats) return;
        // A full charge is stored as an absent key, so a hauler without saved data starts full.
        if (charge == Capacity) stats.runStats.Remove(saveKey);
        else stats.runStats[saveKey] = charge;
    }

    private static void ForgetCharge(StatsManager __instance, string __0)
    {
        // __0 is the removed item's name; its saved charge is dropped only if the item is actually
        // gone from StatsManager.item.
        if (!string.IsNullOrEmpty(__0) && !__instance.item.ContainsKey(__0))
            __instance.runStats.Remove(SavePrefix + __0);
    }

    // Overlap the station's charge area only when some registered hauler still needs charge
    // and is not already queued.
    private static void ScanFullVehicles(Transform ___chargeArea,
        float ___chargeAreaCheckTimer, List<ItemBattery> ___itemsCharging)
    {
        // Runs only on calls where the check timer reads zero and some hauler is registered.
        if (!___chargeArea || ___chargeAreaCheckTimer != 0f || Batteries.Count == 0)
            return;
        bool needs = false;
        foreach (var entry in Batteries)
            if (entry.Key && entry.Value.charge < Capacity
                && !___itemsCharging.Contains(entry.Key)) { needs = true; break; }
        if (!needs) return;
        // The box uses half the area's world scale as half extents; each registered battery found
        // inside that is not full and not yet listed is appended.
        foreach (Collider surface in Physics.OverlapBox(___chargeArea.position,
            ___chargeArea.lossyScale * 0.5f, ___chargeArea.rotation,
            SemiFunc.LayerMaskGetPhysGrabObject()))
        {
            ItemBattery battery = surface.GetComponentInParent<ItemBattery>();
            if (battery && Batteries.TryGetValue(battery, out GhostPods pods)
                && pods.charge < Capacity && !___itemsCharging.Contains(battery))
                ___itemsCharging.Add(battery);
        }
    }

    // Hauler guns draw from the host's station reservoir at up to twenty percent per second.
    private static void ChargeGuns(List<ItemBattery> ___itemsCharging,
        ref float ___chargeFloat, float ___batteryChargeCost,
        ref int ___chargeTotal, ref float __result)
    {
        // Each listed hauler gets at most 20 * deltaTime percent, further limited by what the
        // reservoir can pay: with cost 0.5 and chargeFloat 0.05 the cap is 0.1. The accepted
        // percent times cost is subtracted, chargeTotal is rebuilt as 0..100, and the percent is
        // added to the result.
        if (Batteries.Count == 0 || ___batteryChargeCost <= 0f
            || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (ItemBattery entry in ___itemsCharging)
        {
            if (!entry || !Batteries.TryGetValue(entry, out GhostPods pods)
                || pods.charge >= Capacity || ___chargeFloat <= 0f) continue;
            float percent = pods.ReceiveCharge(
                Mathf.Min(20f * Time.deltaTime, ___chargeFloat / ___batteryChargeCost));
            if (percent <= 0f) continue;
            ___chargeFloat = Mathf.Max(0f, ___chargeFloat - percent * ___batteryChargeCost);
            ___chargeTotal = Mathf.Clamp((int)(___chargeFloat * 100f), 0, 100);
            __result += percent;
        }
    }

    private float ReceiveCharge(float percent)
    {
        // Acceptance is capped by the room left including the fraction held: with charge 39 and
        // partialUnit 0.5, at most 1.25 percent is taken, adding 0.5 unit and yielding one whole
        // shot.
        float accepted = Mathf.Min(percent, (Capacity - charge - partialUnit) * 2.5f);
        partialUnit += accepted / 2.5f;
        // The small epsilon lets accumulated float error such as 0.99999 still count as a whole
        // unit; reaching full clears the remainder.
        int increment = Mathf.Min(Capacity - charge, Mathf.FloorToInt(partialUnit + 0.0001f));
        if (increment > 0)
        {
            charge += increment;
            partialUnit = charge >= Capacity ? 0f : Mathf.Max(0f, partialUnit - increment);
            SaveCharge();
            Broadcast(false, Vector3.zero, false);
        }
        return accepted;
    }

    private void Broadcast(bool fired, Vector3 end, bool contact)
    {
        // Shot messages carry view ID, charge, shot count, end point and contact; sync messages
        // carry only the first three.
        if (!SemiFunc.IsMultiplayer() || !view || view.ViewID == 0) return;
        nextSync = Time.time + 4f;
        object[] message = fired
            ? new object[] { view.ViewID, charge, shots, end, contact }
            : new object[] { view.ViewID, charge, shots };
        power.RaiseEvent(message, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
    }

    private static void ReceivePower(EventData message)
    {
        // Only non-host clients accept, and only from the current master client; malformed
        // payloads are ignored.
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient
            || PhotonNetwork.MasterClient == null
            || message.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
        if (message.CustomData is not object[] data || (data.Length != 3 && data.Length != 5)
            || data[0] is not int viewID || data[1] is not int remote
            || data[2] is not int fired) return;
        PhotonView photon = PhotonView.Find(viewID);
        ItemBattery battery = photon ? photon.GetComponent<ItemBattery>() : null;
        // Charges outside 0..40 and shot counts below the local count are rejected so an older
        // message cannot roll state back; an equal count updates charge without replaying a shot.
        if (!battery || !Batteries.TryGetValue(battery, out GhostPods pods)
            || remote is < 0 or > Capacity || fired < pods.shots) return;
        // Effects replay only when the shot count advanced and the message carries an end point
        // and contact flag.
        bool pulse = fired > pods.shots && data.Length == 5 && data[3] is Vector3 && data[4] is bool;
        pods.charge = remote;
        pods.shots = fired;
        if (pulse && pods.frame && pods.frame.gameObject.activeInHierarchy)
        {
            Transform pod = (fired & 1) == 1 ? pods.left : pods.right;
            pods.PlayShot(pod, (Vector3)data[3], (bool)data[4]);
        }
    }
}
