/*
 * Stress-tests RPC delivery. After the user confirms in a popup, a coroutine sends totalMessages
 * numbered RPCs to every client, one every intervalSeconds. Each client records the indexes it
 * receives, grouped by sender actor, and logs any gaps every 100 distinct messages and once when
 * the final index arrives. The sending client also logs a summary for every actor when it
 * finishes. The received records and the completion flags are shared by the RPC handler and the
 * reporting code, and they are cleared by StopSending or by starting again after a full run.
 */
using System.Collections;
using System.Collections.Generic;
using Common.CVI;
using Photon.Pun;
using Photon.Realtime;
using Pelberia.Modules.PopupSystem;
using UnityEngine;
using BelvoTo.Utilities;

// ReSharper disable once CheckNamespace

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// Stress-tests RPC delivery by sending numbered messages and reporting missing ones
    /// </summary>
    public class PhotonDebuggingHelper : MonoBehaviourPunCallbacks
    {
        [Header("Sending Settings")]
        [SerializeField] private int totalMessages = 10000;
        /// <summary>
        /// Each wait lasts at least one frame, so 10000 messages at 0.1 s each take at least 1000
        /// seconds.
        /// </summary>
        [SerializeField] private float intervalSeconds = 0.1f;
        
        /// <summary>
        /// Incremented before each send, so the first index sent is 1; it equals totalMessages
        /// after a full run.
        /// </summary>
        private int _currentIndex = 0;
        
        private bool _isSending = false;
        private Coroutine _sendRoutine;
        
        /// <summary>
        /// The key is the sender's actor number, and the value is the set of distinct message
        /// indexes received from that sender.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _received = new ();
        /// <summary>
        /// Marks the senders whose final index has arrived, so the final check runs once for each
        /// sender.
        /// </summary>
        private readonly Dictionary<int, bool> _completed   = new ();


        /// <summary>
        /// Nothing is sent from here directly; sending starts or stops only when the user presses
        /// Yes in the popup.
        /// </summary>
        public void StartSendingRPC()
        {
            if (!PhotonNetwork.IsConnected)
            {
                MonoSingleton<PopupManager>.Instance.CallFadePopup(new PopupSettings()
                {
                    Message = "Photon not connected. Cannot start Photon debugging",
                    MessageType = PopupManager.MessageType.Warning
                });
                return;
            }
            
            if (_isSending)
            {
                // Yes cancels only this device's coroutine and clears only its records, so every
                // device has to cancel separately.
                MonoSingleton<PopupManager>.Instance.CallRequestPopup(new RequestPopupSettings()
                {
                    Header = "Photon debug running",
                    Message = $"Do you want to cancel debug session?{System.Environment.NewLine}You can start it again after you cancelled on all devices" ,
                    MessageType = PopupManager.MessageType.Info,
                    Buttons = new List<PopupButton>(1)
                    {
                        new PopupButton("No", ()=>
                        {
                            // Do nothing
                        }, StylableButton.ColorTheme.Secondary),
                        new PopupButton("Yes", StopSending, style: StylableButton.ColorTheme.Primary)
                    }
                });
                return;
            }
            
            MonoSingleton<PopupManager>.Instance.CallRequestPopup(new RequestPopupSettings()
            {
                Header = "Photon debug",
                Message = $"Start photon debug?",
                MessageType = PopupManager.MessageType.Info,
                Buttons = new List<PopupButton>(1)
                {
                    new PopupButton("No", ()=>
                    {
                        // Do nothing
                    },StylableButton.ColorTheme.Secondary),
                    new PopupButton("Yes", StartSending, style: StylableButton.ColorTheme.Primary)
                }
            });
        }

        private void StartSending()
        {
            Debug.Log("[PhotonDebug] Starting message stress test...");
            // A run that finished keeps its last index and records until the next one, which starts
            // from empty.
            if (_currentIndex == totalMessages)
                ResetState();
            _isSending = true;
            _sendRoutine = StartCoroutine(SendMessagesCoroutine());
        }

        private void StopSending()
        {
            _isSending = false;
            if (_sendRoutine != null)
                StopCoroutine(_sendRoutine);
            
            Debug.Log("[PhotonDebug] Stopped sending messages");
            
            // This also clears the records received from other senders on this client.
            ResetState();
        }

        private void ResetState()
        {
            _currentIndex = 0;
            
            _received.Clear();
            _completed.Clear();
        }

        private IEnumerator SendMessagesCoroutine()
        {
            Debug.Log($"[PhotonDebug] Sending messages from player {PhotonNetwork.LocalPlayer.ActorNumber}");

            while (_currentIndex < totalMessages)
            {
                _currentIndex++;

                // ACTUAL RPC BEING TESTED
                photonView.RPC(nameof(RPC_StressMessage), RpcTarget.All,
                    PhotonNetwork.LocalPlayer.ActorNumber, _currentIndex);

                // At index 300 out of 10000 the log shows 300/10000 with 9700 left, because it
                // only logs on multiples of 100.
                int remaining = totalMessages - _currentIndex;
                if (_currentIndex % 100 == 0)
                {
                    Debug.Log($"[PhotonDebug] Sending… {_currentIndex}/{totalMessages} ({remaining} left)");
                }
                yield return new WaitForSeconds(intervalSeconds);
            }

            Debug.Log("[PhotonDebug] Finished sending all messages.");

            // RpcTarget.All also runs the RPC on the sender, so the summary includes the local
            // player's own messages.
            Debug.LogError("[PhotonDebug] Final summary — checking all received actors:");
            foreach (var kv in _received)
            {
                int actor = kv.Key;
                PrintMissingSoFar(actor);
            }

            Debug.LogError("[PhotonDebug] Summary complete.");
            
            // Clearing the handle stops a later StopSending from stopping a coroutine that has
            // already finished.
            _isSending = false;
            _sendRoutine = null;
        }


        /// <summary>
        /// RPC that counts incoming messages and prints missing indexes
        /// every 100 messages and when the final message arrives.
        /// </summary>
        [PunRPC]
        private void RPC_StressMessage(int senderActor, int messageIndex)
        {
            // Ensure dictionaries exist
            if (!_received.ContainsKey(senderActor))
                _received[senderActor] = new HashSet<int>();

            var set = _received[senderActor];
            // A duplicate index does not change the set, so Count is the number of distinct
            // messages.
            set.Add(messageIndex);

            // Counts distinct messages rather than index values, so gaps move this report later;
            // with one index lost, it fires when index 101 arrives.
            if (set.Count % 100 == 0)
            {
                PrintMissingSoFar(senderActor);
            }
            
            // Trigger for the last message of the final batch
            if (messageIndex == totalMessages && !_completed.ContainsKey(senderActor))
            {
                // If the final index never arrives, this final check does not run for that sender.
                _completed[senderActor] = true;
                
                Debug.Log($"[PhotonDebug] Received FINAL message from Player {senderActor}. Final check:");
                PrintMissingSoFar(senderActor);
            }
        }

        private void PrintMissingSoFar(int actor)
        {
            // Returns without logging for an actor that has sent nothing.
            if (!_received.TryGetValue(actor, out var set))
                return;

            // Determine the highest message index currently known
            int maxIndex = 0;
            foreach (var i in set)
                if (i > maxIndex) maxIndex = i;

            // Build list but only for indexes <= maxIndex (already seen range)
            var missing = new List<int>();
            // Checks only up to the highest index seen, so {1,2,4,5} gives a maximum of 5 and
            // missing [3]; losses after the highest index do not show.
            for (int i = 1; i <= maxIndex; i++)
                if (!set.Contains(i)) missing.Add(i);

            if (missing.Count == 0)
            {
                // For the set {1,2,3} this logs 0 missing with 3 received out of 3.
                Debug.LogError($"[PhotonDebug] Player {actor}: 0 missing so far (received {set.Count}/{maxIndex})");
            }
            else
            {
                Debug.LogError($"[PhotonDebug] Player {actor}: Missing {missing.Count} so far → {string.Join(", ", missing)}");
            }
        }

        /// <summary>
        /// Joins and departures are only logged; they leave the received records unchanged.
        /// </summary>
        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            Debug.Log($"[PhotonDebug] Player left: {otherPlayer.ActorNumber}");
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            Debug.Log($"[PhotonDebug] Player joined: {newPlayer.ActorNumber}");
        }
    }
}
