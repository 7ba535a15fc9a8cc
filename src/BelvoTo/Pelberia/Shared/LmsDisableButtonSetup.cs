/*
 * Shows the button to authors or higher, or to anyone whose LMS training status is NotInLms. Awake
 * fetches the status holder asynchronously, and Setup reads it on every enable or content-space
 * activation.
 */
using Pelberia;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using BelvoTo.ContentSystem.PermissionSystem;

namespace BelvoTo.Pelberia.Shared
{
	public class LmsDisableButtonSetup : WristButtonSetup
	{
		LmsStateHolder _lmsState;

		protected override async void Awake()
		{
			base.Awake();

			_lmsState = await PelberiaStateManager.GetSingletonAsync<LmsStateHolder>(this);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			PelberiaStateManager.ClearAllSubscriptions(this);
		}

		public override void Setup()
		{
			// The LMS status is read only when the permission check fails.
			var showButton = PermissionManager.AuthorOrHigher() 
			            || _lmsState.TrainingStatus.Value == LmsTrainingStatus.NotInLms;

			gameObject.SetActive(showButton);
		}
	}
}
