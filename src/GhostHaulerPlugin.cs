/*
 * Builds a Ghost variant of the stock Hauler: it copies the stock prefab, gives the copy its own
 * item, price, doubled storage limit and raised seat, registers it, and fits a custom model onto
 * each spawned copy. Awake parses the model file, installs Harmony postfixes and registers the
 * prefab. Any failure in that step unpatches and tears everything down, while the later parking
 * setup can fail on its own. The ItemVehicle.Start postfix makes one HaulerSkin per Ghost
 * instance, and LateUpdate syncs each skin every frame until its Sync returns false or throws. All
 * skins share the meshes and materials that GhostAsset parsed once, so those live until Shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using REPOLib.Modules;

namespace PrilaRex;

[BepInPlugin("lorvinia.ghosthauler", "Ghost Hauler", "0.4.1")]
// Never load before its purchase and parking dependencies.
[BepInDependency("lorvinia.elephanttruck", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("lorvinia.elephantcart", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("REPOLib", "4.5.1")]
public sealed class GhostHaulerPlugin : BaseUnityPlugin
{
    private const string ItemKey = "Item Vehicle Ghost Hauler";
    private const string ResourceKey = "Items/Item Vehicle Ghost Hauler";

    // Lifts only the rider.
    internal const float SeatLift = 0.45f;
    /// <summary>
    /// Reflected private pool fields of RunManager; CacheTemplate writes the Ghost template into
    /// both, and Awake aborts if either is null.
    /// </summary>
    private static readonly FieldInfo SoloPool = AccessTools.Field(typeof(RunManager), "singleplayerPool");
    private static readonly FieldInfo NetworkPool = AccessTools.Field(typeof(RunManager), "multiplayerPool");

    /// <summary>
    /// Static so the static Harmony callbacks can reach the live plugin's state; Shutdown clears it
    /// only when it still points at this instance.
    /// </summary>
    private static GhostHaulerPlugin instance;
    private Harmony hooks;
    private GhostAsset asset;
    /// <summary>
    /// One skin per spawned Ghost. LateUpdate adds and removes entries as vehicles appear and
    /// vanish.
    /// </summary>
    private readonly List<HaulerSkin> skins = new();
    private GameObject holder;
    private GameObject template;
    private Item variant;
    private Value price;
    /// <summary>
    /// Stays null if parking setup fails or has not run, which makes Update a no-op.
    /// </summary>
    private GhostParking parking;
    private void Awake()
    {
        try
        {
            string directory = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");
            // Mesh/material construction and model parsing finish before
            // Harmony patches or REPOLib registration mutate process state.
            asset = new GhostAsset(directory);
            // Set before any patch is installed, because the postfixes return early while instance
            // is null.
            instance = this;
            hooks = new Harmony(Info.Metadata.GUID);
            hooks.Patch(AccessTools.Method(typeof(ItemVehicle), "Start"),
                postfix: new HarmonyMethod(typeof(GhostHaulerPlugin), nameof(OnVehicleStarted)));
            // RunManager stores its prefab pools in private fields.
            if (SoloPool == null || NetworkPool == null)
                throw new MissingFieldException("Vehicle prefab pools unavailable.");
            // Re-runs CacheTemplate at every level start, so the template is put back into the
            // pools on each level load.
            hooks.Patch(AccessTools.Method(typeof(LevelGenerator), "Start"),
                postfix: new HarmonyMethod(typeof(GhostHaulerPlugin), nameof(CacheTemplate)));
            GhostPrice.Install(hooks);
            GhostControls.Install(hooks);
            GhostPods.InstallPower(hooks);
            RegisterVehicle();
            Logger.LogInfo("Registered " + ResourceKey + " with independent purchases and double storage.");
        }
        catch (Exception exception)
        {
            // Undoes whatever part of the setup above had already run (patches, prefab holder,
            // item, price, model) before the error was logged.
            Shutdown();
            Logger.LogError("Ghost Hauler unavailable. Stock visuals retained. " + exception);
            return;
        }
        try
        {
            // The config value is read once, here, and passed by value to GhostParking.
            ConfigEntry<bool> spawn = Config.Bind("General", "SpawnBehindElephantCart", true,
                "Park one free Ghost behind the Elephant Cart each mission. Host setting. Restart after changing.");
            parking = GhostParking.Install(hooks, Logger, variant, spawn.Value);
        }
        catch (Exception exception)
        {
            Logger.LogError("Elephant Cart integration unavailable. The shop Ghost is still enabled. " + exception);
        }
    }
    private void Update()
    {
        if (parking != null) parking.Tick();
    }
    private void RegisterVehicle()
    {
        GameObject source = Resources.Load<GameObject>("Items/Item Vehicle Semiscooter");
        if (source == null) throw new InvalidOperationException("Full-size Hauler prefab missing.");

        // The inactive holder keeps this object inert.
        holder = new("Ghost Hauler Prefabs");
        // The holder is inactive, so the template below stays inactive in the hierarchy even
        // though its own activeSelf is set true. Copies instantiated from it start active.
        holder.SetActive(false);
        DontDestroyOnLoad(holder);
        template = Instantiate(source, holder.transform, false);
        template.name = ItemKey;
        // The template's activeSelf is true, so any clone made from it does not need a separate
        // activation step.
        template.SetActive(true);
        ItemAttributes stats = template.GetComponent<ItemAttributes>();
        Item stockItem = stats.item;
        // The stock Item is cloned so that the name, description and price edits never touch the
        // stock Hauler. Only the template's ItemAttributes is pointed at the clone.
        variant = Instantiate(stockItem);
        // Keeps this runtime-created asset from being unloaded by Unity's unused-asset sweep,
        // since no scene object may reference it between levels.
        variant.hideFlags = HideFlags.DontUnloadUnusedAsset;
        variant.name = ItemKey;
        variant.itemName = "Ghost Hauler";
        variant.itemNameLocalized = null;
        variant.description = "Carries twice as much loot as a standard Hauler.";
        stats.item = variant;

        price = GhostPrice.Configure(stockItem, variant);
        price.hideFlags = HideFlags.DontUnloadUnusedAsset;
        ItemVehicle ghost = template.GetComponent<ItemVehicle>();
        ItemVehicle original = source.GetComponent<ItemVehicle>();
        GhostStorage.Configure(ghost, original);
        RaiseSeat(ghost);
        // The returned path must equal ResourceKey, which is "Items/" plus ItemKey, the template
        // name set above. Otherwise the pool entries written by CacheTemplate would sit under a
        // different key.
        PrefabRef registered = Items.RegisterItem(stats);
        if (registered == null || registered.ResourcePath != ResourceKey)
            throw new InvalidOperationException("Could not register the Ghost Hauler item.");
        // Fills the pools right away, in case a RunManager already exists when registration
        // happens.
        CacheTemplate();
    }
    // Check the stock rider hierarchy before changing transforms, add a support
    // under the lifted seat, then move the seat and its seat visuals up.
    private static void RaiseSeat(ItemVehicle ghost)
    {
        ItemVehicle.VehicleSeat seat = ghost.seats[0];
        Vector3 lift = Vector3.up * SeatLift;
        // Both transforms must be direct children of the vehicle root so that the local-position
        // offsets below move them straight up in vehicle space.
        if (seat.seatTransform.parent != ghost.transform || seat.firstMountTransform.parent != ghost.transform)
            throw new InvalidOperationException("Unexpected Ghost rider hierarchy.");
        Vector3 seatPosition = seat.seatTransform.localPosition;
        Transform chassis = ghost.transform.Find("Colliders");
        if (chassis == null) throw new InvalidOperationException("Hauler chassis missing.");
        BoxCollider deck = null;
        float deckTop = float.MinValue;
        // Picks the highest enabled, non-trigger box whose XZ footprint contains the seat point
        // and whose top lies below the seat, meaning the surface the seat currently rests on.
        foreach (BoxCollider collider in chassis.GetComponentsInChildren<BoxCollider>(true))
        {
            if (collider.isTrigger || !collider.enabled) continue;
            // Converts the seat point into the collider's own space, relative to its center, so
            // the footprint test works for rotated or scaled colliders.
            Vector3 local = collider.transform.InverseTransformPoint(
                ghost.transform.TransformPoint(seatPosition)) - collider.center;
            if (Mathf.Abs(local.x) > collider.size.x * 0.5f || Mathf.Abs(local.z) > collider.size.z * 0.5f)
                continue;
            Vector3 point = collider.transform.TransformPoint(collider.center + Vector3.up * (collider.size.y * 0.5f));
            float height = ghost.transform.InverseTransformPoint(point).y;
            // Example: with the seat at y 1.0 and box tops at 0.4, 0.7 and 1.2, the 1.2 box fails
            // the below-seat test and 0.7 wins over 0.4.
            if (height < seatPosition.y && height > deckTop)
            {
                deck = collider;
                deckTop = height;
            }
        }
        if (deck == null) throw new InvalidOperationException("Hauler seat support missing.");

        // The support clones the deck collider's GameObject under the same chassis, so it keeps
        // the deck's layer and components.
        GameObject support = Instantiate(deck.gameObject, chassis, false);
        support.name = "Ghost seat support";
        support.transform.localRotation = Quaternion.identity;
        // With the box reset to a unit size below, these scale values become the support's
        // dimensions in chassis space.
        support.transform.localScale = new Vector3(0.36f, 0.08f, 0.4f);
        // The support's top sits at the lifted deck height.
        support.transform.position = ghost.transform.TransformPoint(
            seatPosition.x, deckTop + SeatLift - 0.04f, seatPosition.z);
        BoxCollider collision = support.GetComponent<BoxCollider>();
        collision.size = Vector3.one;
        collision.center = Vector3.zero;
        // Turns off any renderer the cloned object carries so the support only collides.
        // HaulerSkin.Collect later skips renderers that are already forced off.
        foreach (Renderer renderer in support.GetComponentsInChildren<Renderer>(true))
            renderer.forceRenderingOff = true;

        seat.seatTransform.localPosition = seatPosition + lift;
        seat.firstMountTransform.localPosition += lift;
        // States 1 to 4 map to the seat mesh suffixes "MAIN", "BROKEN 1", "BROKEN 2" and "BROKEN
        // 3". A missing visual is skipped instead of failing.
        for (int state = 1; state <= 4; state++)
        {
            string label = state == 1 ? "MAIN" : "BROKEN " + (state - 1);
            Transform visual = ghost.meshTransform.Find(
                "Mesh State " + state + "/item vehicle bike seat f " + label);
            if (visual != null) visual.localPosition += lift;
        }
    }
    /// <summary>
    /// Runs once at registration and again as the LevelGenerator.Start postfix. It returns quietly
    /// when the plugin, template or RunManager is missing, and it overwrites any existing entry
    /// under ResourceKey in both pools.
    /// </summary>
    private static void CacheTemplate()
    {
        RunManager manager = RunManager.instance;
        if (instance == null || instance.template == null || manager == null) return;
        Dictionary<string, UnityEngine.Object> pool = (Dictionary<string, UnityEngine.Object>)SoloPool.GetValue(manager);
        MultiplayerPool network = (MultiplayerPool)NetworkPool.GetValue(manager);
        pool[ResourceKey] = instance.template;
        network.ResourceCache[ResourceKey] = instance.template;
    }

    // Postfix on ItemVehicle.Start. Ignore vehicles of other items.
    private static void OnVehicleStarted(ItemVehicle __instance)
    {
        // Runs for every ItemVehicle. The item comparison is by reference to the cloned variant,
        // so stock Haulers sharing the prefab layout are ignored.
        if (instance == null || __instance == null) return;
        try
        {
            ItemAttributes data = __instance.GetComponent<ItemAttributes>();
            if (data == null || data.item != instance.variant) return;
            HaulerSkin skin = HaulerSkin.Create(__instance, instance.asset);
            // Create returns null when the vehicle lacks the expected stock layout, already
            // carries a Ghost model, or fails its first Sync. Those vehicles keep stock visuals.
            if (skin == null) return;
            instance.skins.Add(skin);
            instance.Logger.LogInfo("Fitted Ghost visuals to " + __instance.name + ".");
        }
        catch (Exception exception) { instance.Logger.LogError("Could not fit Ghost Hauler. " + exception); }
    }

    // Sync every fitted vehicle after this frame's updates. Stop retaining
    // one the moment its vehicle, valuable box or model disappears.
    private void LateUpdate()
    {
        // Walks backwards so that RemoveAt does not shift entries that are still unvisited.
        for (int index = skins.Count - 1; index >= 0; index--)
        {
            try
            {
                if (skins[index].Sync()) continue;
            }
            catch (Exception exception) { Logger.LogError("Restoring stock Hauler. " + exception); }
            // Reached when Sync returns false or throws. Dispose gives the stock renderers back
            // before the skin is dropped.
            skins[index].Dispose();
            skins.RemoveAt(index);
        }
    }

    // Unpatch and clean up on destroy.
    private void OnDestroy() { Shutdown(); }
    /// <summary>
    /// Each step checks for null so that this can run after a partial Awake and again from
    /// OnDestroy. Unpatching comes before disposing skins so no new skins are created meanwhile.
    /// </summary>
    private void Shutdown()
    {
        parking = null;
        if (instance == this) instance = null;
        if (hooks != null) { hooks.UnpatchSelf(); hooks = null; }
        foreach (HaulerSkin skin in skins) skin.Dispose();
        skins.Clear();
        if (holder != null) Destroy(holder);
        if (variant != null) Destroy(variant);
        if (price != null) Destroy(price);
        if (asset != null) { asset.Dispose(); asset = null; }
    }
}
/// <summary>
/// Overlay model under the mesh root that hides the stock renderers without
/// reparenting or disabling stock mesh states, and swings its door leaves
/// with the stock hatches.
/// </summary>
internal sealed class HaulerSkin : IDisposable
{
    /// <summary>
    /// May be null. Sync then falls back to reading the wreck mesh state and the box's active flag.
    /// </summary>
    private static readonly FieldInfo FullyDestroyed = AccessTools.Field(typeof(ItemVehicle), "isFullyDestroyed");

    /// <summary>
    /// A mostly-forward axis tilted slightly upward, shared by both door leaves.
    /// </summary>
    private static readonly Vector3 HingeAxis = new Vector3(0f, .085f, 1f).normalized;
    private readonly List<Transform> rightLeaf = new();
    private readonly List<Transform> leftLeaf = new();
    /// <summary>
    /// The stock renderers this skin hides while its model shows. Collect fills it once in Create.
    /// </summary>
    private readonly List<Renderer> stock = new();
    private ItemVehicle vehicle;
    private ItemValuableBox box;
    private Transform wreck;
    private GameObject model;
    private GhostPods pods;
    /// <summary>
    /// True while the Ghost model is shown and the stock renderers are forced off.
    /// </summary>
    private bool showing;
    internal static HaulerSkin Create(ItemVehicle vehicle, GhostAsset asset)
    {
        Transform meshes = vehicle.meshTransform;
        ItemValuableBox box = vehicle.valuableBox;

        // Require the stock Hauler's mesh states, its valuable box under the
        // mesh root and a scene object before parenting anything.
        if (meshes == null || box == null || box.hatch1Transform == null || box.hatch2Transform == null ||
            !vehicle.gameObject.scene.IsValid() || meshes.Find("Item Valuable Box") != box.transform ||
            meshes.Find("Mesh State 1/item vehicle bike seat f MAIN") == null ||
            meshes.Find("Steering/Steering Mesh State 1") == null ||
            meshes.Find("Mesh State 5") == null || meshes.Find("Ghost Hauler") != null) return null;

        // Nothing is parented before the checks above pass. From here on, a failure disposes the
        // partly built skin.
        HaulerSkin skin = new();
        skin.vehicle = vehicle;
        skin.box = box;
        skin.wreck = meshes.Find("Mesh State 5");
        try
        {
            // States 1 to 5 include the wreck state, so the stock wreck is also hidden whenever
            // the Ghost is shown.
            for (int state = 1; state <= 5; state++)
            {
                skin.Collect(meshes.Find("Mesh State " + state));
                skin.Collect(meshes.Find("Steering/Steering Mesh State " + state));
            }
            skin.Collect(meshes.Find("Cart Handle"));

            // The valuable box's renderers are hidden too.
            skin.Collect(box.transform);

            // Starts inactive so that parts appear only once the first Sync shows the model.
            skin.model = new("Ghost Hauler");
            skin.model.SetActive(false);
            skin.model.transform.SetParent(meshes, false);
            Transform pod0 = null, pod1 = null;
            foreach (GhostAsset.Part part in asset.Parts)
            {
                GameObject child = new(part.Name);
                child.transform.SetParent(skin.model.transform, false);
                child.transform.localPosition = part.Pivot;
                child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                child.AddComponent<MeshRenderer>().sharedMaterial = part.Material;
                // Group 0 is hull, 1 and 2 are the two door leaves, and 3 and 4 are the pods.
                // GhostAsset requires every group to be present.
                if (part.Group == 1) skin.rightLeaf.Add(child.transform);
                if (part.Group == 2) skin.leftLeaf.Add(child.transform);
                if (part.Group == 3) pod0 = child.transform;
                if (part.Group == 4) pod1 = child.transform;
            }
            skin.pods = new GhostPods(vehicle, pod0, pod1);
            // The first Sync either shows the model or finds the vehicle already unusable. In that
            // case nothing is kept.
            if (skin.Sync()) return skin;
            skin.Dispose();
            return null;
        }
        catch
        {
            skin.Dispose();
            // Rethrows after cleanup so the OnVehicleStarted catch can log the error.
            throw;
        }
    }
    /// <summary>
    /// Skips renderers that are already forced off, so restoring visibility later never turns on
    /// something that was hidden beforehand.
    /// </summary>
    private void Collect(Transform root)
    {
        if (root == null) return;
        foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            if (!renderer.forceRenderingOff) stock.Add(renderer);
    }

    // Toggle stock model visibility while leaving every transform intact.
    private void Show(bool value)
    {
        // The activeSelf check lets a call with the same value still re-sync a model that was
        // toggled elsewhere.
        if (showing == value && model != null && model.activeSelf == value) return;
        showing = value;
        foreach (Renderer renderer in stock)
            if (renderer != null) renderer.forceRenderingOff = value;
        if (model != null) model.SetActive(value);
    }
    internal bool Sync()
    {
        if (vehicle == null || box == null || wreck == null || model == null ||
            box.hatch1Transform == null || box.hatch2Transform == null) return false;
        // When the field exists it decides the state. Otherwise a vehicle counts as destroyed when
        // its wreck state is active and its valuable box is not.
        bool destroyed = FullyDestroyed != null
            ? (bool)FullyDestroyed.GetValue(vehicle)
            : wreck.gameObject.activeSelf && !box.gameObject.activeSelf;
        // A destroyed vehicle shows its stock wreck again and hides the Ghost model.
        Show(!destroyed);
        // Pods are told whether the model is actually visible, which also requires every parent to
        // be active.
        pods.Tick(showing && model.activeInHierarchy);
        if (!showing || !model.activeInHierarchy) return true;
        Pose(rightLeaf, box.hatch1Transform);
        Pose(leftLeaf, box.hatch2Transform);
        // True keeps the skin alive. Only lost references return false above.
        return true;
    }

    // Swing each leaf by twice the stock hatch angle, clamped to 40 degrees
    // either way.
    private static void Pose(List<Transform> leaf, Transform source)
    {
        // DeltaAngle maps a stored 350 degrees to -10, which doubles to -20. A hatch at 50 clamps
        // to 40 and gives 80.
        float angle = Mathf.Clamp(Mathf.DeltaAngle(0f, source.localEulerAngles.z), -40f, 40f);
        Quaternion hinge = Quaternion.AngleAxis(2f * angle, HingeAxis);
        foreach (Transform transform in leaf) transform.localRotation = hinge;
    }
    /// <summary>
    /// Restores the stock renderers before destroying the model. The shared meshes and materials
    /// stay with GhostAsset.
    /// </summary>
    public void Dispose()
    {
        if (pods != null) pods.Dispose();
        Show(false);
        if (model != null) UnityEngine.Object.Destroy(model);
    }
}
/// <summary>
/// Checks that the Ghost has its own valuable box and doubles its value limit.
/// </summary>
internal static class GhostStorage
{
    internal static void Configure(ItemVehicle ghost, ItemVehicle original)
    {
        // The box must be a separate instance that lives under the Ghost itself, so the new limit
        // cannot change the stock prefab's storage.
        if (ghost == null || original == null || ghost == original || ghost.valuableBox == null ||
            original.valuableBox == null || ghost.valuableBox == original.valuableBox ||
            !ghost.valuableBox.transform.IsChildOf(ghost.transform))
            throw new InvalidOperationException("Ghost Hauler requires its own storage component.");
        float stock = original.valuableBox.valueLimit;
        float limit = stock * 2f;
        // The negated comparison also rejects NaN, along with zero and negative limits. Example: a
        // stock limit of 5000 becomes 10000.
        if (!(limit > 0f) || float.IsInfinity(limit)) throw new InvalidOperationException("Invalid full-size Hauler value limit.");
        ghost.valuableBox.valueLimit = limit;
    }
}
/// <summary>
/// Serialized mesh asset with its ordered hull, door and pod parts.
/// </summary>
internal sealed class GhostAsset : IDisposable
{
    internal sealed class Part
    {
        internal string Name;
        internal int Group;
        internal Vector3 Pivot;
        internal Mesh Mesh;
        internal Material Material;
    }
    private readonly string directory;
    /// <summary>
    /// Holds only visible parts, in file order. Skins build one child object per entry.
    /// </summary>
    internal readonly List<Part> Parts = new();
    /// <summary>
    /// Caches textures by file name so that parts naming the same PNG share one Texture2D.
    /// </summary>
    private readonly Dictionary<string, Texture2D> textures = new();

    internal GhostAsset(string directory)
    {
        this.directory = directory;
        // Every material is built on the Standard shader, so the constructor fails before reading
        // if that shader is absent.
        Shader shader = Shader.Find("Standard");
        if (shader == null || !shader.isSupported) throw new InvalidOperationException("Unity Standard shader unavailable");
        try
        {
        using (BinaryReader reader = new(File.OpenRead(Path.Combine(directory, "Ghost.bin"))))
        {
            if (reader.ReadUInt32() != 0x314F4847) throw new InvalidDataException("Expected GHO1");
            // The header is followed by a part count of 3 to 256. Each part then holds name,
            // group, pivot, RGBA color, metallic, smoothness, emission strength, texture name,
            // vertex count, index count and the geometry.
            int parts = ReadInt(reader, 3, 256);
            int groups = 0;
            for (int index = 0; index < parts; index++)
            {
                Part part = new();
                // The part is added before its mesh and material exist, so Dispose still destroys
                // whatever was created if a later read throws.
                Parts.Add(part);
                part.Name = ReadName(reader);
                part.Group = ReadInt(reader, 0, 4);
                part.Pivot = ReadVector(reader);
                Color color = new(Number(reader), Number(reader), Number(reader), Number(reader));
                float metallic = Number(reader), smoothness = Number(reader), emission = Number(reader);
                string texture = ReadName(reader);
                int vertexCount = ReadInt(reader, 3, 300000), indexCount = ReadInt(reader, 3, 1800000);
                // Each vertex is 8 floats (position, normal, UV), which is 32 bytes, and each
                // index is a 4-byte int. Example: 100 vertices and 300 indices need 4400 bytes.
                long geometryBytes = (long)vertexCount * 32 + (long)indexCount * 4;
                if (indexCount % 3 != 0 || reader.BaseStream.Length - reader.BaseStream.Position < geometryBytes)
                    throw new InvalidDataException("Bad geometry for " + part.Name);
                // Fully transparent parts are skipped.
                if (color.a <= 0)
                {
                    // Skips the part's geometry bytes unread. A skipped part adds nothing to the
                    // group mask.
                    reader.BaseStream.Seek(geometryBytes, SeekOrigin.Current);
                    Parts.RemoveAt(Parts.Count - 1);
                    continue;
                }
                // Sets one bit per group 0 to 4. The final check needs all five bits, 31, from
                // visible parts.
                groups |= 1 << part.Group;
                part.Material = new Material(shader) { name = part.Name, color = color };
                part.Material.SetFloat("_Metallic", metallic);
                part.Material.SetFloat("_Glossiness", smoothness);
                if (texture.Length > 0) part.Material.mainTexture = Texture(texture);
                if (emission > 0)
                {
                    part.Material.EnableKeyword("_EMISSION");
                    part.Material.SetColor("_EmissionColor", color * emission);
                    if (part.Material.mainTexture != null) part.Material.SetTexture("_EmissionMap", part.Material.mainTexture);
                }
                // Translucent parts get alpha blending, no depth writes and render queue 3000.
                if (color.a < 1)
                {
                    part.Material.SetFloat("_Mode", 2);
                    part.Material.SetOverrideTag("RenderType", "Transparent");
                    part.Material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    part.Material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    part.Material.SetInt("_ZWrite", 0);
                    part.Material.EnableKeyword("_ALPHABLEND_ON");
                    part.Material.renderQueue = 3000;
                }
                ReadGeometry(reader, part, vertexCount, indexCount);
            }
            // Also rejects trailing bytes after the last part.
            if (groups != 31 || reader.BaseStream.Position != reader.BaseStream.Length)
                throw new InvalidDataException("Expected the Ghost hull, two hatch leaves and two pods");
        }
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Builds a double-sided mesh. A second copy of every vertex gets a flipped normal, and every
    /// triangle is repeated over that copy with reversed winding. Example: 4 vertices and 6 indices
    /// become 8 and 12.
    /// </summary>
    private static void ReadGeometry(BinaryReader reader, Part part, int n, int count)
    {
        Vector3[] vertices = new Vector3[n*2], normals = new Vector3[n*2];
        Vector2[] uv = new Vector2[n*2];
        int[] triangles = new int[count*2];
        for (int v=0; v<n; v++)
        {
            // Positions are stored relative to the part's pivot, because the child transform
            // carries the pivot as its local position.
            vertices[v] = vertices[v+n] = ReadVector(reader) - part.Pivot;
            normals[v] = ReadVector(reader); normals[v+n] = -normals[v];
            uv[v] = uv[v+n] = new Vector2(Number(reader), Number(reader));
        }
        for (int t=0; t<count; t+=3)
        {
            // Each index must fall within the original n vertices, so adding n always lands in the
            // copy.
            int a=ReadInt(reader,0,n-1), b=ReadInt(reader,0,n-1), c=ReadInt(reader,0,n-1);
            triangles[t]=a; triangles[t+1]=b; triangles[t+2]=c;
            triangles[count+t]=a+n; triangles[count+t+1]=c+n; triangles[count+t+2]=b+n;
        }
        part.Mesh = new Mesh { name = part.Name };
        // Large double-sided meshes exceed 16-bit indexing.
        if (vertices.Length > 65535) part.Mesh.indexFormat = IndexFormat.UInt32;
        part.Mesh.vertices = vertices; part.Mesh.normals = normals; part.Mesh.uv = uv;
        part.Mesh.triangles = triangles; part.Mesh.RecalculateBounds();
    }
    private Texture2D Texture(string name)
    {
        if (textures.TryGetValue(name, out Texture2D texture)) return texture;
        // Only a bare .png file name is accepted, so no path can leave the assets folder.
        if (Path.GetFileName(name) != name || !name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Expected a PNG in the Ghost assets folder");
        byte[] bytes = File.ReadAllBytes(Path.Combine(directory, name));
        texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = name };
        // The texture is cached before decoding so that Dispose still destroys it if LoadImage
        // fails.
        textures.Add(name, texture);
        if (!texture.LoadImage(bytes, true)) throw new InvalidDataException("Invalid " + name);
        texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 4;
        return texture;
    }
    /// <summary>
    /// Every count and index in the file goes through this inclusive range check.
    /// </summary>
    private static int ReadInt(BinaryReader reader, int min, int max)
    {
        int value = reader.ReadInt32();
        if (value < min || value > max) throw new InvalidDataException("Invalid GHO1 count or index");
        return value;
    }
    private static string ReadName(BinaryReader reader)
    {
        int length = ReadInt(reader, 0, 512);
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(bytes);
    }
    /// <summary>
    /// Rejects NaN and infinities so no non-finite value reaches a mesh or material.
    /// </summary>
    private static float Number(BinaryReader reader) { float value = reader.ReadSingle(); if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Non-finite GHO1 value"); return value; }
    private static Vector3 ReadVector(BinaryReader reader) => new(Number(reader), Number(reader), Number(reader));
    /// <summary>
    /// Also runs from the constructor's catch. Destroying the assets makes every skin still using
    /// them render nothing, so skins are disposed first in Shutdown.
    /// </summary>
    public void Dispose()
    {
        foreach (Part part in Parts)
        {
            if (part.Mesh != null) UnityEngine.Object.Destroy(part.Mesh);
            if (part.Material != null) UnityEngine.Object.Destroy(part.Material);
        }
        foreach (Texture2D texture in textures.Values) if (texture != null) UnityEngine.Object.Destroy(texture);
        Parts.Clear(); textures.Clear();
    }
}
