using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Peanut;

// Builds the Peanut enemy once and hands it to the director like the game's own enemies.
internal static class PeanutBuilder
{
	internal static EnemySetup Setup;

	internal static void BuildAndRegister(EnemyDirector director)
	{
		if (!Setup)
			Setup = Build();
		// Offered at every difficulty, once each.
		foreach (var list in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
		{
			if (!list.Contains(Setup))
				list.Add(Setup);
		}
		Plugin.Log.LogInfo("Peanut registered with the enemy director.");
	}

	// The prefab: an enemy parent holding the enemy (agent, health, spawn state, view and the AI) and
	// its body (rigidbody, collider, grab object, model and sounds). Kept inactive and across levels.
	static EnemySetup Build()
	{
		var root = new GameObject("Peanut");
		root.SetActive(false);
		Object.DontDestroyOnLoad(root);
		var parent = root.AddComponent<EnemyParent>();

		var enemyObject = Child("Enemy", root.transform, Vector3.zero);
		var enemy = enemyObject.AddComponent<Enemy>();
		enemyObject.AddComponent<PhotonView>();
		enemyObject.AddComponent<NavMeshAgent>();
		var agent = enemyObject.AddComponent<EnemyNavMeshAgent>();
		enemyObject.AddComponent<EnemyHealth>();
		enemyObject.AddComponent<EnemyStateSpawn>();
		// The body's centre sits 1.1 m above the floor.
		var followTarget = Child("Follow Target", enemyObject.transform, Vector3.up * 1.11f);

		var bodyObject = Child("Body", root.transform, Vector3.up * 1.11f);
		var rb = bodyObject.AddComponent<Rigidbody>();
		rb.mass = 200f;
		var box = bodyObject.AddComponent<BoxCollider>();
		box.size = new Vector3(0.7f, 2.2f, 0.7f);
		var body = bodyObject.AddComponent<EnemyRigidbody>();
		body.rb = rb;
		body.physGrabObject = bodyObject.AddComponent<PhysGrabObject>();
		body.followTarget = followTarget.transform;
		// The model stands on the floor, below the body's centre.
		var model = Child("Model", bodyObject.transform, Vector3.down * 1.1f);
		var drag = bodyObject.AddComponent<AudioSource>();
		drag.loop = true;
		drag.volume = 0f;
		var sfx = bodyObject.AddComponent<AudioSource>();

		enemy.EnemyParent = parent;
		enemy.Rigidbody = body;
		enemy.NavMeshAgent = agent;
		parent.Enemy = enemy;

		var ai = enemyObject.AddComponent<PeanutAI>();
		ai.model = model.transform;
		ai.drag = drag;
		ai.sfx = sfx;
		ai.faceHeight = 1.9f;

		var setup = ScriptableObject.CreateInstance<EnemySetup>();
		setup.name = "Enemy - Peanut";
		setup.spawnObjects = new List<GameObject> { root };
		Plugin.Log.LogInfo("Peanut built.");
		return setup;
	}

	static GameObject Child(string name, Transform parent, Vector3 at)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent, false);
		go.transform.localPosition = at;
		return go;
	}
}
