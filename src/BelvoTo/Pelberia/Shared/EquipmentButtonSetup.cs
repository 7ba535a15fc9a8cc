/*
 * Shows or hides an equipment wrist button and its parent category button based on shared app
 * state. Setup caches both buttons, then on its first run awaits three state singletons and
 * subscribes UpdateEquipActiveState to the offline-mode and active-procedure values. Each change
 * recomputes visibility and raises the static deactivation event whenever the button is hidden.
 * OnDestroy clears these subscriptions.
 */
using System;
using Pelberia;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using BelvoTo.GenericWristMenu;

namespace BelvoTo.Pelberia.Shared
{
	public class EquipmentButtonSetup : WristButtonSetup
	{
		ProcedureActiveState _procedureActiveState;
		PelberiaUserState _userState;
		PlatformState _platformState;
		static public event Action OnEquipmentButtonDeactivated;

		WristButton _thisWristButton;
		WristButton _categoryParent;

		public async override void Setup()
		{
			if (!_thisWristButton)
			{
				_thisWristButton = GetComponent<WristButton>();
			}

			if (!_categoryParent)
			{
				// Searching from the parent skips this object's own WristButton and finds the
				// nearest ancestor button.
				_categoryParent = transform.parent.GetComponentInParent<WristButton>();
			}

			// Acts as the first-run guard, because this field is assigned only after all three
			// awaits.
			if (_procedureActiveState == null)
			{
				_platformState = await PelberiaStateManager.GetSingletonAsync<PlatformState>(this);
				_userState = await PelberiaStateManager.GetSingletonAsync<PelberiaUserState>(this);
				_procedureActiveState = await PelberiaStateManager.GetSingletonAsync<ProcedureActiveState>(this);
				
				PelberiaStateManager.Subscribe(this, UpdateEquipActiveState, _userState.OfflineMode);
				PelberiaStateManager.Subscribe(this, UpdateEquipActiveState, _procedureActiveState.ActiveProcedureInSpace);
			}
		}

		void UpdateEquipActiveState()
		{
			var onSignInScreen = _userState.OfflineMode.Value;
			var activeProcedure = _procedureActiveState.ActiveProcedureInSpace.Value;
			// The button shows only when neither flag is set. For example, offline false and no
			// procedure gives true.
			var inPelberiaXr = !(onSignInScreen || activeProcedure);
			// The category can stay visible while the button is hidden: in the lobby on any
			// platform type other than VrTrainerClient.
			var categoryActive = inPelberiaXr || 
			                     (_platformState.PlatformSubState == PlatformState.SubState.Lobby &&
			                      _platformState.PlatformType != PlatformState.Type.VrTrainerClient);
			_categoryParent.gameObject.SetActive(categoryActive);
			gameObject.SetActive(inPelberiaXr);

			if (!inPelberiaXr)
			{
				OnEquipmentButtonDeactivated?.Invoke();
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			PelberiaStateManager.ClearAllSubscriptions(this);
		}
	}
}
