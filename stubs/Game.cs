// Stand-in for the host game (its global types and GameNetcodeStuff): the members the plugin calls, doing what the
// game does, plainly, and the game's two scenes (main menu, lobby) built as plain C#. Methods that the plugin
// patches are NoInlining, so the JIT cannot call around a patch.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum CauseOfDeath { Unknown, Gunshots, Blast }

public enum ScreenShakeType { Small, Big }

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class Item : ScriptableObject
{
    public string itemName;
    public string[] toolTips = [];
    public GameObject spawnPrefab;
    public int creditsWorth, minValue, maxValue;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public PlayerControllerB playerHeldBy;

    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }
    public virtual void SetControlTipsForItem() => HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
}

public class GunAmmo : GrabbableObject { }

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded;
    public bool isReloading;
    public int ammoSlotToUse = -1;
    public MeshRenderer shotgunShellLeft, shotgunShellRight, shotgunShellInHand;
    public AudioSource gunShootAudio, gunBulletsRicochetAudio;
    public AudioClip[] gunShootSFX;
    public ParticleSystem gunShootParticle;
    public Transform shotgunRayPoint;
    internal EnemyAI heldByEnemy;
    private bool localClientSendingShootGunRPC;

    /// <summary>
    /// The game's ShootGunAndSync also sends the shot on through ShootGunServerRpc; this stub
    /// ignores heldByPlayer and only calls ShootGun with the ray point's position and forward.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGunAndSync(bool heldByPlayer) => ShootGun(shotgunRayPoint.position, shotgunRayPoint.forward);

    /// <summary>The stock shot: spends a shell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        isReloading = false;
        // In the game ShootGun also plays the shot's sound and particles and damages the players
        // and enemies it reaches; this stub only clears the reload flag and spends a shell.
        shellsLoaded = Mathf.Max(0, shellsLoaded - 1);
    }

    /// <summary>The server would pass the shot on to the other clients; this process has none.</summary>
    public void ShootGunServerRpc(Vector3 shotgunPosition, Vector3 shotgunForward) => localClientSendingShootGunRPC = false;

    /// <summary>Finds a shell in the holder's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReloadedGun()
    {
        // Any GunAmmo counts here, whereas the game also requires the ammo's type to match the
        // shotgun's compatible ammo id.
        ammoSlotToUse = playerHeldBy == null ? -1 : Array.FindIndex(playerHeldBy.ItemSlots, i => i is GunAmmo);
        return ammoSlotToUse != -1;
    }

    /// <summary>With a free barrel and a shell at hand, loads the shell after a short animation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartReloadGun()
    {
        if (shellsLoaded >= 2 || isReloading || !ReloadedGun()) return;
        isReloading = true;
        StartCoroutine(ReloadGunAnimation());
    }

    private IEnumerator ReloadGunAnimation()
    {
        yield return new WaitForSeconds(0.3f);
        // The game removes the loaded shell through the player's synced destroy-in-slot call; this
        // stub destroys it only on this process.
        Destroy(playerHeldBy.ItemSlots[ammoSlotToUse].gameObject);
        playerHeldBy.ItemSlots[ammoSlotToUse] = null;
        shellsLoaded++;
        (shellsLoaded == 1 ? shotgunShellLeft : shotgunShellRight).enabled = true;
        isReloading = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int GetItemDataToSave() => shellsLoaded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void LoadItemSaveData(int saveData) => shellsLoaded = saveData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetControlTipsForItem() => base.SetControlTipsForItem();
}

public class EnemyType
{
    public bool canDie = true;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType = new();
    public int enemyHP = 3;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;

    /// <summary>Takes the force off the health; at 0 the owner kills it.</summary>
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // The game's base EnemyAI.HitEnemy leaves health to each enemy's override; this stub
        // subtracts the force itself, so every enemy here loses health.
        enemyHP -= force;
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }

    public virtual void HitFromExplosion(float distance) => HitEnemy(2);

    /// <summary>
    /// In the game the kill also runs the enemy's death handling and syncs it to the other clients;
    /// this stub only sets the flag.
    /// </summary>
    public void KillEnemyOnOwnerClient() => isEnemyDead = true;
}

/// <summary>The Maneater: a hit counts as one, whatever its force.</summary>
public class CaveDwellerAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        base.HitEnemy(1, playerWhoHit, playHitSFX, hitID);
}

