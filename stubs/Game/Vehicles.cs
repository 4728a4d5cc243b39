// Stand-in for the host game (Assembly-CSharp), written for this project: the ridable vehicle and the charging station.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ItemVehicle : MonoBehaviour
{
    public enum State { Idle, Destroyed }

    [Serializable]
    public class VehicleSeat
    {
        public Transform seatTransform, firstMountTransform;
        public PlayerAvatar seatedPlayer;
        public float mountFinishTimer;
        public bool reachedFirstMount;
    }

    public VehicleSeat[] seats;
    public Transform meshTransform, steeringTransform;
    public ItemValuableBox valuableBox;
    public Sound[] honkSounds;
    public State currentState;
    private bool isFullyDestroyed;
    private int meshState = 1;
    private ItemAttributes itemAttributes;
    private PhotonView photonView;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        itemAttributes = GetComponent<ItemAttributes>();
        photonView = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => MeshStateSet(meshState);

    // Seated players ride along (first mount point, then the seat once the mount timer ends). The local
    // driver sees the honk prompt and honks with Interact.
    private void Update()
    {
        foreach (VehicleSeat seat in seats)
        {
            if (ReferenceEquals(seat.seatedPlayer, null)) continue;
            if (!seat.seatedPlayer) { seat.seatedPlayer = null; continue; }
            if (!seat.reachedFirstMount)
            {
                seat.seatedPlayer.transform.position = seat.firstMountTransform.position;
                seat.reachedFirstMount = true;
                continue;
            }
            if (seat.mountFinishTimer > 0f) seat.mountFinishTimer -= Time.deltaTime;
            seat.seatedPlayer.transform.position = seat.seatTransform.position;
        }
        VehicleSeat driver = seats[0];
        if (!PlayerAvatar.instance || driver.seatedPlayer != PlayerAvatar.instance || !driver.reachedFirstMount
            || driver.mountFinishTimer > 0f || currentState != State.Idle) return;
        if (ItemInfoUI.instance)
            ItemInfoUI.instance.ItemInfoText(itemAttributes, SemiFunc.InputDisplayReplaceTags("Press [interact] to Honk", "<u><b>", "</b></u>"));
        if (!SemiFunc.InputDown(InputKey.Interact) || (GameDirector.instance && GameDirector.instance.DisableInput)) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("HonkRPC", RpcTarget.All, 0);
        else PlayHonk(0);
    }

    public void Mount(PlayerAvatar player, int index = 0)
    {
        VehicleSeat seat = seats[index];
        seat.seatedPlayer = player;
        seat.reachedFirstMount = false;
        seat.mountFinishTimer = 0.4f;
    }

    public void Dismount(int index = 0) => seats[index].seatedPlayer = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayHonk(int index)
    {
        if (honkSounds != null && honkSounds.Length > 0)
            honkSounds[Mathf.Clamp(index, 0, honkSounds.Length - 1)].Play(transform.position);
    }

    [PunRPC]
    public void HonkRPC(int index) => PlayHonk(index);

    /// <summary>One more damage state; the fifth is the wreck, which drops the riders and the storage.</summary>
    public void Break() { if (!isFullyDestroyed) MeshStateSet(meshState + 1); }

    private void MeshStateSet(int state)
    {
        meshState = Mathf.Clamp(state, 1, 5);
        for (int i = 1; i <= 5; i++)
        {
            Transform body = meshTransform.Find("Mesh State " + i), wheel = meshTransform.Find("Steering/Steering Mesh State " + i);
            if (body) body.gameObject.SetActive(i == meshState);
            if (wheel) wheel.gameObject.SetActive(i == meshState);
        }
        if (meshState < 5) return;
        isFullyDestroyed = true;
        currentState = State.Destroyed;
        if (valuableBox) valuableBox.gameObject.SetActive(false);
        foreach (VehicleSeat seat in seats) seat.seatedPlayer = null;
    }
}

public class ChargingStation : MonoBehaviour
{
    private Transform chargeArea;
    private float chargeAreaCheckTimer;
    private List<ItemBattery> itemsCharging = new();
    /// <summary>Station charge, 0..1.</summary>
    private float chargeFloat = 1f;
    /// <summary>Station charge spent per battery percent.</summary>
    private float batteryChargeCost = 0.004f;
    private int chargeTotal = 100;
    private float chargeRate = 20f;
    private bool charging;

    private void Awake() => chargeArea = transform.Find("Charge Area");

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        UpdateItemsInRange();
        charging = ChargeItems() > 0f;
    }

    // Every half second: lists the batteries in the charge area that are not full (the timer then reads 0).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItemsInRange()
    {
        chargeAreaCheckTimer += Time.deltaTime;
        if (chargeAreaCheckTimer < 0.5f) return;
        chargeAreaCheckTimer = 0f;
        itemsCharging.Clear();
        foreach (Collider surface in Physics.OverlapBox(chargeArea.position, chargeArea.lossyScale * 0.5f,
                     chargeArea.rotation, SemiFunc.LayerMaskGetPhysGrabObject()))
        {
            ItemBattery battery = surface.GetComponentInParent<ItemBattery>();
            if (battery && battery.batteryLife < 100f && !itemsCharging.Contains(battery)) itemsCharging.Add(battery);
        }
    }

    // Charges the listed batteries, paid from the station's charge; returns the battery percent given this frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float ChargeItems()
    {
        float total = 0f;
        foreach (ItemBattery battery in itemsCharging)
        {
            if (!battery || battery.batteryLife >= 100f || chargeFloat <= 0f) continue;
            float amount = Mathf.Min(Mathf.Min(chargeRate * Time.deltaTime, 100f - battery.batteryLife),
                chargeFloat / batteryChargeCost);
            battery.batteryLife += amount;
            chargeFloat = Mathf.Max(0f, chargeFloat - amount * batteryChargeCost);
            chargeTotal = Mathf.Clamp((int)(chargeFloat * 100f), 0, 100);
            total += amount;
        }
        return total;
    }
}
