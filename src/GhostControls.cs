/*
 * Turns a driver's honk on a registered vehicle's first seat into a repeating shot while Interact
 * is held, and drives the charge gauge and item prompt. A Harmony prefix on ItemVehicle.PlayHonk
 * sends honk index 0 of any registered vehicle to Pulse instead of honking. A prefix on
 * ItemInfoUI.ItemInfoText swaps in the prompt for the vehicle the local player drives. The owner
 * must call Tick every frame; for the local driver it polls the held key through RepeatInput,
 * which in multiplayer sends HonkRPC so every client fires through the same patched path. The
 * static Vehicles map, local and ActivePrompt are shared by all instances.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PrilaRex;

sealed class GhostControls : IDisposable
{
    /// <summary>
    /// Lets the static Harmony prefixes find a vehicle's controller; the constructor's Add throws
    /// if a vehicle is registered twice.
    /// </summary>
    static readonly Dictionary<ItemVehicle, GhostControls> Vehicles = [];
    static readonly FieldInfo Dead = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
    static readonly FieldInfo Disabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    static readonly FieldInfo InputDisabled = AccessTools.Field(typeof(PlayerController), "InputDisableTimer");
    /// <summary>
    /// Seconds between shots, so a steady hold fires about 6.7 times per second.
    /// </summary>
    const float Interval = .15f;
    /// <summary>
    /// The controller of the vehicle the local player is driving, or null; ShowControl matches item
    /// text against it.
    /// </summary>
    static GhostControls local;

    internal static string ActivePrompt { get; private set; }

    readonly ItemVehicle vehicle;
    readonly ItemAttributes item;
    readonly ItemBattery battery;
    readonly Photon.Pun.PhotonView view;
    readonly Action fire;
    readonly Func<int> charge;
    readonly GhostGauge gauge = new();
    bool usable;
    bool repeating;
    float nextPulse;
    InputDeviceType device;
    string shoot;
    string tracking;
    float refreshAt;

    internal bool Ready => Driver() != null;

    internal static void Install(Harmony hooks)
    {
        hooks.Patch(AccessTools.Method(typeof(ItemVehicle), nameof(ItemVehicle.PlayHonk)),
            prefix: new HarmonyMethod(typeof(GhostControls), nameof(OnInteract)));
        hooks.Patch(AccessTools.Method(typeof(ItemInfoUI), nameof(ItemInfoUI.ItemInfoText)),
            prefix: new HarmonyMethod(typeof(GhostControls), nameof(ShowControl)));
    }

    internal GhostControls(ItemVehicle vehicle, Action fire, Func<int> charge)
    {
        this.vehicle = vehicle;
        this.fire = fire;
        this.charge = charge;
        item = vehicle.GetComponent<ItemAttributes>();
        battery = vehicle.GetComponent<ItemBattery>();
        view = vehicle.GetComponent<Photon.Pun.PhotonView>();
        Vehicles.Add(vehicle, this);
    }

    /// <summary>
    /// Returns the occupant of seat 0 only when firing is allowed: the controller is enabled, the
    /// vehicle is active and idle, the battery is above zero, the game is not paused, and the
    /// driver is fully mounted, alive and not disabled. For the local player, input must also be
    /// live with no text field focused. A null result also makes Ready false.
    /// </summary>
    PlayerAvatar Driver()
    {
        if (!usable || !vehicle || !vehicle.isActiveAndEnabled || !battery ||
            battery.batteryLife <= 0f || vehicle.currentState != ItemVehicle.State.Idle ||
            Time.timeScale <= 0f)
            return null;
        ItemVehicle.VehicleSeat seat = vehicle.seats[0];
        PlayerAvatar player = seat.seatedPlayer;
        if (!player || !player.isActiveAndEnabled || seat.mountFinishTimer > 0f ||
            (!seat.reachedFirstMount && seat.firstMountTransform) ||
            (bool)Dead.GetValue(player) || (bool)Disabled.GetValue(player))
            return null;
        if (player == PlayerAvatar.instance)
        {
            if (!InputManager.instance || !PlayerController.instance ||
                (float)InputDisabled.GetValue(PlayerController.instance) > 0f ||
                !GameDirector.instance || GameDirector.instance.DisableInput || !SemiFunc.NoTextInputsActive())
                return null;
        }
        return player;
    }

    static bool OnInteract(ItemVehicle __instance, int __0)
    {
        // Other honk indices and unregistered vehicles fall through to the normal honk.
        if (__0 != 0 || !Vehicles.TryGetValue(__instance, out GhostControls controls)) return true;
        PlayerAvatar player = controls.Driver();
        if (player) controls.Pulse(player == PlayerAvatar.instance);
        // A registered vehicle never honks, even when Driver returns null.
        return false;
    }

    void Pulse(bool mine)
    {
        // With no charge, repetition stops and nothing fires.
        if (charge() <= 0)
        {
            repeating = false;
            return;
        }
        if (mine) repeating = true;
        float now = Time.time;
        // Remote calls get 0.065 s of slack so RPCs that arrive slightly early still fire: with
        // nextPulse 10.0, a remote call at 9.94 passes because 9.94 + 0.065 ≥ 10.0.
        if (now + (mine ? 0f : .065f) < nextPulse) return;
        // Scheduling from the later of now − 0.025 and the previous slot keeps a steady cadence
        // without drift: with nextPulse 10.0 and now 10.01, the next slot is max(9.985, 10.0) +
        // 0.15 = 10.15. A fresh local press restarts the cadence at now + 0.15.
        nextPulse = Mathf.Max(now - .025f, nextPulse) + Interval;
        if (mine && SemiFunc.InputDown(InputKey.Interact)) nextPulse = now + Interval;
        fire();
    }

    void RepeatInput()
    {
        // Releasing the key or running out of charge ends repetition. No repeat is sent on the
        // frame the key is first pressed.
        if (!SemiFunc.InputHold(InputKey.Interact) || charge() <= 0) repeating = false;
        if (!repeating || Time.time < nextPulse || SemiFunc.InputDown(InputKey.Interact)) return;
        // Singleplayer fires directly. Multiplayer sends honk index 0 to all clients, which
        // re-enters OnInteract on each of them; a valid view ID is required.
        if (!SemiFunc.IsMultiplayer()) Pulse(true);
        else if (view && view.ViewID != 0) view.RPC("HonkRPC", Photon.Pun.RpcTarget.All, 0);
    }

    static void ShowControl(ItemAttributes __0, ref string __1)
    {
        // Replaces the text argument only for the locally driven vehicle's item.
        if (local != null && __0 && __0 == local.item)
            __1 = ActivePrompt;
    }

    /// <summary>
    /// The enabled argument gates Driver through usable, and locked picks the prompt with the
    /// Locked suffix.
    /// </summary>
    internal void Tick(bool enabled, bool locked)
    {
        usable = enabled;
        PlayerAvatar driver = Driver();
        // Repetition and the prompt apply only when the local player is the driver.
        if (!driver || driver != PlayerAvatar.instance)
        {
            repeating = false;
            ClearPrompt();
            return;
        }
        RepeatInput();
        // Rebuilds the prompt when the input device changes, and every half second of unscaled
        // time even without a change.
        if (shoot == null || device != InputGlyphs.CurrentDevice || Time.unscaledTime >= refreshAt)
        {
            device = InputGlyphs.CurrentDevice;
            refreshAt = Time.unscaledTime + .5f;
            // Generic gamepads get the Xbox glyph.
            string key = device == InputDeviceType.GenericGamepad
                ? InputGlyphs.GetSpriteTag(InputKey.Interact, InputDeviceType.Xbox)
                : SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
            shoot = "Hold <color=#FFFFFF>[" + key + "]</color> to Shoot";
            tracking = shoot + "   <color=#FF87D6>Locked</color>";
        }
        local = this;
        int remaining = charge();
        gauge.Update(remaining, item.item.colorPreset);
        // Zero charge shows the recharge message instead of either shoot prompt.
        ActivePrompt = remaining == 0 ? "<color=#FF9E62>Recharge at truck</color>" : locked
            ? tracking : shoot;
    }

    /// <summary>
    /// The gauge is always hidden. The shared prompt is cleared only if this controller owns it, so
    /// another vehicle's prompt survives.
    /// </summary>
    void ClearPrompt()
    {
        gauge.Hide();
        if (local != this) return;
        local = null;
        ActivePrompt = null;
    }

    /// <summary>
    /// Once this vehicle is removed from Vehicles, its PlayHonk falls back to the normal honk.
    /// </summary>
    public void Dispose()
    {
        ClearPrompt();
        gauge.Dispose();
        Vehicles.Remove(vehicle);
    }
}
