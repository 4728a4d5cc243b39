// Stand-in for the host game (Assembly-CSharp), written for this project: run, stats, shop, level, input and player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    /// <summary>"Lobby", "Shop", "Level" or "Arena".</summary>
    public string levelCurrent = "Lobby";
    private Dictionary<string, UnityEngine.Object> singleplayerPool = new();
    private MultiplayerPool multiplayerPool = new();

    private void Awake()
    {
        instance = this;
        PhotonNetwork.PrefabPool = multiplayerPool;
    }

    // The master spawns room objects; otherwise a local copy comes from the singleplayer pool.
    internal GameObject SpawnItem(string path, Vector3 position, Quaternion rotation)
    {
        if (SemiFunc.IsMasterClient()) return PhotonNetwork.InstantiateRoomObject(path, position, rotation);
        if (!singleplayerPool.TryGetValue(path, out UnityEngine.Object prefab) || !prefab)
            singleplayerPool[path] = prefab = Resources.Load<GameObject>(path);
        return prefab ? Instantiate((GameObject)prefab, position, rotation) : null;
    }
}

public class MultiplayerPool : IPunPrefabPool
{
    public Dictionary<string, GameObject> ResourceCache = new();

    // Returns an inactive copy, so the caller can set instantiation data before Awake.
    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab) || !prefab)
            ResourceCache[prefabId] = prefab = Resources.Load<GameObject>(prefabId);
        if (!prefab) { Debug.LogError("Prefab not found: " + prefabId); return null; }
        bool active = prefab.activeSelf;
        if (active) prefab.SetActive(false);
        GameObject copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
        if (active) prefab.SetActive(true);
        return copy;
    }

    public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    /// <summary>Every buyable item, by asset name.</summary>
    public Dictionary<string, Item> itemDictionary = new();
    /// <summary>Owned items, by instance name.</summary>
    public Dictionary<string, Item> item = new();
    public Dictionary<string, int> runStats = new();
    private readonly Dictionary<string, ItemAttributes> itemsSpawned = new();

    private void Awake() => instance = this;

    // Gives a spawned item the first owned instance name of its kind that no live item carries, else a new one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemFetchName(string itemName, ItemAttributes itemAttributes, int photonViewID)
    {
        string name = null;
        for (int n = 1; name == null; n++)
        {
            string candidate = itemName + "/" + n;
            if (!item.ContainsKey(candidate) || !itemsSpawned.TryGetValue(candidate, out ItemAttributes live) || !live
                || live == itemAttributes)
                name = candidate;
        }
        item[name] = itemAttributes.item;
        itemsSpawned[name] = itemAttributes;
        PhotonView view = itemAttributes.GetComponent<PhotonView>();
        if (GameManager.Multiplayer() && view) view.RPC("GetItemNameRPC", RpcTarget.All, name);
        else itemAttributes.GetItemNameRPC(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemRemove(string instanceName)
    {
        item.Remove(instanceName);
        itemsSpawned.Remove(instanceName);
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    private float itemValueMultiplier = 4f;
    internal float ValueMultiplier => itemValueMultiplier;

    private void Awake() => instance = this;

    // Puts one shop instance of every buyable item on the shelf; each rolls its price in its Start.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !StatsManager.instance) return;
        int slot = 0;
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
            if (item && item.prefab != null && !string.IsNullOrEmpty(item.prefab.ResourcePath))
                RunManager.instance.SpawnItem(item.prefab.ResourcePath, new Vector3(3f * slot++, 0f, 6f), Quaternion.identity);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Generated = true;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    private void Awake() => instance = this;
    public static bool Multiplayer() => HostGame.Multiplayer;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public bool DisableInput;
    private void Awake() => instance = this;
}

public static class SemiFunc
{
    internal const int LayerDefault = 0, LayerPhysGrabObject = 16, LayerPlayer = 17, LayerEnemy = 20;

    public static bool RunIsLevel() => Level("Level");
    public static bool RunIsShop() => Level("Shop");
    public static bool RunIsArena() => Level("Arena");
    private static bool Level(string name) => RunManager.instance && RunManager.instance.levelCurrent == name;
    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool InputDown(InputKey key) => InputManager.instance && InputManager.instance.KeyDown(key);
    public static bool InputHold(InputKey key) => InputManager.instance && InputManager.instance.KeyHold(key);
    public static bool NoTextInputsActive() => !InputManager.instance || !InputManager.instance.textInputActive;
    public static LayerMask LayerMaskGetShouldHits() =>
        1 << LayerDefault | 1 << LayerPhysGrabObject | 1 << LayerPlayer | 1 << LayerEnemy;
    public static LayerMask LayerMaskGetPhysGrabObject() => 1 << LayerPhysGrabObject;

    // Replaces each "[key]" tag (e.g. "[interact]") with the key's binding or gamepad glyph between prefix and suffix.
    public static string InputDisplayReplaceTags(string text, string prefix, string suffix)
    {
        foreach (InputKey key in Enum.GetValues(typeof(InputKey)))
        {
            string tag = "[" + key.ToString().ToLowerInvariant() + "]";
            if (!text.Contains(tag)) continue;
            string label = InputGlyphs.CurrentDevice == InputDeviceType.Keyboard
                ? (InputManager.instance ? InputManager.instance.InputDisplayGet(key) : key.ToString())
                : InputGlyphs.GetSpriteTag(key, InputGlyphs.CurrentDevice);
            text = text.Replace(tag, prefix + label + suffix);
        }
        return text;
    }
}

public enum InputKey { Jump, Sprint, Crouch, Grab, Rotate, Interact, Chat, Menu }
public enum InputDeviceType { Keyboard, Xbox, PlayStation, GenericGamepad }

public static class InputGlyphs
{
    public static InputDeviceType CurrentDevice = InputDeviceType.Keyboard;
    public static string GetSpriteTag(InputKey key, InputDeviceType device) =>
        "<sprite name=\"" + device.ToString().ToLowerInvariant() + "_" + key.ToString().ToLowerInvariant() + "\">";
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public bool textInputActive;
    // Each held key with the first frame it counts as held.
    private readonly Dictionary<InputKey, int> held = new();
    private readonly Dictionary<InputKey, string> bindings = new()
    {
        [InputKey.Jump] = "Space", [InputKey.Sprint] = "Shift", [InputKey.Crouch] = "Ctrl", [InputKey.Grab] = "Mouse 0",
        [InputKey.Rotate] = "Mouse 1", [InputKey.Interact] = "E", [InputKey.Chat] = "T", [InputKey.Menu] = "Esc",
    };

    private void Awake() => instance = this;

    // A key held between frames counts from the next frame on; its first held frame is its "down" frame.
    public void SetHeld(InputKey key, bool value)
    {
        if (!value) held.Remove(key);
        else if (!held.ContainsKey(key)) held[key] = Time.frameCount + 1;
    }
    public bool KeyDown(InputKey key) => held.TryGetValue(key, out int frame) && frame == Time.frameCount;
    public bool KeyHold(InputKey key) => held.TryGetValue(key, out int frame) && frame <= Time.frameCount;
    public string InputDisplayGet(InputKey key) => bindings.TryGetValue(key, out string label) ? label : key.ToString();
}

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player: the first avatar awake.</summary>
    public static PlayerAvatar instance;
    public string playerName = "Player";
    private bool deadSet;
    private bool isDisabled;

    private void Awake() { if (!instance) instance = this; }
    public void PlayerDeath(int enemyIndex) { deadSet = true; isDisabled = true; }
    public void Revive() { deadSet = false; isDisabled = false; }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    private float InputDisableTimer;

    private void Awake() => instance = this;
    public void InputDisable(float time) => InputDisableTimer = Mathf.Max(InputDisableTimer, time);
    private void Update() { if (InputDisableTimer > 0f) InputDisableTimer -= Time.deltaTime; }
}
