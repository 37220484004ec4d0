/*
 * Checks who may send each of the statue's RPCs in a Photon room, plus the timing rules it keeps.
 * On the master, watch reports and strike confirmations count only from the owner of the reported
 * avatar, and a kill needs a confirmation soon after the strike. On a victim's client, a strike
 * counts only from the master. The remaining tests pin the warning delay, the watch report
 * lifetime, the size of the statue's territory and which chase states count.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HostExample;
using Peanut;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

// The RPC checks in a room, and the rules the statue rests on.
public class RuleTests
{
	static PhotonMessageInfo From(Player sender) => new PhotonMessageInfo(sender);
	/// <summary>
	/// Actor 3 owns no avatar here, so an RPC from it comes from neither the player concerned nor
	/// the master.
	/// </summary>
	static readonly Player Stranger = new Player(3);

	// This client is the master; a remote player (actor 2) stands near the statue, the host's own
	// player far off looking away.
	static (PeanutAI ai, PlayerAvatar remote) HostInRoom()
	{
		var level = World.Fresh(rooms: 6);
		PhotonNetwork.InRoom = true;
		Plugin.Territory.Value = false;
		var remote = level.AddPlayer(new Vector3(2, 0, 5), local: false, actor: 2);
		// The host's own avatar stands 49 m off, facing away, so it does not watch the statue.
		Level.Look(level.AddPlayer(new Vector3(55, 0, 5)), new Vector3(100, 1.6f, 5));
		return (level.SpawnEnemies(new Vector3(6, 0, 5))[0].GetComponentInChildren<PeanutAI>(), remote);
	}

	static bool StrikeSent() => PhotonNetwork.Sent.Any(s => s.method == "Peanut_StrikeRPC");

	[Fact]
	public void OnlyAPlayersOwnClientReportsOrConfirms_OnlyAHostStrikeKills()
	{
		var (ai, remote) = HostInRoom();
		int id = remote.photonView.ViewID;
		var reports = ai.Field<Dictionary<int, float>>("watchedUntil");
		// A watch report counts only when it is sent by the owner of the reported avatar.
		ai.Peanut_WatchingRPC(id, true, From(Stranger));
		Assert.False(reports.ContainsKey(id));
		ai.Peanut_WatchingRPC(id, true, From(remote.photonView.Owner));
		Assert.True(reports.ContainsKey(id));
		// A confirmation with no strike before it kills no one.
		ai.Peanut_CaughtRPC(id, From(remote.photonView.Owner));
		Assert.False(remote.deadSet);

		// The strike goes only to the victim's client. The host marks the player dead only when
		// that client confirms, never on a stranger's word.
		Engine.Run(10, until: StrikeSent);
		Assert.Same(remote.photonView.Owner, PhotonNetwork.Sent.First(s => s.method == "Peanut_StrikeRPC").target);
		Assert.False(remote.deadSet);
		ai.Peanut_CaughtRPC(id, From(Stranger));
		Assert.False(remote.deadSet);
		ai.Peanut_CaughtRPC(id, From(remote.photonView.Owner));
		Assert.True(remote.deadSet);

		// On the victim's own client: a strike counts only from the master, and is confirmed back.
		var level = World.Fresh();
		PhotonNetwork.InRoom = true;
		// Actor 2 as the local player makes this client a non-master. Its own avatar must report
		// being watched to the master within 0.2 s.
		PhotonNetwork.LocalPlayer = new Player(2);
		var me = level.AddPlayer(new Vector3(2, 0, 5));
		ai = level.SpawnEnemies(new Vector3(3.5f, 0, 5))[0].GetComponentInChildren<PeanutAI>();
		Level.Look(me, ai.Body().position);
		Engine.Run(0.2f);
		Assert.Contains(PhotonNetwork.Sent, s => s.method == "Peanut_WatchingRPC" && (RpcTarget)s.target == RpcTarget.MasterClient
			&& (int)s.parameters[0] == me.photonView.ViewID && (bool)s.parameters[1]);
		// The player looks away before the strike, because a victim who looks at the statue is
		// spared on their own client.
		Level.Look(me, ai.Body().position, false);
		Engine.Run(0.5f);
		// Only a strike from the master is confirmed back with CaughtRPC.
		ai.Peanut_StrikeRPC(me.photonView.ViewID, ai.Body().position, From(Stranger));
		Assert.DoesNotContain(PhotonNetwork.Sent, s => s.method == "Peanut_CaughtRPC");
		ai.Peanut_StrikeRPC(me.photonView.ViewID, ai.Body().position, From(PhotonNetwork.MasterClient));
		Assert.Contains(PhotonNetwork.Sent, s => s.method == "Peanut_CaughtRPC" && (RpcTarget)s.target == RpcTarget.MasterClient);
	}

	[Fact]
	public void WarningTime_StrikesOnlyTwoAndAHalfSecondsAfterThePlayerCameNear()
	{
		var (_, ai, player) = World.Statue(new Vector3(3, 0, 5), new Vector3(29, 0, 9));
		Level.Look(player, new Vector3(100, 1.6f, 9));
		Engine.Run(5);
		// The player is put a metre beside the body at floor level, since the body stands about
		// 1.1 m up. The kill must land 2.5 to 2.7 s later.
		player.transform.position = ai.Body().position + new Vector3(1, -1.1f, 0);
		float came = Time.time;
		Engine.Run(4, until: () => player.deadSet);
		Assert.True(player.deadSet);
		Assert.InRange(Time.time - came, 2.5f, 2.7f);
	}

	[Fact]
	public void WatchReport_ExpiresAfterOneAndAHalfSeconds()
	{
		var (ai, remote) = HostInRoom();
		// The stun keeps the statue still, so only the report's own expiry changes: still watched
		// at 1.4 s, not at 1.6 s, so a report lasts about 1.5 s.
		ai.GetComponent<Enemy>().stunnedTimer = 100;
		ai.Peanut_WatchingRPC(remote.photonView.ViewID, true, From(remote.photonView.Owner));
		Engine.Run(1.4f);
		Assert.True(ai.Field<bool>("watched"));
		Engine.Run(0.2f);
		Assert.False(ai.Field<bool>("watched"));
	}

	[Fact]
	public void StrikeConfirmation_AcceptedWithinTwoSecondsOfTheStrike()
	{
		var (ai, remote) = HostInRoom();
		var enemy = ai.GetComponent<Enemy>();
		var victim = remote.photonView.Owner;
		Engine.Run(10, until: StrikeSent);
		// The stun outlasts the wait, so there is no new strike. A confirmation 2.1 s after the
		// strike is refused, while the next strike, confirmed at 1.9 s, kills.
		enemy.stunnedTimer = 2.1f;
		Engine.Run(2.1f);
		ai.Peanut_CaughtRPC(remote.photonView.ViewID, From(victim));
		Assert.False(remote.deadSet);

		PhotonNetwork.Sent.Clear();
		Engine.Run(3, until: StrikeSent);
		enemy.stunnedTimer = 1.9f;
		Engine.Run(1.9f);
		ai.Peanut_CaughtRPC(remote.photonView.ViewID, From(victim));
		Assert.True(remote.deadSet);
	}

	[Fact]
	public void TerritorySize_AFifthOfTheRooms_HeldBetweenThreeAndSeven()
	{
		// Room counts and expected territory sizes: 25/5 = 5 as it is, 5/5 = 1 raised to 3, and
		// 50/5 = 10 cut to 7.
		foreach (var (rooms, size) in new[] { (5, 3), (25, 5), (50, 7) })
		{
			var (_, ai, _) = World.Statue(new Vector3(3, 0, 5), new Vector3(2, 0, 5), rooms);
			Assert.Equal(size, ai.Field<HashSet<RoomVolume>>("turfRooms").Count);
		}
	}

	[Fact]
	public void ChaseCheck_CalmWordsWinOverChaseWords()
	{
		var (level, ai, player) = World.Statue(new Vector3(14, 0, 5), new Vector3(2, 0, 5));
		var hunter = Hunter.After(level, player, Hunter.State.Chase);
		// ChasedByOther is private, so it is called through reflection with the player as its only
		// argument.
		var chased = typeof(PeanutAI).GetMethod("ChasedByOther", BindingFlags.Instance | BindingFlags.NonPublic);
		// ChaseLost contains the word Chase but counts as calm. Attack counts as a chase.
		foreach (var (state, expected) in new[] { (Hunter.State.Chase, true), (Hunter.State.ChaseLost, false), (Hunter.State.Attack, true), (Hunter.State.Idle, false) })
		{
			hunter.currentState = state;
			Engine.Run(0.3f);
			Assert.Equal(expected, chased.Invoke(ai, new object[] { player }));
		}
	}
}
