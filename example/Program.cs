// The host's part, and no more: boot the stand-in game, load the plug-ins as the loader does, open the shop,
// start a level, drive a Ghost Hauler at an enemy with Interact held. The plug-ins' log reaches the console.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

HostGame.Boot();
string[] plugins = { "REPOLib.dll", "ElephantTruck.dll", "ElephantCart.dll", "GhostHauler.dll" };
Chainloader.Start(Array.ConvertAll(plugins, name => Path.Combine(AppContext.BaseDirectory, name)));
Engine.Step();

HostGame.OpenShop();
FieldInfo price = typeof(ItemAttributes).GetField("value", BindingFlags.NonPublic | BindingFlags.Instance);
foreach (ItemAttributes shelf in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
    Console.WriteLine("Shop: " + shelf.item.itemName + " costs " + price.GetValue(shelf) + "K");

HostGame.StartLevel();
GameObject ghost = HostGame.Spawn("Items/Item Vehicle Ghost Hauler", new Vector3(0f, 0f, -30f), Quaternion.identity);
Engine.Step();
HostGame.Seat(ghost.GetComponent<ItemVehicle>());
EnemyParent enemy = HostGame.SpawnEnemy("Animal", new Vector3(0f, 0f, -20f), EnemyParent.Difficulty.Difficulty1);
EnemyHealth health = enemy.GetComponentInChildren<EnemyHealth>();
Engine.Step(10);
Console.WriteLine("Enemy health before: " + health.healthCurrent);
HostGame.Hold(InputKey.Interact, true);
Engine.Step(20);
HostGame.Hold(InputKey.Interact, false);
Engine.Step(600);
Console.WriteLine("Enemy health after: " + health.healthCurrent);
Console.WriteLine("Prompt: " + ItemInfoUI.instance.GetComponent<TMPro.TextMeshProUGUI>().text);
