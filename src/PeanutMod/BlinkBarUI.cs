using System;
using UnityEngine;
using UnityEngine.UI;

namespace Peanut;

// A blink meter on the HUD, shown while the Peanut is around.
//
// It is a copy of the game's TumbleWingsUI, so it uses the same show/hide movement and
// placement. The wing images of the copy are given eye frames instead: an open eye when
// full, a closed one while blinking.
//
// If building it fails, the simple meter is used instead.
internal class BlinkBarUI : SemiUI
{
	static BlinkBarUI bar;
	static bool failed;

	UnityEngine.UI.RawImage fillImage;
	UnityEngine.UI.RawImage leftEye, rightEye;
	int eyeFrame = -1;
	bool wasBlinking;
	float warnTimer;

	// Eye frames from closed to fully open.
	static Texture2D[] eyeFrames;

	internal static bool Active => bar;

	// Builds the bar once the game's TumbleWingsUI exists. Called repeatedly until it works
	// or fails once.
	internal static void Ensure()
	{
		// Stops for good once a bar exists or one build has failed, since nothing here resets the
		// failed flag.
		if (bar || failed)
			return;
		var src = TumbleWingsUI.instance;
		// Waiting for the game's bar doesn't count as a failure, so later calls try again.
		if (!src || !src.imageBar)
			return;
		try
		{
			Build(src);
		}
		catch (Exception e)
		{
			// One failed attempt turns the bar off for the rest of the run.
			failed = true;
			Plugin.Log.LogWarning("Peanut: couldn't build the HUD blink bar, using the simple one instead. " + e.Message);
		}
	}

