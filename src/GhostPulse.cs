/*
 * Renders and voices each shot that GhostPods reports. Play spawns copies of the handgun's muzzle
 * flash and bullet prefabs at the pod, recolours them blue and writes the bullet's private hit
 * fields so its trail ends at the given point. The first bullet's line renderer seeds a lazily
 * created GhostPlasma that launches every later trail. The sound is a clip synthesized once in the
 * constructor; Tick forwards to the plasma, and Dispose releases it and the clip.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PrilaRex;

// All hitscan truth remains owned by GhostPods. This plays one visual and audio
// burst per shot without changing its target, hit point, or damage.
internal sealed class GhostPulse : IDisposable
{
    /// <summary>
    /// Private ItemGunBullet fields written by reflection in Play so the bullet draws its trail and
    /// hit at a predetermined point.
    /// </summary>
    private static readonly FieldInfo Position =
        AccessTools.Field(typeof(ItemGunBullet), "hitPosition");
    private static readonly FieldInfo Hit =
        AccessTools.Field(typeof(ItemGunBullet), "bulletHit");
    private static readonly FieldInfo Surface =
        AccessTools.Field(typeof(ItemGunBullet), "surfaceHit");
    private static readonly FieldInfo Strength =
        AccessTools.Field(typeof(ItemGunBullet), "surfaceImpactStrength");
    private static readonly FieldInfo Width =
        AccessTools.Field(typeof(ItemGunBullet), "shootLineWidthCurve");
    private static readonly int Tint = Shader.PropertyToID("_Color");
    private static readonly Color Blue = new(0.025f, 0.23f, 1f);
    private readonly ItemGun pistol;
    private readonly AudioClip clip;
    private readonly Sound sound;
    private readonly Transform frame;
    private GhostPlasma plasma;
    private readonly MaterialPropertyBlock props = new();

    internal GhostPulse(Transform frame)
    {
        this.frame = frame;
        // If the handgun asset or its ItemGun is missing, pistol stays null and Play only plays
        // the sound.
        GameObject asset = Resources.Load<GameObject>("Items/Item Gun Handgun");
        if (asset) pistol = asset.GetComponentInChildren<ItemGun>(true);
        clip = Chime();
        sound = new Sound
        {
            Sounds = new[] { clip },
            Type = AudioManager.AudioType.ItemGunShoot,
            Volume = 0.44f,
            VolumeRandom = 0.035f,
            PitchRandom = 0.04f,
            Doppler = 0f
        };
    }

    private void Colorize(GameObject effect)
    {
        foreach (Light light in effect.GetComponentsInChildren<Light>(true))
            light.color = Blue;
        foreach (LineRenderer line in effect.GetComponentsInChildren<LineRenderer>(true))
        {
            // Gradients and particle main modules are edited as copies and written back.
            // Two-colour particle starts keep a range from Blue to a lighter blue; any other mode
            // becomes one constant colour, and original alphas are kept.
            Gradient gradient = line.colorGradient;
            GradientColorKey[] keys = gradient.colorKeys;
            for (int i = 0; i < keys.Length; ++i) keys[i].color = Blue;
            gradient.SetKeys(keys, gradient.alphaKeys);
            line.colorGradient = gradient;
        }
        foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particles.main;
            ParticleSystem.MinMaxGradient old = main.startColor;
            Color max = new(0.1f, 0.38f, 1f, old.colorMax.a);
            Color min = new(Blue.r, Blue.g, Blue.b, old.colorMin.a);
            main.startColor = old.mode == ParticleSystemGradientMode.TwoColors
                ? new ParticleSystem.MinMaxGradient(min, max)
                : new ParticleSystem.MinMaxGradient(max);
        }
        // Recolor every tinted renderer through a property block in blue,
        // keeping the intensity of its shared material's color.
        foreach (Renderer renderer in effect.GetComponentsInChildren<Renderer>(true))
        {
            Material shared = renderer.sharedMaterial;
            if (!shared || !shared.HasProperty(Tint))
                continue;
            Color old = shared.GetColor(Tint);
            // For a shared colour of (0.5, 0.8, 0.2) the intensity is 0.8 and the block colour
            // becomes (0.0096, 0.0536, 0.8).
            float intensity = old.maxColorComponent;
            renderer.GetPropertyBlock(props);
            props.SetColor(Tint, new Color(0.012f * intensity,
                0.067f * intensity, intensity, old.a));
            renderer.SetPropertyBlock(props);
        }
    }

    internal void Play(Transform pod, Vector3 end, bool contact)
    {
        sound.Play(pod.position, 1f, 1f, 1f, 1f);
        if (!pistol || !pistol.bulletPrefab || !pistol.muzzleFlashPrefab)
            return;

        // Emit from the gun barrel.
        Vector3 origin = pod.TransformPoint(0f, 0f, 0.325f);
        GameObject flash = UnityEngine.Object.Instantiate(pistol.muzzleFlashPrefab,
            origin, pod.rotation, pod);
        flash.name = "Ghost pistol flash";
        Colorize(flash);
        flash.GetComponent<ItemGunMuzzleFlash>().ActivateAllEffects();

        // If the end point is not ahead of the barrel point, for example a target nearer than the
        // 0.325 offset, the bullet starts from the pod's pivot instead.
        if (Vector3.Dot(end - origin, pod.forward) < 0.001f) origin = pod.position;
        GameObject bullet = UnityEngine.Object.Instantiate(pistol.bulletPrefab,
            origin, pod.rotation);
        bullet.name = "Ghost pistol bullet";
        ItemGunBullet shot = bullet.GetComponent<ItemGunBullet>();
        // The hurt collider is switched off, and an empty inactive child stands in as the hit
        // object, removed after 0.2 seconds.
        shot.hasHurtCollider = false;
        if (shot.hurtCollider)
            shot.hurtCollider.gameObject.SetActive(false);
        shot.hitGameObject = new GameObject("Ghost impact");
        shot.hitGameObject.transform.SetParent(bullet.transform, false);
        shot.hitGameObject.SetActive(false);
        shot.hitGameObjectDestroyTime = 0.2f;

        // The hit state is set directly; this bullet copy is local and deals no damage.
        Position.SetValue(shot, end);
        Hit.SetValue(shot, contact);
        Surface.SetValue(shot, contact);
        Strength.SetValue(shot, 0.2f);
        Width.SetValue(shot, pistol.shootLineWidthCurve);

        Colorize(bullet);
        shot.ActivateAll();
        // The plasma is built from the first bullet's line renderer only; every bullet object is
        // destroyed after five seconds.
        plasma ??= new GhostPlasma(frame, bullet.GetComponentInChildren<LineRenderer>());
        plasma.Launch(origin, end, pod);
        UnityEngine.Object.Destroy(bullet, 5f);
    }

    private static AudioClip Chime()
    {
        // Synthesizes a quarter second of mono audio at 24000 Hz, 6000 samples. Pitch glides from
        // 1178 Hz toward 128 Hz, with partials at 1.48 and 3.03 times the base, the highest fading
        // fastest. The envelope rises over about 1.4 ms, decays exponentially and ramps to zero
        // over the last 12.5 ms.
        const int rate = 24000;
        float[] wave = new float[rate / 4];
        double phase = 0;
        for (int n = 0; n < wave.Length; ++n)
        {
            double t = (double)n / rate;
            phase += Math.PI * 2 * (128 + 1050 * Math.Exp(-29 * t)) / rate;
            double envelope = Math.Min(1, t * 700) * Math.Exp(-16 * t)
                * Math.Min(1, (0.25 - t) * 80);
            wave[n] = (float)(envelope * (0.54 * Math.Sin(phase) + 0.28 * Math.Sin(phase * 1.48)
                + 0.16 * Math.Sin(phase * 3.03) * Math.Exp(-26 * t)));
        }
        AudioClip clip = AudioClip.Create("Ghost plasma", wave.Length, 1, rate, false);
        clip.SetData(wave, 0);
        return clip;
    }

    internal void Tick(bool enabled)
    {
        if (plasma != null) plasma.Tick(enabled);
    }

    public void Dispose()
    {
        if (plasma != null) plasma.Dispose();
        // The clip was created at runtime, so it is destroyed here.
        if (clip) UnityEngine.Object.Destroy(clip);
    }
}
