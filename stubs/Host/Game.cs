// Stand-in for the game's own types that the mod uses (the enemy director and enemy parts,
// players, level points and rooms, grabbing, the HUD's SemiUI and TumbleWingsUI, SemiFunc) so the
// mod builds and runs here; not the game. Each does plainly what its name says and no more.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.UI;

public class EnemySetup : ScriptableObject
{
	// The prefabs one spawn of this enemy places.
	public List<GameObject> spawnObjects = new List<GameObject>();
}

public class EnemyDirector : MonoBehaviour
{
	public static EnemyDirector instance;
	public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
	// How many enemies of each difficulty a level gets; set by the host.
	public int amountDifficulty1 = 1, amountDifficulty2, amountDifficulty3;
	public List<EnemySetup> enemyList = new List<EnemySetup>();
	public int enemyListIndex, totalAmount;
	public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
	public List<string> debugNoVision = new List<string>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake() => instance = this;

	// Picks this level's enemies at random from each difficulty's list; spawning starts at the head.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void AmountSetup()
	{
		enemyList.Clear();
		enemyListIndex = 0;
		void Pick(List<EnemySetup> from, int amount)
		{
			for (int i = 0; i < amount && from.Count > 0; i++)
				enemyList.Add(from[Random.Range(0, from.Count)]);
		}
		Pick(enemiesDifficulty1, amountDifficulty1);
		Pick(enemiesDifficulty2, amountDifficulty2);
		Pick(enemiesDifficulty3, amountDifficulty3);
		totalAmount = enemyList.Count;
	}
}

public enum EnemyState { Spawn, Despawn }

public class EnemyParent : MonoBehaviour
{
	public Enemy Enemy;
	public bool Spawned;

	// Takes the enemy out of the level: its parts go inactive.
	public void Despawn()
	{
		Spawned = false;
		foreach (var child in GetComponentsInChildren<Transform>(true).Where(t => t.parent == transform))
			child.gameObject.SetActive(false);
	}
}

public class Enemy : MonoBehaviour
{
	public EnemyParent EnemyParent;
	public EnemyRigidbody Rigidbody;
	public EnemyNavMeshAgent NavMeshAgent;
	public EnemyState CurrentState;
	public PlayerAvatar TargetPlayerAvatar;
	public float stunnedTimer;
	float chaseTimer;

	public bool IsStunned() => stunnedTimer > 0;
	public void SetChaseTimer() => chaseTimer = 0.5f;
	public bool CheckChase() => chaseTimer > 0;

	void Update()
	{
		chaseTimer -= Time.deltaTime;
		stunnedTimer -= Time.deltaTime;
	}
}

public class EnemyStateSpawn : MonoBehaviour
{
	public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyHealth : MonoBehaviour
{
	public UnityEvent onDeath = new UnityEvent();
}

// The enemy's physical body: follows its follow target unless told not to, and falls when its
// gravity is on.
public class EnemyRigidbody : MonoBehaviour
{
	public Rigidbody rb;
	public PhysGrabObject physGrabObject;
	public Transform followTarget;
	public bool gravity = true;
	public float customGravity;
	public float followSpeed = 5;
	float positionOffUntil, rotationOffUntil, speedOverrideUntil, speedOverride;

	public void DisableFollowPosition(float time, float resetSpeed) => positionOffUntil = Time.time + time;
	public void DisableFollowRotation(float time, float resetSpeed) => rotationOffUntil = Time.time + time;

	public void OverrideFollowPosition(float time, float speed, float lerp)
	{
		speedOverrideUntil = Time.time + time;
		speedOverride = speed;
	}

	public void GrabReleaseShake() => physGrabObject.playerGrabbing.Clear();

