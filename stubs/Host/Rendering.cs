// Stand-in for the Unity engine's camera, lights, textures, immediate-mode GUI and UI canvas
// (Camera, Screen, Light, Texture2D, GUI, Event, Canvas, UnityEngine.UI.RawImage) so the mod builds
// and runs here; not the real engine. Nothing is drawn: GUI draws are recorded for a host to read.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public static class Screen
	{
		public static int width = 1920, height = 1080;
	}

	public class Camera : Behaviour
	{
		public float fieldOfView = 60;

		// The first enabled camera tagged MainCamera.
		public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

		// x and y run 0..1 across the view, z is the depth in front of the camera.
		public Vector3 WorldToViewportPoint(Vector3 p)
		{
			var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
			float halfHeight = (float)System.Math.Tan(fieldOfView * Mathf.Deg2Rad / 2) * local.z;
			float halfWidth = halfHeight * Screen.width / Screen.height;
			return new Vector3(0.5f + local.x / halfWidth / 2, 0.5f + local.y / halfHeight / 2, local.z);
		}
	}

	public enum LightType { Spot, Point }

	public class Light : Behaviour
	{
		public LightType type = LightType.Point;
		public float range = 10, intensity = 1, spotAngle = 30;
	}

	public enum TextureFormat { RGBA32 }
	public enum FilterMode { Point, Bilinear }
	public enum TextureWrapMode { Repeat, Clamp }

	public class Texture : Object
	{
		public int width { get; protected set; }
		public int height { get; protected set; }
		public FilterMode filterMode = FilterMode.Bilinear;
		public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
	}

	public class Texture2D : Texture
	{
		Color[] pixels;

		public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
		{
			this.width = width;
			this.height = height;
			pixels = new Color[width * height];
		}

		public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
		public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
		public void Apply() { }
	}

	public struct GuiDraw
	{
		public Rect position;
		public Texture image;
		public Color color;
	}

	public static class GUI
	{
		public static Color color = Color.white;
		// The draws of the last frame's OnGUI, in order.
		public static readonly List<GuiDraw> Draws = new List<GuiDraw>();
		public static void DrawTexture(Rect position, Texture image) => Draws.Add(new GuiDraw { position = position, image = image, color = color });
	}

	public enum EventType { Repaint, Layout }

	public class Event
	{
		public EventType type;
		public static Event current = new Event { type = EventType.Layout };
	}

	public class Canvas : Behaviour
	{
		// The outermost canvas this one sits in.
		public Canvas rootCanvas
		{
			get
			{
				var top = this;
				for (var t = transform.parent; t; t = t.parent)
					if (t.GetComponent<Canvas>() is Canvas c) top = c;
				return top;
			}
		}
	}
}

namespace UnityEngine.UI
{
	public class RawImage : Behaviour
	{
		public Texture texture;
		public Rect uvRect = new Rect(0, 0, 1, 1);
		public Color color = Color.white;
		public RectTransform rectTransform => transform as RectTransform;
	}
}
