// Stand-in for UnityEngine's object model: Object lifetime (Destroy at the end of the frame, destroyed
// objects compare equal to null), Instantiate's deep copy, GameObject/Component/Transform hierarchy with
// world and local pose, and the searches over live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	[Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
	public enum FindObjectsSortMode { None, InstanceID }

	public class Object
	{
		static int nextId;
		internal static readonly List<Object> Live = new List<Object>();
		static readonly List<Object> pendingDestroy = new List<Object>();
		int id = ++nextId;
		internal bool destroyed;
		string name_ = "";
		public virtual string name { get => name_; set => name_ = value; }
		public HideFlags hideFlags { get; set; }
		public Object() { Live.Add(this); }
		public int GetInstanceID() => id;
		public override string ToString() => name + " (" + GetType().Name + ")";
		public override int GetHashCode() => id;
		public override bool Equals(object other) => other is Object o ? o.id == id : other == null && destroyed;
		static bool Alive(Object o) => (object)o != null && !o.destroyed;
		public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? (object)a == b : true;
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => Alive(o);

		public static void Destroy(Object o) { if (Alive(o) && !pendingDestroy.Contains(o)) pendingDestroy.Add(o); }
		public static void DestroyImmediate(Object o) { if (Alive(o)) o.Release(); }
		/// <summary>
		/// The body is empty, so nothing changes. In Unity this call moves the object to a scene
		/// that survives scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object o) { }
		/// <summary>The end of the frame: objects passed to Destroy go now.</summary>
		internal static void FlushDestroys()
		{
			while (pendingDestroy.Count > 0)
			{
				Object o = pendingDestroy[0];
				pendingDestroy.RemoveAt(0);
				if (Alive(o)) o.Release();
			}
		}
		internal virtual void Release() { destroyed = true; Live.Remove(this); }

		/// <summary>A shallow copy with its own identity; assets that hold arrays copy those too.</summary>
		internal virtual Object Copy() { Object copy = (Object)MemberwiseClone(); copy.id = ++nextId; copy.destroyed = false; Live.Add(copy); return copy; }
		/// <summary>A GameObject is copied with its hierarchy and components; any other object is copied alone.</summary>
		public static T Instantiate<T>(T original) where T : Object
		{
			if (original is GameObject go) return (T)(Object)GameObject.CloneTree(go, null, false);
			Object plain = original.Copy();
			plain.name = original.name + "(Clone)";
			return (T)plain;
		}
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
			=> (T)(Object)GameObject.CloneTree((GameObject)(Object)original, parent, worldPositionStays);

		/// <summary>Live objects on active objects, behaviours enabled.</summary>
		public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
			=> Live.OfType<T>().Where(o => o && (o is Component c ? c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled) : o is not GameObject g || g.activeInHierarchy)).ToArray();
		/// <summary>
		/// Neither this search nor FindObjectsByType looks at the sort mode, so results always come
		/// in creation order. Unity sorts them by instance ID when InstanceID is asked for.
		/// </summary>
		public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
	}

	public static class Resources
	{
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();
	}

	public class ScriptableObject : Object { }

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		bool active = true;
		public Transform transform { get; private set; }
		public int layer { get; set; }
		public string tag { get; set; } = "Untagged";
		/// <summary>
		/// This always gives the active scene, whichever scene the object is in. In Unity it gives
		/// the scene that holds the object.
		/// </summary>
		public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
		public GameObject gameObject => this;
		public GameObject() : this("New Game Object") { }
		public GameObject(string name, params Type[] types)
		{
			this.name = name;
			transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
			Attach(transform);
			foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
		}
		void Attach(Component c) { c.gameObject = this; components.Add(c); }
		public bool activeSelf => active;
		public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		public bool CompareTag(string t) => tag == t;
		public void SetActive(bool value)
		{
			if (active == value) return;
			active = value;
			if (value && activeInHierarchy) foreach (Transform t in transform.GetComponentsInChildren<Transform>()) t.gameObject.Wake();
		}
		internal void Wake()
		{
			foreach (Component c in components.ToArray()) if (c is MonoBehaviour m && c) m.RunAwake();
		}
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type, true);
			Attach(c);
			if (c is MonoBehaviour m && activeInHierarchy) m.RunAwake();
			return c;
		}
		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
		public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
		public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
		public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

		internal override void Release()
		{
			foreach (Transform child in transform.children.ToArray()) child.gameObject.Release();
			foreach (Component c in components.ToArray()) c.Release();
			transform.parent?.children.Remove(transform);
			base.Release();
		}

		internal static GameObject CloneTree(GameObject original, Transform parent, bool stays)
		{
			var map = new Dictionary<Object, Object>();
			GameObject copy = CopyObject(original, map);
			copy.name = original.name + "(Clone)";
			foreach (Object o in map.Values) Remap(o, map);
			copy.transform.parent_ = null;
			if (parent != null) copy.transform.SetParent(parent, stays);
			else { copy.transform.localPosition = original.transform.position; copy.transform.localRotation = original.transform.rotation; }
			if (copy.activeInHierarchy) foreach (Transform t in copy.transform.GetComponentsInChildren<Transform>()) t.gameObject.Wake();
			return copy;
		}
		static GameObject CopyObject(GameObject original, Dictionary<Object, Object> map)
		{
			GameObject copy = (GameObject)original.Copy();
			map[original] = copy;
			var list = new List<Component>();
			typeof(GameObject).GetField(nameof(components), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, list);
			foreach (Component c in original.components)
			{
				if (!c) continue;
				Component cc = (Component)c.Copy();
				if (cc is MonoBehaviour mb) mb.ResetLifecycle();
				map[c] = cc;
				list.Add(cc);
			}
			copy.transform = (Transform)map[original.transform];
			copy.transform.children = new List<Transform>();
			foreach (Transform child in original.transform.children)
			{
				GameObject childCopy = CopyObject(child.gameObject, map);
				childCopy.transform.parent_ = copy.transform;
				copy.transform.children.Add(childCopy.transform);
			}
			return copy;
		}
		static void Remap(Object o, Dictionary<Object, Object> map)
		{
			for (Type type = o.GetType(); type != null && type != typeof(Object); type = type.BaseType)
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.Name == "<transform>k__BackingField" || field.Name == nameof(Transform.children) || field.Name == "parent_" || field.Name == nameof(components)) continue;
					object value = field.GetValue(o);
					if (value is Object ref1 && map.TryGetValue(ref1, out Object mapped)) field.SetValue(o, mapped);
					else if (value is Object[] array && array.Any(e => e is not null && map.ContainsKey(e)))
					{
						Array copy = (Array)array.Clone();
						for (int i = 0; i < copy.Length; i++) if (array[i] is not null && map.TryGetValue(array[i], out Object m)) copy.SetValue(m, i);
						field.SetValue(o, copy);
					}
					else if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
					{
						IList copy = (IList)Activator.CreateInstance(value.GetType());
						foreach (object e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out Object m) ? m : e);
						field.SetValue(o, copy);
					}
				}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject?.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public string tag { get => gameObject.tag; set => gameObject.tag = value; }
		public bool CompareTag(string t) => gameObject.CompareTag(t);
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public Component GetComponent(Type type) => gameObject.GetComponent(type);
		public T[] GetComponents<T>() => gameObject.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			Collect(transform, includeInactive, found);
			return found.ToArray();
		}
		/// <summary>The object searched is always included; below it, only objects active themselves unless inactive ones are asked for.</summary>
		static void Collect<T>(Transform t, bool includeInactive, List<T> found)
		{
			foreach (Component c in t.gameObject.components) if (c && c is T typed) found.Add(typed);
			foreach (Transform child in t.children) if (includeInactive || child.gameObject.activeSelf) Collect(child, includeInactive, found);
		}
		public T GetComponentInParent<T>(bool includeInactive = false)
		{
			for (Transform t = transform; t != null; t = t.parent)
				if (includeInactive || t.gameObject.activeInHierarchy)
					foreach (Component c in t.gameObject.components) if (c && c is T typed) return typed;
			return default;
		}
		internal override void Release()
		{
			if (this is MonoBehaviour m) m.RunDestroy();
			gameObject?.components.Remove(this);
			base.Release();
		}
	}

	public class Transform : Component
	{
		internal Transform parent_;
		internal List<Transform> children = new List<Transform>();
		Vector3 localPos, scale = Vector3.one;
		Quaternion localRot = Quaternion.identity;
		public Transform parent => parent_;
		public void SetParent(Transform p, bool worldPositionStays)
		{
			Vector3 pos = position, s = lossyScale; Quaternion rot = rotation;
			parent_?.children.Remove(this);
			parent_ = p;
			p?.children.Add(this);
			if (worldPositionStays)
			{
				position = pos; rotation = rot;
				Vector3 ps = p == null ? Vector3.one : p.lossyScale;
				localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
			}
		}
		public Transform root { get { Transform t = this; while (t.parent_ != null) t = t.parent_; return t; } }
		public int childCount => children.Count;
		public Transform GetChild(int i) => children[i];
		public Transform Find(string path)
		{
			Transform t = this;
			foreach (string part in path.Split('/'))
			{
				t = t.children.FirstOrDefault(c => c.name == part);
				if (t == null) return null;
			}
			return t;
		}
		public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parent_) if (t == p) return true; return false; }

		public Vector3 localPosition { get => GetLocal(); set => SetLocal(value); }
		internal virtual Vector3 GetLocal() => localPos;
		internal virtual void SetLocal(Vector3 value) => localPos = value;
		internal virtual Vector3 GetScale() => scale;
		public Quaternion localRotation { get => localRot; set => localRot = Quaternion.Normalize(value); }
		public Vector3 localScale { get => GetScale(); set => scale = value; }
		public Matrix4x4 localToWorldMatrix => parent_ == null ? Matrix4x4.TRS(localPosition, localRot, localScale) : parent_.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRot, localScale);
		public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
		public Vector3 position
		{
			get => parent_ == null ? localPosition : parent_.localToWorldMatrix.MultiplyPoint3x4(localPosition);
			set => localPosition = parent_ == null ? value : parent_.worldToLocalMatrix.MultiplyPoint3x4(value);
		}
		public Quaternion rotation
		{
			get => parent_ == null ? localRot : parent_.rotation * localRot;
			set => localRotation = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value;
		}
		public Vector3 lossyScale => parent_ == null ? localScale : Vector3.Scale(parent_.lossyScale, localScale);
		public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;
		public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
		public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
		public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
		public Vector3 TransformDirection(Vector3 d) => rotation * d;
		public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
		public void Rotate(Vector3 euler, Space space = Space.Self)
		{
			if (space == Space.Self) localRotation = localRot * Quaternion.Euler(euler);
			else rotation = Quaternion.Euler(euler) * rotation;
		}
		public void LookAt(Vector3 target) { if (target != position) rotation = Quaternion.LookRotation(target - position, Vector3.up); }
	}
	public enum Space { World, Self }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DefaultExecutionOrder : Attribute
	{
		public int order { get; }
		public DefaultExecutionOrder(int order) { this.order = order; }
	}
	[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
