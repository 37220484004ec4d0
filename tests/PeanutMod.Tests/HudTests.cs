/*
 * Checks the statue's blink meter as the player sees it, reading back the rectangles recorded in
 * GUI.Draws. The first test follows the meter draining, the lids closing, the full-screen blink
 * and the recovery. The second builds a canvas like the game's HUD and checks the blink bar cloned
 * from the tumble wings bar. BlinkBarUI keeps a static failed flag between builds, so it is reset
 * before each one.
 */
using System.Linq;
using BepInEx.Logging;
using HostExample;
using Peanut;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The blink meter, the lids, and the HUD bar copied from TumbleWingsUI.
public class HudTests
{
	static readonly Vector3 PlayerAt = new Vector3(2, 0, 5);

	// A stunned statue under the lamp, watched from 12 m.
	static PeanutAI Watched(out PlayerAvatar player)
	{
		var (_, ai, p) = World.Statue(new Vector3(14, 0, 5), PlayerAt);
		// A long stun holds the statue still, so only the watching changes over the test.
		ai.GetComponent<Enemy>().stunnedTimer = 1000;
		Level.Look(p, ai.Body().position);
		player = p;
		return ai;
	}

	static float MeterFill()
	{
		// The meter is the only thing drawn under 20 px tall: exactly two rects, the first taken
		// as the full width and the second as the filled part, so their ratio is the fill from 0
		// to 1.
		var meter = GUI.Draws.Where(d => d.position.height < 20).ToList();
		Assert.Equal(2, meter.Count);
		return meter[1].position.width / meter[0].position.width;
	}

	[Fact]
	public void MeterDrainsWhileLooking_BlinkWithLids_RecoversLookingAway()
	{
		var ai = Watched(out var player);
		float start = Time.time;
		Engine.Run(3.5f);
		// Half drained after 3.5 s of watching means a full meter lasts about 7 s, which the blink
		// time below confirms.
		Assert.InRange(MeterFill(), 0.45f, 0.55f);

		bool closing = false;
		Engine.Run(4, until: () =>
		{
			// A lid is a rect drawn from the top edge, taller than zero but shorter than the
			// screen. The run stops once a full-screen rect is almost opaque.
			closing |= GUI.Draws.Any(d => d.position.y == 0 && d.position.height > 0 && d.position.height < Screen.height);
			return GUI.Draws.Any(d => d.position.height == Screen.height && d.color.a > 0.9f);
		});
		Assert.True(closing);
		Assert.True(PeanutAI.Blinking);
		Assert.InRange(Time.time - start, 6.9f, 7.1f);
		Assert.Equal(0, MeterFill());

		Engine.Run(2);
		float spent = PeanutAI.eyes;
		Level.Look(player, ai.Body().position, false);
		Engine.Run(2);
		// Looking away for 2 s must win back 0.15 to 0.25, about a tenth per second, and the drawn
		// meter must match PeanutAI.eyes.
		Assert.InRange(PeanutAI.eyes - spent, 0.15f, 0.25f);
		Assert.InRange(MeterFill(), PeanutAI.eyes - 0.02f, PeanutAI.eyes + 0.02f);
	}

	static RectTransform Rect(string name, Transform parent)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent, false);
		return go.AddComponent<RectTransform>();
	}

	// The game's HUD: a canvas holding the tumble wings bar, its fill and two wings with an image each.
	static TumbleWingsUI Hud(bool barWithoutRect = false)
	{
		var canvas = Rect("HUD Canvas", null);
		canvas.rect = new UnityEngine.Rect(-960, -540, 1920, 1080);
		canvas.gameObject.AddComponent<Canvas>();
		var wings = Rect("Tumble Wings", canvas).gameObject.AddComponent<TumbleWingsUI>();
		wings.showPosition = new Vector2(0, -400);
		wings.hidePosition = new Vector2(0, -600);
		var bar = barWithoutRect ? new GameObject("Bar").transform : Rect("Bar", wings.transform);
		bar.SetParent(wings.transform, false);
		wings.imageBar = bar.gameObject.AddComponent<RawImage>();
		wings.rectTransformLeftWing = Rect("Left Wing", wings.transform);
		Rect("Left Eye", wings.rectTransformLeftWing).gameObject.AddComponent<RawImage>();
		wings.rectTransformRightWing = Rect("Right Wing", wings.transform);
		Rect("Right Eye", wings.rectTransformRightWing).gameObject.AddComponent<RawImage>();
		return wings;
	}

	[Fact]
	public void HudBarCopiedFromTumbleWings_ShownAndHidden_EyesByFill_SimpleMeterWhenCopyFails()
	{
		typeof(BlinkBarUI).SetField("failed", false);
		var ai = Watched(out var player);
		var wings = Hud();
		// 4.2 s of the 7 s meter leaves about 0.4, which the bar's x scale must show.
		Engine.Run(4.2f);
		var bar = Object.FindObjectsByType<BlinkBarUI>(FindObjectsSortMode.None).Single();
		Assert.True(BlinkBarUI.Active);
		Assert.Null(bar.GetComponent<TumbleWingsUI>());
		Assert.Same(wings, TumbleWingsUI.instance);
		Assert.DoesNotContain(GUI.Draws, d => d.position.height < 20);
		Assert.InRange(bar.transform.localPosition.y, -141, -140);
		var eyes = typeof(BlinkBarUI).Field<Texture2D[]>("eyeFrames");
		var leftEye = bar.transform.GetComponentsInChildren<RawImage>().First(i => i.name == "Left Eye");
		Assert.Same(eyes[2], leftEye.texture);
		Assert.InRange(bar.GetComponentsInChildren<RawImage>().First(i => i.name == "Bar").transform.localScale.x, 0.35f, 0.45f);

		// Rested again, it goes to the original's hide offset below its own spot.
		Level.Look(player, ai.Body().position, false);
		Engine.Run(7);
		// The hide spot is the show spot moved by hidePosition minus showPosition: -600 - (-400) =
		// -200.
		Assert.InRange(bar.transform.localPosition.y, -141 - 200, -140 - 200);
		Assert.Same(eyes[4], leftEye.texture);

		typeof(BlinkBarUI).SetField("failed", false);
		Watched(out _);
		// A bar with a plain Transform instead of a RectTransform makes the copy fail. A warning
		// is logged, and MeterFill's check for two meter rects shows the drawn meter is back.
		Hud(barWithoutRect: true);
		Engine.Run(0.5f);
		Assert.False(BlinkBarUI.Active);
		Assert.Contains(Plugin.Log.Lines, l => l.level == LogLevel.Warning && l.text.Contains("couldn't build the HUD blink bar"));
		MeterFill();
	}
}
