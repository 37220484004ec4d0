/*
 * Checks the statue's modes by reading its private mode field. It waits at home, hunts inside its
 * rooms, stops at the border and goes home when seen. It hides while another enemy chases its
 * prey, moves nearer after being left alone, and leaves the level on death or despawn.
 */
using HostExample;
using Peanut;
using UnityEngine;
using Xunit;

// Territory, hiding, relocation and death.
public class TerritoryTests
{
	/// <summary>
	/// Returns the name of the mode value, such as Waiting, Hunting, Border or Hidden.
	/// </summary>
	static string Mode(PeanutAI ai) => ai.Field<object>("mode").ToString();

	[Fact]
	public void WaitsAtHome_HuntsInItsRooms_GoesToTheBorder_RetreatsOnceSeen()
	{
		var home = new Vector3(3, 0, 5);
		var (_, ai, player) = World.Statue(home, new Vector3(45, 0, 5), rooms: 6);
		Level.Look(player, new Vector3(100, 1.6f, 5));
		// With the player 42 m off and facing away, the statue stays home for 7 s.
		Engine.Run(7);
		Assert.Equal("Waiting", Mode(ai));
		Assert.True(World.FlatDistance(ai.Body().position, home) < 0.1f);

		// At x 22 the player is inside its rooms, so it hunts. At x 34 it stops at the border near
		// x 27.5.
		player.transform.position = new Vector3(22, 0, 8.5f);
		Engine.Run(0.5f);
		Assert.Equal("Hunting", Mode(ai));
		Assert.True(World.FlatDistance(ai.Body().position, home) > 2);

		player.transform.position = new Vector3(34, 0, 8.5f);
		Engine.Run(6);
		Assert.Equal("Border", Mode(ai));
		Assert.True(World.FlatDistance(ai.Body().position, new Vector3(27.5f, 0, 8.5f)) < 1.3f);

		// Seen once at the border, it is back home and waiting within half a second.
		Level.Look(player, ai.Body().position);
		Engine.Run(0.5f);
		Level.Look(player, new Vector3(100, 1.6f, 5));
		Engine.Run(0.5f);
		Assert.Equal("Waiting", Mode(ai));
		Assert.True(World.FlatDistance(ai.Body().position, home) < 0.1f);
	}

	[Fact]
	public void HidesWhilePreyIsChasedByAnother_PopsUpInFrontAfter()
	{
		var (level, ai, player) = World.Statue(new Vector3(14, 0, 5), new Vector3(8, 0, 5), rooms: 4);
		Level.Look(player, new Vector3(0, 1.6f, 5));
		// Another enemy attacking the player sends the statue into hiding at least 20 m away.
		var hunter = Hunter.After(level, player, Hunter.State.Attack);
		Engine.Run(1);
		Assert.Equal("Hidden", Mode(ai));
		Assert.True(World.FlatDistance(ai.Body().position, player.transform.position) >= 20);

		hunter.currentState = Hunter.State.Idle;
		// Once the chase ends it stays hidden for at least 2.5 s and is hunting by 3.5 s. It pops
		// up 3 to 7.5 m away on the lower x side, which is where the player faces when looking
		// toward x 0.
		Engine.Run(2.5f);
		Assert.Equal("Hidden", Mode(ai));
		Engine.Run(1);
		Assert.Equal("Hunting", Mode(ai));
		var offset = ai.Body().position - player.transform.position;
		Assert.InRange(World.FlatDistance(ai.Body().position, player.transform.position), 3, 7.5f);
		Assert.True(offset.x < 0);
	}

	[Fact]
	public void AloneForTwentySeconds_MovesNearerThePlayers()
	{
		var level = World.Fresh(rooms: 8);
		Plugin.Territory.Value = false;
		var player = level.AddPlayer(new Vector3(2, 0, 5));
		var ai = level.SpawnEnemies(new Vector3(75, 0, 5))[0].GetComponentInChildren<PeanutAI>();
		// 73 m from the only player, it stays put for 19 s and is within 15 to 30 m of them by 21
		// s.
		Engine.Run(19);
		Assert.True(World.FlatDistance(ai.Body().position, new Vector3(75, 0, 5)) < 0.1f);
		Engine.Run(2);
		Assert.InRange(World.FlatDistance(ai.Body().position, player.transform.position), 15, 30);
	}

	[Fact]
	public void DeathAndTheDespawnStateTakeItOut()
	{
		var (_, ai, _) = World.Statue(new Vector3(14, 0, 5), new Vector3(2, 0, 5));
		var parent = ai.GetComponent<Enemy>().EnemyParent;
		Engine.Run(0.5f);
		// Death marks the parent unspawned, disables the AI and plays the first rattle at the
		// model's spot.
		ai.GetComponent<EnemyHealth>().onDeath.Invoke();
		Assert.False(parent.Spawned);
		Assert.False(ai.isActiveAndEnabled);
		Assert.Contains(AudioSource.PlayedAtPoint, p => p.clip == PeanutAssets.Rattle[0] && p.position.x == ai.model.position.x);

		(_, ai, _) = World.Statue(new Vector3(14, 0, 5), new Vector3(2, 0, 5));
		// Setting the Despawn state has the same effect after one frame.
		ai.GetComponent<Enemy>().CurrentState = EnemyState.Despawn;
		Engine.Step(1 / 60f);
		Assert.False(ai.GetComponent<Enemy>().EnemyParent.Spawned);
		Assert.False(ai.isActiveAndEnabled);
	}
}
