// Stand-in for the host game (Assembly-CSharp), written for this project: the driver that boots it and its stock content.
using System;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>Drives the stand-in game for the example and the tests; not part of the host game itself.</summary>
public static class HostGame
{
    private static bool multiplayer;
    private static Mesh cube;
    private static Material paint;

    /// <summary>A multiplayer run: also puts Photon in a room. Boot sets it back to single player.</summary>
    public static bool Multiplayer
    {
        get => multiplayer;
        set { multiplayer = value; PhotonNetwork.InRoom = value; }
    }

    /// <summary>Fresh engine and Photon, stock items, the kept managers, the local player and the HUD; one frame.</summary>
    public static void Boot()
    {
        Engine.Reset();
        PhotonNetwork.Reset();
        multiplayer = false;
        InputGlyphs.CurrentDevice = InputDeviceType.Keyboard;
        cube = new Mesh { name = "Cube" };
        paint = new Material(Shader.Find("Standard")) { name = "Stock paint" };
        Kept("Run Manager", typeof(RunManager));
        StatsManager stats = Kept("Stats Manager", typeof(StatsManager)).GetComponent<StatsManager>();
        Kept("Shop Manager", typeof(ShopManager));
        Kept("Game Manager", typeof(GameManager));
        Kept("Game Director", typeof(GameDirector));
        Kept("Enemy Director", typeof(EnemyDirector));
        Kept("Input Manager", typeof(InputManager));
        Kept("Player", typeof(PlayerAvatar), typeof(PlayerController));
        Hud();
        Hauler(stats);
        Handgun(stats);
        GameObject cart = Prefab("Item Cart Medium");
        Box("Colliders/Cart", cart.transform, new Vector3(0f, .5f, 0f), new Vector3(1.2f, 1f, 1.8f));
        Stock(stats, cart, "C.A.R.T.", "Rolls loot to the truck.", 2500f, 3500f, new Color(.9f, .6f, .1f));
        GameObject pack = Prefab("Item Health Pack Small");
        Box("Colliders/Pack", pack.transform, new Vector3(0f, .1f, 0f), new Vector3(.3f, .2f, .3f));
        Stock(stats, pack, "Small Health Pack", "Heals a little.", 1000f, 1500f, new Color(.2f, .9f, .3f));
        Engine.Step();
    }

    /// <summary>Loads the shop, puts every buyable item on its shelf and runs one frame (prices roll).</summary>
    public static void OpenShop()
    {
        SceneManager.LoadScene("Shop");
        RunManager.instance.levelCurrent = "Shop";
        ShopManager.instance.GetAllItemsFromStatsManager();
        Engine.Step();
    }

    /// <summary>Loads a mission level with its LevelGenerator and runs one frame (the level is generated).</summary>
    public static void StartLevel()
    {
        SceneManager.LoadScene("Level");
        RunManager.instance.levelCurrent = "Level";
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        Engine.Step();
    }

    public static GameObject Spawn(string resourcePath, Vector3 position, Quaternion rotation) =>
        RunManager.instance.SpawnItem(resourcePath, position, rotation);

    /// <summary>An enemy (full health 100, 200 or 300 by difficulty) with a box on the enemy layer.</summary>
    public static EnemyParent SpawnEnemy(string enemyName, Vector3 position, EnemyParent.Difficulty difficulty)
    {
        GameObject root = Prefab("Enemy - " + enemyName);
        root.transform.position = position;
        Transform enable = Node("Enable", root.transform, Vector3.zero), body = Node("Enemy", enable, Vector3.zero);
        EnemyParent parent = root.AddComponent<EnemyParent>();
        Enemy enemy = body.gameObject.AddComponent<Enemy>();
        body.gameObject.AddComponent<EnemyHealth>().health = 100 * ((int)difficulty + 1);
        enemy.CenterTransform = Node("Center", body, new Vector3(0f, 1f, 0f));
        enemy.EnemyParent = parent;
        Box("Rigidbody", body, new Vector3(0f, .9f, 0f), new Vector3(.8f, 1.8f, .8f), SemiFunc.LayerEnemy)
            .gameObject.AddComponent<EnemyRigidbody>().enemy = enemy;
        parent.enemyName = enemyName;
        parent.difficulty = difficulty;
        parent.EnableObject = enable.gameObject;
        parent.Enemy = enemy;
        root.SetActive(true);
        return parent;
    }

