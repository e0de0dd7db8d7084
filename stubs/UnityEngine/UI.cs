// Stand-in for Unity's UI: RectTransform layout math under a screen-space Canvas with CanvasScaler (so
// RectTransformUtility answers from real rects), graphics rebuilt through OnPopulateMesh when dirty,
// Button/Slider events, the event system's selection and pointer check over graphics that take raycasts,
// and CanvasGroup, Image, Outline, Mask and layout components as state holders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Axis { Horizontal, Vertical }
		public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchoredPosition { get; set; }
		public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
		float depth;
		Canvas RootCanvas { get { Canvas c = GetComponent<Canvas>(); return c && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace ? c : null; } }
		Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
		Vector2 AnchorReference
		{
			get
			{
				Rect r = ParentRect;
				Vector2 a = new Vector2(Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x), Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y));
				return new Vector2(r.xMin + r.width * a.x, r.yMin + r.height * a.y);
			}
		}
		internal override Vector3 GetLocal()
		{
			if (RootCanvas) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
			Vector2 p = AnchorReference + anchoredPosition;
			return new Vector3(p.x, p.y, depth);
		}
		internal override void SetLocal(Vector3 value) { anchoredPosition = (Vector2)value - AnchorReference; depth = value.z; }
		internal override Vector3 GetScale() { Canvas c = RootCanvas; return c ? Vector3.one * c.scaleFactor : base.GetScale(); }
		public Rect rect
		{
			get
			{
				Canvas c = RootCanvas;
				Vector2 size = c ? new Vector2(Screen.width, Screen.height) / c.scaleFactor
					: ParentRect.size * (anchorMax - anchorMin) + sizeDelta;
				return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
			}
		}
		public Vector2 offsetMin
		{
			get => anchoredPosition - sizeDelta * pivot;
			set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + sizeDelta * pivot; }
		}
		public Vector2 offsetMax
		{
			get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
			set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + sizeDelta * pivot; }
		}
		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			Vector2 parent = ParentRect.size, d = sizeDelta;
			d[(int)axis] = size - parent[(int)axis] * (anchorMax[(int)axis] - anchorMin[(int)axis]);
			sizeDelta = d;
		}
		public void GetWorldCorners(Vector3[] corners)
		{
			Rect r = rect; Matrix4x4 m = localToWorldMatrix;
			corners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin)); corners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax));
			corners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax)); corners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin));
		}
	}

	public static class RectTransformUtility
	{
		/// <summary>Screen-space overlay: world space is screen pixels, so the point is taken into the rect's plane.</summary>
		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
			=> rect && rect.gameObject.activeInHierarchy && rect.rect.Contains((Vector2)rect.InverseTransformPoint(screenPoint));
		/// <summary>
		/// The camera is ignored, so a ScreenSpaceCamera canvas is tested as if it were an overlay,
		/// unlike Unity.
		/// </summary>
		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera) => RectangleContainsScreenPoint(rect, screenPoint);
	}

	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
	public sealed class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }
		public int sortingOrder { get; set; }
		public bool isRootCanvas => transform.parent == null || !transform.parent.GetComponentInParent<Canvas>();
		public float scaleFactor
		{
			get
			{
				UI.CanvasScaler scaler = GetComponent<UI.CanvasScaler>();
				// ConstantPhysicalSize also gives 1 here, where Unity derives the factor from the
				// screen DPI.
				if (!scaler || scaler.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize) return 1;
				float w = Mathf.Log(Screen.width / scaler.referenceResolution.x, 2), h = Mathf.Log(Screen.height / scaler.referenceResolution.y, 2);
				return Mathf.Pow(2, Mathf.LerpUnclamped(w, h, scaler.matchWidthOrHeight));
			}
		}
	}

	/// <summary>
	/// These values are state only. The alpha does not fade the graphics, and interactable does not
	/// disable Selectables. Only IsPointerOverGameObject reads blocksRaycasts.
	/// </summary>
	public sealed class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1;
		public bool blocksRaycasts { get; set; } = true;
		public bool interactable { get; set; } = true;
	}

	public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T>(T value);
	public class UnityEvent
	{
		readonly List<UnityAction> listeners = new List<UnityAction>();
		public void AddListener(UnityAction action) => listeners.Add(action);
		public void RemoveAllListeners() => listeners.Clear();
		public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
	}
	public class UnityEvent<T>
	{
		readonly List<UnityAction<T>> listeners = new List<UnityAction<T>>();
		public void AddListener(UnityAction<T> action) => listeners.Add(action);
		public void RemoveAllListeners() => listeners.Clear();
		public void Invoke(T value) { foreach (UnityAction<T> a in listeners.ToArray()) a(value); }
	}
}

