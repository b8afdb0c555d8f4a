// The start: plays the host's part. BepInEx creates the plugin, the game loads the main menu and a lobby, and
// the local player reloads, changes mode and fires at an enemy before a wall.
using System;
using System.Linq;
using ShotgunPlus;
using UnityEngine;
using UnityEngine.InputSystem;

// Everything runs on one thread, and time moves only through explicit Time.Step calls, so each
// wait is a loop of frames. The plugin component is added before any scene loads. The items given
// to the player are looked up by name among live objects. Each stage ends by printing gun, HUD,
// enemy or terminal state rather than checking it.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
GameScenes.LoadMainMenu();
var player = GameScenes.LoadLobby();
Time.Step(0.02f);

// First throws unless a live Item has exactly this name.
Item Find(string name) => Resources.FindObjectsOfTypeAll<Item>().First(i => i.name == name);
var gun = GameScenes.Give<ShotgunItem>(player, Find("Shotgun"));
GameScenes.Give<GunAmmo>(player, Find("GunAmmo"));
GameScenes.Give<GunAmmo>(player, Find("ExplosiveShell"));
// Steps in 0.05 s frames until the span has passed, so coroutines, Update calls and delayed
// Destroys that fall due in it get to run.
void Frames(float seconds)
{
    for (float t = 0f; t < seconds; t += 0.05f) Time.Step(0.05f);
}
foreach (var key in new[] { "<Keyboard>/r", "<Keyboard>/r", "<Keyboard>/t" })
{
    InputSystem.Press(key);
    Frames(0.5f);
}

Console.WriteLine($"Shells loaded: {gun.shellsLoaded}; left {gun.shotgunShellLeft.sharedMaterial.name}, right {gun.shotgunShellRight.sharedMaterial.name}");
Console.WriteLine("Tips: " + string.Join(" | ", HUDManager.Instance.controlTipLines));
Console.WriteLine("Save data: " + gun.GetItemDataToSave());

var enemy = GameScenes.NewEnemy<EnemyAI>(new Vector3(0f, 0f, 10f), 20);
GameScenes.Box("Wall", new Vector3(0f, 0f, 14f), new Vector3(10f, 4f, 1f), GameScenes.RoomLayer);
Console.WriteLine($"Enemy health before the shot: {enemy.enemyHP}");
gun.ShootGunAndSync(true);
// Only live objects are counted, so this count and the later one differ by the streaks destroyed
// in between.
Console.WriteLine($"Streaks in flight: {Resources.FindObjectsOfTypeAll<LineRenderer>().Length}");
Frames(1.5f);
Console.WriteLine($"Streaks after 1.5 s: {Resources.FindObjectsOfTypeAll<LineRenderer>().Length}");
Console.WriteLine($"Enemy health after the shot: {enemy.enemyHP}; shells loaded: {gun.shellsLoaded}; save data: {gun.GetItemDataToSave()}");
foreach (var item in UnityEngine.Object.FindObjectOfType<Terminal>().buyableItemsList)
    Console.WriteLine($"Terminal: {item.itemName} costs {item.creditsWorth}");
