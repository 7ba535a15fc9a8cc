using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;

namespace BelvoTo.Pelberia.Shared
{
	/// <summary>
	/// Life Cycle 
	/// When the wrist menu button first comes into existence, the wrist menu button fires Awake() followed by OnEnable().
	/// Awake:
	/// On Awake – no setup methods or resources should be hooked up to the content space manager as when the wrist 
	/// button is used in the wrist menu the this method will be invoked before the content space manager has instantiated 
	/// and will cause NPEs and other errors.
	///
	/// OnEnable:
	/// On Enable – when the wrist button is enabled success must be checked first for and if successful can continue.  Otherwise the content system will be iterated on every frame until successful. 
	/// </summary>
	public abstract class WristButtonSetup : MonoBehaviour
	{
		/// <summary>
		/// Applies visibility; it runs on every enable and, when Awake found the content space manager,
		/// every time a content space is activated.
		/// </summary>
		public abstract void Setup();

		protected virtual void Awake()
		{
			// Hooked up only when the ContentSpaceManager exists already (see the life cycle above).
			if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
			{
				MonoSingleton<ContentSpaceManager>.SafeInstance.OnContentSpaceActivatedEvent += OnContentSpaceActivated;
			}
		}

		protected virtual void OnDestroy()
		{
			// SafeInstance is used during teardown, because the manager may already be destroyed.
			if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
			{
				MonoSingleton<ContentSpaceManager>.SafeInstance.OnContentSpaceActivatedEvent -=
					OnContentSpaceActivated;
			}
		}

		void OnEnable()
		{
			Setup();
		}

		void OnContentSpaceActivated()
		{
			Setup();
		}
	}
}