namespace UnityEngine.EventSystems
{
	public class UIBehaviour : MonoBehaviour { }
	public sealed class EventSystem : UIBehaviour
	{
		public static EventSystem current { get; set; }
		public GameObject currentSelectedGameObject { get; private set; }
		public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
		/// <summary>Whether the pointer is over an active graphic that takes raycasts under a screen-space canvas.</summary>
		public bool IsPointerOverGameObject() => FindObjectsByType<UI.Graphic>(FindObjectsSortMode.None).Any(g => g.isActiveAndEnabled && g.raycastTarget
			&& g.canvas && g.canvas.renderMode != RenderMode.WorldSpace && g.GetComponentInParent<CanvasGroup>() is not { blocksRaycasts: false }
			&& RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, Input.mousePosition));
	}
}

namespace UnityEngine.Sprites
{
	public static class DataUtility
	{
		/// <summary>Blank placeholder sprites fill their whole rect: no transparent padding.</summary>
		public static Vector4 GetPadding(Sprite sprite) => Vector4.zero;
	}
}

namespace UnityEngine.UI
{
	public class VertexHelper
	{
		internal readonly List<Vector3> Positions = new List<Vector3>();
		internal readonly List<Color32> Colors = new List<Color32>();
		internal readonly List<int> Indices = new List<int>();
		public int currentVertCount => Positions.Count;
		public void Clear() { Positions.Clear(); Colors.Clear(); Indices.Clear(); }
		/// <summary>
		/// The uv0 argument is dropped, so only position and color are kept.
		/// </summary>
		public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { Positions.Add(position); Colors.Add(color); }
		public void AddTriangle(int a, int b, int c) { Indices.Add(a); Indices.Add(b); Indices.Add(c); }
	}

