// Stand-in for the host game's own classes (global namespace), from the plugin's calls: plain working
// models of the managers, the player's controllers, NPC speech, coconut instancing, the settings asset
// and the basketball. Fields the plugin reads by reflection keep those names and types; methods it
// patches keep the shapes its patches expect and are not inlined.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cinemachine;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum LockState { None_Free = 0, Normal = 0, UI = 1 }
public enum ClosePanelType { RightClick = 1 }
public enum ShopItemType { NONE }
public enum AnimationState { TOSSING_GORILLA_BATTING = 1 }
public enum MovementState { IDLE, WALK, RUN }
public enum BallStateEnum { None, ChargingUp, ContactTime, DRIBBLE, SHOT }
public enum ChangeOwnerType { ForceChange, Freeze }
public enum OutfitType { BACKPACK }
public enum NPCType { Librarian, Cook, Camper, Fisher }

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
	static T instance;
	public static T I => instance;
	void Awake() { instance = (T)this; }
}

public abstract class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
{
	static T instance;
	public static T I => instance;
	void Awake() { instance = (T)this; }
}

public abstract class ScriptableSingleton<T> : ScriptableObject where T : ScriptableSingleton<T>, new()
{
	static T instance;
	public static T I { get { if (!instance) instance = new T(); return instance; } }
}

public sealed class GameSettings : ScriptableSingleton<GameSettings>
{
	public float FallAcceleration = 20, BounceMovement = 14, FallSpeed = 18;
}

public sealed class TaskManager : MonoSingleton<TaskManager>
{
	public bool IsWriting;
	public LockState LockState { get; private set; } = LockState.Normal;
	public GameObject Panel;
	public ClosePanelType PanelType;
	public Action CloseUIAction;
	public void SetLockState(LockState state) => LockState = state;
}

public sealed class InventoryManager : MonoSingleton<InventoryManager>
{
	public ShopItemType SelectedOtherType = ShopItemType.NONE;
}

public sealed class MainSceneManager : MonoSingleton<MainSceneManager>
{
	public CinemachineVirtualCameraBase BasketCamera;
	public CinemachineVirtualCameraBase PlayerVCamera;
	public Transform MainCameraTransform;
}

public sealed class MultiplayerManager : MonoSingleton<MultiplayerManager>
{
	public string LobbyCode = "";
}

public sealed class SteamManager : MonoBehaviour
{
	public static bool Initialized { get; set; } = true;
}

public sealed class SFXManager : MonoSingleton<SFXManager>
{
	public readonly List<AudioSource> PlayerAudio = new List<AudioSource>();
	public void AddPlayerAudio(AudioSource source) { if (!PlayerAudio.Contains(source)) PlayerAudio.Add(source); }
	public void RemovePlayerAudio(AudioSource source) => PlayerAudio.Remove(source);
}

public sealed class TextChannelManager : NetworkSingleton<TextChannelManager>
{
	public PlayerController MainPlayerController;
	public PlayerAnimationController MainAnimationController;
}

public sealed class PlayerPanelController : NetworkSingleton<PlayerPanelController>
{
	public List<string> PlayerSteamIDs = new List<string>();
	public List<PlayerController> PlayerControllers = new List<PlayerController>();
	public List<PlayerID> PlayerIDs = new List<PlayerID>();
}

public sealed class InputManager : MonoSingleton<InputManager>
{
	public bool IsEscapeKeyDown { [MethodImpl(MethodImplOptions.NoInlining)] get => Input.GetKeyDown(KeyCode.Escape); }
}

public sealed class TutorialManager : MonoSingleton<TutorialManager>
{
	[SerializeField] private GameObject _panel;
}

public class PlayerController : NetworkBehaviour
{
	public bool UmbrellaOrBubblesOpen;
	public bool IsUmbrellaAndBubblesClosed() => !UmbrellaOrBubblesOpen;
}

public sealed class PlayerAnimationController : MonoBehaviour
{
	[SerializeField] private Animator _animator;
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetBasketBallHold(bool value) => _animator.SetBool("BasketBallHold", value);
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetBasketBallShoot() => _animator.SetTrigger("BasketBallShoot");
}

