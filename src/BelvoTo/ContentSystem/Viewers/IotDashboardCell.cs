using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// One sensor of an IoT dashboard: shows the sensor's latest reading, which the IoT feed writes
    /// into Reading.
    /// </summary>
    public class IotDashboardCell : MonoBehaviour
    {
        public Button MoreInfoButton;
        public GameObject TooltipPanel;
        public Image MoreInfoButtonImage;
        public string SensorName;
        public string Unit;
        public float Reading;

        [SerializeField] private TextMeshProUGUI _valueText;
        private float _shownReading;

        public void UpdateValues()
        {
            _shownReading = Reading;
            _valueText.text = _shownReading + " " + Unit;
        }

        public string GetTooltipText()
        {
            return SensorName + ": " + _shownReading + " " + Unit;
        }
    }
}
