/*
 * Static helpers over game singletons and private fields. They cover finding the local player and
 * its animator, detecting text input, deciding whether the bat can be used (with a message for the
 * player), and mapping roster ids to spawned player controllers.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using PurrNet;

namespace BonkTogether
{
    internal static class GameAccess
    {
        static readonly FieldInfo AnimatorField = typeof(PlayerAnimationController).GetField("_animator", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Null whenever the text channel manager singleton is absent.
        /// </summary>
        public static PlayerController LocalPlayer => NetworkSingleton<TextChannelManager>.I == null ? null : NetworkSingleton<TextChannelManager>.I.MainPlayerController;
        public static Animator Animator(PlayerController player)
        {
            PlayerAnimationController animation = player.GetComponentInChildren<PlayerAnimationController>();
            // The animator lives in a private field, so it is read by reflection and returns null
            // if that field isn't found.
            return animation != null && AnimatorField != null ? AnimatorField.GetValue(animation) as Animator : null;
        }
        public static bool Typing()
        {
            TaskManager manager = MonoSingleton<TaskManager>.I;
            if (manager != null && manager.IsWriting) return true;
            GameObject selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            TMPro.TMP_InputField field = selected == null ? null : selected.GetComponent<TMPro.TMP_InputField>();
            // A nonzero keyboardControl means an IMGUI control holds keyboard focus.
            return (field != null && field.isFocused) || GUIUtility.keyboardControl != 0;
        }
        public static bool Ready(PlayerController p, bool ownUi = false) => ReadyReason(p, ownUi) == null;
        /// <summary>
        /// Runs the checks in order and returns the first failing reason as player-facing text, or
        /// null when ready. ownUi lets the UI lock state pass.
        /// </summary>
        public static string ReadyReason(PlayerController p, bool ownUi = false)
        {
            if (!p || !p.isOwner || !p.isSpawned || MonoSingleton<MainSceneManager>.I == null) return "Waiting for your avatar";
            InventoryManager inventory = MonoSingleton<InventoryManager>.I;
            if (inventory && inventory.SelectedOtherType != ShopItemType.NONE) return "Put away the item in your hand";
            if (!p.IsUmbrellaAndBubblesClosed()) return "Close the umbrella or balloon";
            PlayerMovementController movement = p.GetComponentInChildren<PlayerMovementController>();
            PlayerFocusController focus = p.GetComponentInChildren<PlayerFocusController>();
            TaskManager tasks = MonoSingleton<TaskManager>.I;
            if (!movement || !tasks) return "Waiting for player controls";
            if (focus && focus.IsFocus) return "Leave focus mode to use the bat";
            if (Typing()) return "Finish typing to use the bat";
            BasketballHostManager basketball = BatBasketball.Host;
            // An active dribble or shot blocks the bat unless this client owns the shot.
            if (basketball && (basketball.BallStateLocal == BallStateEnum.DRIBBLE || basketball.BallStateLocal == BallStateEnum.SHOT) && !BatBasketball.OwnsShot)
                return "Finish the basketball shot";
            if (tasks.LockState != LockState.None_Free && (!ownUi || tasks.LockState != LockState.UI)) return "Close the menu to use the bat";
            // The batting animation is allowed even though it sets IsAnimation.
            bool weaponPose = movement.PlayerAnimationState == AnimationState.TOSSING_GORILLA_BATTING;
            if (movement.IsSwim || movement.IsStair
                || (movement.IsAnimation && !weaponPose) || (movement.MovementState != MovementState.IDLE && movement.MovementState != MovementState.WALK && movement.MovementState != MovementState.RUN))
                return "Finish current movement or activity";
            return null;
        }
        public static PlayerController FindPlayer(ulong steamId)
        {
            PlayerPanelController roster = NetworkSingleton<PlayerPanelController>.I;
            if (!roster) return null;
            // The roster lists are parallel, so only indices present in all three are scanned.
            int count = Math.Min(roster.PlayerSteamIDs.Count, Math.Min(roster.PlayerControllers.Count, roster.PlayerIDs.Count));
            string id = steamId.ToString();
            for (int i = 0; i < count; i++)
            {
                PlayerController player = roster.PlayerControllers[i];
                // Besides the id, the player must be spawned and owned by the roster's player id,
                // which rejects mismatched entries.
                if (roster.PlayerSteamIDs[i] == id && player && player.isSpawned
                    && player.owner.HasValue && player.owner.Value.Equals(roster.PlayerIDs[i])) return player;
            }
            return null;
        }
        public static ulong PlayerId(PlayerController player)
        {
            PlayerPanelController roster = NetworkSingleton<PlayerPanelController>.I;
            if (!roster) return 0;
            // Reverse lookup confirmed through FindPlayer, so only a player that passes its checks
            // yields an id; otherwise 0.
            for (int i = 0; i < Math.Min(roster.PlayerControllers.Count, roster.PlayerSteamIDs.Count); i++)
                if (roster.PlayerControllers[i] == player && ulong.TryParse(roster.PlayerSteamIDs[i], out ulong steamId)
                    && FindPlayer(steamId) == player) return steamId;
            return 0;
        }
    }
}
