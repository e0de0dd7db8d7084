// Stand-in for UnityEngine's rendering types (cameras, fonts, shaders, materials, textures, meshes,
// renderers): state holders, nothing draws. Mesh keeps and computes its
// data; its positions are a float32 xyz stream that GetVertexBuffer/AsyncGPUReadback read and
// GraphicsBuffer.SetData writes. Graphics.RenderMeshInstanced keeps the last draw for the host to read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public sealed class Camera : Behaviour { }
	public sealed class Font : Object { }

	public sealed class Shader : Object
	{
		/// <summary>The shaders the game world registers by name.</summary>
		internal static readonly Dictionary<string, Shader> Registered = new Dictionary<string, Shader>();
		/// <summary>
		/// This is always true here. Unity reports false for a shader the platform cannot run.
		/// </summary>
		public bool isSupported => true;
		/// <summary>
		/// This finds only shaders put into Registered, where Unity searches the project's shaders
		/// by name.
		/// </summary>
		public static Shader Find(string name) => Registered.TryGetValue(name, out Shader s) && s ? s : null;
	}

	public class Material : Object
	{
		readonly Dictionary<string, object> properties = new Dictionary<string, object>();
		readonly HashSet<string> keywords = new HashSet<string>();
		public Shader shader { get; set; }
		public int renderQueue { get; set; }
		public Material(Shader shader) { this.shader = shader; }
		public Material(Material source)
		{
			shader = source.shader; name = source.name; renderQueue = source.renderQueue;
			properties = new Dictionary<string, object>(source.properties);
			keywords = new HashSet<string>(source.keywords);
		}
		/// <summary>
		/// This is true only for properties set through this material. Unity answers from the
		/// properties the shader declares.
		/// </summary>
		public bool HasProperty(string property) => properties.ContainsKey(property);
		public void SetFloat(string property, float value) => properties[property] = value;
		public void SetColor(string property, Color value) => properties[property] = value;
		public Color GetColor(string property) => properties.TryGetValue(property, out object v) && v is Color c ? c : default;
		public void SetTexture(string property, Texture value) => properties[property] = value;
		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		/// <summary>
		/// The tag is dropped, where Unity stores it on the material.
		/// </summary>
		public void SetOverrideTag(string tag, string value) { }
		public void EnableKeyword(string keyword) => keywords.Add(keyword);
		/// <summary>
		/// The pass switch is ignored, unlike Unity.
		/// </summary>
		public void SetShaderPassEnabled(string pass, bool enabled) { }
		internal override Object Copy() => new Material(this);
	}

	public sealed class MaterialPropertyBlock
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		public bool isEmpty => values.Count == 0;
		public void Clear() => values.Clear();
		public void SetColor(string name, Color value) => values[name] = value;
		internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); if (other != null) foreach (var p in other.values) values[p.Key] = p.Value; }
	}

	public class Texture : Object { public int width { get; protected set; } public int height { get; protected set; } }
	public enum TextureFormat { Alpha8 = 1, RGBA32 = 4, ARGB32 = 5 }
	public sealed class Texture2D : Texture
	{
		Color32[] pixels;
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
		/// <summary>
		/// Both format and mipChain are ignored, and pixels are always kept as Color32.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width; this.height = height; pixels = new Color32[width * height];
		}
		public FilterMode filterMode { get; set; }
		static Texture2D white;
		public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4); white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); } return white; } }
		public void SetPixels32(Color32[] values) => pixels = (Color32[])values.Clone();
		public void SetPixels(Color[] values) => pixels = values.Select(c => (Color32)c).ToArray();
		public void Apply() { }
	}
	public enum FilterMode { Point, Bilinear, Trilinear }

	public enum SpriteMeshType { FullRect, Tight }
	public sealed class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Vector4 border { get; private set; }
		public float pixelsPerUnit { get; private set; }
		/// <summary>
		/// The pivot, extrude and type arguments are dropped.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0, SpriteMeshType type = SpriteMeshType.Tight, Vector4 border = default)
			=> new Sprite { texture = texture, rect = rect, border = border, pixelsPerUnit = pixelsPerUnit };
	}

	public struct BoneWeight
	{
		public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
		public float weight0, weight1, weight2, weight3;
	}

	public sealed class Mesh : Object
	{
		Vector3[] positions = new Vector3[0], normals_ = new Vector3[0];
		int[] indices = new int[0];
		public Color[] colors { get; set; } = new Color[0];
		public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
		public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
		public Bounds bounds { get; set; }
		/// <summary>
		/// This is always 1. Unity reports the mesh's actual submesh count.
		/// </summary>
		public int subMeshCount => 1;
		public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])value.Clone(); }
		public Vector3[] normals { get => (Vector3[])normals_.Clone(); set => normals_ = (Vector3[])value.Clone(); }
		public int[] triangles { get => (int[])indices.Clone(); set => indices = (int[])value.Clone(); }
		public int vertexCount => positions.Length;
		public void MarkDynamic() { }
		public void Clear() { positions = new Vector3[0]; normals_ = new Vector3[0]; indices = new int[0]; colors = new Color[0]; }
		public void RecalculateBounds()
		{
			if (positions.Length == 0) { bounds = default; return; }
			Bounds b = new Bounds(positions[0], Vector3.zero);
			foreach (Vector3 p in positions) b.Encapsulate(p);
			bounds = b;
		}
		public void RecalculateNormals()
		{
			var sums = new Vector3[positions.Length];
			for (int i = 0; i + 2 < indices.Length; i += 3)
			{
				Vector3 a = positions[indices[i]], b = positions[indices[i + 1]], c = positions[indices[i + 2]];
				Vector3 n = Vector3.Cross(b - a, c - a).normalized;
				sums[indices[i]] += n; sums[indices[i + 1]] += n; sums[indices[i + 2]] += n;
			}
			normals_ = sums.Select(n => n.normalized).ToArray();
		}
		public bool HasVertexAttribute(VertexAttribute attribute) => attribute == VertexAttribute.Position || (attribute == VertexAttribute.Normal && normals_.Length > 0);
		/// <summary>
		/// Every attribute is reported as float32 xyz at offset 0 of stream 0, with a 12-byte
		/// stride. Only the position answers match the layout Unity would report.
		/// </summary>
		public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => VertexAttributeFormat.Float32;
		public int GetVertexAttributeDimension(VertexAttribute attribute) => 3;
		public int GetVertexAttributeStream(VertexAttribute attribute) => 0;
		public int GetVertexAttributeOffset(VertexAttribute attribute) => 0;
		public int GetVertexBufferStride(int stream) => 12;
		/// <summary>The position stream as the GPU would hold it: float32 xyz per vertex.</summary>
		public GraphicsBuffer GetVertexBuffer(int stream) => new GraphicsBuffer(this);
		internal byte[] PositionBytes()
		{
			var bytes = new byte[positions.Length * 12];
			for (int i = 0; i < positions.Length; i++)
				for (int k = 0; k < 3; k++) BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 12 + k * 4, 4), positions[i][k]);
			return bytes;
		}
		internal void WritePositions(byte[] bytes)
		{
			for (int i = 0; i < positions.Length && i * 12 + 12 <= bytes.Length; i++)
				positions[i] = new Vector3(BitConverter.ToSingle(bytes, i * 12), BitConverter.ToSingle(bytes, i * 12 + 4), BitConverter.ToSingle(bytes, i * 12 + 8));
		}
		internal override Object Copy()
		{
			Mesh copy = (Mesh)base.Copy();
			copy.positions = (Vector3[])positions.Clone(); copy.normals_ = (Vector3[])normals_.Clone(); copy.indices = (int[])indices.Clone();
			return copy;
		}
	}

	public sealed class GraphicsBuffer : IDisposable
	{
		internal readonly Mesh Mesh;
		internal GraphicsBuffer(Mesh mesh) { Mesh = mesh; }
		/// <summary>
		/// This accepts only a byte array, since the cast throws on any other array, and it writes
		/// positions only. Unity takes arrays of any struct type.
		/// </summary>
		public void SetData(Array data) { if (Mesh) Mesh.WritePositions((byte[])data); }
		public void Dispose() { }
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
	}

	public class Renderer : Component
	{
		readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
		public bool enabled { get; set; } = true;
		public Material[] sharedMaterials { get; set; } = new Material[0];
		public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
		public bool forceRenderingOff { get; set; }
		public bool isPartOfStaticBatch => false;
		public int lightmapIndex { get; set; } = -1;
		public LightProbeUsage lightProbeUsage { get; set; }
		public ReflectionProbeUsage reflectionProbeUsage { get; set; }
		public Transform probeAnchor { get; set; }
		public uint renderingLayerMask { get; set; } = 1;
		public ShadowCastingMode shadowCastingMode { get; set; }
		public bool receiveShadows { get; set; } = true;
		public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
		protected virtual Bounds LocalBounds => default;
		/// <summary>World-space box around the local bounds' corners.</summary>
		public Bounds bounds
		{
			get
			{
				Bounds local = LocalBounds; Matrix4x4 m = transform.localToWorldMatrix;
				Bounds world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
				for (int i = 0; i < 8; i++)
					world.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
				return world;
			}
		}
		public void GetPropertyBlock(MaterialPropertyBlock block) => block.CopyFrom(blocks.GetValueOrDefault(-1));
		public void GetPropertyBlock(MaterialPropertyBlock block, int submesh) => block.CopyFrom(blocks.GetValueOrDefault(submesh));
		public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);
		public void SetPropertyBlock(MaterialPropertyBlock block, int submesh) { var copy = new MaterialPropertyBlock(); copy.CopyFrom(block); blocks[submesh] = copy; }
	}

	public sealed class MeshRenderer : Renderer
	{
		public Mesh additionalVertexStreams { get; set; }
		protected override Bounds LocalBounds { get { MeshFilter f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : default; } }
	}

	public sealed class SkinnedMeshRenderer : Renderer
	{
		public Transform[] bones { get; set; } = new Transform[0];
		public Transform rootBone { get; set; }
		public Mesh sharedMesh { get; set; }
		protected override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : default;
		/// <summary>Linear blend skinning of the shared mesh into this renderer's local space.</summary>
		public void BakeMesh(Mesh mesh)
		{
			Vector3[] source = sharedMesh.vertices, baked = new Vector3[source.Length];
			BoneWeight[] weights = sharedMesh.boneWeights;
			Matrix4x4[] binds = sharedMesh.bindposes;
			Matrix4x4 toLocal = transform.worldToLocalMatrix;
			for (int i = 0; i < source.Length; i++)
			{
				if (i >= weights.Length) { baked[i] = source[i]; continue; }
				BoneWeight w = weights[i];
				Vector3 sum = Vector3.zero;
				foreach (var (index, weight) in new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) })
					if (weight > 0 && index < bones.Length && index < binds.Length && bones[index])
						sum += (bones[index].localToWorldMatrix * binds[index]).MultiplyPoint3x4(source[i]) * weight;
				baked[i] = toLocal.MultiplyPoint3x4(sum);
			}
			// Only positions and triangles are baked, and the target's normals stay as they were.
			// Unity's BakeMesh also writes normals and other vertex data.
			mesh.vertices = baked;
			mesh.triangles = sharedMesh.triangles;
			mesh.RecalculateBounds();
		}
	}

	public sealed class LODGroup : Component { }

	public struct RenderParams
	{
		public Material material;
		public RenderParams(Material material) { this.material = material; }
	}

	public static class Graphics
	{
		/// <summary>The last instanced draw, for the host to read.</summary>
		public static (Mesh mesh, Matrix4x4[] matrices, int count) LastInstancedDraw { get; private set; }
		/// <summary>
		/// Nothing is drawn, and submesh and startInstance are ignored. Instance types other than
		/// Matrix4x4 throw in the cast, whereas Unity also accepts other instance structs.
		/// </summary>
		public static void RenderMeshInstanced<T>(RenderParams renderParams, Mesh mesh, int submesh, T[] instances, int count = -1, int startInstance = 0) where T : struct
			=> LastInstancedDraw = (mesh, instances.Take(count < 0 ? instances.Length : count).Cast<Matrix4x4>().ToArray(), count < 0 ? instances.Length : count);
		public static void RenderMeshInstanced<T>(RenderParams renderParams, Mesh mesh, int submesh, List<T> instances, int count = -1, int startInstance = 0) where T : struct
			=> RenderMeshInstanced(renderParams, mesh, submesh, instances.ToArray(), count, startInstance);
	}
}

