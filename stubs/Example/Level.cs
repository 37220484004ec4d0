// The stand-in host's example: the host's part of a level, done in code. It loads the plug-in as
// the loader would, builds rooms with a floor, a wall, a lamp and level points, runs the enemy
// director, spawns its enemy list and adds the local player with a camera.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace HostExample;

public class Level
{
	public const float RoomSize = 10;
	public EnemyDirector Director;
	public readonly List<RoomVolume> Rooms = new List<RoomVolume>();
	public readonly List<LevelPoint> Points = new List<LevelPoint>();
	public Light Lamp;

	// Finds the class marked BepInPlugin in the plug-in's file and starts it on a kept object.
	public static MonoBehaviour LoadPlugin(string path)
	{
		var type = Assembly.LoadFrom(path).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
		var manager = new GameObject("Plug-in manager");
		UnityEngine.Object.DontDestroyOnLoad(manager);
		return (MonoBehaviour)manager.AddComponent(type);
	}

	public static string PluginPath => Path.Combine(AppContext.BaseDirectory, "PeanutMod.dll");

	// Rooms in a row along x, each 10 m square, two level points a room joined to their neighbours.
	// A wall stands across the third room with a gap at its far side, and a lamp hangs at x = 14.
	public static Level Build(int rooms = 3)
	{
		Engine.LoadEmptyScene();
		var level = new Level();
		new GameObject("Game Director").AddComponent<GameDirector>();
		var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
		float length = rooms * RoomSize;
		Box("Floor", new Vector3(length / 2, -0.5f, 5), new Vector3(length, 1, RoomSize));
		if (rooms >= 3)
		{
			Box("Wall", new Vector3(25, 1.5f, 3.5f), new Vector3(0.4f, 3, 7));
			NavMesh.AddFloor(0, 0, 24.5f, 10, 0);
			NavMesh.AddFloor(24.5f, 7.5f, 25.5f, 10, 0);
			NavMesh.AddFloor(25.5f, 0, length, 10, 0);
		}
		else NavMesh.AddFloor(0, 0, length, 10, 0);
		level.Lamp = new GameObject("Lamp").AddComponent<Light>();
		level.Lamp.transform.position = new Vector3(14, 2.5f, 5);
		level.Lamp.range = 8;
		level.Lamp.intensity = 1.5f;

		for (int i = 0; i < rooms; i++)
		{
			var box = Box("Room " + (i + 1), new Vector3(i * RoomSize + 5, 2, 5), new Vector3(RoomSize, 4, RoomSize));
			box.isTrigger = true;
			var room = box.gameObject.AddComponent<RoomVolume>();
			level.Rooms.Add(room);
			foreach (var x in new[] { 2.5f, 7.5f })
			{
				var point = new GameObject("Level Point").AddComponent<LevelPoint>();
				point.transform.position = new Vector3(i * RoomSize + x, 0, 8.5f);
				point.Room = room;
				if (level.Points.Count > 0)
				{
					var last = level.Points[level.Points.Count - 1];
					last.ConnectedPoints.Add(point);
					point.ConnectedPoints.Add(last);
				}
				level.Points.Add(point);
			}
		}
		generator.LevelPathPoints.AddRange(level.Points);
		return level;
	}

	static BoxCollider Box(string name, Vector3 at, Vector3 size)
	{
		var box = new GameObject(name).AddComponent<BoxCollider>();
		box.transform.position = at;
		box.size = size;
		return box;
	}

	// The director wakes (its Awake runs on being added) and picks the level's enemies.
	public EnemyDirector RunDirector(Action<EnemyDirector> before = null)
	{
		var go = new GameObject("Enemy Director");
		go.SetActive(false);
		Director = go.AddComponent<EnemyDirector>();
		before?.Invoke(Director);
		go.SetActive(true);
		Director.AmountSetup();
		return Director;
	}

	// Places every enemy of the list from its index on, at the given spot, and spawns it.
	public List<EnemyParent> SpawnEnemies(Vector3 at)
	{
		var spawned = new List<EnemyParent>();
		foreach (var setup in Director.enemyList.Skip(Director.enemyListIndex))
			foreach (var prefab in setup.spawnObjects)
			{
				var copy = UnityEngine.Object.Instantiate(prefab, null);
				copy.transform.position = at;
				copy.SetActive(true);
				var parent = copy.GetComponent<EnemyParent>();
				Director.enemiesSpawned.Add(parent);
				parent.Enemy.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
				spawned.Add(parent);
			}
		return spawned;
	}

	// A player standing at the spot, its camera at eye height; the local one is the one this
	// client plays.
	public PlayerAvatar AddPlayer(Vector3 at, bool local = true, int actor = 1)
	{
		var go = new GameObject(local ? "Local Player" : "Player " + actor);
		go.SetActive(false);
		go.transform.position = at;
		var player = go.AddComponent<PlayerAvatar>();
		player.isLocal = local;
		player.steamID = "player" + actor;
		player.photonView = go.AddComponent<PhotonView>();
		player.photonView.Owner = local ? PhotonNetwork.LocalPlayer : new Photon.Realtime.Player(actor);
		player.playerHealth = go.AddComponent<PlayerHealth>();
		player.playerHealth.playerAvatar = player;
		player.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
		if (local)
		{
			var eye = new GameObject("Camera");
			eye.tag = "MainCamera";
			eye.transform.SetParent(go.transform, false);
			eye.transform.localPosition = Vector3.up * 1.6f;
			player.localCamera = eye.AddComponent<Camera>();
		}
		go.SetActive(true);
		GameDirector.instance.PlayerList.Add(player);
		return player;
	}

	// Turns the player's camera toward a point, or straight away from it.
	public static void Look(PlayerAvatar player, Vector3 at, bool toward = true)
	{
		var eye = player.localCamera.transform;
		var dir = at - eye.position;
		if (!toward) dir = -dir;
		dir.y = toward ? dir.y : 0;
		eye.rotation = Quaternion.LookRotation(dir);
	}
}
