// Stand-in for the Unity engine's object model (Object, GameObject, Component, MonoBehaviour,
// Transform, Time, Random, UnityEvent, coroutines) so the mod builds and runs here; not the real
// engine. Engine is the stand-in's own frame loop, which a host drives with Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public enum FindObjectsSortMode { None }

	public class Object
	{
		static int nextId;
		readonly int id = ++nextId;
		internal bool destroyed, keepOnLoad;
		public string name;

		public int GetInstanceID() => id;

		public static implicit operator bool(Object o) => o is object && !o.destroyed;
		/// <summary>
		/// Two different destroyed objects compare equal in this stub because both count as dead.
		/// Unity compares their instance IDs, so they stay unequal there.
		/// </summary>
		public static bool operator ==(Object a, Object b)
		{
			bool aliveA = a, aliveB = b;
			return aliveA && aliveB ? ReferenceEquals(a, b) : aliveA == aliveB;
		}
		public static bool operator !=(Object a, Object b) => !(a == b);

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			var go = original as GameObject ?? (original as Component).gameObject;
			var map = new Dictionary<Object, Object>();
			var copy = go.CopyInto(map, parent);
			foreach (var pair in map)
				if (pair.Key is Component c)
					CopySerialized(c, (Component)pair.Value, map);
			if (copy.activeInHierarchy)
				copy.Activate();
			return (T)map[original];
		}

		// Public fields of plain values and engine objects are copied; references into the copied
		// hierarchy point at the copy. Other objects (lists, events) stay the copy's own.
		static void CopySerialized(Component from, Component to, Dictionary<Object, Object> map)
		{
			for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
				{
					// Only public fields are read here, so in this stub a private field marked
					// SerializeField is not copied. Unity's Instantiate copies it.
					if (f.IsInitOnly || !(f.FieldType.IsValueType || f.FieldType == typeof(string) || typeof(Object).IsAssignableFrom(f.FieldType))) continue;
					var v = f.GetValue(from);
					if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
					f.SetValue(to, v);
				}
		}

		public static void DestroyImmediate(Object o)
		{
			if (!o) return;
			if (o is GameObject go) go.Destroy();
			else if (o is Component c) c.Destroy();
			else o.destroyed = true;
		}

		/// <summary>
		/// Only the object passed is flagged, and LoadEmptyScene checks GameObjects, so passing a
		/// component keeps nothing here. Unity keeps that component's GameObject.
		/// </summary>
		public static void DontDestroyOnLoad(Object o) => o.keepOnLoad = true;

		public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Component =>
			Engine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

		public override bool Equals(object other) => other is Object o && this == o;
		public override int GetHashCode() => id;
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
	}

	public class GameObject : Object
	{
		internal readonly List<Component> Components = new List<Component>();
		bool active = true;
		public string tag = "Untagged";
		public int layer;
		public Transform transform { get; private set; }

		public GameObject(string name = "GameObject")
		{
			this.name = name;
			transform = new Transform();
			Attach(transform);
			Engine.Objects.Add(this);
		}

		public bool activeSelf => active;
		public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (active == value) return;
			bool was = activeInHierarchy;
			active = value;
			if (!was && activeInHierarchy) Activate();
			if (was && !activeInHierarchy) Deactivate();
		}

		void Attach(Component c)
		{
			c.gameObject = this;
			c.name = name;
			Components.Add(c);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			var c = (Component)Activator.CreateInstance(type);
			if (c is Transform t)
			{
				// A RectTransform takes the place of the plain Transform.
				t.parent = transform.parent;
				t.children.AddRange(transform.children);
				foreach (var child in t.children) child.parent = t;
				if (t.parent) t.parent.children[t.parent.children.IndexOf(transform)] = t;
				Components.Remove(transform);
				transform = t;
			}
			Attach(c);
			if (activeInHierarchy) c.Wake();
			return c;
		}

		public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

		internal GameObject CopyInto(Dictionary<Object, Object> map, Transform parent)
		{
			var copy = new GameObject(name) { tag = tag, layer = layer, active = active };
			map[this] = copy;
			if (transform.GetType() != typeof(Transform)) copy.AddComponent(transform.GetType());
			var t = copy.transform;
			map[transform] = t;
			t.SetParent(parent, false);
			foreach (var c in Components)
				if (!(c is Transform))
				{
					// Added while the copy is detached from the scene, so nothing wakes yet.
					var added = (Component)Activator.CreateInstance(c.GetType());
					copy.Attach(added);
					map[c] = added;
				}
			foreach (var child in transform.children.ToList())
				child.gameObject.CopyInto(map, t);
			return copy;
		}

		internal void Activate()
		{
			foreach (var c in Components.ToList()) c.Wake();
			foreach (var child in transform.children.ToList())
				if (child.gameObject.active) child.gameObject.Activate();
		}

		void Deactivate()
		{
			foreach (var c in Components.ToList()) if (c is Behaviour b && b.awake && b.enabled) b.Call(b.Hooks.OnDisable);
			foreach (var child in transform.children.ToList())
				if (child.gameObject.active) child.gameObject.Deactivate();
		}

		internal void Destroy()
		{
			foreach (var child in transform.children.ToList()) child.gameObject.Destroy();
			foreach (var c in Components.ToList()) c.Destroy();
			transform.SetParent(null, true);
			destroyed = true;
			Engine.Objects.Remove(this);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		internal virtual void Wake() { }

		internal virtual void Destroy()
		{
			destroyed = true;
			gameObject.Components.Remove(this);
		}

		public bool CompareTag(string tag) => gameObject.tag == tag;
		public T GetComponent<T>() => gameObject.GetComponent<T>();

		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			void Walk(Transform t)
			{
				if (!includeInactive && !t.gameObject.activeInHierarchy) return;
				found.AddRange(t.gameObject.Components.OfType<T>());
				foreach (var child in t.children) Walk(child);
			}
			Walk(transform);
			return found.ToArray();
		}

		public T GetComponentInParent<T>()
		{
			for (var t = transform; t; t = t.parent)
				if (t.GetComponent<T>() is T found) return found;
			return default;
		}
	}

	public class Behaviour : Component
	{
		/// <summary>
		/// A plain field here, so changing it calls neither OnEnable nor OnDisable. Unity's enabled
		/// property calls them when the value changes on an active object.
		/// </summary>
		public bool enabled = true;
		internal bool awake;
		public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;

		internal Engine.LifeCycle Hooks => Engine.HooksOf(GetType());
		internal void Call(MethodInfo m) { if (m != null) m.Invoke(this, null); }

		internal override void Wake()
		{
			if (!awake)
			{
				awake = true;
				Call(Hooks.Awake);
			}
			if (enabled) Call(Hooks.OnEnable);
		}

		/// <summary>
		/// Only OnDestroy is called in this stub. Unity first calls OnDisable on a destroyed
		/// behaviour that was active and enabled.
		/// </summary>
		internal override void Destroy()
		{
			base.Destroy();
			if (awake) Call(Hooks.OnDestroy);
		}

		// Engine-side work of the stand-in's own components, run once a physics step or a frame.
		internal virtual void Simulate(float dt) { }
		internal virtual void Tick(float dt) { }
	}

	public class MonoBehaviour : Behaviour
	{
		internal readonly List<IEnumerator> routines = new List<IEnumerator>();

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			// Runs to its first yield at once, like the engine's.
			routine = Nested(routine);
			if (routine.MoveNext()) routines.Add(routine);
			return new Coroutine();
		}

		// A yielded IEnumerator runs in place before the routine goes on.
		static IEnumerator Nested(IEnumerator routine)
		{
			while (routine.MoveNext())
			{
				if (!(routine.Current is IEnumerator inner)) { yield return routine.Current; continue; }
				for (var flat = Nested(inner); flat.MoveNext();) yield return flat.Current;
			}
		}
	}

	public class Coroutine { }

	public class AsyncOperation
	{
		public bool isDone { get; protected set; }
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();
		public Transform parent { get; internal set; }
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			var pos = position;
			var rot = rotation;
			parent?.children.Remove(this);
			parent = newParent;
			parent?.children.Add(this);
			// Only position and rotation are kept. Unity also adjusts localScale so the world
			// scale stays the same.
			if (!worldPositionStays) return;
			position = pos;
			rotation = rot;
		}

		public Vector3 position
		{
			get => parent ? parent.TransformPoint(localPosition) : localPosition;
			set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
		}

		public Quaternion rotation
		{
			get => parent ? parent.rotation * localRotation : localRotation;
			set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
		}

		public Vector3 forward => rotation * Vector3.forward;

		internal Transform root => parent ? parent.root : this;

		public Vector3 TransformPoint(Vector3 p)
		{
			var inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
			return parent ? parent.TransformPoint(inParent) : inParent;
		}

		public Vector3 InverseTransformPoint(Vector3 p)
		{
			if (parent) p = parent.InverseTransformPoint(p);
			var local = Quaternion.Inverse(localRotation) * (p - localPosition);
			return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
		}

		public bool IsChildOf(Transform other)
		{
			for (var t = this; t; t = t.parent)
				if (t == other) return true;
			return false;
		}
	}

	public class RectTransform : Transform
	{
		public Rect rect;
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static int frameCount { get; internal set; }
	}

	public static class Random
	{
		/// <summary>
		/// A fixed seed gives the same sequence on every run. Unity seeds its generator differently
		/// each run.
		/// </summary>
		static System.Random source = new System.Random(1);
		public static float value => (float)source.NextDouble();
		public static float Range(float min, float max) => min + (max - min) * value;
		public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
	}

	// Not part of the real engine: the stand-in's frame loop and scene.
	public static class Engine
	{
		internal static readonly List<GameObject> Objects = new List<GameObject>();
		static float fixedTime;

		internal class LifeCycle { public MethodInfo Awake, OnEnable, OnDisable, Update, FixedUpdate, OnGUI, OnDestroy; }
		static readonly Dictionary<Type, LifeCycle> hooks = new Dictionary<Type, LifeCycle>();

		internal static LifeCycle HooksOf(Type type)
		{
			if (hooks.TryGetValue(type, out var found)) return found;
			MethodInfo Find(string name)
			{
				for (var t = type; t != typeof(Behaviour); t = t.BaseType)
					if (t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) is MethodInfo m)
						return m;
				return null;
			}
			// Start and LateUpdate are never looked up, so this stub never calls them. Unity calls
			// Start before a behaviour's first Update and LateUpdate after each Update.
			return hooks[type] = new LifeCycle
			{
				Awake = Find("Awake"), OnEnable = Find("OnEnable"), OnDisable = Find("OnDisable"), Update = Find("Update"),
				FixedUpdate = Find("FixedUpdate"), OnGUI = Find("OnGUI"), OnDestroy = Find("OnDestroy"),
			};
		}

		static List<Behaviour> Running() => Objects.Where(g => g.activeInHierarchy)
			.SelectMany(g => g.Components.OfType<Behaviour>()).Where(b => b.enabled && b.awake).ToList();

		static void Each(Func<LifeCycle, MethodInfo> hook)
		{
			foreach (var b in Running())
				if (b && b.isActiveAndEnabled) b.Call(hook(b.Hooks));
		}

		// One frame: fixed steps (FixedUpdate, then physics), Update, engine components,
		// coroutines, then OnGUI with a Repaint event.
		public static void Step(float dt)
		{
			Time.time += dt;
			Time.deltaTime = Time.unscaledDeltaTime = dt;
			Time.frameCount++;
			for (fixedTime += dt; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
			{
				Each(h => h.FixedUpdate);
				foreach (var b in Running()) b.Simulate(Time.fixedDeltaTime);
			}
			Each(h => h.Update);
			foreach (var b in Running()) b.Tick(dt);
			// Coroutines here advance only for enabled behaviours on active objects and pause
			// otherwise. Unity keeps them running when the behaviour is disabled and stops them
			// for good when the object is deactivated.
			foreach (var m in Running().OfType<MonoBehaviour>())
				foreach (var routine in m.routines.ToList())
					if (!(routine.Current is AsyncOperation op && !op.isDone) && !routine.MoveNext())
						m.routines.Remove(routine);
			GUI.Draws.Clear();
			Event.current = new Event { type = EventType.Repaint };
			// OnGUI runs once here, with Repaint. Unity calls it at least twice a frame, first
			// with a Layout event.
			Each(h => h.OnGUI);
			Event.current = new Event { type = EventType.Layout };
		}

		// Runs frames of dt for the given seconds, or until the condition holds.
		public static void Run(float seconds, float dt = 1 / 60f, Func<bool> until = null)
		{
			for (float t = 0; t < seconds - 1e-4f && (until == null || !until()); t += dt)
				Step(dt);
		}

		// A new level: every object not kept by DontDestroyOnLoad goes.
		public static void LoadEmptyScene()
		{
			foreach (var g in Objects.Where(g => g.transform.parent == null && !g.keepOnLoad).ToList())
				g.Destroy();
			GUI.Draws.Clear();
			AI.NavMesh.Floors.Clear();
			AudioSource.PlayedAtPoint.Clear();
		}
	}
}

namespace UnityEngine.Events
{
	public class UnityEvent
	{
		readonly List<Action> listeners = new List<Action>();
		public void AddListener(Action call) => listeners.Add(call);
		public void Invoke() { foreach (var l in listeners.ToList()) l(); }
	}
}
