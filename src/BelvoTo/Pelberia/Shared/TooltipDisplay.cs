/*
 * Displays a tooltip box that is created under a trigger's rect, sized to its text, moved onto a
 * target canvas next to the trigger, and faded through a CanvasGroup. Awake finds the canvas above
 * the trigger and resolves it to an override-sorting canvas or the root canvas. Init stores the
 * fade times, trigger info and destroy callback, then calls UpdateInfo, which sizes the box,
 * before PlaceInTopOfCanvas, which needs that size. Update moves alpha toward 1 while open and
 * toward 0 after Close, and destroys the object at 0. OnDestroy reports back through the callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Pelberia.Shared
{
	public class TooltipDisplay : MonoBehaviour
	{
		/// <summary>
		/// The starting wrap width is this fraction of the canvas width.
		/// </summary>
		const float _canvasWidthFraction = 0.2f;
		const float _minTextWidth = 150;
		/// <summary>
		/// Wrapped text must stay shorter than half its width; otherwise the width grows.
		/// </summary>
		const float _maxHeightToWidthRatio = 0.5f;

		CanvasGroup _canvasGroup;
		RectTransform _rectTransform;
		TextMeshProUGUI _text;
		float _alpha;
		bool open = true;
		float _fadeInSeconds;
		float _fadeOutSeconds;
		Action<TooltipManager.TriggerInfo> _onDestroyedCallback;
		TooltipManager.TriggerInfo _triggerInfo;
		RectTransform _originalParentRect;
		Canvas _parentCanvas;
		RectTransform _canvasRect;

		void Awake()
		{
			_rectTransform = GetComponent<RectTransform>();
			_canvasGroup = GetComponent<CanvasGroup>();
			_text = GetComponentInChildren<TextMeshProUGUI>();
			// The display is instantiated under the trigger's rect, so this parent is the rect
			// that placement is measured from.
			_originalParentRect = transform.parent as RectTransform;
			_parentCanvas = _originalParentRect.GetComponentInParent<Canvas>();
			if (_parentCanvas == null)
			{
				Debug.LogError($"TipDisplay {name} under {_originalParentRect.name}is not under a canvas ");
				_canvasRect = null;
				return;
			}

			_parentCanvas = ResolveTargetCanvas(_parentCanvas);
			_canvasRect = _parentCanvas.GetComponent<RectTransform>();
		}

		/// <summary>
		/// Walks up the nested canvases and returns the first one with overrideSorting below the
		/// root; if there is none, it returns the root canvas.
		/// </summary>
		static Canvas ResolveTargetCanvas(Canvas canvas)
		{
			Canvas current = canvas;
			while (current != null && !current.isRootCanvas)
			{
				if (current.overrideSorting)
				{
					return current;
				}

				current = GetParentCanvas(current);
			}

			return canvas.rootCanvas;
		}

		static Canvas GetParentCanvas(Canvas canvas)
		{
			Transform parent = canvas.transform.parent;
			// Starting from the parent transform keeps the canvas from finding itself.
			return parent != null ? parent.GetComponentInParent<Canvas>() : null;
		}

		internal void Init(float fadeInSeconds, float fadeOutSeconds, TooltipManager.TriggerInfo triggerInfo, Action<TooltipManager.TriggerInfo> onDestroyedCallback)
		{
			_triggerInfo = triggerInfo;
			_onDestroyedCallback = onDestroyedCallback;
			_fadeInSeconds = fadeInSeconds;
			_fadeOutSeconds = fadeOutSeconds;
			UpdateInfo();
			PlaceInTopOfCanvas();
		}

		internal void Close(float fadeOutSeconds)
		{
			open = false;
			// Re-enabling resumes Update, which then fades the box out and destroys it.
			enabled = true;
		}

		internal void UpdateInfo()
		{
			_text.text = _triggerInfo.Tip;
			_text.alignment = _triggerInfo.Trigger.TextAlignment;
			_text.enableWordWrapping = _triggerInfo.Trigger.WordWrap;
			if (_triggerInfo.Trigger.OverrideDefaultFontSize)
			{
				_text.fontSize = _triggerInfo.Trigger.FontSize;
			}
			ResizeToTextSize();
			enabled = true;
			// Reopening reverses a fade-out that is in progress.
			open = true;
			// Called directly so the alpha applies in this frame.
			Update();
		}

		public void ResizeToTextSize()
		{
			// Without wrapping, the box takes the text's unconstrained preferred size.
			if (_triggerInfo != null && !_triggerInfo.Trigger.WordWrap)
			{
				_rectTransform.sizeDelta = _text.GetPreferredValues();
				return;
			}

			// Wrap the text so that the box size isn't much bigger than the canvas
			var width = Mathf.Max(_minTextWidth, _canvasRect.rect.width * _canvasWidthFraction);
			var preferredSize = _text.GetPreferredValues(width, 0);
			// For example, a 1000-wide canvas starts at width 200. If the text is 100 or more
			// tall, the width becomes 300 with a limit of 150, then 450, and so on.
			while (preferredSize.y >= width * _maxHeightToWidthRatio)
			{
				width *= 1.5f;
				preferredSize = _text.GetPreferredValues(width, 0);
			}

			if (!_text.text.Contains(" "))
			{
				// If there are no spaces, wrap isn't doing anything anyway
				width = Mathf.Max(preferredSize.x, width);
			}

			// The width is capped at the wrap width, or uses the text's own width when that is
			// narrower.
			_rectTransform.sizeDelta = new Vector2(Mathf.Min(preferredSize.x, width), preferredSize.y);
		}

		void PlaceInTopOfCanvas()
		{
			// Pivot is a Vector2 copy, so flipping it below leaves the trigger's setting
			// unchanged.
			var pivot = _triggerInfo.Trigger.Pivot;
			// Straight up corners with the first corner the bottom left in world space
			var canvasWorldCorners = new Vector3[4];
			_canvasRect.GetWorldCorners(canvasWorldCorners);
			var triggerRectT = _originalParentRect;
			var corners = new Vector3[4];
			triggerRectT.GetWorldCorners(corners);
			var dirX = canvasWorldCorners[3] - canvasWorldCorners[0];
			var dirRX = _canvasRect.right;
			var dirY = canvasWorldCorners[1] - canvasWorldCorners[0];
			var dirRY = _canvasRect.up;
			var dirZ = _canvasRect.forward;

			var localPosition = Vector3.zero;
			var position = Vector2.zero;
			// Keep trying to find an anchor position with pivot, only with screen space canvases as it is screen based and makes sense
			var iterations = 3;
			// World-space canvases get a single pass with no edge flipping.
			if (_parentCanvas.renderMode == RenderMode.WorldSpace)
			{
				iterations = 1;
			}

			var zPos = 0f;

			for (var i = 0; i < iterations; i++)
			{
				// GetWorldCorners orders the corners bottom-left, top-left, top-right,
				// bottom-right, so the pivot interpolates bilinearly across the trigger. For
				// example, (0.5, 1) gives top centre.
				var triggerPos = Vector3.Lerp(Vector3.Lerp(corners[0], corners[3], pivot.x), Vector3.Lerp(corners[1], corners[2], pivot.x), pivot.y);
				// Projects the point onto the canvas axes from its bottom-left corner and divides
				// by the scale to get canvas units.
				position = new Vector2(Vector3.Dot(triggerPos - canvasWorldCorners[0], dirRX), Vector3.Dot(triggerPos - canvasWorldCorners[0], dirRY)) * (1 / _canvasRect.lossyScale.x);
				zPos = Vector3.Dot(triggerPos - canvasWorldCorners[0], dirZ);
				if (i == iterations - 1)
				{
					// Final run, don't change things anymore
					break;
				}

				// Mirrors the pivot when the box would cross the far edge. For example, width 800,
				// x 700, pivot 0.8 and box 200 gives 860, so the pivot becomes 0.2.
				if (pivot.x > .5f)
				{
					if (position.x + pivot.x * _rectTransform.sizeDelta.x > _canvasRect.rect.width)
					{
						pivot.x = 1 - pivot.x;
					}
				}
				else if (pivot.x < .5 && position.x - (1 - pivot.x) * _rectTransform.sizeDelta.x < 0)
				{
					pivot.x = 1 - pivot.x;
				}

				if (pivot.y > .5f)
				{
					if (position.y + pivot.y * _rectTransform.sizeDelta.y > _canvasRect.rect.height)
					{
						pivot.y = 1 - pivot.y;
						continue;
					}
				}
				else if (pivot.y < .5 && position.y - (1 - pivot.y) * _rectTransform.sizeDelta.y < 0)
				{
					pivot.y = 1 - pivot.y;
				}
			}

			// Put transform in the canvas coordinate space
			_rectTransform.SetParent(_canvasRect, false);
			// Set pivot around lower left corner
			_rectTransform.anchorMin = Vector2.zero;
			_rectTransform.anchorMax = Vector2.zero;
			_rectTransform.anchoredPosition = position;
			// The box's pivot is the mirror of the trigger point, so a top-right point (1,1) puts
			// the box's lower-left corner there and the box extends outward.
			_rectTransform.pivot = Vector2.one - pivot;
			localPosition = _rectTransform.localPosition;
			// Keeps the trigger's depth offset; the floor avoids dividing by a zero scale.
			localPosition.z = zPos / Mathf.Max(_canvasRect.localScale.z, 0.0001f);
			_rectTransform.localPosition = localPosition;

			if (_triggerInfo.Trigger.UseRectRotation)
			{
				_rectTransform.rotation = _triggerInfo.Rect.rotation;
			}
		}

		void Update()
		{
			if (open)
			{
				// A floor of 0.001 makes a zero fade finish in one frame. A fade of 0.3 at 60 fps
				// takes about 18 frames.
				_alpha += Time.deltaTime / Mathf.Max(0.001f, _fadeInSeconds);
				_alpha = Mathf.Clamp01(_alpha);
				if (_alpha == 1)
				{
					// Disabling stops per-frame work once the box is fully shown.
					enabled = false;
				}
			}
			else
			{
				_alpha -= Time.deltaTime / Mathf.Max(0.001f, _fadeOutSeconds);
				_alpha = Mathf.Clamp01(_alpha);
				if (_alpha == 0)
				{
					enabled = false;
					Destroy(gameObject);
					return;
				}
			}

			_canvasGroup.alpha = _alpha;
		}

		void OnDestroy()
		{
			// Lets the owner drop its entries for this trigger once the box is gone.
			_onDestroyedCallback?.Invoke(_triggerInfo);
		}
	}
}
