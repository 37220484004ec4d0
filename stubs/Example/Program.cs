// The stand-in host's example: a player faces the statue on a small level, looking at it and away
// in turns, and what happens is printed.
//   dotnet run --project stubs/Example -- [--distance metres] [--look seconds] [--away seconds]
using System;
using System.Globalization;
using System.Linq;
using HostExample;
using UnityEngine;

float Option(string name, float fallback)
{
	int i = Array.IndexOf(args, "--" + name);
	return i >= 0 && i + 1 < args.Length ? float.Parse(args[i + 1], CultureInfo.InvariantCulture) : fallback;
}

float distance = Option("distance", 12), look = Option("look", 3), away = Option("away", 1);
const float Frame = 1 / 60f, Limit = 90;

var level = Level.Build();
Level.LoadPlugin(Level.PluginPath);
level.RunDirector();
Console.WriteLine($"Enemy list: {string.Join(", ", level.Director.enemyList.Select(s => s.name))}");
var start = new Vector3(2, 0, 5);
var enemies = level.SpawnEnemies(start + new Vector3(distance, 0, 0));
var player = level.AddPlayer(start);
if (enemies.Count == 0) { Console.WriteLine("Nothing spawned."); return; }
var body = enemies[0].Enemy.Rigidbody.rb;
Console.WriteLine($"Player at {start}, statue at {body.position}, {distance:F1} m apart. Looking {look:F1} s, away {away:F1} s.");

bool looking = true, wasMoving = false, wasBlinking = false;
float phaseEnds = look, lastPrint = -1;
// Where the body was over the last tenth of a second, to tell moving from still.
var recent = new System.Collections.Generic.Queue<Vector3>();
while (Time.time < Limit && !player.deadSet)
{
	if (Time.time >= phaseEnds)
	{
		looking = !looking;
		phaseEnds = Time.time + (looking ? look : away);
		Console.WriteLine($"{Time.time,6:F2}s  player looks {(looking ? "at the statue" : "away")}");
	}
	Level.Look(player, body.position, looking);
	Engine.Step(Frame);

	var at = body.position;
	recent.Enqueue(at);
	if (recent.Count > 6) recent.Dequeue();
	bool moving = (at - recent.Peek()).magnitude > 0.01f;
	float gap = Vector3.Distance(new Vector3(at.x, 0, at.z), player.transform.position);
	// What the player sees: the lids drawn over the whole screen, and the meter's fill against its bar.
	bool blinking = GUI.Draws.Any(d => d.position.height >= Screen.height && d.color.a > 0.5f);
	var meter = GUI.Draws.Where(d => d.position.height < 20).ToList();
	string eyes = meter.Count == 2 ? $"eyes {meter[1].position.width / meter[0].position.width * 100,3:F0}%" : "";
	if (blinking && !wasBlinking) Console.WriteLine($"{Time.time,6:F2}s  blink");
	if (moving != wasMoving || Time.time - lastPrint >= 0.5f)
	{
		Console.WriteLine($"{Time.time,6:F2}s  {gap,5:F2} m  {(moving ? "moving" : "still"),-6}  {eyes}");
		lastPrint = Time.time;
	}
	wasMoving = moving;
	wasBlinking = blinking;
}
Console.WriteLine(player.deadSet
	? $"{Time.time,6:F2}s  the statue snapped the player's neck ({AudioSource.PlayedAtPoint.Count(p => p.clip && p.clip.name.StartsWith("neck_snap"))} neck snap played)."
	: $"{Time.time,6:F2}s  time is up; the player lives.");
