// Stand-in for the host game (Assembly-CSharp), written for this project: items, prices, batteries, the gun and sounds.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

public class Value : ScriptableObject { public float valueMin, valueMax; }

public class ColorPresets : ScriptableObject
{
    public Color colorMain = Color.white, colorLight = Color.white, colorDark = Color.gray;
    public Color GetColorMain() => colorMain;
    public Color GetColorLight() => colorLight;
    public Color GetColorDark() => colorDark;
}

/// <summary>Where an item's prefab is loaded from.</summary>
public class PrefabRef
{
    public string ResourcePath { get; set; }
    public GameObject Prefab { get; set; }
}

public class Item : ScriptableObject
{
    public string itemName, itemNameLocalized, description;
    public Value value;
    public ColorPresets colorPreset;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    private string instanceName;
    private int value;
    private bool shopItem;
    private PhotonView photonView;

    private void Awake() => photonView = GetComponent<PhotonView>();

    // Shop copies roll a price; items spawned in a level are given their run instance name.
    private void Start()
    {
        shopItem = SemiFunc.RunIsShop();
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !item) return;
        if (shopItem) GetValue();
        else if (SemiFunc.RunIsLevel() && string.IsNullOrEmpty(instanceName) && StatsManager.instance)
            StatsManager.instance.ItemFetchName(item.name, this, photonView ? photonView.ViewID : 0);
    }

    // A price in thousands: a roll in the item's value range times the shop multiplier.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetValue()
    {
        float multiplier = ShopManager.instance ? ShopManager.instance.ValueMultiplier : 4f;
        value = Mathf.Max(1, Mathf.RoundToInt(Random.Range(item.value.valueMin, item.value.valueMax) * multiplier / 1000f));
        if (GameManager.Multiplayer() && photonView) photonView.RPC("GetValueRPC", RpcTarget.Others, value);
    }

    [PunRPC] public void GetValueRPC(int _value) => value = _value;
    [PunRPC] public void GetItemNameRPC(string _name) => instanceName = _name;
}

public class ItemBattery : MonoBehaviour { public float batteryLife = 100f; }

public class ItemVolume : MonoBehaviour { }

public class HurtCollider : MonoBehaviour { }

public class ItemValuableBox : MonoBehaviour
{
    public Transform hatch1Transform, hatch2Transform;
    public float valueLimit = 5000f;
    public bool hatchOpen;

    // The hatches swing open (±35° about z) or shut at 180° per second.
    private void Update()
    {
        float angle = hatchOpen ? 35f : 0f, step = 180f * Time.deltaTime;
        Swing(hatch1Transform, angle, step);
        Swing(hatch2Transform, -angle, step);
    }

    private static void Swing(Transform hatch, float angle, float step)
    {
        if (!hatch) return;
        float z = Mathf.MoveTowards(Mathf.DeltaAngle(0f, hatch.localEulerAngles.z), angle, step);
        hatch.localRotation = Quaternion.Euler(0f, 0f, z);
    }
}

public class ItemGun : MonoBehaviour
{
    public GameObject bulletPrefab, muzzleFlashPrefab;
    public AnimationCurve shootLineWidthCurve;
}

public class ItemGunBullet : MonoBehaviour
{
    public bool hasHurtCollider = true;
    public HurtCollider hurtCollider;
    public GameObject hitGameObject;
    public float hitGameObjectDestroyTime = 2f;
    public LineRenderer shootLine;
    public GameObject hitEffect;
    private Vector3 hitPosition;
    private bool bulletHit, surfaceHit;
    private float surfaceImpactStrength = 1f;
    private AnimationCurve shootLineWidthCurve;
    private float shootLineTimer = -1f, shootLineLifetime = 0.2f;

    // Draws the trail to hitPosition and, on a hit, shows the impact, the hit object and the hurt collider there.
    public void ActivateAll()
    {
        gameObject.SetActive(true);
        if (shootLine)
        {
            shootLine.gameObject.SetActive(true);
            shootLine.positionCount = 2;
            shootLine.SetPosition(0, transform.position);
            shootLine.SetPosition(1, hitPosition);
            shootLineTimer = 0f;
        }
        if (!bulletHit) return;
        if (hitEffect)
        {
            hitEffect.transform.position = hitPosition;
            hitEffect.transform.localScale = Vector3.one * (surfaceHit ? surfaceImpactStrength : 0.5f);
            hitEffect.SetActive(true);
            foreach (ParticleSystem particles in hitEffect.GetComponentsInChildren<ParticleSystem>()) particles.Play();
        }
        if (hitGameObject)
        {
            hitGameObject.transform.position = hitPosition;
            hitGameObject.SetActive(true);
            Destroy(hitGameObject, hitGameObjectDestroyTime);
        }
        if (hasHurtCollider && hurtCollider)
        {
            hurtCollider.transform.position = hitPosition;
            hurtCollider.gameObject.SetActive(true);
        }
    }

    // The trail thins along shootLineWidthCurve and goes out after its lifetime.
    private void Update()
    {
        if (shootLineTimer < 0f || !shootLine) return;
        shootLineTimer += Time.deltaTime;
        if (shootLineWidthCurve != null) shootLine.widthMultiplier = shootLineWidthCurve.Evaluate(shootLineTimer);
        if (shootLineTimer < shootLineLifetime) return;
        shootLine.gameObject.SetActive(false);
        shootLineTimer = -1f;
    }
}

public class ItemGunMuzzleFlash : MonoBehaviour
{
    public void ActivateAllEffects()
    {
        gameObject.SetActive(true);
        foreach (Transform child in transform) child.gameObject.SetActive(true);
        foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>()) particles.Play();
        foreach (Light light in GetComponentsInChildren<Light>()) light.enabled = true;
        Destroy(gameObject, 0.5f);
    }
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default, ItemGunShoot, VehicleHonk, Ambience }
}

[Serializable]
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom, Doppler = 1f;

    // Plays one of the clips at a position on a temporary source that is removed when the clip ends.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[Random.Range(0, Sounds.Length)];
        if (!clip) return null;
        GameObject host = new("Sound " + clip.name);
        host.transform.position = position;
        AudioSource source = host.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + Random.Range(-PitchRandom, PitchRandom);
        source.dopplerLevel = Doppler;
        source.Play();
        UnityEngine.Object.Destroy(host, clip.length / Mathf.Max(0.1f, source.pitch));
        return source;
    }
}
