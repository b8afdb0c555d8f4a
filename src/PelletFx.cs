using System.Collections.Generic;
using UnityEngine;

namespace ShotgunPlus;

/// <summary>
/// Per pellet cosmetics: a streak flying from the muzzle to where the pellet stopped, and a smoke puff
/// where it hit something.
/// </summary>
internal static class PelletFx
{
    /// <summary>
    /// One material per distinct shell colour, made on first use and never removed, so repeated
    /// colours reuse it.
    /// </summary>
    private static readonly Dictionary<Color, Material> tinted = new();
    private static Material tracerMat;
    private static bool triedMat;
    private static Shader unlit;

    /// <summary>
    /// Turns the emission of the gun's shoot particle off while pellet effects are on, and back on when
    /// they are off.
    /// </summary>
    internal static void BeforeVanillaShot(ShotgunItem gun)
    {
        if (gun.gunShootParticle == null) return;

        ParticleSystem.EmissionModule em = gun.gunShootParticle.emission;
        // Set on every shot, so a change of the Look setting applies from the next shot on.
        em.enabled = Plugin.Cfg.Look.Value == PelletLook.Off;
    }

    /// <summary>
    /// Draws one pellet. With <see cref="PelletLook.Tracers"/> a streak flies from <paramref name="from"/>
    /// to <paramref name="to"/> (where the ray stopped); on a hit a puff goes off just before the surface.
    /// </summary>
    internal static void Pellet(ShotgunItem gun, Vector3 from, Vector3 to, bool hit, ShellDef shell = null)
    {
        PelletLook look = Plugin.Cfg.Look.Value;
        if (look == PelletLook.Off) return;

        // A failing effect is only logged, so the caller's pellet loop keeps going and later
        // pellets are still cast and tallied.
        try
        {
            // Streaks shorter than a metre are skipped.
            if (look == PelletLook.Tracers && (to - from).sqrMagnitude > 1f)
            {
                Material mat = TracerMaterial(shell?.TracerColor);
                if (mat != null) Tracer.Spawn(from, to, mat);
            }

            if (hit) Puff(gun, to, from);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Pellet effect: " + e.Message);
        }
    }

    /// <summary>
    /// An unlit HDRP material for the streak, in the default colour or, per shell, a tinted copy.
    /// </summary>
    private static Material TracerMaterial(Color? colour)
    {
        // Shader.Find runs only once. If it fails, unlit and tracerMat stay null, every later call
        // returns null, and streaks stay off for the session.
        if (!triedMat)
        {
            triedMat = true;
            unlit = Shader.Find("HDRP/Unlit");
            if (unlit == null)
            {
                Plugin.Log.LogWarning("HDRP/Unlit shader not found: streaks are off, puffs still work.");
                return null;
            }
            tracerMat = NewMat(unlit, "ShotgunPlus Streak", new Color(1f, 0.72f, 0.32f, 1f));
        }

        // Without a shell colour, or without the shader, the shared default material is returned.
        if (unlit == null || !colour.HasValue) return tracerMat;
        if (!tinted.TryGetValue(colour.Value, out Material m))
            tinted[colour.Value] = m = NewMat(unlit, "ShotgunPlus Streak " + tinted.Count, colour.Value);
        return m;
    }

    private static Material NewMat(Shader unlit, string name, Color colour)
    {
        Material m = new Material(unlit) { name = name };
        // HDRP/Unlit draws with its own _UnlitColor, not _Color, so set both.
        m.SetColor("_UnlitColor", colour);
        m.SetColor("_Color", colour);
        return m;
    }

    /// <summary>
    /// A little smoke where a pellet lands: a small copy of the first particle system under the gun's shoot
    /// particle, facing back toward the shooter.
    /// </summary>
    private static void Puff(ShotgunItem gun, Vector3 at, Vector3 from)
    {
        if (gun.gunShootParticle == null) return;

        // The first particle system under the shoot particle other than the shoot particle itself.
        ParticleSystem smoke = null;
        // GetComponentsInChildren also returns the object itself and inactive children, hence the
        // self check.
        foreach (ParticleSystem ps in gun.gunShootParticle.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps == gun.gunShootParticle) continue;
            smoke = ps;
            break;
        }
        if (smoke == null) return;

        Vector3 away = (from - at).normalized;
        // Placed 5 cm back toward the shooter and facing it, so the puff is not buried in the
        // surface it hit.
        GameObject puff = Object.Instantiate(smoke.gameObject, at + away * 0.05f, Quaternion.LookRotation(away));
        puff.name = "ShotgunPlus Puff";

        // Only the particles are wanted, so lights and scripts on the copy are switched off.
        foreach (Light l in puff.GetComponentsInChildren<Light>(true)) l.enabled = false;
        foreach (MonoBehaviour m in puff.GetComponentsInChildren<MonoBehaviour>(true)) m.enabled = false;

        // A smaller, slower copy of the smoke.
        puff.transform.localScale = smoke.transform.lossyScale * 0.45f;
        foreach (ParticleSystem p in puff.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = p.main;
            // Hierarchy scaling makes the particles follow the 0.45 transform scale set above.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startSpeedMultiplier *= 0.3f;

            // No collisions and no sub emitters on the copy.
            var col = p.collision;
            col.enabled = false;
            var subs = p.subEmitters;
            subs.enabled = false;
        }

        // The copy's root is a clone of the smoke system, so this component is present; Play(true)
        // also starts its children.
        puff.GetComponent<ParticleSystem>().Play(true);
        // The copy removes itself after two seconds, whatever its particles are doing.
        Object.Destroy(puff, 2f);
    }
}
