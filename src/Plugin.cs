/*
 * Acts as the BepInEx entry point: it binds every configuration entry, installs the basketball and
 * world-interaction hooks, and creates a persistent root object that carries BonkRoot. The same
 * namespace holds the cosmetic helpers. ReactionPose adds a brief decaying rotation to three torso
 * bones and undoes it before reapplying it each frame. SceneryDent copies a mesh, reads its vertex
 * positions back from the GPU, then pushes the vertices near a contact point inward and uploads
 * the result. SurfaceLook carries a surface kind and colour, with the colour packed into 24 bits
 * for transport.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BonkTogether
{
[BepInPlugin(Id,"Bonk Together","0.10.0")]
public sealed class Plugin : BaseUnityPlugin
{
	public const string Id="oddity.ontogether.bonktogether";
	internal static ManualLogSource Log;
	internal static ConfigEntry<bool> Enabled,PeerSounds,Hints,Dust,Trails,Reactions,Flourish,Debris,Deformation,Coconuts,NpcReplies,UmbrellaLaunch,Basketball,BallDisarms;
	internal static ConfigEntry<float> LaunchDistance;
	internal static ConfigEntry<KeyCode> EquipKey,SwingKey,HandKey,CounterKey;
	internal static ConfigEntry<GripTape> Tape;
	internal static ConfigEntry<BatHandedness> Handedness;
	internal static ConfigEntry<float> Volume,Shake;
	private GameObject root;
	private void Awake()
	{
		Log=Logger;
		Enabled=Config.Bind("General","Enabled",true,"Enable the bat and multiplayer discovery.");
		EquipKey=Config.Bind("Controls","Equip",KeyCode.F2,"Equip or stow the bat. Ignored while typing.");
		SwingKey=Config.Bind("Controls","Swing",KeyCode.Mouse0,"Tap to swing. Hold, then release for an overhead strike while equipped and outside menus.");
		HandKey=Config.Bind("Controls","SwitchHand",KeyCode.F3,"Switch right/left-handed stance outside menus and text fields.");
		Handedness=Config.Bind("Controls","Handedness",BatHandedness.Right,"Batting stance, synchronized to compatible peers.");
		Volume=Config.Bind("Effects","Volume",.65f,new ConfigDescription("Bat volume, multiplied by game sound-effects volume.",new AcceptableValueRange<float>(0,1)));
		Shake=Config.Bind("Effects","CameraShake",.025f,new ConfigDescription("Your own contact camera kick. Set to 0 to disable.",new AcceptableValueRange<float>(0,.1f)));
		PeerSounds=Config.Bind("Effects","HearOtherBats",true,"Hear nearby modded players' bat sounds.");
		Hints=Config.Bind("Display","ShowHints",true,"Show controls for 2.5 seconds, then fade out over 0.75 seconds. Stowing is silent.");
		Dust=Config.Bind("Effects","ImpactDust",true,"Small white impact puffs, including nearby peers.");
		Trails=Config.Bind("Effects","SwingTrail",true,"Short barrel motion ribbon during fast strokes, fading naturally after contact.");
		Debris=Config.Bind("Effects","SurfaceFragments",true,"Small material-tinted scenery fragments. No persistent damage.");
		Deformation=Config.Bind("Effects","ScenerySquash",true,"Brief visual squash on supported individual scenery meshes. Never changes colliders or gameplay state.");
		Reactions=Config.Bind("Effects","ReceiveHitReactions",true,"Allow a brief cosmetic upper-body flinch. Never moves or locks your avatar; 1.25 second cooldown.");
		Flourish=Config.Bind("Effects","EquipFlourish",true,"Dominant-side bat draw and grip settle on a fresh equip. Attacking interrupts it.");
		Tape=Config.Bind("Appearance","GripTape",GripTape.Cream,"Grip wrap colour synchronized to compatible peers. None keeps the original handle.");
		CounterKey=Config.Bind("Controls","ShowCounter",KeyCode.None,"Assign a key to briefly show your private session bonk counter, without chat or a permanent HUD.");
		Coconuts=Config.Bind("World","FallingCoconuts",true,"Cosmetic coconut drops shared with compatible peers, with a per-tree cooldown.");
		NpcReplies=Config.Bind("World","NpcReplies",true,"Character-specific bonk replies using native NPC bubbles, without interrupting existing speech.");
		UmbrellaLaunch=Config.Bind("Gameplay","UmbrellaLaunch",true,"A charged shade hit launches only you up and back. Never moves another player.");
		Basketball=Config.Bind("Gameplay","BatBasketball",true,"Bat loose balls through the native ball owner. Use the native shooting meter for a bat-assisted shot with your own held ball.");
		BallDisarms=Config.Bind("Gameplay","AllowBallDisarms",true,"Allow a nearby modded bat hit to knock your held ball loose. Aiming cancels cleanly. Committed shots are protected.");
		LaunchDistance=Config.Bind("Gameplay","UmbrellaDistance",80f,new ConfigDescription("Target horizontal travel during an unobstructed native umbrella bounce, in world units. Terrain and collisions can shorten the flight.",new AcceptableValueRange<float>(20,160)));
		// If any install step throws, the root is destroyed and both hook sets are uninstalled, so
		// no partial install survives.
		try
		{
			BatBasketball.Install(); WorldInteractions.Install();
			// DontDestroyOnLoad keeps the root and its BonkRoot alive across scene loads.
			root=new GameObject("BonkTogether");DontDestroyOnLoad(root);root.AddComponent<BonkRoot>();
			Log.LogInfo("Bonk Together loaded. Equip="+EquipKey.Value+"; handedness="+HandKey.Value+"; swing="+SwingKey.Value+". No damage or other-avatar displacement. Optional self-launch and native-owner basketball enabled through settings.");
		}
		catch (Exception error)
		{
			Log.LogError("Bonk Together could not start: "+error);
			if (root) Destroy(root);BatBasketball.Uninstall();WorldInteractions.Uninstall();
		}
	}
	/// <summary>
	/// Tears down the root and the world-interaction hooks when BepInEx destroys the plugin object.
	/// </summary>
	private void OnDestroy(){ if(root)Destroy(root);WorldInteractions.Uninstall();}
}

/// <summary>
/// Caller order matters: Begin starts a flinch, and Apply should run each frame after animation has
/// posed the skeleton. Apply first undoes its own previous offset, then captures the current bone
/// rotations and layers the new offset on top. Restore alone puts the bones back when the flinch
/// must stop early.
/// </summary>
internal sealed class ReactionPose
{
	public readonly PlayerController Player;
	private readonly Animator animator;
	private readonly Transform[] bones=new Transform[3];
	private readonly Quaternion[] original=new Quaternion[3];
	private bool applied;
	/// <summary>
	/// Starting far in the past lets the first Begin pass the cooldown check.
	/// </summary>
	private double started=-100;
	private float side;
	public const double Duration=.32,Cooldown=1.25;
	public ReactionPose(PlayerController player)
	{
		Player=player;animator=GameAccess.Animator(player);if(!animator) throw new InvalidOperationException("Reaction avatar has no Animator");
		foreach(Transform transform in animator.GetComponentsInChildren<Transform>(true))
		{
			HumanBodyBones bone;
			if(Assets.TryHumanBone(transform.name,out bone))
			{
				// Spine goes in slot 0, Chest in 1 and UpperChest in 2; any other bone is ignored.
				// If a name repeats, the later transform wins.
				int slot=bone==HumanBodyBones.UpperChest?2:bone==HumanBodyBones.Chest?1:bone==HumanBodyBones.Spine?0:-1;
				if(slot>=0) bones[slot]=transform;
			}
		}
		// Construction fails unless all three torso bones were found, so Apply never meets a null
		// bone in normal use.
		foreach(Transform bone in bones) if(!bone) throw new InvalidOperationException("Reaction avatar lacks its native torso skeleton");
	}
	public bool Active(double now) { return animator && now-started<Duration; }
	public bool Begin(double now,Vector3 direction)
	{
		// A new flinch is refused within 1.25 s of the last start, and that window covers the
		// whole 0.32 s flinch.
		if(now-started<Cooldown || !animator) return false;
		// side is +1 when the hit direction points toward the avatar's right and -1 otherwise; it
		// mirrors the yaw and roll.
		started=now;side=Vector3.Dot(animator.transform.right,direction)>=0?1:-1;return true;
	}
	public void Restore()
	{
		if(applied) for(int i=0;i<bones.Length;i++) if(bones[i]) bones[i].localRotation=original[i];
		applied=false;
	}
	public void Apply(double now)
	{
		Restore();
		if(!Active(now)) return;
		// The envelope sin(pi·phase)·(1-phase) is zero at both ends, so the flinch neither pops in
		// nor snaps out. Example: at phase 0.5 it is 1·0.5 = 0.5, giving -2.5°, 2° and 1.5° per
		// bone.
		float phase=(float)((now-started)/Duration),envelope=Mathf.Sin(phase*Mathf.PI)*(1-phase);
		for(int i=0;i<bones.Length;i++)
		{
			original[i]=bones[i].localRotation;
			// The three bones are chained, so each offset compounds on its parent's and the upper
			// chest turns most.
			bones[i].localRotation*=Quaternion.Euler(-5*envelope,side*4*envelope,side*3*envelope);
		}
		applied=true;
	}
}

/// <summary>
/// Mesh stays null and Ready stays false when the mesh is unsupported or the readback fails;
/// callers then get Displacement 0 from Apply.
/// </summary>
internal sealed class SceneryDent : IDisposable
{
	public readonly Mesh Mesh;
	private readonly GraphicsBuffer buffer;
	private readonly int stride;
	private readonly int offset;
	private readonly int count;
	private byte[] working;
	private Vector3[] vertices;
	private bool disposed;
	public bool Ready { get { return vertices != null; } }
	public float Displacement { get; private set; }
	public SceneryDent(Mesh source)
	{
		// Only float32 xyz positions on a platform with async GPU readback are supported.
		if (!SystemInfo.supportsAsyncGPUReadback || !source.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Position) || source.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position)!=UnityEngine.Rendering.VertexAttributeFormat.Float32 || source.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.Position)!=3) return;
		int attributeStream = source.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position);
		stride=source.GetVertexBufferStride(attributeStream);offset=source.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position);count=source.vertexCount;
		// Size limits: a stride of at most 256 bytes, at most 5000 vertices, and at most 256 KiB
		// in the stream. Example: 5000 vertices at a 48-byte stride is 240000 bytes and passes; at
		// a 56-byte stride it is 280000 bytes and is rejected.
		if (stride<=0 || stride>256 || count>5000 || stride*count>262144) return;
		// Instantiating a copy leaves the shared source mesh untouched.
		Mesh=UnityEngine.Object.Instantiate(source);Mesh.name="Bonk Together private contact dent";
		buffer=Mesh.GetVertexBuffer(attributeStream);
		UnityEngine.Rendering.AsyncGPUReadback.Request(buffer,delegate(UnityEngine.Rendering.AsyncGPUReadbackRequest request)
		{
			// A readback that completes after Dispose is ignored.
			if (disposed) return;
			if (request.hasError) { Plugin.Log.LogWarning("Scenery vertex readback failed. This contact will use bounded rigid squash."); return; }
			Unity.Collections.NativeArray<byte> data=request.GetData<byte>(0);
			if (data.Length!=stride*count) { Plugin.Log.LogWarning("Scenery vertex layout changed. This contact will use bounded rigid squash."); return; }
			// working keeps the whole interleaved stream, so other attributes in that stream
			// survive when it is written back.
			working=data.ToArray();vertices=new Vector3[count];
			for (int i=0;i<count;i++) { int at=i*stride+offset; vertices[i]=new Vector3(BitConverter.ToSingle(working,at),BitConverter.ToSingle(working,at+4),BitConverter.ToSingle(working,at+8)); }
		});
	}

	public void Apply(Matrix4x4 matrix,Vector3 point,Vector3 normal,Bounds bounds,float pulse)
	{
		// Vertices always start from the captured positions, so the dent tracks pulse on each call
		// instead of accumulating.
		Displacement=0;if(!Ready) return;Matrix4x4 inverse=matrix.inverse;
		// The height falloff is 65% of the bounds height, clamped to 0.85–6. The horizontal
		// falloff is the larger of the x and z sizes, clamped to 0.6–2.5.
		float vertical=Mathf.Clamp(bounds.size.y*.65f,.85f,6),radius=Mathf.Clamp(Mathf.Max(bounds.size.x,bounds.size.z),.6f,2.5f);
		// reveal is the depth of the bounds along the contact normal, with a floor of 0.2.
		float reveal=Mathf.Max(.2f,Mathf.Abs(normal.x)*bounds.size.x+Mathf.Abs(normal.y)*bounds.size.y+Mathf.Abs(normal.z)*bounds.size.z);
		for(int i=0;i<count;i++)
		{
			Vector3 world=matrix.MultiplyPoint3x4(vertices[i]),delta=world-point;float along=Vector3.Dot(delta,normal);
			Vector3 flat=Vector3.ProjectOnPlane(delta,normal);float height=flat.y;flat.y=0;
			// The weight is a Gaussian in height and horizontal distance on the contact plane,
			// times a ramp by depth along the normal. Points at or in front of the contact get
			// full weight, and points one reveal depth behind get none. Example: half a reveal
			// behind gives 0.5.
			float influence=Mathf.Exp(-(height*height)/(vertical*vertical)-flat.sqrMagnitude/(radius*radius))*Mathf.Clamp01(1+along/reveal);
			// The peak push is 0.095·pulse world units; Displacement records the largest push on
			// any vertex.
			float amount=.095f*pulse*influence;Displacement=Mathf.Max(Displacement,Mathf.Abs(amount));
			// Each vertex is moved against the normal in world space, then converted back to mesh
			// space through the inverse matrix.
			Vector3 local=inverse.MultiplyPoint3x4(world-normal*amount);int at=i*stride+offset;
			Write(working,at,local.x);Write(working,at+4,local.y);Write(working,at+8,local.z);
		}
		buffer.SetData(working);
	}

	/// <summary>
	/// Overlapping fields reinterpret a float's bits as a uint without allocating.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
	private struct FloatBits
	{
		[System.Runtime.InteropServices.FieldOffset(0)] public float Value;
		[System.Runtime.InteropServices.FieldOffset(0)] public uint Bits;
	}

	private static void Write(byte[] data,int at,float value)
	{
		FloatBits bits;
		// Assigning Bits first makes the struct definitely assigned before Bits is read back.
		bits.Bits=0u;
		bits.Value=value;
		// The four bytes are written least significant first.
		uint raw=bits.Bits;data[at]=(byte)raw;data[at+1]=(byte)(raw>>8);data[at+2]=(byte)(raw>>16);data[at+3]=(byte)(raw>>24);
	}

	public void Dispose()
	{
		if (disposed) return;
		disposed = true;
		if (buffer != null) buffer.Dispose();
		if (Mesh) UnityEngine.Object.Destroy(Mesh);
	}
}

internal struct SurfaceLook
{
	public byte Kind;
	public Color Color;
	public MeshRenderer Renderer;
	/// <summary>
	/// Only RGB is packed, with red in the low byte; alpha is dropped. Example: Color32(255,128,0)
	/// packs to 0x0080FF.
	/// </summary>
	public uint Packed { get { Color32 c=Color; return (uint)c.r|(uint)c.g<<8|(uint)c.b<<16; } }
	/// <summary>
	/// Reverses Packed with alpha 1; Renderer is left null.
	/// </summary>
	public static SurfaceLook From(byte kind,uint packed) { return new SurfaceLook { Kind=kind, Color=new Color((packed&255)/255f,(packed>>8&255)/255f,(packed>>16&255)/255f) }; }
}
}
