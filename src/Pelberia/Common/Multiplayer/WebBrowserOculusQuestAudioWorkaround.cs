using System;
using UnityEngine;
using Vuplex.WebView;

namespace Pelberia.Common.Multiplayer
{
    class WebBrowserOculusQuestAudioWorkaround : MonoBehaviour
    {
        /// <summary>
        /// The web view is kept in a field so the instance stays referenced for the component's
        /// lifetime.
        /// </summary>
        IWebView _offScreenWebView;

        async void Start()
        {
            // Enable web camera & microphone. It will be triggered from the 
            // off-screen live WebView instance when it accesses the camera/mic.
            try
            {
                // Camera and microphone access is enabled before any web view is created, so the
                // off-screen instance can use them.
                Web.SetCameraAndMicrophoneEnabled(true);
            }
            catch (Exception e)
            {
                Debug.LogError("Could not enable camera in web browser: " + e);
            }
            
            // This off-screen webview just wont be displayed or instantiated
            _offScreenWebView = Web.CreateWebView();

            // Must initialize webview once
            await _offScreenWebView.Init(100, 100);

            Debug.Log("Started Oculus Audio Workaround Browser");
        }

        void OnDestroy()
        {
            _offScreenWebView?.Dispose();
        }
    }
}
