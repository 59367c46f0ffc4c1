// A plain stand-in of the Unity engine, not the real one: objects, components and a frame loop
// that the host advances, with only the members the plugin and the game stand-in call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Keeps a tree of game objects whose components get Awake, OnEnable, OnDisable and OnDestroy
	/// by reflection as objects are added, activated, enabled or destroyed. Coroutines step once
	/// for each RunFrame call from the host.
	/// </summary>
	public class Object
	{
		internal bool destroyed;
		public string name;
		public static implicit operator bool(Object target) => target is not null && !target.destroyed;

		/// <summary>Destroys at once (Unity waits for the frame's end): OnDisable and OnDestroy run, then it is gone.</summary>
		public static void Destroy(Object target)
		{
			if (!target) return;
			if (target is GameObject gameObject)
			{
				gameObject.transform.SetParent(null);
				gameObject.Tear(gameObject.activeInHierarchy);
			}
			else if (target is Component component)
			{
				if (component is Behaviour behaviour && behaviour.isActiveAndEnabled) behaviour.Message("OnDisable");
				component.Message("OnDestroy");
				component.gameObject.components.Remove(component);
				component.destroyed = true;
			}
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new();
		public bool activeSelf { get; private set; } = true;
		public Transform transform { get; }
		public GameObject(string name)
		{
			this.name = name;
			transform = AddComponent<Transform>();
		}
		public GameObject gameObject => this;
		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public T AddComponent<T>() where T : Component, new()
		{
			var component = new T { gameObject = this, name = name };
			components.Add(component);
			// Awake runs even on an inactive object here, unlike Unity, which waits until the
			// object first becomes active.
			component.Message("Awake");
			if (component is Behaviour && activeInHierarchy) component.Message("OnEnable");
			return component;
		}
		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
		public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
		public IEnumerable<T> GetComponentsInChildren<T>() => !activeInHierarchy ? Enumerable.Empty<T>() :
			components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>()));
		public T GetComponentInParent<T>(bool includeInactive)
		{
			for (Transform at = transform; at != null; at = at.parent)
				if ((includeInactive || at.gameObject.activeInHierarchy) && at.gameObject.TryGetComponent(out T found)) return found;
			return default;
		}

		public void SetActive(bool value)
		{
			if (activeSelf == value) return;
			bool was = activeInHierarchy;
			activeSelf = value;
			if (was != activeInHierarchy) Notify(activeInHierarchy);
		}
		private void Notify(bool active)
		{
			foreach (Behaviour behaviour in components.OfType<Behaviour>().ToList())
				if (behaviour.enabled) behaviour.Message(active ? "OnEnable" : "OnDisable");
			foreach (Transform child in transform.children.ToList())
				if (child.gameObject.activeSelf) child.gameObject.Notify(active);
		}
		internal void Tear(bool active)
		{
			foreach (Transform child in transform.children.ToList()) child.gameObject.Tear(active && child.gameObject.activeSelf);
			foreach (Component component in components.ToList())
			{
				if (active && component is Behaviour { enabled: true } behaviour) behaviour.Message("OnDisable");
				component.Message("OnDestroy");
				component.destroyed = true;
			}
			destroyed = true;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
		public IEnumerable<T> GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
		public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

		/// <summary>Calls a Unity message such as Awake or OnDisable, public or not, when the class has it.</summary>
		internal void Message(string method) =>
			GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
	}

	public struct Vector3(float x, float y, float z)
	{
		public float x = x, y = y, z = z;
		public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
	}

	public sealed class Transform : Component
	{
		internal readonly List<Transform> children = new();
		public Transform parent { get; private set; }
		public Vector3 localPosition;
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public void SetParent(Transform value)
		{
			parent?.children.Remove(this);
			parent = value;
			value?.children.Add(this);
		}
		/// <summary>Finds a descendant by a path of names such as "Panel/Buttons".</summary>
		public Transform Find(string path)
		{
			Transform at = this;
			foreach (string part in path.Split('/'))
				if ((at = at.children.FirstOrDefault(child => child.gameObject.name == part)) == null) return null;
			return at;
		}
	}

	public class Behaviour : Component
	{
		private bool isEnabled = true;
		public bool enabled
		{
			get => isEnabled;
			set
			{
				if (isEnabled == value) return;
				isEnabled = value;
				if (gameObject.activeInHierarchy) Message(value ? "OnEnable" : "OnDisable");
			}
		}
		public bool isActiveAndEnabled => isEnabled && this && gameObject.activeInHierarchy;
	}

	public sealed class Coroutine
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
	}

	public class MonoBehaviour : Behaviour
	{
		private static readonly List<Coroutine> running = new();

		/// <summary>Runs the routine up to its first yield; RunFrame goes on with it once a frame.</summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var coroutine = new Coroutine { owner = this, routine = routine };
			if (routine.MoveNext()) running.Add(coroutine);
			return coroutine;
		}

		/// <summary>The host's frame: every coroutine whose object still lives and is active takes one step.</summary>
		public static void RunFrame()
		{
			// Whatever a routine yields, WaitForEndOfFrame or anything else, it waits exactly one
			// RunFrame, unlike Unity, which treats yield instructions differently.
			foreach (Coroutine coroutine in running.ToList())
				if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy || !coroutine.routine.MoveNext())
					running.Remove(coroutine);
		}
	}

	public sealed class WaitForEndOfFrame { }

	public sealed class CanvasGroup : Component
	{
		public bool blocksRaycasts = true;
		public bool interactable = true;
		public float alpha = 1f;
	}

	public static class Application
	{
		/// <summary>
		/// Settable here with a fixed default, unlike Unity, where it is read-only and comes from
		/// the build settings.
		/// </summary>
		public static string version { get; set; } = "0.8.071";
	}
}

namespace UnityEngine.UI
{
	public sealed class Button : Behaviour
	{
		public bool interactable = true;
		public readonly ButtonClickedEvent onClick = new();
		/// <summary>
		/// Returns only this field, unlike Unity, whose Selectable also checks enclosing
		/// CanvasGroups.
		/// </summary>
		public bool IsInteractable() => interactable;

		public sealed class ButtonClickedEvent
		{
			private Action calls;
			public void AddListener(Action call) => calls += call;
			public void Invoke() => calls?.Invoke();
		}
	}
}

namespace UnityEngine.Localization
{
	public sealed class LocalizedString(string text)
	{
		/// <summary>
		/// Gives back the constructor text with no table lookup, unlike Unity Localization.
		/// </summary>
		public string GetLocalizedString() => text;
	}
}
