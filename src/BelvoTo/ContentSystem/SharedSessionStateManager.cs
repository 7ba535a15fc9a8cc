/*
 * Keeps one State object agreed across a multiplayer session and mirrors its drawing flag onto
 * every wrist menu in the scene. On Start it hooks the MultiplayerStateManager events, then polls
 * until a session exists and asks for the state. The master client answers by broadcasting its
 * State as JSON, and each client's changed handler parses it and refreshes the wrist menus. Until
 * that answer arrives, the menus show the default State, in which drawing is allowed.
 */
using System;
using System.Collections;
using Photon.Pun;
using BelvoTo.Pelberia.Shared.WristMenu;
using BelvoTo.UnityUtil;
using UnityEngine;
using Pelberia.Common.Multiplayer;

namespace BelvoTo.ContentSystem
{
	public class SharedSessionStateManager : MonoBehaviour 
	{
		/// <summary>
		/// Replaced as a whole each time a state message is parsed, never edited in place;
		/// BroadcastState sends whatever this holds.
		/// </summary>
		public State State = new State(); 
		private MultiplayerStateManager _multiplayerStateManager = null;
		
		void Start()
		{
			_multiplayerStateManager = FindObjectOfType<MultiplayerStateManager>(); 
			_multiplayerStateManager.SharedSessionStateChangedEvent += OnSharedSessionStateChanged; 
			_multiplayerStateManager.SharedSessionStateRequestedEvent += OnSharedSessionStateRequested; 
			
			WristMenuFunctions.OnUpdateWristMenu += UpdateWristMenuState;
			// Applies the current, still default, state right away instead of waiting for the
			// first menu update or network message.
			UpdateWristMenuState();
			
			StartCoroutine(RequestStateWhenNetworkReady());
			
			Debug.Log("Initialized SessionSharedStateManager"); 
		}

		void OnDestroy()
		{
			// Skips the state-manager events when Start never ran or found no manager.
			if(_multiplayerStateManager != null)
			{
				_multiplayerStateManager.SharedSessionStateChangedEvent -= OnSharedSessionStateChanged; 
				_multiplayerStateManager.SharedSessionStateRequestedEvent -= OnSharedSessionStateRequested; 
			}
			
			WristMenuFunctions.OnUpdateWristMenu -= UpdateWristMenuState;
		}

		/// <summary>
		/// Checks every 0.1 s. The request is sent once, only after MultiplayerManager exists and
		/// reports InSession, and then the coroutine ends.
		/// </summary>
		private IEnumerator RequestStateWhenNetworkReady()
		{
			while(true)
			{
				MultiplayerManager multiplayerManager = MultiplayerStateManager.MultiplayerManager; 
				if(multiplayerManager != null)
				{
					if(multiplayerManager.InSession())
					{
						Debug.Log("Requesting shared session state...");
						_multiplayerStateManager.SendSharedSessionStateRequestedMessage(); 
						yield break; 
					}
				}
				
				yield return new WaitForSeconds(0.1f); 
			}
		}

		public void OnSharedSessionStateChanged(string stateJson)
		{
			try
			{
				// If parsing throws, the exception is discarded and the previous State stays; the
				// menus are refreshed either way.
				State = State.FromJson(stateJson);
			}
			catch{}

			UpdateWristMenuState();
		}

		public void OnSharedSessionStateRequested()
		{
			// Only the master client answers, so each request gets a single copy of the state.
			if(PhotonNetwork.IsMasterClient)
				BroadcastState(); 
		}

		public void BroadcastState()
		{
			_multiplayerStateManager.SendSharedSessionStateChangedMessage(State.ToJson()); 
		}

		void UpdateWristMenuState()
		{
			// Searched again on every call, so wrist menus created after Start still get the flag.
			var wristMenuFunctions = FindObjectsOfType<WristMenuFunctions>(); 
			foreach(var wristMenu in wristMenuFunctions)
				wristMenu?.UpdateGlobal3DDrawingAllowedState(State.ThreeDeeDrawingAllowed);
		}	
		
	}

	[Serializable] 
	public class State
	{
		public static State FromJson(string json)
		{
			return JsonHelper.FromJson<State>(json); 
		}

		public string ToJson()
		{
			return JsonHelper.ToJson(this); 
		}

		public bool ThreeDeeDrawingAllowed = true; 
	}
}