	static void Build(TumbleWingsUI src)
	{
		var go = src.gameObject;

		// Copied while inactive, so the copy's Awake doesn't run.
		var wasActive = go.activeSelf;
		go.SetActive(false);
		GameObject dupe;
		try
		{
			dupe = UnityEngine.Object.Instantiate(go, go.transform.parent);
		}
		finally
		{
			// Restores the original's active state even if the copy throws.
			go.SetActive(wasActive);
		}
		dupe.name = "Peanut Blink Bar";

		// Replace the copied TumbleWingsUI with this script, taking over its SemiUI fields.
		var wings = dupe.GetComponent<TumbleWingsUI>();
		var mine = dupe.AddComponent<BlinkBarUI>();
		// Only fields declared on SemiUI itself are copied, not those of its base classes.
		foreach (var f in typeof(SemiUI).GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
			f.SetValue(mine, f.GetValue(wings));
		mine.fillImage = wings.imageBar;
		// The first RawImage under each wing becomes an eye.
		mine.leftEye = wings.rectTransformLeftWing ? wings.rectTransformLeftWing.GetComponentInChildren<RawImage>(true) : null;
		mine.rightEye = wings.rectTransformRightWing ? wings.rectTransformRightWing.GetComponentInChildren<RawImage>(true) : null;
		// The wings are put flat.
		if (wings.rectTransformLeftWing)
			wings.rectTransformLeftWing.localRotation = Quaternion.identity;
		if (wings.rectTransformRightWing)
			wings.rectTransformRightWing.localRotation = Quaternion.identity;
		// Removed before the copy is activated, so the copied TumbleWingsUI never runs.
		UnityEngine.Object.DestroyImmediate(wings);

		// The hide position is kept as the same offset from the show position as the original's.
		var delta = src.hidePosition - src.showPosition;
		// Moves the whole object unless the text rect alone is animated.
		var t = mine.animateTheEntireObject || !mine.textRectTransform ? dupe.transform : mine.textRectTransform;
		t.localPosition = new Vector3(src.showPosition.x, src.showPosition.y, t.localPosition.z);
		t.localScale = Vector3.one;

		// Moved so the bar sits a little below the centre of the root canvas.
		var canvas = go.transform.parent ? go.transform.parent.GetComponentInParent<Canvas>() : null;
		var parent = canvas ? canvas.rootCanvas.transform as RectTransform : null;
		if (parent)
		{
			var at = (mine.fillImage.rectTransform.parent ? mine.fillImage.rectTransform.parent : mine.fillImage.rectTransform);
			// For example, a canvas 1080 high puts the bar about 140 units below its centre.
			var onGame = parent.TransformPoint(new Vector3(parent.rect.center.x, parent.rect.center.y - parent.rect.height * PeanutAI.BarBelowCentre, 0f));
			var shift = onGame - at.position;
			// Only x and y move, so the copy keeps its depth.
			t.position += new Vector3(shift.x, shift.y, 0f);
		}
		// Read after the move, so showing returns the bar to the new spot.
		mine.showPosition = t.localPosition;
		mine.hidePosition = mine.showPosition + delta;

		mine.fillImage.color = new Color(1f, 1f, 1f, 0.8f);
		mine.fillImage.rectTransform.localScale = Vector3.one;

		// Both eyes start fully open.
		if (eyeFrames == null)
			eyeFrames = MakeEyes();
		foreach (var e in new[] { mine.leftEye, mine.rightEye })
		{
			if (!e)
				continue;
			e.texture = eyeFrames[eyeFrames.Length - 1];
			e.uvRect = new Rect(0f, 0f, 1f, 1f);
			e.color = new Color(1f, 1f, 1f, 0.8f);
		}

		dupe.SetActive(true);
		bar = mine;
	}

	public override void Update()
	{
		base.Update();

		// Shown while the Peanut reported the meter recently, the local player is alive, and
		// the player is being looked at, blinking, or not fully rested.
		PlayerAvatar ours = PlayerAvatar.instance;
		// A report on frame 100 keeps the meter counted through frame 102.
		bool meters = Time.frameCount - PeanutAI.meterFrame <= 2;
		bool alive = ours && !ours.isDisabled && !ours.deadSet;
		bool blinking = PeanutAI.Blinking;
		bool show = Plugin.Blinking.Value && Plugin.ShowBlinkMeter.Value && alive && meters
			&& (PeanutAI.lookedLastFrame || blinking || PeanutAI.eyes < 0.999f);
		if (show)
			Show();
		else
			Hide();

		// Empty while blinking; brighter while looked at or blinking.
		float shown = blinking ? 0f : PeanutAI.eyes;
		if (fillImage)
			fillImage.rectTransform.localScale = new Vector3(shown, 1f, 1f);
		float faded = (PeanutAI.lookedLastFrame || blinking) ? 0.85f : 0.45f;
		Color col = new Color(1f, 1f, 1f, faded);
		if (fillImage)
			fillImage.color = col;

		// Closed while blinking, otherwise the frame matching the fill.
		int frame = blinking ? 0 : Mathf.Clamp(Mathf.CeilToInt(shown * (eyeFrames.Length - 1)), 1, eyeFrames.Length - 1);
		foreach (var e in new[] { leftEye, rightEye })
		{
			if (!e)
				continue;
			e.color = col;
			// The texture is set only when the frame changes.
			if (frame != eyeFrame)
				e.texture = eyeFrames[frame];
		}
		eyeFrame = frame;

		// A bounce and shake when a blink starts.
		if (blinking && !wasBlinking)
		{
			SemiUISpringScale(0.5f, 0.2f, 0.1f);
			SemiUISpringShakeY(4f, 3f, 0.25f);
		}
		wasBlinking = blinking;

		// Running low while watched: a repeated warning shake, faster when nearly empty.
		if (show && PeanutAI.lookedLastFrame && !blinking && shown < 0.3f)
		{
			// Under 0.15 the timer runs twice as fast, so the shake comes every 0.25 s instead of
			// 0.5 s.
			warnTimer += Time.deltaTime * (shown < 0.15f ? 2f : 1f);
			if (warnTimer > 0.5f)
			{
				warnTimer = 0f;
				SemiUISpringShakeX(3f, 3f, 0.2f);
			}
		}
		else
			warnTimer = 0f;
	}

	public override void OnDestroy()
	{
		base.OnDestroy();
		// Only clears the static if it still points here.
		if (bar == this)
			bar = null;
	}

	// Five 16x16 eye frames from closed to open: an outline between two arcs, with a round
	// pupil when the eye is open at all.
	static Texture2D[] MakeEyes()
	{
		const int n = 5;
		var outEyes = new Texture2D[n];
		var off = new Color(1f, 1f, 1f, 0f);
		for (int f = 0; f < n; f++)
		{
			// Opening runs 0, 0.25, 0.5, 0.75, 1, so the half-width grows from 0 to 5.5.
			float open = f / (float)(n - 1);
			var t = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
			var px = new Color[16 * 16];
			for (int i = 0; i < px.Length; i++)
				px[i] = off;
			const float mid = 7.5f;
			float halfW = open * 5.5f;
			float pupilRadius = 2.6f;
			for (int y = 0; y < 16; y++)
			{
				float u = (y + 0.5f) / 16f;
				float arch = halfW * Mathf.Sin(u * Mathf.PI);
				int top = Mathf.RoundToInt(mid + arch);
				int bot = Mathf.RoundToInt(mid - arch);
				for (int x = bot; x <= top; x++)
				{
					// The outline, plus the pupil when the eye is open.
					bool line = x == top || x == bot || y == 0 || y == 15;
					float dx = y - mid;
					float dy = x - mid;
					// Pupil radius 2.6 around the centre, left out of the closed frame.
					bool inside = open > 0f && dx * dx + dy * dy <= pupilRadius * pupilRadius;
					if (line || inside)
						px[x * 16 + y] = Color.white;
				}
			}
			t.SetPixels(px);
			t.Apply();
			outEyes[f] = t;
		}
		return outEyes;
	}
}