	internal override void Simulate(float dt)
	{
		if (followTarget && Time.time >= positionOffUntil)
		{
			float speed = Time.time < speedOverrideUntil ? speedOverride : followSpeed;
			var gap = followTarget.position - rb.position;
			rb.linearVelocity = gap.magnitude > speed * dt ? gap.normalized * speed : gap / dt;
		}
		if (followTarget && Time.time >= rotationOffUntil)
			rb.rotation = followTarget.rotation;
		if (gravity)
			rb.AddForce(Physics.gravity + Vector3.down * (customGravity / rb.mass), ForceMode.Acceleration);
	}
}

public class EnemyNavMeshAgent : MonoBehaviour
{
	public NavMeshAgent Agent;
	float defaultSpeed, overrideUntil;

	void Awake()
	{
		if (!Agent) Agent = GetComponent<NavMeshAgent>();
		defaultSpeed = Agent.speed;
	}

	// The agent's speed for a while, then back to its own.
	public void OverrideAgent(float speed, float acceleration, float time)
	{
		Agent.speed = speed;
		overrideUntil = Time.time + time;
	}

	void Update()
	{
		if (Time.time > overrideUntil) Agent.speed = defaultSpeed;
	}

	public void ResetPath() => Agent.ResetPath();
	public void SetDestination(Vector3 destination) => Agent.SetDestination(destination);

	public void Warp(Vector3 position, bool keepDestination)
	{
		var destination = Agent.destination;
		bool had = Agent.hasPath;
		Agent.Warp(position);
		if (keepDestination && had) Agent.SetDestination(destination);
	}
}

public class PhysGrabber : MonoBehaviour
{
	public PlayerAvatar playerAvatar;
}

public class PhysGrabObject : MonoBehaviour
{
	public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
	public float grabDisableTimer;

	public void Teleport(Vector3 position, Quaternion rotation)
	{
		transform.position = position;
		transform.rotation = rotation;
		if (GetComponent<Rigidbody>() is Rigidbody rb && rb) rb.linearVelocity = rb.angularVelocity = Vector3.zero;
	}

	void Update() => grabDisableTimer = Mathf.Max(0, grabDisableTimer - Time.deltaTime);
}

public class PlayerAvatar : MonoBehaviour
{
	public static PlayerAvatar instance;
	public bool isLocal, isDisabled, deadSet;
	public string steamID;
	public Camera localCamera;
	public PhotonView photonView;
	public PlayerHealth playerHealth;
	public RoomVolumeCheck RoomVolumeCheck;
	public FlashlightController flashlightController;
	// The camera rotation last synced from this player's client.
	public bool clientCameraStateValid;
	public Quaternion clientCameraRotation = Quaternion.identity;

	void Awake()
	{
		if (isLocal) instance = this;
	}
}

public class PlayerHealth : MonoBehaviour
{
	public int health = 100;
	public PlayerAvatar playerAvatar;

	public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool byPlayer)
	{
		health = System.Math.Max(0, health - damage);
		if (health == 0) playerAvatar.deadSet = true;
	}
}

public class PlayerTumble : MonoBehaviour { }

public class FlashlightController : MonoBehaviour
{
	public bool LightActive;
	public Light spotlight;
}

public class RoomVolume : MonoBehaviour
{
	public bool Truck;
}

// The rooms whose volume holds the player's feet.
public class RoomVolumeCheck : MonoBehaviour
{
	public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

	void Update()
	{
		var feet = transform.position + Vector3.up * 0.1f;
		CurrentRooms = Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None)
			.Where(r => r.GetComponent<BoxCollider>() is BoxCollider box && box && box.Contains(feet)).ToList();
	}
}

public class LevelPoint : MonoBehaviour
{
	public RoomVolume Room;
	public bool Truck, inStartRoom;
	public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
}

public class LevelGenerator : MonoBehaviour
{
	public static LevelGenerator Instance;
	public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
	void Awake() => Instance = this;
}

public class GameDirector : MonoBehaviour
{
	public static GameDirector instance;
	public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
	void Awake() => instance = this;
}