/// <summary>The Cadaver Bloom: a hit counts as half its force.</summary>
public class CadaverBloomAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        base.HitEnemy(Math.Max(1, force / 2), playerWhoHit, playHitSFX, hitID);
}

public class NutcrackerEnemyAI : EnemyAI
{
    private ShotgunItem gun;

    /// <summary>Takes the shotgun in hand, loaded.</summary>
    public void GrabGun(ShotgunItem shotgun)
    {
        gun = shotgun;
        gun.heldByEnemy = this;
        gun.shellsLoaded = 2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReloadGunClientRpc() => gun.shellsLoaded = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireGun(Vector3 gunPosition, Vector3 gunForward) => gun.ShootGun(gunPosition, gunForward);
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public static class Landmine
{
    /// <summary>The effect at the position; players within killRange die, those within damageRange are hurt.</summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f)
    {
        if (spawnExplosionEffect) new GameObject("explosionEffect").transform.position = explosionPosition;
        // The game finds what the blast reaches by overlapping colliders and hurts enemies too;
        // this stub checks only players, by distance.
        foreach (PlayerControllerB p in Resources.FindObjectsOfTypeAll<PlayerControllerB>())
        {
            float d = Vector3.Distance(p.transform.position, explosionPosition);
            if (d < damageRange) p.DamagePlayer(d < killRange ? 100 : 50, true, true, CauseOfDeath.Blast);
        }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    /// <summary>The default (0), room (8) and colliders (11) layers; the second mask adds the players (3).</summary>
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    public int collidersRoomMaskDefaultAndPlayers = 1 << 0 | 1 << 3 | 1 << 8 | 1 << 11;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class TerminalNode
{
    public int buyItemIndex = -1;
    public int itemCost;
    public CompatibleNoun[] terminalOptions;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalKeyword
{
    public string word;
    public CompatibleNoun[] compatibleNouns = [];
}

public class TerminalNodesList
{
    public TerminalKeyword[] allKeywords = [new TerminalKeyword { word = "buy" }, new TerminalKeyword { word = "info" }];
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes = new();
    public Item[] buyableItemsList = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public string[] controlTipLines = [];
    public ScreenShakeType? lastShake;

    private void Awake() => Instance = this;

    public void ShakeCamera(ScreenShakeType shakeType) => lastShake = shakeType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) => controlTipLines = allLines;
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public float timeSinceEarsStartedRinging = 100f;
    public float earsRingingTimer;

    private void Awake() => Instance = this;
}

public class RoundManager
{
    private static readonly System.Random random = new();

    public static int PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, bool randomize = true, float oneShotVolume = 1f, int audibleNoiseID = 0, int maxIndex = 1000)
    {
        // audibleNoiseID is ignored here; in the game playing the clip also raises a noise that
        // enemies can hear.
        int i = randomize ? random.Next(Math.Min(clipsArray.Length, maxIndex)) : 0;
        audioSource.PlayOneShot(clipsArray[i], oneShotVolume);
        return i;
    }
}

public class WalkieTalkie
{
    /// <summary>Plays the sound on walkie-talkies that are on; the stand-in scenes have none.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}

public class QuickMenuManager
{
    public bool isMenuOpen;
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public QuickMenuManager quickMenuManager = new();
        public bool isPlayerDead, inTerminalMenu, isTypingChat;
        public int health = 100;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // The game's DamagePlayer acts only for the owning client and kills through the
            // player's own death call when health runs out; this stub only lowers health, clamped
            // at 0, and sets the dead flag.
            health = Math.Max(0, health - damageNumber);
            isPlayerDead = health == 0;
        }

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            DamagePlayer(force);
            return true;
        }
    }
}

/// <summary>The game's two scenes, built as plain C#, and the objects the example and the tests put in them.</summary>
public static class GameScenes
{
    /// <summary>Layers: players 3, room 8, enemies 19 (doors would be 9).</summary>
    public const int PlayersLayer = 3, RoomLayer = 8, EnemiesLayer = 19;

    private static NetworkManager network;

