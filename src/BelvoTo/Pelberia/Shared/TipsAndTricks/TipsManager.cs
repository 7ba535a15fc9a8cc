/*
 * Loads tips from the backend through the storage manager, drops incomplete ones, and shows one
 * tip with its image each time a content space is activated. Init must run first: it fetches the
 * user and platform states, subscribes setup to login-state changes and the flow swap to
 * flow-state changes. Setup creates and publishes the tip state once, hooks content-space
 * activation, fetches tips and starts preloading several random platform-matching tips whose
 * images download ahead of time onto a stack. A failed fetch is retried every five seconds while
 * setup counts as run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Utilities;

namespace BelvoTo.Pelberia.Shared.TipsAndTricks
{
	public class TipsManager : MonoBehaviour
	{
		/// <summary>
		/// Set once setup has fetched tips; cleared on entering the edu room flow, and also gates
		/// fetch retries in ErrorGettingTips.
		/// </summary>
		private bool _hasRunSetup;
		private StorageManager _storageManager;
		/// <summary>
		/// How many preloads are started after each successful fetch.
		/// </summary>
		private const int AmountOfTipsStacked = 3;
		/// <summary>
		/// Filled only inside an image-download callback, so an entry appears only after its image
		/// request succeeded; emptied by each refetch.
		/// </summary>
		private readonly Stack<PreloadedTip> _preloadedTipsStack = new Stack<PreloadedTip>();

		private TipState _tipState;
		private PlatformState _platformState;
		private PelberiaUserState _userState;
		/// <summary>
		/// Limits analytics reporting to the first fetch error in this component's lifetime.
		/// </summary>
		private bool _didSendErrorToAnalytics;

		/// <summary>
		/// The storage manager stored here is used by every later fetch and image request, so this
		/// must finish before the subscribed callbacks can work.
		/// </summary>
		public async Task Init(StorageManager storageManager)
		{
			_storageManager = storageManager;

			_userState = await PelberiaStateManager.GetSingletonAsync<PelberiaUserState>(this);
			_platformState = await PelberiaStateManager.GetSingletonAsync<PlatformState>(this);

			PelberiaStateManager.Subscribe(this, RunTipsSetup, _userState.UserLoginState);
			PelberiaStateManager.Subscribe(this, SwapBetweenOfflineAndOnlineTips, _userState.UserFlowState);
		}

		private void RunTipsSetup()
		{
			// Setup runs at most once, and only while the user is in the offline, online or edu
			// room flow; any other flow is ignored here.
			if (_hasRunSetup || (_userState.UserFlowState.Value != PelberiaUserState.FlowState.OfflineFlow
				&& _userState.UserFlowState.Value != PelberiaUserState.FlowState.OnlineFlow
				&& _userState.UserFlowState.Value != PelberiaUserState.FlowState.EduRoomFlow))
			{
				return;
			}

			// Before ScreenShown the flag stays false, so a later login-state change can still run
			// setup.
			if (_userState.UserLoginState.Value >= PelberiaUserState.LoginState.ScreenShown)
			{
				_hasRunSetup = true;

				// On a rerun after entering the edu room the existing tip state is reused, so
				// PreloadNextTip is not subscribed a second time.
				if (_tipState == null)
				{
					_tipState = new TipState();
					_tipState.Publish();

					MonoSingleton<ContentSpaceManager>.Instance.OnContentSpaceActivatedEvent += PreloadNextTip;
				}
				
				// Clears the tip list and the preloaded tips before fetching so stale tips are not
				// picked while the request is pending.
				_tipState.Tips.Set(new Tips());
				_preloadedTipsStack.Clear();
				FetchTips(tipsFromBackend =>
				{
					_tipState.Tips.Set(tipsFromBackend);

					// Each call picks a random tip and downloads its image asynchronously, so the
					// stack fills as images arrive rather than in this loop.
					for (int i = 0; i < AmountOfTipsStacked; i++)
					{
						GenerateNewPreloadedTip();
					}
				});
			}
		}

		private void SwapBetweenOfflineAndOnlineTips()
		{
			// Returning to the offline flow refetches because FetchTips picks its source from the
			// current flow; the online flow changes nothing here.
			if (_userState.UserFlowState.Value == PelberiaUserState.FlowState.OfflineFlow && _hasRunSetup)
			{
				_tipState.Tips.Set(new Tips());
				_preloadedTipsStack.Clear();
				FetchTips(tipsFromBackend =>
				{
					_tipState.Tips.Set(tipsFromBackend);

					for (int i = 0; i < AmountOfTipsStacked; i++)
					{
						GenerateNewPreloadedTip();
					}
				});
			}
			else if (_userState.UserFlowState.Value == PelberiaUserState.FlowState.EduRoomFlow)
			{
				// Entering the edu room resets the flag, so setup runs again for the edu room's tips.
				_hasRunSetup = false;
				RunTipsSetup();
			}
		}

		/// <summary>
		/// Shows the top preloaded tip, then starts a replacement download, so the stack stays
		/// about the same size; with an empty stack only the new preload starts.
		/// </summary>
		private void PreloadNextTip()
		{
			if (_preloadedTipsStack.Count > 0)
			{
				PreloadedTip preloadedTip = _preloadedTipsStack.Pop();
				if (preloadedTip != null)
				{
					_tipState.Tip.Set(preloadedTip.tipData);
					_tipState.Image.Set(preloadedTip.imageData);
				}
			}

			GenerateNewPreloadedTip();
		}

		private void FetchTips(Action<Tips> tipsReady)
		{
			Debug.Log("[TIPS] Fetching tips...");
			// True only when logged in and not in the edu room flow; for example LoggedIn in the
			// online flow gives true, any other login state gives false.
			bool offline = _userState.UserLoginState.Value == PelberiaUserState.LoginState.LoggedIn && _userState.UserFlowState.Value != PelberiaUserState.FlowState.EduRoomFlow;
			_storageManager.GetAllTips(offline,
				tips =>
				{
					Debug.Log("[TIPS] Got " + (tips.tips?.Count ?? 0) + " tips");
					// Validation runs before the callback, so the tip list stored in the tip state
					// never holds an incomplete tip.
					ValidateTips(tips);
					tipsReady(tips);
				}, error =>
				{
					ErrorGettingTips(error, tipsReady);
				});
		}

		private void ValidateTips(Tips tips)
		{
			if (tips.tips == null)
			{
				tips.tips = new List<Tip>();
			}

			List<Tip> validatedTips = new List<Tip>();
			foreach (Tip tip in tips.tips)
			{
				// The image path must be present because each preload downloads it.
				if (!String.IsNullOrEmpty(tip.image) && !String.IsNullOrEmpty(tip.category) && !String.IsNullOrEmpty(tip.title) && !String.IsNullOrEmpty(tip.shortDescription))
				{
					validatedTips.Add(tip);
				}
				else
				{
					Debug.LogError("Discarding tip with title: " + tip.title);
				}
			}

			tips.tips = validatedTips;
		}

		private void GenerateNewPreloadedTip()
		{
			// With no tips nothing is preloaded, and the shown tip stays as it is.
			if (_tipState.Tips?.Value?.tips == null || _tipState.Tips.Value.tips.Count == 0)
			{
				Debug.LogError("No tips available");
				return;
			}

			// Randomly pick a new tip with filtering applied.
			Tip chosenTip = null;
			// Sampling is with replacement; if 1 of 10 tips fits the platform, all 100 tries miss
			// with a chance of 0.9^100, about 0.00003.
			const int AttemptsToFilter = 100;
			for (int i = 0; i < AttemptsToFilter; i++)
			{
				Tip randomTip = _tipState.Tips.Value.tips[UnityEngine.Random.Range(0, _tipState.Tips.Value.tips.Count)];

				if (IsTipIncludedOnPlatform(randomTip, _platformState.PlatformType))
				{
					chosenTip = randomTip;
					break;
				}
			}

			if (chosenTip == null)
			{
				Debug.LogError("No tip found satisfying platform requirement. This should not happen!");
				return;
			}

			// Pre-Download the image
			var preloadedTip = new PreloadedTip();
			preloadedTip.tipData = chosenTip;
			var imagePath = chosenTip.image;

			// No error callback is passed, so a failed image download just drops this preload.
			GetTipsImage(
				imagePath,
				imageData =>
				{
					preloadedTip.imageData = imageData;
					_preloadedTipsStack.Push(preloadedTip);

					// If there isn't a shown tip yet, show this one directly.
					if (_tipState.Tip?.Value == null)
					{
						// The tip just pushed is on top, so it is shown at once, and another
						// preload starts in its place.
						PreloadNextTip();
					}
				}
			);
		}

		/// <summary>
		/// Error details from the storage manager are not passed on; onError only signals that the
		/// request failed.
		/// </summary>
		public void GetTipsImage(string imagePath, Action<byte[]> imageReady, Action onError = null)
		{
			_storageManager.GetTipsImage(imagePath, imageReady, error =>
			{
				onError?.Invoke();
			});
		}

		private void ErrorGettingTips(PelberiaHttpError error, Action<Tips> tipsReady)
		{
			// No retry happens while setup has been reset and has not run again.
			if (!_hasRunSetup)
			{
				return;
			}

			// Each failure schedules another attempt with the same callback, so retries continue
			// until a fetch succeeds or setup is reset.
			StartCoroutine(CoroutineRunner.RunAfterSeconds(() =>
			{
				FetchTips(tipsReady);
			}, 5));

			if (!_didSendErrorToAnalytics)
			{
				_didSendErrorToAnalytics = true;
				new CustomAnalyticsEvent("TipManager", new Dictionary<string, object>
				{
					{ "Error", error?.ToString() }
				});
			}
		}

		private void OnDestroy()
		{
			if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
			{
				MonoSingleton<ContentSpaceManager>.SafeInstance.OnContentSpaceActivatedEvent -= PreloadNextTip;
			}

			PelberiaStateManager.ClearAllSubscriptions(this);
		}

		/// <param name="tip">The tip to evaluate</param>
		/// <param name="platformType">The type of platform (emulated or real)</param>
		/// <returns>True if the tip is included and false if it should be excluded</returns>
		public bool IsTipIncludedOnPlatform(Tip tip, PlatformState.Type platformType)
		{
			// A tip with no platform list shows everywhere; otherwise it matches on the platform
			// enum name, a "visionOS" entry on vision OS, or a "STANDALONE" entry for StandaloneVR
			// or StandaloneWindows.
			if (tip.platforms == null)
			{
				return true;
			}

			if (tip.platforms.Contains(platformType.ToString()))
			{
				return true;
			}

			if (tip.platforms.Contains("visionOS"))
			{
				if (_platformState?.IsVisionOS != null && _platformState.IsVisionOS.Value)
				{
					return true;
				}
			}

			if (tip.platforms.Contains("STANDALONE"))
			{
				if (platformType == PlatformState.Type.StandaloneVR || platformType == PlatformState.Type.StandaloneWindows)
				{
					return true;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Holds a chosen tip with its downloaded image bytes, so showing it needs no further request.
	/// </summary>
	public class PreloadedTip
	{
		public Tip tipData;
		public byte[] imageData;
	}
}