// A HUD element that slides between its show and hide positions, with springy scale and shakes.
public class SemiUI : MonoBehaviour
{
	public Vector2 showPosition, hidePosition;
	public bool animateTheEntireObject = true;
	public RectTransform textRectTransform;
	public float moveSpeed = 2000;
	bool showing;
	float scaleAmount, scaleFrequency, scaleStart, scaleTime;
	Vector2 shakeAmount, shakeFrequency, shakeStart, shakeTime;

	public void Show() => showing = true;
	public void Hide() => showing = false;

	public void SemiUISpringScale(float amount, float frequency, float time) =>
		(scaleAmount, scaleFrequency, scaleStart, scaleTime) = (amount, frequency, Time.time, time);
	public void SemiUISpringShakeX(float amount, float frequency, float time) =>
		(shakeAmount.x, shakeFrequency.x, shakeStart.x, shakeTime.x) = (amount, frequency, Time.time, time);
	public void SemiUISpringShakeY(float amount, float frequency, float time) =>
		(shakeAmount.y, shakeFrequency.y, shakeStart.y, shakeTime.y) = (amount, frequency, Time.time, time);

	// A wave of the given size and frequency that dies away over its time.
	static float Spring(float amount, float frequency, float start, float time)
	{
		float t = Time.time - start;
		return t >= time ? 0 : amount * (1 - t / time) * Mathf.Sin(2 * Mathf.PI * frequency * t);
	}

	public virtual void Update()
	{
		var t = animateTheEntireObject || !textRectTransform ? transform : textRectTransform;
		Vector3 target = showing ? showPosition : hidePosition;
		var at = Vector3.MoveTowards(new Vector3(t.localPosition.x, t.localPosition.y, 0), target, moveSpeed * Time.deltaTime);
		t.localPosition = at + new Vector3(Spring(shakeAmount.x, shakeFrequency.x, shakeStart.x, shakeTime.x),
			Spring(shakeAmount.y, shakeFrequency.y, shakeStart.y, shakeTime.y), t.localPosition.z);
		t.localScale = Vector3.one * (1 + Spring(scaleAmount, scaleFrequency, scaleStart, scaleTime));
	}

	public virtual void OnDestroy() { }
}

public class TumbleWingsUI : SemiUI
{
	public static TumbleWingsUI instance;
	public RawImage imageBar;
	public RectTransform rectTransformLeftWing, rectTransformRightWing;
	void Awake() => instance = this;
}

public static class SemiFunc
{
	public static bool IsMultiplayer() => PhotonNetwork.InRoom;
	public static bool IsMasterClient() => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
	public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

	// Whether an RPC came from the master client; anything goes in single player.
	public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
		!IsMultiplayer() || (info.Sender != null && PhotonNetwork.MasterClient != null && info.Sender.ActorNumber == PhotonNetwork.MasterClient.ActorNumber);

	// Every layer blocks sight.
	public static int LayerMaskGetVisionObstruct() => ~0;

	public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewId) =>
		GameDirector.instance.PlayerList.FirstOrDefault(p => p && p.photonView && p.photonView.ViewID == viewId);

	public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent);

	public static void EnemySpawn(Enemy enemy)
	{
		enemy.CurrentState = EnemyState.Spawn;
		enemy.EnemyParent.Spawned = true;
	}

	// The level points whose nearest player is between the two distances, nearest to the
	// position first; points in the start room only when asked for.
	public static List<LevelPoint> LevelPointsGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoom)
	{
		var players = GameDirector.instance.PlayerList.Where(p => p && !p.isDisabled).ToList();
		if (players.Count == 0) return null;
		return LevelGenerator.Instance.LevelPathPoints
			.Where(lp => lp && (startRoom || !lp.inStartRoom))
			.Where(lp =>
			{
				float d = players.Min(p => Vector3.Distance(p.transform.position, lp.transform.position));
				return d >= minDistance && d <= maxDistance;
			})
			.OrderBy(lp => Vector3.Distance(lp.transform.position, position)).ToList();
	}
}