    /// <summary>The main menu: the network manager, not listening yet, and the vanilla Shotgun and GunAmmo items.</summary>
    public static void LoadMainMenu()
    {
        if (network == null)
        {
            network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            var shotgun = new Item { name = "Shotgun", itemName = "Shotgun", toolTips = ["Fire : [LMB]"] };
            GameObject gun = Prefab<ShotgunItem>(shotgun);
            ShotgunItem s = gun.GetComponent<ShotgunItem>();
            s.shotgunShellLeft = Part<MeshRenderer>(gun, "ShellLeft");
            s.shotgunShellRight = Part<MeshRenderer>(gun, "ShellRight");
            s.shotgunShellInHand = Part<MeshRenderer>(gun, "ShellInHand");
            s.shotgunShellLeft.enabled = s.shotgunShellRight.enabled = false;
            s.gunShootAudio = Part<AudioSource>(gun, "ShootAudio");
            s.gunBulletsRicochetAudio = Part<AudioSource>(gun, "RicochetAudio");
            s.gunShootSFX = [new AudioClip()];
            s.gunShootParticle = Part<ParticleSystem>(gun, "ShootParticle");
            Part<ParticleSystem>(s.gunShootParticle.gameObject, "Smoke");
            s.shotgunRayPoint = Part<Transform>(gun, "RayPoint");
            s.shotgunRayPoint.position = new Vector3(0f, 0f, 0.5f);

            var ammo = new Item { name = "GunAmmo", itemName = "Ammo" };
            Part<MeshRenderer>(Prefab<GunAmmo>(ammo), "Shell").sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Shell" };
        }
        SceneManager.LoadScene("MainMenu");
    }

    /// <summary>The lobby: the host started, the round, the terminal with its buy and info words, the HUD and the
    /// local player. The round starts on the first frame.</summary>
    public static PlayerControllerB LoadLobby()
    {
        network.StartHost();
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("Terminal").AddComponent<Terminal>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("SoundManager").AddComponent<SoundManager>();
        GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = NewPlayer(Vector3.zero, NetworkManager.ServerClientId) };
        SceneManager.LoadScene("SampleSceneRelay");
        return GameNetworkManager.Instance.localPlayerController;
    }

    /// <summary>A player of that client standing at the position, looking along +z.</summary>
    public static PlayerControllerB NewPlayer(Vector3 at, ulong clientId)
    {
        GameObject go = Box("Player", Vector3.zero, new Vector3(0.8f, 2f, 0.8f), PlayersLayer);
        var id = go.AddComponent<NetworkObject>();
        id.OwnerClientId = clientId;
        id.Spawn();
        var p = go.AddComponent<PlayerControllerB>();
        p.playerBodyAnimator = go.AddComponent<Animator>();
        p.gameplayCamera = Part<Camera>(go, "Camera");
        p.gameplayCamera.transform.position = new Vector3(0f, 1.6f, 0f);
        go.transform.position = at;
        return p;
    }

    /// <summary>A spawned enemy of that kind at the position, with its hittable collider on the enemies layer.</summary>
    public static T NewEnemy<T>(Vector3 at, int hp) where T : EnemyAI
    {
        var go = new GameObject(typeof(T).Name);
        var e = go.AddComponent<T>();
        e.enemyHP = hp;
        go.AddComponent<NetworkObject>().Spawn();
        GameObject body = Box("Collision", Vector3.zero, new Vector3(1f, 2f, 1f), EnemiesLayer);
        body.AddComponent<EnemyAICollisionDetect>().mainScript = e;
        body.transform.SetParent(go.transform);
        go.transform.position = at;
        return e;
    }

    /// <summary>A box collider centred a metre above the position.</summary>
    public static GameObject Box(string name, Vector3 at, Vector3 size, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, 1f, 0f);
        go.transform.position = at;
        return go;
    }

    /// <summary>A spawned copy of the item's prefab in the player's first free slot, held if the hands are empty.</summary>
    public static T Give<T>(PlayerControllerB player, Item item) where T : GrabbableObject
    {
        var obj = UnityEngine.Object.Instantiate(item.spawnPrefab).GetComponent<T>();
        obj.NetworkObject.OwnerClientId = player.NetworkObject.OwnerClientId;
        obj.NetworkObject.Spawn();
        obj.playerHeldBy = player;
        obj.isHeld = true;
        player.ItemSlots[Array.IndexOf(player.ItemSlots, null)] = obj;
        if (player.currentlyHeldObjectServer != null) return obj;
        player.currentlyHeldObjectServer = obj;
        obj.transform.position = player.gameplayCamera.transform.position;
        return obj;
    }

    private static GameObject Prefab<T>(Item item) where T : GrabbableObject
    {
        var go = new GameObject(item.name);
        go.AddComponent<NetworkObject>();
        go.AddComponent<T>().itemProperties = item;
        item.spawnPrefab = go;
        return go;
    }

    private static T Part<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }
}