	public abstract class Graphic : UIBehaviour
	{
		static readonly List<Graphic> dirty = new List<Graphic>();
		static Graphic() { Host.Engine.AfterLateUpdate += Rebuild; }
		Color color_ = Color.white;
		public Color color { get => color_; set { color_ = value; SetVerticesDirty(); } }
		public bool raycastTarget { get; set; } = true;
		public virtual Material material { get; set; }
		public RectTransform rectTransform => transform as RectTransform;
		public Canvas canvas => GetComponentInParent<Canvas>();
		/// <summary>The vertices the last rebuild produced.</summary>
		public VertexHelper Vertices { get; } = new VertexHelper();
		protected Graphic() { SetVerticesDirty(); }
		public virtual void SetVerticesDirty() { if (!dirty.Contains(this)) dirty.Add(this); }
		protected virtual void OnPopulateMesh(VertexHelper vh)
		{
			vh.Clear();
			Rect r = rectTransform ? rectTransform.rect : default;
			vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector4.zero); vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector4.zero);
			vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector4.zero); vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector4.zero);
			vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
		}
		static void Rebuild()
		{
			foreach (Graphic g in dirty.ToArray())
				if (!g) dirty.Remove(g);
				else if (g.isActiveAndEnabled) { dirty.Remove(g); g.OnPopulateMesh(g.Vertices); }
		}
	}
	public abstract class MaskableGraphic : Graphic { }

	/// <summary>
	/// There is no mesh override, so every Image draws a plain quad over its rect whatever its
	/// sprite, type or preserveAspect say. Unity builds sliced, tiled and filled meshes.
	/// </summary>
	public class Image : MaskableGraphic
	{
		public enum Type { Simple, Sliced, Tiled, Filled }
		public Sprite sprite { get; set; }
		public Type type { get; set; }
		public float pixelsPerUnitMultiplier { get; set; } = 1;
		public bool preserveAspect { get; set; }
		public bool useSpriteMesh { get; set; }
	}

	public struct ColorBlock
	{
		public Color normalColor, highlightedColor, pressedColor;
	}
	public struct Navigation
	{
		public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
		public Mode mode;
	}
	public class Selectable : UIBehaviour
	{
		public ColorBlock colors { get; set; }
		public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
		public Graphic targetGraphic { get; set; }
		public bool interactable { get; set; } = true;
	}
	public class Button : Selectable
	{
		public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
	}
	public class Slider : Selectable
	{
		public class SliderEvent : UnityEvent<float> { }
		float value_;
		public float minValue { get; set; }
		public float maxValue { get; set; } = 1;
		public RectTransform fillRect { get; set; }
		public RectTransform handleRect { get; set; }
		public SliderEvent onValueChanged { get; } = new SliderEvent();
		public float value
		{
			get => value_;
			// Neither fillRect nor handleRect is moved to match the value, which Unity's Slider
			// does.
			set { float v = Mathf.Clamp(value, minValue, maxValue); if (v == value_) return; value_ = v; onValueChanged.Invoke(v); }
		}
		public void SetValueWithoutNotify(float v) => value_ = Mathf.Clamp(v, minValue, maxValue);
	}

	public abstract class BaseMeshEffect : UIBehaviour { }
	/// <summary>
	/// Shadow and Outline leave the vertices unchanged here, unlike Unity, where they add offset
	/// copies.
	/// </summary>
	public class Shadow : BaseMeshEffect
	{
		public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
		public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
	}
	public class Outline : Shadow { }
	/// <summary>
	/// The Mask does not clip its children here.
	/// </summary>
	public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }

	public sealed class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
		public ScaleMode uiScaleMode { get; set; }
		public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
		public float matchWidthOrHeight { get; set; }
	}
	public sealed class GraphicRaycaster : UIBehaviour { }

	public class LayoutElement : UIBehaviour
	{
		public float preferredWidth { get; set; } = -1;
		public float preferredHeight { get; set; } = -1;
	}
	public class ContentSizeFitter : UIBehaviour
	{
		public enum FitMode { Unconstrained, MinSize, PreferredSize }
		public FitMode horizontalFit { get; set; }
		public FitMode verticalFit { get; set; }
	}
	/// <summary>
	/// Layout groups do not arrange their children here.
	/// </summary>
	public abstract class LayoutGroup : UIBehaviour { }
	public class HorizontalLayoutGroup : LayoutGroup
	{
		public bool childControlHeight { get; set; } = true;
		public bool childForceExpandHeight { get; set; } = true;
	}

	public static class LayoutRebuilder
	{
		/// <summary>Plain layout: a fitted panel takes the preferred size its layout element asks for.</summary>
		public static void ForceRebuildLayoutImmediate(RectTransform rect)
		{
			ContentSizeFitter fitter = rect.GetComponent<ContentSizeFitter>();
			LayoutElement element = rect.GetComponent<LayoutElement>();
			if (!fitter || !element) return;
			Vector2 size = rect.sizeDelta;
			if (fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize && element.preferredWidth >= 0) size.x = element.preferredWidth;
			if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize && element.preferredHeight >= 0) size.y = element.preferredHeight;
			rect.sizeDelta = size;
		}
	}
}
