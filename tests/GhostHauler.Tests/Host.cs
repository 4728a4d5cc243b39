// Starts the plug-in as the loader does, on the stand-in game, and reads the state the tests check.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    internal const string GhostPath = "Items/Item Vehicle Ghost Hauler";
    internal static readonly Vector3 Ahead = new(0f, 0f, -20f);

    /// <summary>Boots the game and loads REPOLib, both Elephant add-ons and Ghost Hauler through the Chainloader.</summary>
    internal static void Start(string config = null, string pluginFolder = null)
    {
        HostGame.Boot();
        lock (ManualLogSource.Lines) ManualLogSource.Lines.Clear();
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        if (config != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "lorvinia.ghosthauler.cfg"), config);
        string[] names = { "REPOLib.dll", "ElephantTruck.dll", "ElephantCart.dll" };
        Chainloader.Start(names.Select(n => Path.Combine(AppContext.BaseDirectory, n))
            .Append(Path.Combine(pluginFolder ?? AppContext.BaseDirectory, "GhostHauler.dll")));
        Engine.Step();
    }

    internal static bool Logged(string text) { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Any(l => l.Contains(text)); }

    /// <summary>A level with a Ghost (or another item) at z -30, facing +z, its driver seated.</summary>
    internal static ItemVehicle Drive(string path = GhostPath)
    {
        if (!SemiFunc.RunIsLevel()) HostGame.StartLevel();
        ItemVehicle vehicle = HostGame.Spawn(path, new Vector3(0f, 0f, -30f), Quaternion.identity).GetComponent<ItemVehicle>();
        Engine.Step();
        HostGame.Seat(vehicle);
        Engine.Step(2);
        return vehicle;
    }

    /// <summary>Holds Interact until the enemy is dead (or a time limit), then lets go.</summary>
    internal static void ShootUntilDead(EnemyHealth health, int frames = 240)
    {
        HostGame.Hold(InputKey.Interact, true);
        for (int i = 0; i < frames && health.healthCurrent > 0; i++) Engine.Step();
        HostGame.Hold(InputKey.Interact, false);
        Engine.Step();
    }

    internal static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

    internal static BaseUnityPlugin Plugin => Chainloader.PluginInfos["lorvinia.ghosthauler"].Instance;

    /// <summary>The Ghost's gun pods (through its skin) and their charge.</summary>
    internal static object Pods(ItemVehicle vehicle) => Field<IEnumerable>(Plugin, "skins").Cast<object>()
        .Where(s => Field<ItemVehicle>(s, "vehicle") == vehicle).Select(s => Field<object>(s, "pods")).Single();
    internal static int Charge(ItemVehicle vehicle) => Field<int>(Pods(vehicle), "charge");

    internal static string Prompt => ItemInfoUI.instance.Text.text;
    internal static int Price(ItemAttributes item) => Field<int>(item, "value");
    internal static ItemAttributes Shelf(string itemName) =>
        UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Single(a => a.item.itemName == itemName);

    internal static EnemyParent Enemy(string name = "Animal", EnemyParent.Difficulty difficulty = EnemyParent.Difficulty.Difficulty1)
    {
        EnemyParent enemy = HostGame.SpawnEnemy(name, Ahead, difficulty);
        Engine.Step(2);
        return enemy;
    }

    /// <summary>The parked truck Ghost, if any.</summary>
    internal static ItemVehicle Truck() => UnityEngine.Object.FindObjectsByType<ItemVehicle>(FindObjectsSortMode.None)
        .SingleOrDefault(v => v.GetComponents<MonoBehaviour>().Any(c => c.GetType().Name == "TruckGhost"));

    internal static Transform[] AllNamed(string name) =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == name).ToArray();
    internal static int Named(string name) => AllNamed(name).Length;
}