    /// <summary>A station whose charge area is a 4 × 2 × 4 box centred 1 m above the position.</summary>
    public static ChargingStation SpawnChargingStation(Vector3 position)
    {
        GameObject root = Prefab("Charging Station");
        root.transform.position = position;
        Node("Charge Area", root.transform, new Vector3(0f, 1f, 0f)).localScale = new Vector3(4f, 2f, 4f);
        Visual("Charging Station Mesh", root.transform, new Vector3(0f, .5f, -2.5f));
        ChargingStation station = root.AddComponent<ChargingStation>();
        root.SetActive(true);
        return station;
    }

    /// <summary>The local player in the driver's seat, mount finished.</summary>
    public static void Seat(ItemVehicle vehicle)
    {
        vehicle.Mount(PlayerAvatar.instance);
        ItemVehicle.VehicleSeat seat = vehicle.seats[0];
        seat.reachedFirstMount = true;
        seat.mountFinishTimer = 0f;
        PlayerAvatar.instance.transform.position = seat.seatTransform.position;
    }

    public static void Hold(InputKey key, bool held) => InputManager.instance.SetHeld(key, held);

    private static GameObject Kept(string name, params Type[] components)
    {
        GameObject go = new(name, components);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    // Built inactive, so no component wakes before the whole object is set up.
    private static GameObject Prefab(string name)
    {
        GameObject go = new(name);
        go.SetActive(false);
        return go;
    }

    private static Transform Node(string name, Transform parent, Vector3 position)
    {
        Transform node = new GameObject(name).transform;
        node.SetParent(parent, false);
        node.localPosition = position;
        return node;
    }

    // A path like "Colliders/Deck" makes (or reuses) the intermediate nodes.
    private static Transform Box(string path, Transform parent, Vector3 position, Vector3 size, int layer = SemiFunc.LayerPhysGrabObject)
    {
        string[] names = path.Split('/');
        for (int i = 0; i < names.Length - 1; i++) parent = parent.Find(names[i]) ?? Node(names[i], parent, Vector3.zero);
        Transform node = Node(names[names.Length - 1], parent, position);
        node.gameObject.layer = layer;
        node.gameObject.AddComponent<BoxCollider>().size = size;
        return node;
    }

    private static Transform Visual(string name, Transform parent, Vector3 position, Material material = null)
    {
        Transform node = Node(name, parent, position);
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = cube;
        node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material ? material : paint;
        return node;
    }

    // Gives the prefab its Item (with price range and colours), registers it in Resources and makes it buyable.
    private static void Stock(StatsManager stats, GameObject root, string label, string description, float min, float max, Color color)
    {
        string path = "Items/" + root.name;
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = root.name;
        item.itemName = item.itemNameLocalized = label;
        item.description = description;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.name = "Value " + label;
        item.value.valueMin = min;
        item.value.valueMax = max;
        item.colorPreset = ScriptableObject.CreateInstance<ColorPresets>();
        item.colorPreset.name = "Colors " + label;
        item.colorPreset.colorMain = color;
        item.colorPreset.colorLight = Color.Lerp(color, Color.white, .5f);
        item.colorPreset.colorDark = color * .5f;
        item.prefab = new PrefabRef { ResourcePath = path, Prefab = root };
        root.AddComponent<PhotonView>();
        root.AddComponent<ItemAttributes>().item = item;
        Register(path, root);
        stats.itemDictionary[root.name] = item;
    }

    private static void Register(string path, GameObject prefab)
    {
        Resources.Register(path, prefab);
        prefab.SetActive(true);
    }

    // The full-size Hauler: seat and first mount as root children, a seat base box below the seat, five mesh
    // states, steering, handle, the valuable box with two hatches under the mesh root, and one honk.
    private static void Hauler(StatsManager stats)
    {
        GameObject root = Prefab("Item Vehicle Semiscooter");
        Transform top = root.transform;
        Box("Colliders/Chassis", top, new Vector3(0f, .35f, 0f), new Vector3(1.1f, .5f, 2.4f));
        Box("Colliders/Seat Base", top, new Vector3(0f, .75f, -.35f), new Vector3(.5f, .3f, .6f));
        Box("Colliders/Steering Column", top, new Vector3(0f, .9f, .9f), new Vector3(.2f, .8f, .2f));
        Box("Colliders/Storage", top, new Vector3(0f, .85f, -.95f), new Vector3(1f, .5f, .6f));
        Transform seat = Node("Seat", top, new Vector3(0f, 1f, -.35f));
        Transform mount = Node("First Mount", top, new Vector3(.9f, .1f, -.35f));
        Transform mesh = Node("Mesh", top, Vector3.zero);
        for (int state = 1; state <= 5; state++)
        {
            Transform body = Node("Mesh State " + state, mesh, Vector3.zero);
            Visual(state < 5 ? "item vehicle bike body" : "item vehicle bike wreck", body, new Vector3(0f, .4f, 0f));
            if (state < 5) Visual("item vehicle bike seat f " + (state == 1 ? "MAIN" : "BROKEN " + (state - 1)), body, new Vector3(0f, .95f, -.35f));
            body.gameObject.SetActive(state == 1);
        }
        Transform steering = Node("Steering", mesh, new Vector3(0f, 1.1f, .9f));
        for (int state = 1; state <= 5; state++)
            Visual("Steering Mesh State " + state, steering, Vector3.zero).gameObject.SetActive(state == 1);
        Visual("Cart Handle", mesh, new Vector3(0f, 1.2f, 1.05f));
        Transform box = Node("Item Valuable Box", mesh, new Vector3(0f, .9f, -.95f));
        Visual("item vehicle box", box, Vector3.zero);
        ItemValuableBox storage = box.gameObject.AddComponent<ItemValuableBox>();
        storage.hatch1Transform = Visual("Hatch 1", box, new Vector3(.25f, .3f, 0f));
        storage.hatch2Transform = Visual("Hatch 2", box, new Vector3(-.25f, .3f, 0f));
        storage.valueLimit = 5000f;
        Node("Item Volume", top, new Vector3(0f, 1.2f, -.95f)).gameObject.AddComponent<ItemVolume>();
        root.AddComponent<ItemBattery>();
        ItemVehicle vehicle = root.AddComponent<ItemVehicle>();
        vehicle.seats = new[] { new ItemVehicle.VehicleSeat { seatTransform = seat, firstMountTransform = mount } };
        vehicle.meshTransform = mesh;
        vehicle.steeringTransform = steering;
        vehicle.valuableBox = storage;
        vehicle.honkSounds = new[] { new Sound { Sounds = new[] { Tone("Vehicle Honk", 415f) }, Type = AudioManager.AudioType.VehicleHonk } };
        Stock(stats, root, "Hauler", "A ridable hauler with a loot box.", 3000f, 4500f, new Color(.2f, .5f, 1f));
    }

    // The handgun with its bullet (trail, impact, hurt collider) and muzzle flash (particles, light, glow) prefabs.
    private static void Handgun(StatsManager stats)
    {
        Material glow = new(Shader.Find("Standard")) { name = "Gun glow", color = new Color(1f, .75f, .3f) };
        GameObject bullet = Prefab("Item Gun Bullet");
        ItemGunBullet shot = bullet.AddComponent<ItemGunBullet>();
        LineRenderer line = Node("Shoot Line", bullet.transform, Vector3.zero).gameObject.AddComponent<LineRenderer>();
        line.sharedMaterial = glow;
        line.useWorldSpace = true;
        line.widthMultiplier = .1f;
        Gradient gradient = new();
        gradient.SetKeys(new[] { new GradientColorKey(glow.color, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        line.colorGradient = gradient;
        line.gameObject.SetActive(false);
        shot.shootLine = line;
        shot.hitEffect = Effects("Hit Effect", bullet.transform, glow);
        Transform hurt = Node("Hurt Collider", bullet.transform, Vector3.zero);
        hurt.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        shot.hurtCollider = hurt.gameObject.AddComponent<HurtCollider>();
        hurt.gameObject.SetActive(false);
        Register("Effects/Item Gun Bullet", bullet);

        GameObject flash = Prefab("Item Gun Muzzle Flash");
        flash.AddComponent<ItemGunMuzzleFlash>();
        Effects("Flash", flash.transform, glow);
        Register("Effects/Item Gun Muzzle Flash", flash);

        GameObject gun = Prefab("Item Gun Handgun");
        Box("Colliders/Grip", gun.transform, new Vector3(0f, .05f, 0f), new Vector3(.06f, .15f, .25f));
        Visual("Handgun Mesh", gun.transform, Vector3.zero);
        gun.AddComponent<ItemBattery>();
        ItemGun itemGun = gun.AddComponent<ItemGun>();
        itemGun.bulletPrefab = bullet;
        itemGun.muzzleFlashPrefab = flash;
        itemGun.shootLineWidthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(.2f, 0f));
        Stock(stats, gun, "Handgun", "Shoots.", 5000f, 7000f, new Color(.8f, .8f, .8f));
    }

    // An inactive effect: particles, a light and a glowing quad.
    private static GameObject Effects(string name, Transform parent, Material glow)
    {
        Transform node = Node(name, parent, Vector3.zero);
        ParticleSystem.MainModule main = node.gameObject.AddComponent<ParticleSystem>().main;
        main.startColor = new ParticleSystem.MinMaxGradient(glow.color, Color.white);
        Light light = Node(name + " Light", node, Vector3.zero).gameObject.AddComponent<Light>();
        light.color = glow.color;
        light.intensity = 2f;
        Visual(name + " Glow", node, Vector3.zero, glow);
        node.gameObject.SetActive(false);
        return node.gameObject;
    }

    private static AudioClip Tone(string name, float frequency)
    {
        float[] wave = new float[4800];
        for (int i = 0; i < wave.Length; i++) wave[i] = .5f * Mathf.Sin(2f * Mathf.PI * frequency * i / 24000f);
        AudioClip clip = AudioClip.Create(name, wave.Length, 1, 24000, false);
        clip.SetData(wave, 0);
        return clip;
    }

    private static void Hud()
    {
        Transform canvas = Kept("HUD Canvas", typeof(RectTransform)).transform;
        Ui("Item Info", canvas, typeof(TextMeshProUGUI), typeof(ItemInfoUI));
        GameObject bar = new("Battery Bar", typeof(RectTransform), typeof(RawImage)) { layer = 5 };
        Register("UI/Battery Bar", bar);
        Transform battery = Ui("Battery UI", canvas);
        battery.gameObject.SetActive(false);
        Transform meter = Ui("Battery", battery);
        BatteryVisualLogic logic = meter.gameObject.AddComponent<BatteryVisualLogic>();
        logic.inUI = true;
        logic.batteryBarPrefab = bar;
        logic.batteryBorderMain = Ui("Border", meter, typeof(RawImage)).GetComponent<RawImage>();
        logic.batteryBarContainer = Ui("Bars", meter, typeof(HorizontalLayoutGroup));
        logic.batteryBarContainerGroup = logic.batteryBarContainer.GetComponent<HorizontalLayoutGroup>();
        battery.gameObject.AddComponent<BatteryUI>().batteryVisualLogic = logic;
        battery.gameObject.SetActive(true);
    }

    private static Transform Ui(string name, Transform parent, params Type[] components)
    {
        Transform node = new GameObject(name, typeof(RectTransform)).transform;
        node.gameObject.layer = 5;
        node.SetParent(parent, false);
        foreach (Type type in components) node.gameObject.AddComponent(type);
        return node;
    }
}