public sealed class PlayerFocusController : MonoBehaviour { public bool IsFocus; }
public sealed class PlayerFXController : MonoBehaviour { [SerializeField] private bool _isBoba3; }
public sealed class PlayerCustomizationController : MonoBehaviour
{
	[SerializeField] private Dictionary<OutfitType, SkinnedMeshRenderer> _outfitMeshRenderers = new Dictionary<OutfitType, SkinnedMeshRenderer>();
}
public sealed class BasketPlayerController : MonoBehaviour { public GameObject FollowerInstance; }

/// <summary>Moves the player's CharacterController every frame: gravity, the bounce, grounding.</summary>
public sealed class PlayerMovementController : MonoBehaviour
{
	public bool IsSwim, IsStair, IsAnimation;
	public MovementState MovementState = MovementState.IDLE;
	public AnimationState PlayerAnimationState;
	public float SpeedY;
	[SerializeField] private bool _isBounceMove;
	[SerializeField] private CharacterController _controller;
	public bool IsNotReadyForUI() => IsAnimation || IsSwim;
	public void PlayUmbrellaAnim(NetworkAnimator animator) => animator.SetTrigger("Bounce");
	void Update() => MovePlayer();
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void MovePlayer()
	{
		if (!_controller) _controller = GetComponentInParent<CharacterController>();
		GameSettings settings = ScriptableSingleton<GameSettings>.I;
		if (_isBounceMove) { SpeedY = settings.BounceMovement; _isBounceMove = false; }
		SpeedY = Mathf.Max(SpeedY - settings.FallAcceleration * Time.deltaTime, -settings.FallSpeed);
		CollisionFlags flags = _controller.Move(Vector3.up * (SpeedY * Time.deltaTime));
		if ((flags & CollisionFlags.Below) != 0 && SpeedY < 0) SpeedY = 0;
	}
}

public sealed class TextFitter : MonoBehaviour
{
	[SerializeField] private LayoutElement _layoutElement;
	[SerializeField] private TMP_Text _text;
	[SerializeField] private float _maxWidth = 300;
	/// <summary>The bubble takes the text's width, up to the game's maximum.</summary>
	public void Fit()
	{
		_layoutElement.preferredWidth = Mathf.Min(_maxWidth, _text.GetPreferredValues(_text.text).x);
		_layoutElement.preferredHeight = _text.GetPreferredValues(_text.text, _layoutElement.preferredWidth, float.PositiveInfinity).y;
	}
}

public sealed class NPCTextController : MonoBehaviour
{
	[SerializeField] private NPCType _npcType;
	[SerializeField] private GameObject _textPanel;
	[SerializeField] private TMP_Text _textBubble;
	[SerializeField] private TextFitter _textFitter;
	[SerializeField] private float _currentDuration = 3;
	float shownFor;
	/// <summary>The game hides its speech panel once it has shown for the display time.</summary>
	void Update()
	{
		shownFor = _textPanel.activeSelf ? shownFor + Time.deltaTime : 0;
		if (shownFor >= _currentDuration) { _textPanel.SetActive(false); shownFor = 0; }
	}
}

public struct CoconutBatch
{
	public List<Matrix4x4> Matrices;
	public int Count => Matrices.Count;
}

/// <summary>Draws every palm's coconuts in one instanced call each frame.</summary>
public sealed class CoconutInstancing : MonoBehaviour
{
	public Mesh CoconutMesh;
	public Material ToonInstanceMat;
	public CoconutBatch CoconutBatches = new CoconutBatch { Matrices = new List<Matrix4x4>() };
	[SerializeField] private RenderParams _renderParams;
	void Update() => RenderBatches();
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RenderBatches()
	{
		if (_renderParams.material == null) _renderParams = new RenderParams(ToonInstanceMat);
		Graphics.RenderMeshInstanced(_renderParams, CoconutMesh, 0, CoconutBatches.Matrices);
	}
}

