using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ShotgunPlus;

/// <summary>
/// Replaces the vanilla shotgun shot with a burst of pellets.
///
/// <see cref="PelletPatches.ShootAndSync"/> packs the fire mode and the loaded shells into the length of
/// the forward vector it sends; <see cref="PelletPatches.ShootGun"/> unpacks them and fires the pellets,
/// seeded from the shot so every client draws the same spread.
/// </summary>
internal static class PelletPatches
{
    /// <summary>
    /// Pellet reach in metres; the ricochet cast and the player knockback use it too.
    /// </summary>
    private const float Range = 30f;

    /// <summary>The enemies layer (19).</summary>
    private const int EnemyLayerMask = 1 << 19;

    /// <summary>The layer (9) added so doors stop pellets and the ricochet cue.</summary>
    private const int DoorLayerMask = 1 << 9;

    private static readonly MethodInfo shootGun = AccessTools.Method(typeof(ShotgunItem), "ShootGun");

    /// <summary>
    /// The game's <c>ShootGunServerRpc</c>, called by name.
    /// </summary>
    private static readonly MethodInfo shootServerRpc =
        AccessTools.Method(typeof(ShotgunItem), "ShootGunServerRpc");

    /// <summary>
    /// The game's <c>localClientSendingShootGunRPC</c> flag, set before the server RPC goes out.
    /// </summary>
    private static readonly AccessTools.FieldRef<ShotgunItem, bool> sendingRpc =
        AccessTools.FieldRefAccess<ShotgunItem, bool>("localClientSendingShootGunRPC");

    /// <summary>
    /// A player's shooting request: the local shot is fired at once and the same arguments are sent to
    /// the server.
    /// </summary>
    [HarmonyPatch(typeof(ShotgunItem), "ShootGunAndSync")]
    [HarmonyPrefix]
    private static bool ShootAndSync(ShotgunItem __instance, bool heldByPlayer)
    {
        // Shots not fired by a holding player fall through to the stock path.
        if (!heldByPlayer || __instance.playerHeldBy == null) return true;

        Transform cam = __instance.playerHeldBy.gameplayCamera.transform;
        Vector3 shotPos = cam.position - cam.up * 0.45f;

        ShotMode mode = ShotModes.ModeFor(__instance);
        int first = Barrels.Get(__instance, 0);
        // The second shell is only sent in Double mode; otherwise its slot is 0.
        int second = mode == ShotMode.Double ? Barrels.Get(__instance, 1) : 0;
        // Mode, first shell and second shell ride the forward vector's length; Shoot unpacks them.
        int wire = (int)mode + 4 * first + 32 * second;
        object[] args = [shotPos, cam.forward * wire];

        // The local shot first, so it does not wait on the round trip, then the server RPC.
        shootGun.Invoke(__instance, args);
        sendingRpc(__instance) = true;
        shootServerRpc.Invoke(__instance, args);
        return false;
    }

