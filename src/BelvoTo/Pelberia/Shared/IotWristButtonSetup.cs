/*
 * Shows the button only when app settings report iotEnabled as true; a null anywhere in the chain
 * hides it.
 */
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;

namespace BelvoTo.Pelberia.Shared
{
	public class IotWristButtonSetup : WristButtonSetup
	{
		public override void Setup()
		{
			gameObject.SetActive(MonoSingleton<ContentSpaceManager>.SafeInstance?.ContentSystemManager?.AppSettings?.iotEnabled == true);
		}
	}
}
