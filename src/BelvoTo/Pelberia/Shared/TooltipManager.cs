using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Pelberia.Shared
{
	/// <summary>
	/// Tracks tooltip triggers per pointer, opens a display after a delay, and closes it when every
	/// pointer has left or the time runs out. The last instance to wake becomes Instance.
	/// </summary>
	public class TooltipManager : MonoBehaviour
	{
		public static TooltipManager Instance { get; private set; }

		[SerializeField]
		float _showAfterSeconds = 1f;
		[SerializeField]
		float _fadeInSeconds = 0.3f;
		[SerializeField]
		float _fadeOutSeconds = 0.1f;
		[SerializeField]
		float _showMaxTime = 1f;
		[SerializeField]
		TooltipDisplay _tooltipPrefab;

		/// <summary>
		/// Maps a pointer id to the trigger it is currently over; each pointer is over at most one
		/// trigger.
		/// </summary>
		Dictionary<int, TriggerInfo> _activeTriggers = new Dictionary<int, TriggerInfo>();
		/// <summary>
		/// Maps a trigger to its shared state; several pointers can share one entry.
		/// </summary>
		Dictionary<PelberiaTooltipTrigger, TriggerInfo> _allTriggers = new Dictionary<PelberiaTooltipTrigger, TriggerInfo>();

		// action will be invoked only if display is open. if invoked passes gameObject of the root canvas that the tooltip gameObject is placed upon
		public event Action<GameObject> OnToolTipInitialized;

		void Awake()
		{
			Instance = this;
		}

		internal void UpdateDisplay(PelberiaTooltipTrigger tooltipTrigger, int pointerId, string toolTip)
		{
			if (_activeTriggers.TryGetValue(pointerId, out var tInfo))
			{
				toolTip = toolTip.Trim();
				tInfo.Tip = toolTip;
				tInfo.UpdateDisplay();
			}
		}

		internal void EnterTipRect(PelberiaTooltipTrigger tooltipTrigger, int pointerId, RectTransform triggerRectT, string toolTip)
		{
			if (string.IsNullOrWhiteSpace(toolTip))
			{
				return;
			}

			// Update switches itself off when nothing is tracked, so any new hover must turn it
			// back on.
			enabled = true;
			TriggerInfo tInfo = null;
			if (_activeTriggers.TryGetValue(pointerId, out tInfo))
			{
				// Overriding existing trigger update and break
				if (tooltipTrigger == tInfo.Trigger)
				{
					tInfo.Rect = triggerRectT;
					tInfo.Tip = toolTip;
					tInfo.UpdateDisplay();
					return;
				}

				// The pointer moved to a different trigger; the old one closes only once no other
				// pointer is still over it.
				_activeTriggers.Remove(pointerId);
				tInfo.Pointers.Remove(pointerId);
				if (tInfo.Pointers.Count == 0)
				{
					tInfo.CloseDisplay(_fadeOutSeconds);
					_allTriggers.Remove(tInfo.Trigger);
				}
			}

			if (!_allTriggers.TryGetValue(tooltipTrigger, out tInfo))
			{
				tInfo = new TriggerInfo();
				tInfo.Trigger = tooltipTrigger;
				tInfo.TriggerTime = Time.time;
				_allTriggers[tooltipTrigger] = tInfo;
			}

			tInfo.Tip = toolTip;
			// Scale up the time outs by default to give people some extra time to read longer items
			tInfo.MaxTimeFactor = Mathf.Max(1, toolTip.Length / 40f);
			tInfo.Rect = triggerRectT;
			_activeTriggers[pointerId] = tInfo;
			tInfo.Pointers.Add(pointerId);
		}

		/// <summary>
		/// Only clears the trigger and pointers that still map to this entry, because the trigger
		/// may have a new entry and a pointer may already have moved to another trigger.
		/// </summary>
		void OnDestroyDisplay(TriggerInfo tInfo)
		{
			if (_allTriggers.TryGetValue(tInfo.Trigger, out var triggerTInfo) && triggerTInfo == tInfo)
			{
				_allTriggers.Remove(tInfo.Trigger);
			}
			foreach (var p in tInfo.Pointers)
			{
				if (_activeTriggers.TryGetValue(p, out var oldTInfo) && oldTInfo == tInfo)
				{
					_activeTriggers.Remove(p);
				}
			}
		}

		internal void ExitTipRect(PelberiaTooltipTrigger tooltipTrigger, int pointerId)
		{
			TriggerInfo tInfo = null;
			if (_activeTriggers.TryGetValue(pointerId, out tInfo))
			{
				if (tInfo.Trigger != tooltipTrigger)
				{
					return;
				}

				_activeTriggers.Remove(pointerId);
				if (tInfo.Pointers.Contains(pointerId))
				{
					tInfo.Pointers.Remove(pointerId);
				}

				if (tInfo.Pointers.Count == 0)
				{
					tInfo.CloseDisplay(_fadeOutSeconds);
					_allTriggers.Remove(tInfo.Trigger);
				}
			}
		}

		internal void DisableTrigger(PelberiaTooltipTrigger tooltipTrigger)
		{
			TriggerInfo tInfo;
			if (_allTriggers.Remove(tooltipTrigger, out tInfo))
			{
				tInfo.CloseDisplay(_fadeOutSeconds);

				foreach (var p in tInfo.Pointers)
				{
					_activeTriggers.TryGetValue(p, out _);
					_activeTriggers.Remove(p);
				}
			}
		}

		void Update()
		{
			if (_allTriggers.Count == 0)
			{
				enabled = false;
				return;
			}

			float time = Time.time;
			// Iterates over a copy, because DisableTrigger and OpenDisplay callbacks change the
			// dictionaries.
			foreach (var kvp in _activeTriggers.ToList())
			{
				var tInfo = kvp.Value;

				if (tInfo.Display == null)
				{
					// The delay counts from the first hover of this trigger entry, not from each
					// pointer's own entry.
					if (time > tInfo.TriggerTime + _showAfterSeconds || tInfo.Trigger.TriggerImmediately)
					{
						tInfo.OpenDisplay(_tooltipPrefab, _fadeInSeconds, _fadeOutSeconds, OnDestroyDisplay,
							(GameObject g) => OnToolTipInitialized?.Invoke(g));
					}
				}
				else
				{
					// If this doesn't timeout, handle killing off the display in a subscribed location that we haven't pointer exited. It's not immediately closing to handle flickering lag issues
					if (tInfo.TimeOutEnabled && time - tInfo.TriggerTime > _showMaxTime * tInfo.MaxTimeFactor)
					{
						DisableTrigger(tInfo.Trigger);
						// Returns after one timeout per frame; any other triggers are handled in
						// later frames.
						return;
					}
				}
			}
		}

		/// <summary>
		/// Per-trigger state shared by every pointer hovering over it.
		/// </summary>
		public class TriggerInfo
		{
			public PelberiaTooltipTrigger Trigger;
			public RectTransform Rect;
			public string Tip;
			public TooltipDisplay Display;

			public float TriggerTime { get; internal set; }
			public List<int> Pointers = new List<int>();
			public float MaxTimeFactor = 1;
			public bool TimeOutEnabled = true;

			public override string ToString()
			{
				return "Trigger " + Trigger?.name;
			}

			internal void UpdateDisplay()
			{
				if (Display != null)
				{
					Display.UpdateInfo();
				}
			}

			internal void CloseDisplay(float closeTime)
			{
				if (Display != null)
				{
					Display.Close(closeTime);
					Trigger?.OnCloseTooltipDisplay();
				}
			}

			internal void OpenDisplay(TooltipDisplay tooltipPrefab, float fadeInSeconds, float fadeOutSeconds, Action<TriggerInfo> onDisplayDestroyed, Action<GameObject> onToolTipInitialized = null)
			{
				if (Rect != null)
				{
					// The display is created under the trigger rect so Awake can find the canvas;
					// Init then moves it under the canvas.
					Display = Instantiate(tooltipPrefab, Rect, false);
					Display.Init(fadeInSeconds, fadeOutSeconds, this, onDisplayDestroyed);
					// The time out counts from the opening, not from the first hover.
					TriggerTime = Time.time;
					onToolTipInitialized?.Invoke(Display.transform.gameObject);
					Trigger?.OnOpenTooltipDisplay();
				}
			}
		}
	}
}
