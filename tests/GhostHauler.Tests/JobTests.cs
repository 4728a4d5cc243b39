// One test a job, through the plug-in as the loader starts it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class JobTests
{
    [Fact]
    public void LoadRegistersTheGhostInBothPoolsAgainEachLevel()
    {
        Host.Start();
        Assert.True(Host.Logged("Registered " + Host.GhostPath));
        RunManager run = RunManager.instance;
        var solo = Host.Field<Dictionary<string, Object>>(run, "singleplayerPool");
        var network = Host.Field<MultiplayerPool>(run, "multiplayerPool").ResourceCache;
        GameObject template = (GameObject)solo[Host.GhostPath];
        Assert.Same(template, network[Host.GhostPath]);
        // Emptying both pools and then starting a level checks that the plug-in puts the same
        // template back each level, not only when it loads.
        solo.Clear();
        network.Clear();
        HostGame.StartLevel();
        Assert.Same(template, solo[Host.GhostPath]);
        Assert.Same(template, network[Host.GhostPath]);

        Item ghost = template.GetComponent<ItemAttributes>().item;
        GameObject stock = Resources.Load<GameObject>("Items/Item Vehicle Semiscooter");
        Assert.Equal("Ghost Hauler", ghost.itemName);
        Assert.Equal("Hauler", stock.GetComponent<ItemAttributes>().item.itemName);
        Assert.Same(ghost, StatsManager.instance.itemDictionary[ghost.name]);
        ItemVehicle vehicle = template.GetComponent<ItemVehicle>(), original = stock.GetComponent<ItemVehicle>();
        // The limit is read from the stock prefab, so the check is always "twice the stock Hauler"
        // whatever that value is.
        Assert.Equal(2f * original.valuableBox.valueLimit, vehicle.valuableBox.valueLimit);
        // The seat must sit 0.45 above the stock seat, compared to four decimals.
        Assert.Equal(original.seats[0].seatTransform.localPosition.y + .45f, vehicle.seats[0].seatTransform.localPosition.y, 4);
        Assert.NotNull(template.transform.Find("Colliders/Ghost seat support"));
    }

    [Fact]
    public void SkinFitsTheGhostAndSwingsItsDoorLeavesWithTheHatches()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        Transform model = ghost.meshTransform.Find("Ghost Hauler");
        Assert.True(model.gameObject.activeInHierarchy);
        Assert.True(Host.Logged("Fitted Ghost visuals to"));
        // The stock meshes stay in the hierarchy with forceRenderingOff set, so only the fitted
        // model is drawn.
        Assert.All(ghost.meshTransform.Find("Mesh State 1").GetComponentsInChildren<MeshRenderer>(), r => Assert.True(r.forceRenderingOff));
        ghost.valuableBox.hatchOpen = true;
        // Thirty frames give the leaf time to swing, and it must end within one degree of 70
        // degrees from rest.
        Engine.Step(30);
        Transform leaf = model.GetComponentsInChildren<Transform>().First(t => t.name == "Door Right");
        Assert.Equal(70f, Quaternion.Angle(Quaternion.identity, leaf.localRotation), 1);
    }

    [Fact]
    public void ModelFileGivesOneChildPerVisiblePart()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        Assert.Equal(5, ghost.meshTransform.Find("Ghost Hauler").childCount);
    }

    [Fact]
    public void ShopPricesTheGhostTenAboveTheStockHaulerAndTellsOtherClients()
    {
        Host.Start();
        // Multiplayer is turned on before the shop opens, so the price change must also go out as
        // GetValueRPC, with the Ghost's view id and its final price as the first parameter.
        HostGame.Multiplayer = true;
        HostGame.OpenShop();
        ItemAttributes ghost = Host.Shelf("Ghost Hauler");
        Assert.Equal(Host.Price(Host.Shelf("Hauler")) + 10, Host.Price(ghost));
        Assert.Contains(PhotonNetwork.Outbox, m => m.Method == "GetValueRPC" && m.ViewID == ghost.GetComponent<PhotonView>().ViewID
            && (int)m.Parameters[0] == Host.Price(ghost));
    }

    [Fact]
    public void PodsKillAnOrdinaryEnemyInTwoShotsAndMakeEnemiesInvestigate()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        // The Ghost sits at z -30 facing +z, so the target at z -20 is ahead of it and the
        // bystander at z -40 is behind.
        EnemyParent enemy = Host.Enemy(), behind = HostGame.SpawnEnemy("Bystander", new Vector3(0f, 0f, -40f), EnemyParent.Difficulty.Difficulty1);
        Host.ShootUntilDead(enemy.Enemy.GetComponent<EnemyHealth>());
        Assert.Equal(0, enemy.Enemy.GetComponent<EnemyHealth>().healthCurrent);
        // A full battery is 40 (one shot leaves 39/40 in the gauge test), so 38 means the kill
        // took exactly two shots.
        Assert.Equal(38, Host.Charge(ghost));
        // The bystander keeps its 100 health but switches to Investigate: shots are heard behind
        // the Ghost without hitting anything there.
        Assert.Equal(100, behind.Enemy.GetComponent<EnemyHealth>().healthCurrent);
        Assert.Equal(EnemyState.Investigate, behind.Enemy.CurrentState);
    }

    [Fact]
    public void HoldingInteractRepeatsShotsEveryFifteenHundredthsWithTheShootPrompt()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        // One more frame lets the prompt show the Shoot text before Interact is held.
        Engine.Step();
        Assert.Equal("Hold <color=#FFFFFF>[<u><b>E</b></u>]</color> to Shoot", Host.Prompt);
        HostGame.Hold(InputKey.Interact, true);
        Engine.Step(60);
        HostGame.Hold(InputKey.Interact, false);
        // 40 minus 33 means seven shots were fired during the 60 frames of holding.
        Assert.Equal(33, Host.Charge(ghost));
        // Holding Interact fires rather than honks, so no honk sound object is created.
        Assert.Equal(0, Host.Named("Sound Vehicle Honk"));
    }

    [Fact]
    public void GaugeShowsTheChargeToTheDriver()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        // PlayHonk fires a single shot, taking the charge from 40 to 39.
        ghost.PlayHonk(0);
        Engine.Step(2);
        GameObject panel = Host.AllNamed("Ghost gun battery").Single().gameObject;
        Transform bars = panel.GetComponentInChildren<BatteryVisualLogic>().batteryBarContainer;
        // Ten bars for a charge of 40 give four units a bar; at 39 the ninth bar (index 8) is full
        // and the last is three quarters full, so its x scale is .75.
        Assert.Equal(10, bars.childCount);
        Assert.Contains(panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text == "39/40");
        Assert.Equal(new[] { 1f, .75f }, new[] { bars.GetChild(8).localScale.x, bars.GetChild(9).localScale.x });
        ghost.Dismount();
        Engine.Step(2);
        Assert.False(panel.activeSelf);
    }

    [Fact]
    public void ChargeIsKeptInRunStatsUntilTheItemIsRemoved()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        ghost.PlayHonk(0);
        string instance = Host.Field<string>(ghost.GetComponent<ItemAttributes>(), "instanceName");
        // The key is the plasma prefix plus the item's instanceName, and it holds 39 straight
        // after the shot, without waiting for a level change.
        Assert.Equal(39, StatsManager.instance.runStats["lorvinia.ghosthauler.plasma/" + instance]);
        HostGame.StartLevel();
        // The Ghost driven in the next level gets the same 39 back from runStats.
        Assert.Equal(39, Host.Charge(Host.Drive()));
        StatsManager.instance.ItemRemove(instance);
        Assert.False(StatsManager.instance.runStats.ContainsKey("lorvinia.ghosthauler.plasma/" + instance));
    }

    [Fact]
    public void ChargingStationRefillsTheGunsFromItsOwnCharge()
    {
        Host.Start();
        HostGame.StartLevel();
        // The key names the instance the first Ghost spawned in this level takes, so Drive picks
        // up 30 instead of a full battery.
        StatsManager.instance.runStats["lorvinia.ghosthauler.plasma/Item Vehicle Ghost Hauler/1"] = 30;
        ItemVehicle ghost = Host.Drive();
        Assert.Equal(30, Host.Charge(ghost));
        ChargingStation station = HostGame.SpawnChargingStation(ghost.transform.position);
        Engine.Step(300);
        Assert.Equal(40, Host.Charge(ghost));
        // Ten units (30 to 40) at 2.5 times .004 each take the station's chargeFloat from 1 down
        // to 0.9, compared to three decimals.
        Assert.Equal(1f - 10 * 2.5f * .004f, Host.Field<float>(station, "chargeFloat"), 3);
    }

    [Fact]
    public void NetworkSendsShotsFromTheMasterAndClientsReplayThem()
    {
        Host.Start();
        HostGame.Multiplayer = true;
        ItemVehicle ghost = Host.Drive();
        // With the outbox emptied, the shot event is the only message whose content is a
        // five-element array.
        PhotonNetwork.Outbox.Clear();
        ghost.PlayHonk(0);
        NetMessage sent = PhotonNetwork.Outbox.Single(m => m.Content is object[] { Length: 5 });
        int view = ghost.GetComponent<PhotonView>().ViewID;
        Assert.Equal(new object[] { view, 39, 1 }, ((object[])sent.Content).Take(3));

        // With IsMasterClient off the host acts as a client; the edited event is delivered as if
        // from the master, and the client must take charge 20 from it and spawn one more bullet.
        PhotonNetwork.IsMasterClient = false;
        object[] shot = (object[])sent.Content;
        shot[1] = 20;
        shot[2] = 2;
        int bullets = Host.Named("Ghost pistol bullet");
        PhotonNetwork.Deliver(sent.Code, shot, PhotonNetwork.MasterClient.ActorNumber);
        Assert.Equal(20, Host.Charge(ghost));
        Assert.Equal(bullets + 1, Host.Named("Ghost pistol bullet"));
    }

    [Fact]
    public void ShotEffectsAreBlueWithPlasmaLinesAndAChime()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        ghost.PlayHonk(0);
        Transform bullet = Host.AllNamed("Ghost pistol bullet").Single();
        // Every colour key of the bullet line must be the same blue.
        Assert.All(bullet.GetComponent<ItemGunBullet>().shootLine.colorGradient.colorKeys, k => Assert.Equal(new Color(0.025f, 0.23f, 1f), k.color));
        Assert.Equal(1, Host.Named("Ghost pistol flash"));
        Assert.Equal(7, Host.AllNamed("Ghost plasma").Single().childCount);
        AudioSource chime = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.clip.name == "Ghost plasma");
        Assert.Equal(.25f, chime.clip.length, 3);
    }

    [Fact]
    public void TruckGhostIsParkedOnTheDeckWithAFullBatteryAndNotNamed()
    {
        Host.Start();
        HostGame.StartLevel();
        // Thirty frames give the truck Ghost time to be placed on the deck.
        Engine.Step(30);
        ItemVehicle parked = Host.Truck();
        Transform rig = Object.FindFirstObjectByType<LorviniaElephant.ElephantRig>().transform;
        // The height is measured in the rig's local space, so the check does not depend on where
        // the rig stands.
        Assert.Equal(2.06f + .26f, rig.InverseTransformPoint(parked.transform.position).y, 2);
        Assert.Equal(100f, parked.GetComponent<ItemBattery>().batteryLife);
        // The parked Ghost is not entered among the run's items under the name Ghost Hauler.
        Assert.DoesNotContain(StatsManager.instance.item.Values, i => i.itemName == "Ghost Hauler");
        // No config was passed, so this line must come from the defaults the plug-in writes.
        Assert.Contains("SpawnBehindElephantCart = true", File.ReadAllText(Path.Combine(Paths.ConfigPath, "lorvinia.ghosthauler.cfg")));
    }

    [Fact]
    public void TeardownUnpatchesAndGivesStockVisualsBack()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        // Destroying the plug-in component must remove the ItemVehicle.Start postfix and the
        // fitted model, switch the stock renderers back on and remove the Ghost Hauler Prefabs
        // object.
        Object.Destroy(Host.Plugin);
        Engine.Step(2);
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemVehicle), "Start"))?.Postfixes.FirstOrDefault());
        Assert.False(ghost.meshTransform.Find("Ghost Hauler"));
        Assert.All(ghost.meshTransform.GetComponentsInChildren<MeshRenderer>(true), r => Assert.False(r.forceRenderingOff));
        Assert.Equal(0, Host.Named("Ghost Hauler Prefabs"));
    }
}
