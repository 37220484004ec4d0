/*
 * Checks the spawned statue's behaviour in one level. It holds still while watched, lunges and
 * closes in when not, and stays at floor height on the NavMesh. It also checks how it breaks free
 * of grabs, kills only an unwatched player, when a player counts as seeing it, and which sounds it
 * plays.
 */
using System.Linq;
using HostExample;
using Peanut;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// How the spawned statue moves, strikes, is seen and sounds.
public class StatueTests
{
	static readonly Vector3 PlayerAt = new Vector3(2, 0, 5);

	[Fact]
	public void StillWhileWatched_LungesAndMovesWhenNot_KeepsFloorAndNavMesh_ShakesOffGrabs()
	{
		var (_, ai, player) = World.Statue(new Vector3(16, 0, 5), PlayerAt);
		var body = ai.Body();
		// No blinks here: the watching stays unbroken.
		Plugin.Blinking.Value = false;
		Level.Look(player, body.position);
		// After 6 s of watching, another 0.8 s must move the body less than a centimetre.
		Engine.Run(6);
		var held = body.position;
		Engine.Run(0.8f);
		Assert.True(Vector3.Distance(held, body.position) < 0.01f);

		// The first move after looking away is one jump along the path.
		Level.Look(player, body.position, false);
		var last = body.position;
		// Steps one frame at a time, for up to a second, until a frame moves the body. last then
		// holds the spot before that frame, so the check measures a single frame's jump of about
		// 2.5 m.
		for (int i = 0; i < 60 && (body.position - last).magnitude < 0.01f; i++)
		{
			last = body.position;
			Engine.Step(1 / 60f);
		}
		Assert.InRange(World.FlatDistance(last, body.position), 2.4f, 2.6f);
		Engine.Run(0.5f);
		// It started 14 m from the player. 14 - 2.5 - 1 = 10.5, so it covered at least another
		// metre in the 0.5 s after the lunge.
		Assert.True(World.FlatDistance(body.position, PlayerAt) < 14 - 2.5f - 1);
		// The body rides about 1.1 m above the floor, and the floor point under it must lie within
		// 0.2 m of the NavMesh.
		Assert.InRange(body.position.y, 1.05f, 1.2f);
		Assert.True(NavMesh.SamplePosition(body.position + Vector3.down * 1.1f, out _, 0.2f, NavMesh.AllAreas));

		var grab = ai.GetComponent<Enemy>().Rigidbody.physGrabObject;
		var grabber = player.gameObject.AddComponent<PhysGrabber>();
		grabber.playerAvatar = player;
		// Unwatched, the statue sheds a grab on the next frame, and grabbing stays disabled for
		// over a second.
		grab.playerGrabbing.Add(grabber);
		Engine.Step(1 / 60f);
		Assert.Empty(grab.playerGrabbing);
		Assert.True(grab.grabDisableTimer > 1);

		// Watched, it is let go of only after three seconds held.
		Level.Look(player, body.position);
		Engine.Run(0.5f);
		grab.playerGrabbing.Add(grabber);
		// The grab is added 0.5 s into the watching. It is still held at 2.9 s and let go by 3.1
		// s.
		Engine.Run(2.9f);
		Assert.NotEmpty(grab.playerGrabbing);
		Engine.Run(0.2f);
		Assert.Empty(grab.playerGrabbing);
	}

	[Fact]
	public void KillsWarnedPlayerInReachNotLooking_SparesOneWhoLooks()
	{
		var (_, ai, player) = World.Statue(new Vector3(5, 0, 5), PlayerAt);
		Level.Look(player, ai.Body().position, false);
		// 3 m away and unwatched, the player must die within 8 s, with a neck_snap clip played at
		// a point.
		Engine.Run(8, until: () => player.deadSet);
		Assert.True(player.deadSet);
		Assert.Contains(AudioSource.PlayedAtPoint, p => p.clip && p.clip.name.StartsWith("neck_snap"));

		// The strike arrives while the victim looks at it: this client's view spares them.
		(_, ai, player) = World.Statue(new Vector3(3.5f, 0, 5), PlayerAt);
		Level.Look(player, ai.Body().position);
		Engine.Run(0.5f);
		// The strike is called with no sender info, and the victim who looks at the statue is
		// spared.
		ai.Peanut_StrikeRPC(player.photonView.ViewID, ai.Body().position);
		Assert.False(player.deadSet);
	}

	// Statue at 12 m under the lamp, held by a stun so only the sighting changes.
	[Fact]
	public void SeenOnScreenUnblockedNearOrLit_ReportedToHost()
	{
		var (level, ai, player) = World.Statue(new Vector3(14, 0, 5), PlayerAt);
		ai.GetComponent<Enemy>().stunnedTimer = 100;
		var statue = ai.Body().position;
		// Moves the player, turns them toward or away from the statue and waits 0.7 s. It counts
		// as seen only if the player's report is held and the watched flag is set.
		bool Watched(Vector3 at, bool toward = true)
		{
			player.transform.position = at;
			Level.Look(player, statue, toward);
			Engine.Run(0.7f);
			return ai.Field<System.Collections.Generic.Dictionary<int, float>>("watchedUntil").ContainsKey(player.photonView.ViewID)
				&& ai.Field<bool>("watched");
		}

		Assert.True(Watched(PlayerAt));
		Assert.False(Watched(PlayerAt, toward: false));
		Assert.False(Watched(new Vector3(29, 0, 3)));
		Assert.True(Watched(new Vector3(29, 0, 9.5f)));
		// With the lamp off, 12 m is too far to see the statue, while 7 m is near enough.
		level.Lamp.enabled = false;
		Assert.False(Watched(PlayerAt));
		Assert.True(Watched(new Vector3(7, 0, 5)));
	}

	[Fact]
	public void ArrivalSounds_DragFollowsMovement_RattleWhenNear()
	{
		var (_, ai, player) = World.Statue(new Vector3(14, 0, 5), PlayerAt);
		Engine.Run(0.5f);
		// A respawn once the sounds are in: the arrival rattle and drag.
		ai.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
		Assert.Contains(ai.sfx.OneShots, s => s.clip.name.StartsWith("rattle") && s.volume == 1f);
		Assert.Contains(ai.sfx.OneShots, s => s.clip == PeanutAssets.StoneDrag && s.volume == 0.7f);
		Assert.False(ai.drag.isPlaying);

		Level.Look(player, ai.Body().position);
		Engine.Run(0.3f);
		Level.Look(player, ai.Body().position, false);
		// Moving while unwatched, the drag loop plays loudly. Watched again for 1 s, it stops.
		Engine.Run(0.6f);
		Assert.True(ai.drag.isPlaying);
		Assert.Same(PeanutAssets.StoneDrag, ai.drag.clip);
		Assert.True(ai.drag.volume > 0.5f);

		Level.Look(player, ai.Body().position);
		Engine.Run(1);
		Assert.False(ai.drag.isPlaying);
		Assert.DoesNotContain(ai.sfx.OneShots, s => s.volume == 0.8f);
		// 2.5 m beside the body at floor level and watching, a nearer rattle at 0.8 volume must
		// play within 0.2 s. The check before shows none had played earlier.
		player.transform.position = ai.Body().position + new Vector3(-2.5f, -1.1f, 0);
		Level.Look(player, ai.Body().position);
		Engine.Run(0.2f);
		Assert.Contains(ai.sfx.OneShots, s => s.clip.name.StartsWith("rattle") && s.volume == 0.8f);
	}
}
