// The settings panel: opening and closing it with the game's UI lock, its options, key binding,
// its secrets, and the hint and counter boxes.
using System.Linq;
using BonkTogether;
using BonkTogether.Core;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	public class SettingsTests : PluginTest
	{
		/// <summary>
		/// Every test starts with the bat equipped, so LocalBat exists until a test stows it.
		/// </summary>
		public SettingsTests() { Equip(); }
		static TaskManager Tasks => MonoSingleton<TaskManager>.I;
		static BatSettings Settings => Root.Settings;
		/// <summary>
		/// Searches inactive objects too, skips destroyed ones, and requires exactly one match by
		/// name.
		/// </summary>
		static T Named<T>(string name) where T : Component => Resources.FindObjectsOfTypeAll<T>().Single(c => c && c.name == name);
		/// <summary>
		/// The extra frame lets the click's effects run before the test checks them.
		/// </summary>
		static void Click(string button) { Named<Button>(button).onClick.Invoke(); Engine.Frame(); }
		/// <summary>
		/// Shift+F2 is the settings chord; plain F2 is the equip key.
		/// </summary>
		static void ShiftF2() { Engine.Press(KeyCode.LeftShift); Engine.Tap(KeyCode.F2); Engine.Release(KeyCode.LeftShift); Engine.Frame(); }
		static string Label(Component button) => button.GetComponentInChildren<TextMeshProUGUI>(true).text;
		/// <summary>The On/Off button beside a toggle's label.</summary>
		static Button Toggle(string label)
		{
			// The toggle is the sibling button whose anchored y sits 5 above its label's, within
			// 0.01; for example, a label at y -40 pairs with a button at y -35.
			RectTransform text = Named<TextMeshProUGUI>(label).rectTransform;
			return text.parent.GetComponentsInChildren<Button>(true).Single(b => b.transform.parent == text.parent
				&& Mathf.Abs(((RectTransform)b.transform).anchoredPosition.y - (text.anchoredPosition.y + 5)) < 0.01f);
		}

		[Fact]
		public void OpeningTakesTheGameLockAndEveryCloseGivesItBack()
		{
			var gamePanel = new GameObject("Game panel");
			// A game panel and cursor lock are set up first, so each close can be checked for
			// restoring exactly this prior state.
			Tasks.Panel = gamePanel; Tasks.PanelType = default;
			Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
			// Holding the mouse button for 0.4 s starts an overhead prepare; opening settings must
			// cancel it, and the release and the tap while open must not swing.
			Engine.Press(KeyCode.Mouse0); Engine.Run(0.4);
			Assert.True(Root.LocalBat.Preparing);
			ShiftF2();
			Engine.Release(KeyCode.Mouse0);
			// Opening takes the game's UI lock with right-click closing, and frees the cursor.
			Assert.True(Settings.Open && Settings.OwnsLock);
			Assert.Equal(ClosePanelType.RightClick, Tasks.PanelType);
			Assert.Equal(LockState.UI, Tasks.LockState);
			Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
			Assert.False(Root.LocalBat.Preparing);
			Engine.Tap(KeyCode.Mouse0); Engine.Run(0.2);
			Assert.Equal(0u, Root.LocalBat.SwingId);

			// Six ways to close: the chord, both buttons, the game's own CloseUIAction, losing
			// window focus, and Escape, which must be consumed so the game never sees it.
			System.Action[] closes =
			{
				ShiftF2, () => Click("Close"), () => Click("Dismiss settings"), () => Tasks.CloseUIAction(),
				() => { Engine.Focus(false); Engine.Frame(); Engine.Focus(true); },
				() => { Engine.Tap(KeyCode.Escape); Assert.False(MonoSingleton<InputManager>.I.IsEscapeKeyDown); },
			};
			foreach (System.Action close in closes)
			{
				if (!Settings.Open) ShiftF2();
				Assert.True(Settings.Open);
				close();
				Engine.Frame();
				Assert.False(Settings.Open);
				// Every close path hands back the original panel, panel type, Normal lock, and a
				// locked, hidden cursor.
				Assert.Equal((gamePanel, default(ClosePanelType), LockState.Normal), (Tasks.Panel, Tasks.PanelType, Tasks.LockState));
				Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
			}
			// Once settings are closed, Escape reaches the game's input again.
			Engine.Press(KeyCode.Escape); Engine.Frame();
			Assert.True(MonoSingleton<InputManager>.I.IsEscapeKeyDown);
		}

		[Fact]
		public void DoesNotOpenWhileTypingOrUnderAnotherPanelAndF2ClosesAndToggles()
		{
			// Settings refuse to open while the game is in a text field or another UI holds the
			// lock.
			Tasks.IsWriting = true;
			ShiftF2();
			Assert.False(Settings.Open);
			Tasks.IsWriting = false;
			Tasks.SetLockState(LockState.UI);
			ShiftF2();
			Assert.False(Settings.Open);
			Tasks.SetLockState(LockState.Normal);
			ShiftF2();
			Assert.True(Settings.Open);
			// Plain F2 while settings are open closes them and also stows the bat that the
			// constructor equipped.
			Engine.Tap(KeyCode.F2);
			Assert.False(Settings.Open);
			Assert.Null(Root.LocalBat);
		}

		[Fact]
		public void OptionsChangeTheirSettings()
		{
			ShiftF2();
			Button dust = Toggle("Impact dust");
			Assert.Equal("On", Label(dust));
			// Toggling writes the config at once and flips the button's label.
			dust.onClick.Invoke();
			Assert.False(Plugin.Dust.Value);
			Assert.Equal("Off", Label(dust));
			Named<Slider>("Volume slider").value = 0.4f;
			// The slider's 0.4 shows as "40%" once a few frames have run.
			Engine.Run(0.2);
			Assert.Equal(0.4f, Plugin.Volume.Value);
			Assert.Contains(Named<RectTransform>("Bat options").GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "40%");
			Assert.Contains(Named<RectTransform>("Bat options").GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "25%");
			// The World settings button swaps the two option pages and relabels itself "Bat"; the
			// world page shows the 80 m launch distance.
			Click("World settings");
			Assert.False(Named<RectTransform>("Bat options").gameObject.activeSelf);
			Assert.True(Named<RectTransform>("World options").gameObject.activeSelf);
			Assert.Equal("Bat", Label(Named<Button>("World settings")));
			Assert.Contains(Named<RectTransform>("World options").GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "80 m");
			// A peer is joined before the tape change so the change can be seen going out in a
			// snapshot.
			JoinWithPeer();
			SentToPeer();
			Click("Red");
			Assert.Equal(GripTape.Red, Plugin.Tape.Value);
			Assert.Contains(Named<RectTransform>("Settings").GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "Red");
			// The tape header colour is the cream base moved 42% of the way toward the chosen
			// palette colour.
			Assert.Equal(Color.Lerp(new Color(0.96f, 0.93f, 0.87f), BatSettings.Palette[(int)GripTape.Red], 0.42f), Named<Image>("Tape header").color);
			Assert.Contains(SentToPeer(), m => m.Kind == MessageKind.Snapshot && m.Tape == (byte)GripTape.Red);
			// The change also recolours the local bat immediately.
			Assert.Equal((byte)GripTape.Red, Root.LocalBat.TapeColor);
		}

		[Fact]
		public void BindingTakesTheNextKeyAndRefusesOneInUse()
		{
			ShiftF2();
			Click("Equip key");
			Assert.StartsWith("Press key", Label(Named<Button>("Equip key")));
			// Mouse0 is already in use, so it is refused and capture continues until G is taken.
			Engine.Tap(KeyCode.Mouse0);
			Assert.StartsWith("In use", Label(Named<Button>("Equip key")));
			Engine.Tap(KeyCode.G);
			Assert.Equal(KeyCode.G, Plugin.EquipKey.Value);
			// Binding G does not act as an equip press: the bat stays out and settings stay open.
			Assert.NotNull(Root.LocalBat);
			Assert.True(Settings.Open);
			Click("Hand key");
			// Escape during capture cancels it, keeps settings open and leaves the hand key at its
			// F3 default.
			Engine.Tap(KeyCode.Escape);
			Assert.True(Settings.Open);
			Assert.Equal(KeyCode.F3, Plugin.HandKey.Value);
			Click("Hand key");
			Engine.Tap(KeyCode.Delete);
			// Delete can be bound as an ordinary key here.
			Assert.Equal(KeyCode.Delete, Plugin.HandKey.Value);
			Plugin.CounterKey.Value = KeyCode.C;
			Click("Counter key");
			// With the counter key set, the capture label offers Delete as a way to clear it, and
			// Delete sets it to None.
			Assert.StartsWith("New key\nDel clears", Label(Named<Button>("Counter key")));
			Engine.Tap(KeyCode.Delete);
			Assert.Equal(KeyCode.None, Plugin.CounterKey.Value);
		}

		[Fact]
		public void RefusedKeyKeepsTheCaptureAndDoesNotRunItsAction()
		{
			ShiftF2();
			Click("Hand key");
			// F2 belongs to the equip binding, so it is refused without toggling the bat or
			// closing settings, and capture goes on until G.
			Engine.Tap(KeyCode.F2);
			Assert.StartsWith("In use", Label(Named<Button>("Hand key")));
			Assert.True(Settings.Open);
			Assert.NotNull(Root.LocalBat);
			Engine.Tap(KeyCode.G);
			Assert.Equal(KeyCode.G, Plugin.HandKey.Value);
		}

		[Fact]
		public void TypedSecretsShowTheNoteOrPlayTheSound()
		{
			// The same word typed while settings are closed does nothing.
			Engine.Type("iloveyou"); Engine.Frame();
			CanvasGroup note = Named<CanvasGroup>("A little note");
			Assert.Equal(0, note.alpha);
			ShiftF2();
			Engine.Type("iloveyou"); Engine.Run(0.3);
			Assert.Equal(1, note.alpha);
			TextMeshProUGUI text = note.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.text == BatSettings.Dedication);
			// The hearts mesh has more than 100 vertices once the note is shown.
			Assert.True(note.GetComponentInChildren<NoteHearts>().Vertices.currentVertCount > 100);
			TMP_CharacterInfo first = text.textInfo.characterInfo[0];
			Vector3 corner = text.textInfo.meshInfo[0].vertices[first.vertexIndex];
			// Pointing 2 units inside the first character's corner displaces that vertex and tints
			// it.
			Engine.MovePointer(text.rectTransform.TransformPoint(corner + new Vector3(2, 2, 0)));
			Engine.Frame();
			Assert.NotEqual(corner, text.textInfo.meshInfo[0].vertices[first.vertexIndex]);
			Assert.Equal((Color32)new Color(.77f, .27f, .32f), text.textInfo.meshInfo[0].colors32[first.vertexIndex]);
			note.GetComponent<Button>().onClick.Invoke();
			Assert.Equal(0, note.alpha);
			// Each secret is typed after a pause of 1.5 s, which keeps the typed words apart.
			Engine.Run(1.5);
			Engine.Type("pooop"); Engine.Frame();
			Assert.Equal(new[] { "Flatulence 4 - Dana Example (CC0)" }, Played("Bonk Together menu sound"));
			Engine.Run(1.5);
			Engine.Type("iloveyou"); Engine.Run(0.3);
			// Escape hides the note but leaves settings open.
			Engine.Tap(KeyCode.Escape);
			Assert.Equal(0, note.alpha);
			Assert.True(Settings.Open);
			Click("Equip key");
			// While a key capture is active, typed letters never show the note.
			Engine.Type("iloveyou"); Engine.Run(0.3);
			Assert.Equal(0, note.alpha);
		}

		[Fact]
		public void HintFollowsTheFadeUnlessHoveredOrOpenAndCounterSitsUnderTheTop()
		{
			CanvasGroup hint = Named<CanvasGroup>("Controls hint");
			// Running for this long lands inside the fade, so the hint is partly transparent.
			Engine.Run(EquipHint.HoldSeconds - 1 + EquipHint.FadeSeconds / 2);
			Assert.InRange(hint.alpha, 0.1f, 0.9f);
			RectTransform rect = (RectTransform)hint.transform;
			Engine.MovePointer(rect.TransformPoint(rect.rect.center));
			Engine.Frame();
			// Hovering holds the hint at full opacity; once the pointer leaves, it fades out
			// within a second.
			Assert.Equal(1, hint.alpha);
			Engine.MovePointer(Vector2.zero);
			Engine.Run(1);
			Assert.Equal(0, hint.alpha);
			hint.GetComponent<Button>().onClick.Invoke();
			Engine.Frame();
			Assert.True(Settings.Open);
			// The hint's click opens settings, and the hint stays fully visible while they are
			// open.
			Assert.Equal(1, hint.alpha);
			var corners = new Vector3[4];
			Named<RectTransform>("Session counter").GetWorldCorners(corners);
			// The counter is centred horizontally, with its top edge 16 pixels below the top of
			// the screen.
			Assert.Equal(Screen.width / 2f, (corners[0].x + corners[2].x) / 2, 2);
			Assert.Equal(Screen.height - 16, corners[1].y, 2);
		}
	}
}
