using System;
using System.Reflection;
using HostExample;
using Peanut;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A level played through the plug-in the way the host loads it: the plug-in once per run, then for
// each test a new level, the patched director, and the statue spawned from its enemy list.
static class World
{
	static readonly MonoBehaviour plugin = Level.LoadPlugin(Level.PluginPath);

	public static Level Fresh(int rooms = 3, Action<EnemyDirector> before = null)
	{
		_ = plugin;
		PhotonNetwork.InRoom = false;
		PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer = new Photon.Realtime.Player(1);
		PhotonNetwork.Sent.Clear();
		foreach (var entry in new[] { Plugin.AlwaysSpawn, Plugin.Blinking, Plugin.ShowBlinkMeter, Plugin.Territory, Plugin.WaitsHisTurn })
			entry.Value = entry.DefaultValue;
		Plugin.MoveSpeed.Value = Plugin.MoveSpeed.DefaultValue;
		PeanutAI.eyes = 1f;
		PeanutAI.blinkUntil = -10f;
		var level = Level.Build(rooms);
		// Lets the statue's cached light list of an earlier level age out.
		Engine.Run(3.1f);
		level.RunDirector(before);
		return level;
	}

	// A level with the local player at one spot and the statue spawned at another.
	public static (Level level, PeanutAI ai, PlayerAvatar player) Statue(Vector3 statueAt, Vector3 playerAt, int rooms = 3)
	{
		var level = Fresh(rooms);
		var player = level.AddPlayer(playerAt);
		var ai = level.SpawnEnemies(statueAt)[0].GetComponentInChildren<PeanutAI>();
		return (level, ai, player);
	}

	public static Rigidbody Body(this PeanutAI ai) => ai.GetComponent<Enemy>().Rigidbody.rb;

	public static float FlatDistance(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0, a.z), new Vector3(b.x, 0, b.z));

	public static T Field<T>(this object o, string name) =>
		(T)(o as Type ?? o.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
			.GetValue(o is Type ? null : o);

	public static void SetField(this object o, string name, object value) =>
		(o as Type ?? o.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
			.SetValue(o is Type ? null : o, value);
}

// Another enemy's behaviour that names its target and its state the way the game's enemies do.
class Hunter : MonoBehaviour
{
	public enum State { Idle, Chase, ChaseLost, Attack }
	public PlayerAvatar targetPlayer;
	public State currentState;

	// A spawned enemy 2 m from its target, in the given state.
	public static Hunter After(Level level, PlayerAvatar prey, State state)
	{
		var root = new GameObject("Hunter");
		var parent = root.AddComponent<EnemyParent>();
		var body = new GameObject("Enemy");
		body.transform.SetParent(root.transform, false);
		body.transform.position = prey.transform.position + new Vector3(0, 0, 2);
		parent.Enemy = body.AddComponent<Enemy>();
		parent.Enemy.EnemyParent = parent;
		parent.Spawned = true;
		var hunter = body.AddComponent<Hunter>();
		hunter.targetPlayer = prey;
		hunter.currentState = state;
		level.Director.enemiesSpawned.Add(parent);
		return hunter;
	}
}
