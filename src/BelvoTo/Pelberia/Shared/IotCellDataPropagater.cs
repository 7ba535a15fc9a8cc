/*
 * Keeps an IoT dashboard cell and its tooltip trigger in sync: while the cell is enabled, a
 * coroutine refreshes the cell's values and passes its tooltip text to the trigger once a second.
 * Enabling waits for the platform state, which Awake fetches asynchronously. OnEnable and
 * OnDisable add and remove the button and tooltip-hidden handlers in pairs. On iOS the tooltip
 * panel is laid over the more-info button and stays open, because DeactivateTooltipPanel returns
 * early there.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.ContentSystem.Viewers;
using Pelberia;
using UnityEngine.Events;
using Pelberia.StateManager;
using Pelberia.PelberiaAppState;

namespace BelvoTo.Pelberia.Shared
{
    public class IotCellDataPropagater : MonoBehaviour
    {
        [SerializeField] public IotDashboardCell IotDashboardCell;
        [SerializeField] public PelberiaTooltipTrigger TooltipTrigger;
        
        private IEnumerator _pollCoroutine;
        
        private PlatformState _platformState;
        /// <summary>
        /// Set when OnEnable ran before the platform state arrived, so Awake and OnDisable know
        /// that no setup happened.
        /// </summary>
        private bool _enablePending;
        
        private async void Awake()
        {
            _platformState = await PelberiaStateManager.GetSingletonAsync<PlatformState>(this);
            // An enable that came before the platform state was published runs now.
            if (_enablePending)
            {
                OnEnable();
            }
        }
        
        private void OnEnable()
        {
            // Until the platform state is published, Awake enables the cell once it is.
            _enablePending = _platformState == null;
            if (_enablePending)
            {
                return;
            }
            // Stopping any earlier loop first means only one poll coroutine runs per cell.
            CleanupUpdater();
            _pollCoroutine = UpdateValuesCoroutine();
            StartCoroutine(_pollCoroutine);
            IotDashboardCell.MoreInfoButton.onClick.AddListener(OnMoreInfoButtonClicked);
            TooltipTrigger.OnTooltipHidden += OnTooltipHidden;
            // Each enable starts with the panel closed. On iOS this call returns early, and the
            // panel is opened just below.
            DeactivateTooltipPanel();
            if (_platformState.IsIOS)
            {
                RectTransform targetRectTransform = IotDashboardCell.TooltipPanel.GetComponent<RectTransform>();
                RectTransform sourceRectTransform = IotDashboardCell.MoreInfoButton.GetComponent<RectTransform>();
                // Copies anchors, position, size, pivot, rotation and scale, so the panel takes
                // exactly the button's rect.
                MatchRectTransform(targetRectTransform, sourceRectTransform);
                ActivateTooltipPanel();
            }
        }
        
        private void OnDisable()
        {
            // Nothing was set up while the enable waited for the platform state.
            if (_enablePending)
            {
                _enablePending = false;
                return;
            }
            CleanupUpdater();
            IotDashboardCell.MoreInfoButton.onClick.RemoveListener(OnMoreInfoButtonClicked);
            TooltipTrigger.OnTooltipHidden -= OnTooltipHidden;
            DeactivateTooltipPanel();
        }

        private void OnDestroy()
        {
            CleanupUpdater();
        }
        
        private void MatchRectTransform(RectTransform target, RectTransform source)
        {
            target.anchorMin = source.anchorMin;
            target.anchorMax = source.anchorMax;
            target.anchoredPosition = source.anchoredPosition;
            target.sizeDelta = source.sizeDelta;
            target.pivot = source.pivot;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
            // This also moves the trigger's pivot, and it runs only on the iOS path.
            TooltipTrigger.Pivot = new Vector2(0.5f, 1.3f);
        }
        
        private void OnMoreInfoButtonClicked()
        {
            ActivateTooltipPanel();
        }
        
        private void OnTooltipHidden()
        {
            DeactivateTooltipPanel();
        }

        /// <summary>
        /// Public, so callers can refresh without waiting for the next tick. The tooltip text is
        /// read after the cell updates, so it matches the new values.
        /// </summary>
        public void UpdateValues()
        {
            IotDashboardCell.UpdateValues();
            TooltipTrigger.SetTooltip(IotDashboardCell.GetTooltipText());
        }

        private void CleanupUpdater()
        {
            if (_pollCoroutine != null)
            {
                StopCoroutine(_pollCoroutine);
                _pollCoroutine = null;
            }
        }
        
        private IEnumerator UpdateValuesCoroutine()
        {
            while (true)
            {
                // The wait comes before the first update, so values first change one second after
                // enable.
                yield return new WaitForSeconds(1f);
                UpdateValues();
            }
        }

        private void ActivateTooltipPanel()
        {
            IotDashboardCell.TooltipPanel.SetActive(true);
            // With raycasts off, the button image takes no clicks while the panel is open;
            // DeactivateTooltipPanel turns them back on.
            IotDashboardCell.MoreInfoButtonImage.raycastTarget = false;
        }

        private void DeactivateTooltipPanel()
        {
            if (_platformState.IsIOS)
            {
                return;
            }
            IotDashboardCell.TooltipPanel.SetActive(false);
            IotDashboardCell.MoreInfoButtonImage.raycastTarget = true;
        }
    }
}
