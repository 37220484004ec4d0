/*
 * Checks the plug-in's start-up: its settings and Harmony patches, the building and registering of
 * the statue when the enemy director wakes, and the AlwaysSpawn option forcing the statue into the
 * director's enemy list.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Peanut;
using Xunit;

// The plug-in starts, builds and registers the statue, and forces it into the enemy list.
public class LoadTests
{
	[Fact]
	public void HostCreatesPlugin_SettingsBoundPatchesAppliedAndLogged()
	{
		World.Fresh();
		Assert.All(new[] { Plugin.AlwaysSpawn, Plugin.Blinking, Plugin.ShowBlinkMeter, Plugin.Territory, Plugin.WaitsHisTurn },
			entry => Assert.NotEmpty(entry.Description));
		Assert.NotEmpty(Plugin.MoveSpeed.Description);
		// Harmony's patch info must list a prefix on Awake and a postfix on AmountSetup owned by
		// this plug-in's Id.
		Assert.Contains(Harmony.GetPatchInfo(typeof(EnemyDirector).GetMethod("Awake")).Prefixes, p => p.owner == Plugin.Id);
		Assert.Contains(Harmony.GetPatchInfo(typeof(EnemyDirector).GetMethod("AmountSetup")).Postfixes, p => p.owner == Plugin.Id);
		Assert.Contains(Plugin.Log.Lines, l => l.level == LogLevel.Info && l.text.Contains("patches applied"));
	}

	[Fact]
	public void DirectorAwake_BuildsOnceAndRegistersWithoutDuplicates_FailureLoggedAwakeStillRuns()
	{
		var first = World.Fresh().Director;
		var setup = PeanutBuilder.Setup;
		// The second world already lists the setup under difficulty 3. The builder must reuse the
		// same setup and still leave exactly one copy in each list.
		var second = World.Fresh(before: d => d.enemiesDifficulty3.Add(setup)).Director;
		Assert.Same(setup, PeanutBuilder.Setup);
		foreach (var director in new[] { first, second })
			Assert.All(new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 },
				list => Assert.Single(list, setup));
		var prefab = setup.spawnObjects.Single();
		// The prefab is kept inactive, so the statue is found only when inactive children are
		// included.
		Assert.False(prefab.activeSelf);
		Assert.NotNull(prefab.transform.GetComponentInChildren<PeanutAI>(true));

		// A null difficulty 2 list makes the build fail, which is logged as an error, while Awake
		// still sets the director instance.
		var broken = World.Fresh(before: d => d.enemiesDifficulty2 = null).Director;
		Assert.Contains(Plugin.Log.Lines, l => l.level == LogLevel.Error && l.text.StartsWith("Failed to build the Peanut"));
		Assert.Same(broken, EnemyDirector.instance);
	}

	[Fact]
	public void AlwaysSpawn_TakesTheSlotAtTheIndexOrIsAppended()
	{
		var empty = World.Fresh(before: d => d.amountDifficulty1 = 0).Director;
		Assert.Empty(empty.enemyList);
		Plugin.AlwaysSpawn.Value = true;
		// With no enemies planned the list stays empty. Running AmountSetup again with AlwaysSpawn
		// on appends the statue and counts it in totalAmount.
		empty.AmountSetup();
		Assert.Same(PeanutBuilder.Setup, Assert.Single(empty.enemyList));
		Assert.Equal(1, empty.totalAmount);

		var other = UnityEngine.ScriptableObject.CreateInstance<EnemySetup>();
		var two = World.Fresh(before: d => { d.amountDifficulty2 = 1; d.enemiesDifficulty2.Add(other); }).Director;
		Plugin.AlwaysSpawn.Value = true;
		two.AmountSetup();
		// With one other enemy planned, the statue sits at enemyListIndex and both are counted: 2
		// in the list and 2 in the total.
		Assert.Same(PeanutBuilder.Setup, two.enemyList[two.enemyListIndex]);
		Assert.Equal(2, two.enemyList.Count);
		Assert.Equal(2, two.totalAmount);
	}
}