/// <summary>The ball's shared state: its owner, its states, and whether it is held.</summary>
public sealed class BasketballHostManager : MonoBehaviour
{
	public BallStateEnum BallStateLocal;
	public SyncVar<BallStateEnum> BallStateServer = new SyncVar<BallStateEnum>();
	public SyncVar<PlayerID> BallOwnerID = new SyncVar<PlayerID>();
	public PlayerID localPlayerForced => NetworkIdentity.LocalPlayer ?? default;
	public bool Parented;
	public bool IsBallStateBothNone => BallStateLocal == BallStateEnum.None && BallStateServer.value == BallStateEnum.None;
	public bool IsBallOwnerChangeable => !Parented;
	public void ResetBallState() { BallStateLocal = BallStateEnum.None; BallStateServer.value = BallStateEnum.None; }
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ChangeParented(bool parented)
	{
		Parented = parented;
		BasketBallManager ball = FindFirstObjectByType<BasketBallManager>();
		ball.Attach(parented ? ball.Holder(BallOwnerID.value) : null);
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool ChangeBallOwner(ChangeOwnerType type, PlayerID player)
	{
		if (Parented && type != ChangeOwnerType.ForceChange) return false;
		BallOwnerID.value = player;
		return true;
	}
}

/// <summary>One ball: loose (its Rigidbody holds a velocity) or held by a player; the game's pickup,
/// the shooting mini-game and its shoot routine.</summary>
public sealed class BasketBallManager : MonoBehaviour
{
	public GameObject BasketBallInstance;
	public Rigidbody BasketBallRB;
	public Transform Basket;
	[SerializeField] private Coroutine _shootBasketBallRoutine;
	BasketballHostManager Host => FindFirstObjectByType<BasketballHostManager>();
	public bool IsBallParented => Host.Parented;
	public bool AmIBallOwner => NetworkIdentity.LocalPlayer.HasValue && Host.BallOwnerID.value == NetworkIdentity.LocalPlayer.Value;
	public bool IsBallParentedToMe => IsBallParented && AmIBallOwner;
	internal Transform Holder(PlayerID owner)
	{
		foreach (PlayerController player in FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
			if (player.owner == owner) return player.transform;
		return null;
	}
	internal void Attach(Transform holder)
	{
		BasketBallInstance.transform.SetParent(holder, true);
		if (holder) BasketBallInstance.transform.localPosition = new Vector3(0, 1.1f, 0.45f);
		BasketBallRB.isKinematic = holder;
		BasketBallRB.linearVelocity = Vector3.zero;
	}
	/// <summary>The game's pickup: the local player reaching the loose ball takes it; holding it, a click starts the shooting mini-game.</summary>
	void Update()
	{
		PlayerController local = NetworkSingleton<TextChannelManager>.I ? NetworkSingleton<TextChannelManager>.I.MainPlayerController : null;
		if (!local) return;
		if (IsBallParentedToMe && Input.GetKeyDown(KeyCode.Mouse0) && Host.IsBallStateBothNone) RandomizeShootingMiniGame();
		Vector3 reach = BasketBallInstance.transform.position - local.transform.position;
		if (IsBallParented || reach.y > 1.5f || Vector3.ProjectOnPlane(reach, Vector3.up).magnitude > 0.6f) return;
		if (Host.ChangeBallOwner(ChangeOwnerType.ForceChange, Host.localPlayerForced)) Host.ChangeParented(true);
	}
	public void SetBallPosition(Vector3 position) => BasketBallInstance.transform.position = position;
	public void ResetBallVelocity() { BasketBallRB.linearVelocity = Vector3.zero; BasketBallRB.angularVelocity = Vector3.zero; }
	public void AnswerShoot(bool shoot) { if (!shoot && Host.BallStateLocal == BallStateEnum.ChargingUp) Host.BallStateLocal = BallStateEnum.None; }
	public void DropBall() { if (IsBallParented) Host.ChangeParented(false); }
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RandomizeShootingMiniGame()
	{
		Host.BallStateLocal = Host.BallStateServer.value = BallStateEnum.ChargingUp;
		MonoSingleton<MainSceneManager>.I.BasketCamera.Priority = 11;
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	private Vector3 CalculateShootForce()
	{
		Vector3 to = (Basket ? Basket.position : BasketBallInstance.transform.position + Vector3.forward * 5) - BasketBallInstance.transform.position;
		return to * 0.8f + Vector3.up * 6;
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	private IEnumerator ShootBasketBallRoutine()
	{
		Host.BallStateLocal = Host.BallStateServer.value = BallStateEnum.ContactTime;
		yield return new WaitForSeconds(0.35f);
		DropBall();
		BasketBallRB.linearVelocity = CalculateShootForce();
		Host.BallStateLocal = Host.BallStateServer.value = BallStateEnum.SHOT;
		// The ball flies until it falls back to its launch height under Unity's default gravity; then the shot is over.
		yield return new WaitForSeconds(2 * BasketBallRB.linearVelocity.y / 9.81f);
		Host.ResetBallState();
		_shootBasketBallRoutine = null;
	}
}