    /// <summary>
    /// The shot itself, on every client.
    /// </summary>
    [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
    [HarmonyPrefix]
    private static bool ShootGun(ShotgunItem __instance, Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        // A failed shot is logged and still returns false, so that shot fires nothing.
        try { Shoot(__instance, shotgunPosition, shotgunForward); }
        catch (Exception e) { Plugin.Log.LogError("Shotgun shot failed: " + e); }
        // Always suppress the stock shot: this mod replaces the whole fire path.
        return false;
    }

    private static void Shoot(ShotgunItem gun, Vector3 pos, Vector3 fwd)
    {
        // Fire state rides the forward vector's length: mode in the low two bits, then the first shell's
        // id in the next three, then the second shell's id.
        float packed = fwd.magnitude;
        // A zero or tiny length decodes as 1. Mode is then clamped to 1..3, so a wire value with
        // mode bits 0 becomes mode 1.
        int wire = Mathf.Max(1, Mathf.RoundToInt(packed));
        ShotMode mode = (ShotMode)Mathf.Clamp(wire % 4, 1, 3);
        ShellDef shell = ShellRegistry.Get(wire / 4 % 8);
        ShellDef second = ShellRegistry.Get(wire / 32);
        // The length is divided back out. A zero vector falls back to world forward rather than
        // dividing by zero.
        fwd = packed > 0.0001f ? fwd / packed : Vector3.forward;

        int shells = mode == ShotMode.Double ? 2 : 1;
        gun.isReloading = false;

        bool local = gun.isHeld && gun.playerHeldBy != null;
        PlayerControllerB localPlayer =
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        bool firedByMe = local && gun.playerHeldBy == localPlayer;

        if (firedByMe)
            gun.playerHeldBy.playerBodyAnimator.SetTrigger("ShootShotgun");

        // Gunshot sound at the gun, on every client, then the flash with its emission set by PelletFx.
        RoundManager.PlayRandomClip(gun.gunShootAudio, gun.gunShootSFX, true, 1f, 1840, 1000);
        WalkieTalkie.TransmitOneShotAudio(gun.gunShootAudio, gun.gunShootSFX[0]);

        PelletFx.BeforeVanillaShot(gun);
        gun.gunShootParticle.Play(true);

        // Never below zero, even when Double fires with one shell left.
        gun.shellsLoaded = Mathf.Clamp(gun.shellsLoaded - shells, 0, 2);
        Barrels.Fired(gun, shells);
        ReloadPatches.Refresh(gun);

        // A client with no local player stops here: no pellets, no damage and no ricochet cue.
        if (localPlayer == null) return;

        // Screen shake and ear ringing for the local player by distance to the gun; the shooter's own
        // ears are spared.
        float dist = Vector3.Distance(localPlayer.transform.position, gun.shotgunRayPoint.position);
        float sev = 0f;
        if (dist < 5f) { sev = 0.8f; HUDManager.Instance.ShakeCamera(ScreenShakeType.Big); }
        else if (dist < 15f) { sev = 0.5f; HUDManager.Instance.ShakeCamera(ScreenShakeType.Big); }
        else if (dist < 23f) { HUDManager.Instance.ShakeCamera(ScreenShakeType.Small); }

        // Ringing needs the listener within 15 m, not to be the shooter, and more than 16 s since
        // the last ringing began.
        if (sev > 0f && !firedByMe && SoundManager.Instance.timeSinceEarsStartedRinging > 16f)
            gun.StartCoroutine(Ears(sev));

        // A held gun fires from a little above the given position, along the aim's own up vector.
        if (local)
        {
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // When aiming straight up or down the cross product vanishes, so world up is used
            // instead.
            Vector3 up = side.sqrMagnitude > 0.0001f ? Vector3.Cross(fwd, side.normalized) : Vector3.up;
            pos += up * 0.25f;
        }

        // fwd * wire rebuilds the sent vector, so every client hashes the same inputs. Both bursts
        // of a Double shot draw from this one generator in turn, so their order must stay fixed.
        System.Random rng = new System.Random(Seed(pos, fwd * wire));
        Hits hits = new Hits();
        Vector3 muzzle = gun.shotgunRayPoint.position;

        // Choke: a single pellet out to the choke distance; if it hits nothing, the burst starts there.
        if (mode == ShotMode.Choke && shell.Choke)
        {
            // The configured choke distance is kept between 0.5 and 25 m.
            float dChoke = Mathf.Clamp(Plugin.Cfg.ChokeDistance.Value, 0.5f, 25f);
            bool hitC = Cast(gun, local, pos, fwd, dChoke, shell, hits, out Vector3 pt);
            PelletFx.Pellet(gun, muzzle, pt, hitC, shell);
            // A miss starts the burst at the choke point and draws its streaks from there. A hit
            // spends the shot on that single pellet.
            if (!hitC) Burst(gun, local, pt, fwd, pt, shell, rng, hits);
        }
        else
        {
            Burst(gun, local, pos, fwd, muzzle, shell, rng, hits);
            if (mode == ShotMode.Double) Burst(gun, local, pos, fwd, muzzle, second, rng, hits);
        }
        // Each client damages only its own player, with the total of every pellet that reached it.
        if (hits.players.TryGetValue(localPlayer, out int playerDmg) && !localPlayer.isPlayerDead &&
            playerDmg > 0)
            localPlayer.DamagePlayer(playerDmg, true, true, CauseOfDeath.Gunshots, 0, false, fwd * Range);

        // The OnEnemyHitSeen hooks are a local effect, so they run for every shell that hit on every client.
        foreach (KeyValuePair<EnemyAI, int[]> kvp in hits.enemies)
        {
            // The array index is the shell id, as filled in by Count.
            for (int s = 0; s < kvp.Value.Length; s++)
            {
                if (kvp.Value[s] <= 0) continue;
                Try(() => ShellRegistry.Get(s).OnEnemyHitSeen?.Invoke(gun, kvp.Key));
            }
        }

        // Only the owner deals damage.
        if (gun.IsOwner)
        {
            foreach (KeyValuePair<EnemyAI, int[]> kvp in hits.enemies)
            {
                // The collider recorded by the last pellet that reached this enemy.
                IHittable hit = hits.enemyHit[kvp.Key];
                hit.Hit(Damage(kvp.Value), fwd, gun.playerHeldBy, true, EnemyFixes.HitId);
                for (int s = 0; s < kvp.Value.Length; s++)
                {
                    if (kvp.Value[s] <= 0) continue;
                    Try(() => ShellRegistry.Get(s).OnEnemyHit?.Invoke(gun, kvp.Key, hit));
                }
            }

            // Scene props are only tallied for player-fired shots (see Cast).
            foreach (KeyValuePair<IHittable, int[]> kvp in hits.others)
                kvp.Key.Hit(Damage(kvp.Value), fwd, gun.playerHeldBy, true, EnemyFixes.HitId);
        }

        // Stock ricochet cue at the shot end, down the shot line.
        Ray end = new Ray(pos, fwd);
        if (Physics.Raycast(
                end, out RaycastHit rh, Range, StartOfRound.Instance.collidersAndRoomMaskAndDefault | DoorLayerMask,
                QueryTriggerInteraction.Ignore))
        {
            // Half a metre back from the surface along the shot line.
            gun.gunBulletsRicochetAudio.transform.position = end.GetPoint(rh.distance - 0.5f);
            gun.gunBulletsRicochetAudio.Play();
        }
    }

    /// <summary>
    /// Damage for one target: for each shell that hit, its <c>EnemyDamage</c> for its pellet count, at least
    /// one, or half the pellets plus one when the shell's setting throws. The total is at least one.
    /// </summary>
    private static int Damage(int[] perShell)
    {
        int total = 0;
        for (int s = 0; s < perShell.Length; s++)
        {
            if (perShell[s] > 0)
            {
                int n = perShell[s];
                ShellDef def = ShellRegistry.Get(s);
                // Example: a shell whose setting throws, with 5 pellets in, adds 5 / 2 + 1 = 3.
                total += Math.Max(1, Get(() => def.EnemyDamage(n), n / 2 + 1));
            }
        }
        return Math.Max(1, total);
    }

    /// <summary>
    /// Reads a shell setting; if it throws, the error is logged and the fallback is used.
    /// </summary>
    private static T Get<T>(Func<T> f, T fallback)
    {
        try { return f(); }
        catch (Exception e) { Plugin.Log.LogWarning("Shell setting: " + e.Message); return fallback; }
    }

    /// <summary>Runs a shell effect; if it throws, the error is logged and dropped.</summary>
    private static void Try(Action a)
    {
        try { a(); } catch (Exception e) { Plugin.Log.LogWarning("Shell effect: " + e.Message); }
    }

    /// <summary>
    /// One shell's pellets from <paramref name="origin"/>, each drawn from <paramref name="from"/>. About a
    /// third of them fly in a cone a quarter as wide.
    /// </summary>
    private static void Burst(ShotgunItem gun, bool playerFired, Vector3 origin, Vector3 fwd, Vector3 from,
        ShellDef shell, System.Random rnd, Hits hits)
    {
        // Pellet count is kept in 1..40, with 10 if the shell setting throws.
        int count = Mathf.Clamp(Get(() => shell.Pellets(), 10), 1, 40);
        // About 30% of the pellets, rounded, take the tight cone; 10 pellets give 3.
        int tight = Mathf.RoundToInt(count * 0.3f);
        // The cone half-angle is kept between 0 and 45 degrees.
        float angle = Mathf.Clamp(shell.Spread, 0f, 45f);
        float tightAngle = angle / 4f;

        for (int i = 0; i < count; i++)
        {
            // The first tight pellets take the narrow cone and the rest the full one. Every pellet
            // draws three numbers, so the count must match on every client.
            Vector3 dir = Spread(rnd, fwd, i < tight ? tightAngle : angle);
            bool connected = Cast(gun, playerFired, origin, dir, Range, shell, hits, out Vector3 end);
            PelletFx.Pellet(gun, from, end, connected, shell);
        }
    }

    private static readonly AccessTools.FieldRef<ShotgunItem, EnemyAI> heldByEnemy =
        AccessTools.FieldRefAccess<ShotgunItem, EnemyAI>("heldByEnemy");

    private class Hits
    {
        public readonly Dictionary<EnemyAI, int[]> enemies = new Dictionary<EnemyAI, int[]>();
        public readonly Dictionary<EnemyAI, IHittable> enemyHit = new Dictionary<EnemyAI, IHittable>();
        public readonly Dictionary<IHittable, int[]> others = new Dictionary<IHittable, int[]>();
        public readonly Dictionary<PlayerControllerB, int> players = new Dictionary<PlayerControllerB, int>();
    }

    /// <summary>
    /// Casts one pellet and tallies what it hit, so damage is applied once per target. The mask is the
    /// game's <c>collidersRoomMaskDefaultAndPlayers</c> plus enemies and doors.
    ///
    /// The shooter, dead players, dead or undying enemies and the enemy holding the gun are passed through,
    /// as are trigger volumes without a hittable. Scene props are only hit by a player's shot.
    ///
    /// Returns whether it connected and where the path ended: the first hit point, or the end of the range
    /// when nothing stopped it.
    /// </summary>
    private static bool Cast(ShotgunItem gun, bool playerFired, Vector3 from, Vector3 dir, float range,
        ShellDef shell, Hits hits, out Vector3 end)
    {
        int mask = StartOfRound.Instance.collidersRoomMaskDefaultAndPlayers | EnemyLayerMask | DoorLayerMask;
        end = from + dir * range;

        // Triggers are collected so hittables on trigger colliders can be found. RaycastAll gives
        // no order, hence the sort: the nearest counted hit ends the pellet.
        RaycastHit[] all = Physics.RaycastAll(new Ray(from, dir), range, mask, QueryTriggerInteraction.Collide);
        Array.Sort(all, (a, b) => a.distance.CompareTo(b.distance));

        foreach (RaycastHit rh in all)
        {
            if (rh.transform.TryGetComponent(out IHittable hittable))
            {
                if (hittable is PlayerControllerB player)
                {
                    // The shooter's own collider is skipped.
                    if (player == gun.playerHeldBy || player.isPlayerDead) continue;
                    hits.players[player] = hits.players.TryGetValue(player, out int value)
                        ? value
                        : 0;
                    // Each pellet adds its damage, 20 if the setting throws, never a negative
                    // amount.
                    hits.players[player] += Math.Max(0, Get(() => shell.PlayerDamagePerPellet(), 20));
                }
                else if (hittable is EnemyAICollisionDetect collider)
                {
                    EnemyAI enemy = collider.mainScript;
                    if (enemy == null || enemy == heldByEnemy(gun) || enemy.isEnemyDead ||
                        enemy.enemyHP <= 0 || !enemy.enemyType.canDie) continue;

                    Count(hits.enemies, enemy, shell);
                    hits.enemyHit[enemy] = collider;
                }
                else
                {
                    // A skipped prop lets the pellet pass on through.
                    if (!playerFired) continue; // enemy-fired shots never move generic scene props
                    Count(hits.others, hittable, shell);
                }
            }
            else if (rh.collider.isTrigger)
            {
                continue; // trigger volumes neither join nor stop hits
            }

            // Any other counted hit, a hittable or plain solid geometry, stops the pellet here.
            end = rh.point;
            return true;
        }

        return false;
    }

    private static void Count<T>(Dictionary<T, int[]> d, T key, ShellDef shell)
    {
        if (!d.TryGetValue(key, out int[] all))
            d[key] = all = new int[8];
        all[shell.Id]++;
    }

    private static IEnumerator Ears(float severity)
    {
        // The ringing starts 0.6 s after the shot.
        yield return new WaitForSeconds(0.6f);
        SoundManager.Instance.earsRingingTimer = severity;
    }

    /// <summary>
    /// A hash over the shot's position and forward, so every client's pellets take the same directions
    /// without syncing them.
    /// </summary>
    private static int Seed(Vector3 p, Vector3 f)
    {
        unchecked
        {
            int hash = 17;
            foreach (float v in new[] { p.x, p.y, p.z, f.x, f.y, f.z })
                hash = hash * 31 + BitConverter.ToInt32(BitConverter.GetBytes(v), 0);
            return hash;
        }
    }

    /// <summary>
    /// A direction turned away from <paramref name="fwd"/> by a random angle up to <paramref name="angle"/>
    /// degrees, toward a random direction on the sphere. A direction already within that angle is flipped,
    /// so the turn always goes the full random amount.
    /// </summary>
    private static Vector3 Spread(System.Random r, Vector3 fwd, float angle)
    {
        float v = (float)(r.NextDouble() * 2.0 - 1.0);
        float a = (float)(r.NextDouble() * Math.PI * 2.0);
        // v and a pick a uniform point on the unit sphere.
        float s = Mathf.Sqrt(1f - v * v);
        Vector3 dir = new Vector3(s * Mathf.Cos(a), s * Mathf.Sin(a), v);

        // The square root spreads pellets evenly over the cone's area; a draw of 0.25 gives half
        // the angle.
        float max = angle * Mathf.Sqrt((float)r.NextDouble());
        if (Vector3.Angle(fwd, dir) < max) dir = -dir;

        // maxDelta is in radians and no magnitude change is allowed, so the result stays a unit
        // direction.
        return Vector3.RotateTowards(fwd, dir, max * Mathf.Deg2Rad, 0f);
    }
}
