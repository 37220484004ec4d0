/*
 * Registers the mod with BepInEx, binds six settings in the General section of its config file and
 * then applies the Harmony patches. The logger and settings are kept in static fields so that
 * other code in the assembly can read them without holding the plugin instance.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Peanut;

// The start: BepInEx creates this once, which binds the settings and applies the patches.
[BepInPlugin(Id, "Peanut", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
	/// <summary>
	/// One string serves as both the BepInEx plugin id and the Harmony instance id.
	/// </summary>
	internal const string Id = "peanut.statue";

	internal static ManualLogSource Log;
	internal static ConfigEntry<bool> AlwaysSpawn;
	internal static ConfigEntry<bool> Blinking;
	internal static ConfigEntry<bool> ShowBlinkMeter;
	internal static ConfigEntry<float> MoveSpeed;
	internal static ConfigEntry<bool> Territory;
	internal static ConfigEntry<bool> WaitsHisTurn;

	void Awake()
	{
		Log = Logger;
		AlwaysSpawn = Config.Bind("General", "AlwaysSpawn", false,
			"Put the Peanut in every level, in place of one of the enemies picked.");
		Blinking = Config.Bind("General", "Blinking", true,
			"Looking at the Peanut tires the eyes: a blink comes when they run out, and it moves while they are shut.");
		ShowBlinkMeter = Config.Bind("General", "ShowBlinkMeter", true,
			"Show how long the eyes can stay open.");
		MoveSpeed = Config.Bind("General", "MoveSpeed", 6f,
			"How fast the Peanut moves while nobody looks, in metres a second.");
		Territory = Config.Bind("General", "Territory", true,
			"The Peanut keeps to a few rooms around where it spawned, and waits there.");
		WaitsHisTurn = Config.Bind("General", "WaitsHisTurn", true,
			"The Peanut hides while another enemy chases its prey, and comes back after.");

		// This runs only after every entry above is bound, so a patched method that reads them
		// never finds them null. PatchAll with no argument applies the patch classes of this
		// assembly.
		new Harmony(Id).PatchAll();
		Log.LogInfo("Peanut loaded, patches applied.");
	}
}
