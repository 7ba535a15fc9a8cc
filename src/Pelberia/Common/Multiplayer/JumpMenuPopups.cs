/*
 * Shows a countdown popup whenever the multiplayer manager's jump state changes to CountingDown.
 * Awake subscribes to the manager singleton's state-change event and OnDestroy unsubscribes, and
 * each change stores the new state before checking it.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Pelberia.Modules.PopupSystem;
using BelvoTo.Utilities;

namespace Pelberia.Common.Multiplayer
{
	public class JumpMenuPopups : MonoBehaviour
	{
		PelberiaMultiplayerManager _pelberiaMultiplayer;
		PelberiaMultiplayerManager.JumpStateEnum _jumpState;

		protected virtual void Awake()
		{
			_pelberiaMultiplayer = MonoSingleton<PelberiaMultiplayerManager>.Instance;
			// The manager singleton has to exist before this Awake, because the subscription
			// happens here.
			_pelberiaMultiplayer.OnJumpStateChanged += JumpStateChanged;
		}

		protected virtual void OnDestroy()
		{
			_pelberiaMultiplayer.OnJumpStateChanged -= JumpStateChanged;
		}

		void JumpStateChanged(PelberiaMultiplayerManager.JumpStateEnum newstate, PelberiaMultiplayerManager.JumpStateEnum oldstate)
		{
			_jumpState = newstate;

			// The cast to int truncates the remaining countdown, so 4.7 seconds is shown as 4.
			if (_jumpState == PelberiaMultiplayerManager.JumpStateEnum.CountingDown)
				MonoSingleton<PopupManager>.Instance.CallCountdownPopup("Traveling to new room in ", PopupManager.MessageType.Info,
					(int) PelberiaMultiplayerManager.RemainingJumpCountDown);
		}
	}
}
