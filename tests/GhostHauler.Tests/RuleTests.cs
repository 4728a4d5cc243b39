// The rules the jobs rest on: bad model files, heavy enemies, prompts, wrecks, stock Haulers, parking and network checks.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class RuleTests
{
    // A GHO1 file: one triangle per part, a part per group (alpha 0 makes a part invisible).
    private static byte[] Model(string fault)
    {
        MemoryStream stream = new();
        BinaryWriter w = new(stream);
        // Only the "magic" fault writes the other header word; every other case writes the same
        // accepted one.
        w.Write(fault == "magic" ? 0x324F4847u : 0x314F4847u);
        int[] groups = { 0, 1, 2, 3, 4, 4 };
        w.Write(groups.Length);
        for (int p = 0; p < groups.Length; p++)
        {
            // Strings are written as an int length and then the UTF-8 bytes. The length is a
            // character count, which matches the byte count only because these names are ASCII.
            void Text(string s) { w.Write(s.Length); w.Write(System.Text.Encoding.UTF8.GetBytes(s)); }
            Text("Part " + p);
            w.Write(groups[p]);
            // Ten floats per part, the seventh being alpha. Part 5 is always invisible. With
            // "missing group", part 1, the only part in group 1, is invisible as well, and the
            // test expects that file to be rejected.
            foreach (float f in new[] { 0f, 0f, 0f, 1f, 1f, 1f, fault == "missing group" && p == 1 || p == 5 ? 0f : 1f, 0f, .5f, 1f }) w.Write(f);
            // Only part 0 names a texture, and only for faults containing "png", which covers both
            // "png" and "not a png".
            Text(p == 0 && fault != null && fault.Contains("png") ? "skin.png" : "");
            w.Write(3);
            w.Write(3);
            // Eight floats per vertex; the first is the vertex's own index, so the three vertices
            // differ.
            for (int v = 0; v < 3; v++) foreach (float f in new[] { v, 1f, 0f, 0f, 1f, 0f, 0f, 0f }) w.Write(f);
            for (int i = 0; i < 3; i++) w.Write(i);
        }
        // One extra byte after the last part, which is enough for the file to be refused.
        if (fault == "trailing") w.Write((byte)0);
        return stream.ToArray();
    }

    [Theory]
    [InlineData("magic", false)]
    [InlineData("trailing", false)]
    [InlineData("missing group", false)]
    [InlineData("not a png", false)]
    [InlineData("png", true)]
    public void AModelFileIsReadWholeOrTheGhostIsTornDownLeavingTheStockGame(string fault, bool loads)
    {
        // The Assets folder and the model sit beside a copy of the plugin dll, and Host.Start is
        // pointed at that folder.
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Assets"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "GhostHauler.dll"), Path.Combine(folder, "GhostHauler.dll"));
        File.WriteAllBytes(Path.Combine(folder, "Assets", "Ghost.bin"), Model(fault));
        byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 2, 0, 0, 0, 2 };
        // Only the "png" case gets the signature bytes; every other case gets 24 zero bytes, which
        // is what fails "not a png".
        File.WriteAllBytes(Path.Combine(folder, "Assets", "skin.png"), fault == "png" ? png : new byte[24]);
        Host.Start(pluginFolder: folder);
        // On failure all three signs of the ghost must be absent: the log line appears, there is
        // no shop item and there is no PlayHonk prefix.
        Assert.Equal(!loads, Host.Logged("Ghost Hauler unavailable. Stock visuals retained."));
        Assert.Equal(loads, StatsManager.instance.itemDictionary.Values.Any(i => i.itemName == "Ghost Hauler"));
        Assert.Equal(loads, Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemVehicle), "PlayHonk")) is { Prefixes.Count: > 0 });
        // The stock Hauler keeps its name whether or not the model loads.
        Assert.Equal("Hauler", Resources.Load<GameObject>("Items/Item Vehicle Semiscooter").GetComponent<ItemAttributes>().item.itemName);
        // The five groups become five children.
        if (loads) Assert.Equal(5, Host.Drive().meshTransform.Find("Ghost Hauler").childCount);
    }

    [Theory]
    [InlineData("Animal", EnemyParent.Difficulty.Difficulty3)]
    [InlineData("Ghost-Face", EnemyParent.Difficulty.Difficulty1)]
    public void HeavyEnemiesTakeFourShots(string name, EnemyParent.Difficulty difficulty)
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        EnemyParent enemy = Host.Enemy(name, difficulty);
        Host.ShootUntilDead(enemy.Enemy.GetComponent<EnemyHealth>());
        Assert.Equal(0, enemy.Enemy.GetComponent<EnemyHealth>().healthCurrent);
        // One honk leaves 39 in ClientsIgnoreStaleOrForeignChargeMessages, so 36 after killing
        // fits four shots at one charge each.
        Assert.Equal(36, Host.Charge(ghost));
    }

    [Fact]
    public void PromptLocksOnAnEnemyInViewAndAnEmptyGunAsksForARechargeAndDoesNotFire()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        EnemyParent enemy = Host.Enemy();
        Engine.Step(2);
        Assert.EndsWith("to Shoot   <color=#FF87D6>Locked</color>", Host.Prompt);

        // The plasma charge is kept in run stats under a key built from the item's instance name;
        // zeroing it and restarting the level gives an empty gun.
        StatsManager.instance.runStats["lorvinia.ghosthauler.plasma/" + Host.Field<string>(ghost.GetComponent<ItemAttributes>(), "instanceName")] = 0;
        HostGame.StartLevel();
        ghost = Host.Drive();
        enemy = Host.Enemy();
        Host.ShootUntilDead(enemy.Enemy.GetComponent<EnemyHealth>(), 30);
        Assert.Equal("<color=#FF9E62>Recharge at truck</color>", Host.Prompt);
        Assert.Equal(100, enemy.Enemy.GetComponent<EnemyHealth>().healthCurrent);
        Assert.Equal(0, Host.Named("Ghost pistol bullet") + Host.Named("Sound Vehicle Honk"));
    }

    [Fact]
    public void AWreckedGhostShowsTheStockWreck()
    {
        Host.Start();
        ItemVehicle ghost = Host.Drive();
        // Four breaks bring the vehicle to its wreck state.
        for (int i = 0; i < 4; i++) ghost.Break();
        Engine.Step();
        Assert.False(ghost.meshTransform.Find("Ghost Hauler").gameObject.activeSelf);
        // The stock wreck renderers must not be forced off while the skin is hidden.
        Assert.All(ghost.meshTransform.Find("Mesh State 5").GetComponentsInChildren<MeshRenderer>(), r => Assert.False(r.forceRenderingOff));
    }

    [Fact]
    public void AStockHaulerIsNeitherSkinnedNorRepricedAndStillHonks()
    {
        Host.Start();
        HostGame.OpenShop();
        // The stock Hauler keeps a price between 12 and 18.
        Assert.InRange(Host.Price(Host.Shelf("Hauler")), 12, 18);
        ItemVehicle hauler = Host.Drive("Items/Item Vehicle Semiscooter");
        Assert.Null(hauler.meshTransform.Find("Ghost Hauler"));
        hauler.PlayHonk(0);
        // With no skin, a honk still makes exactly one honk sound.
        Assert.Equal(1, Host.Named("Sound Vehicle Honk"));
    }

    [Theory]
    [InlineData("cart too close")]
    [InlineData("config off")]
    public void NoTruckGhostWithoutACartInItsWindowOrWithTheSettingOff(string setup)
    {
        // Hitch is static, so it is saved here and restored in finally to keep it from leaking
        // into other tests.
        Vector3 hitch = LorviniaElephantCart.ElephantCartPlugin.Hitch;
        if (setup == "cart too close") LorviniaElephantCart.ElephantCartPlugin.Hitch = new Vector3(0f, 0f, -2f);
        try
        {
            Host.Start(setup == "config off" ? "[General]\nSpawnBehindElephantCart = false\n" : null);
            HostGame.StartLevel();
            // Sixty steps give the spawn a chance to happen, so a missing truck means it was
            // refused rather than not yet made.
            Engine.Step(60);
            Assert.NotNull(Object.FindFirstObjectByType<LorviniaElephantCart.ElephantCart>());
            Assert.Null(Host.Truck());
        }
        finally { LorviniaElephantCart.ElephantCartPlugin.Hitch = hitch; }
    }

    [Fact]
    public void ATaggedRoomVehicleIsPreparedAsTheTruckGhostOnAClient()
    {
        Host.Start();
        HostGame.Multiplayer = true;
        PhotonNetwork.IsMasterClient = false;
        HostGame.StartLevel();
        // The instantiation data carries the tag a client uses to recognise the truck ghost.
        GameObject tagged = PhotonNetwork.InstantiateRoomObject(Host.GhostPath, new Vector3(5f, 0f, 0f), Quaternion.identity, 0,
            new object[] { "lorvinia.ghosthauler.truck.v1" });
        Assert.Same(tagged.GetComponent<ItemVehicle>(), Host.Truck());
        Assert.Equal(100f, tagged.GetComponent<ItemBattery>().batteryLife);
    }

    [Theory]
    [InlineData(2, 5)]   // not the master
    [InlineData(1, 0)]   // older than what the client has
    public void ClientsIgnoreStaleOrForeignChargeMessages(int sender, int shots)
    {
        Host.Start();
        HostGame.Multiplayer = true;
        ItemVehicle ghost = Host.Drive();
        // The vehicle honks while this side is master, so the charge message it sends can be
        // captured and replayed with a changed sender or shot count.
        ghost.PlayHonk(0);
        PhotonNetwork.IsMasterClient = false;
        NetMessage sent = PhotonNetwork.Outbox.Last(m => m.Content is object[]);
        PhotonNetwork.Deliver(sent.Code, new object[] { ghost.GetComponent<PhotonView>().ViewID, 7, shots }, sender);
        // Neither replay changes the charge, which stays at 39 after the one honk.
        Assert.Equal(39, Host.Charge(ghost));
    }

    [Fact]
    public void InMultiplayerHeldInteractGoesToEveryClientAsHonkRpcAndAGoneVehicleDropsItsSkin()
    {
        Host.Start();
        HostGame.Multiplayer = true;
        ItemVehicle ghost = Host.Drive();
        HostGame.Hold(InputKey.Interact, true);
        Engine.Step(20);
        // A held interact is sent as HonkRPC with argument 0.
        Assert.Contains(PhotonNetwork.Outbox, m => m.Method == "HonkRPC" && (int)m.Parameters[0] == 0);
        Assert.InRange(Host.Charge(ghost), 36, 38);
        Object.Destroy(ghost.gameObject);
        Engine.Step(2);
        // After the vehicle is destroyed, the plugin's private skins collection must not keep an
        // entry for it.
        Assert.DoesNotContain(Host.Field<System.Collections.IEnumerable>(Host.Plugin, "skins").Cast<object>(),
            skin => ReferenceEquals(Host.Field<ItemVehicle>(skin, "vehicle"), ghost));
    }
}
