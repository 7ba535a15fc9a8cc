using System;
using System.IO;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The engine stand-in holds one scene for the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelberia.Tests {
    /// <summary>A fresh scene and Photon cloud for each test, with the console captured.</summary>
    public abstract class Scene : IDisposable {
        readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();

        protected Scene() {
            UnityHost.Reset();
            PhotonHost.Reset();
            Console.SetOut(Log);
        }

        public virtual void Dispose() => Console.SetOut(_console);

        /// <summary>The program's start on the scene's root, as the example puts it there.</summary>
        protected static PelberiaAppStart StartApp(params (string field, object value)[] fields) =>
            UnityHost.LoadComponent<PelberiaAppStart>("App", null, fields);

        /// <summary>Signed in to the main menu, so the multiplayer manager connects; then in the room
        /// Host opened, with the players given.</summary>
        protected static Photon.Realtime.Player[] JoinRoom(params string[] players) {
            Program.MpLogIn();
            PhotonHost.OpenRoom("Room", 8, null, "Host");
            PhotonNetwork.JoinRoom("Room");
            UnityHost.Run(0.2f);
            return System.Array.ConvertAll(players, nick => PhotonHost.AddPlayer(nick));
        }

        protected static Transform MainCamera(Vector3 position) {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.transform.position = position;
            return camera.transform;
        }

        protected static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected.ToString("F4")}, got {actual.ToString("F4")}");
    }
}