namespace UnityEngine.Rendering
{
	public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
	public enum VertexAttributeFormat { Float32, Float16, UNorm8 }
	public enum LightProbeUsage { Off, BlendProbes }
	public enum ReflectionProbeUsage { Off, BlendProbes }
	public enum ShadowCastingMode { Off, On }

	public struct AsyncGPUReadbackRequest
	{
		internal byte[] Data;
		public bool hasError => Data == null;
		/// <summary>
		/// This is always true because the data was read at request time, although the callback
		/// still waits a frame.
		/// </summary>
		public bool done => true;
		public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
			=> new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(Data).ToArray());
	}

	public static class AsyncGPUReadback
	{
		/// <summary>Reads the buffer now and calls back after the next frame's LateUpdate.</summary>
		public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer, Action<AsyncGPUReadbackRequest> callback)
		{
			var request = new AsyncGPUReadbackRequest { Data = buffer.Mesh ? buffer.Mesh.PositionBytes() : null };
			int frame = Time.frameCount;
			void Deliver()
			{
				if (Time.frameCount <= frame) return;
				Host.Engine.AfterLateUpdate -= Deliver;
				callback(request);
			}
			Host.Engine.AfterLateUpdate += Deliver;
			return request;
		}
	}
}

namespace Unity.Collections
{
	public struct NativeArray<T> : IDisposable where T : struct
	{
		readonly T[] items;
		public NativeArray(T[] items) { this.items = items; }
		public int Length => items.Length;
		public T this[int i] => items[i];
		public T[] ToArray() => (T[])items.Clone();
		public void Dispose() { }
	}
}
