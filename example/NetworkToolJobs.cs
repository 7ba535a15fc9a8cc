/*
 * Exercises tool components that work with Photon: a laser pointer's beam, reticle and colours, a
 * hand-held tool that spawns a networked prefab, and the bounds of a GameObjectBounds under a
 * scaled and rotated parent. NtCube makes named primitive cubes for pointer parts and hit targets,
 * and NtJoin connects and joins a room. Each job prints the transforms, materials, ownership or
 * bounds that result, and the laser and tool jobs also remove an owner to show whether networked
 * objects are cleaned up.
 */
using System;
using System.Linq;
using BelvoTo.Pelberia.Shared.Tools;
using Photon.Pun;
using UnityEngine;

static partial class Program {
    static Transform NtCube(string name, Transform parent, int layer = 0) {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.layer = layer;
        // worldPositionStays false keeps the cube at the parent's origin.
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    static void NtJoin() {
        PhotonNetwork.ConnectUsingSettings();
        PhotonNetwork.JoinOrCreateRoom("Lab", new(), null);
    }

    static void LaserPointer(string[] args) {
        var pointer = new GameObject("Laser");
        // Inactive until the serialized fields are set, so the visuals start with them.
        pointer.SetActive(false);
        pointer.transform.position = V(args[0]);
        var view = pointer.AddComponent<PhotonView>();
        var laser = pointer.AddComponent<LaserPointerVisuals>();
        // Tip, beam and model are children of the pointer; the reticle sits at the root.
        Transform tip = NtCube("Tip", pointer.transform), beam = NtCube("Beam", tip.parent), reticle = NtCube("Reticle", null), model = NtCube("Model", tip.parent);
        tip.localPosition = new Vector3(0, 0, 0.1f);
        int layer = LayerMask.NameToLayer("Drawing");
        // The mask holds only the Drawing layer.
        UnityHost.Serialize(laser, ("_layerMask", (LayerMask)(1 << layer)), ("_reticleSize", 0.2f), ("_pointerOrigin", tip),
            ("_graphicChild", beam), ("_reticle", reticle), ("_ownerColor", new Color(0, 0.5f, 1, 0.6f)),
            ("_additionalMaterial", new Material(Shader.Find("")) { name = "Outline" }), ("_laserPointerModel", model.gameObject));
        pointer.SetActive(true);
        if (args[1] != "none") {
            // A Unity cube is 1 unit long, so its centre at distance+0.5 ahead of the tip puts its
            // near face at the given distance: args[1]=2 gives a face 2 units past the tip.
            NtCube("", null, layer).position = tip.position + new Vector3(0, 0, F(args[1]) + 0.5f);
        }
        laser.SetBeamActive(!args.Contains("off"));
        if (Option(args, "color") is string c) {
            var v = V(c);
            laser.SetBeamColor(new Color(v.x, v.y, v.z));
        }
        if (args.Contains("extra")) {
            laser.ActivateAdditionalMaterial();
        }
        UnityHost.Frame();
        // Renderer.material returns a per-renderer instance, so the colours read are the ones
        // applied to these renderers.
        Material b = beam.GetComponent<Renderer>().material, r = reticle.GetComponent<Renderer>().material;
        Console.WriteLine($"{laser.GetBeamStateDouple()}, beam {OnOff(beam.gameObject)} at {beam.localPosition} scale {beam.localScale}\n" +
            $"reticle {OnOff(reticle.gameObject)} at {reticle.position} facing {reticle.forward} scale {reticle.localScale}\n" +
            $"colour {b.color} {b.GetColor("_BaseColor")} {r.color}, model {string.Join(' ', model.GetComponent<Renderer>().sharedMaterials.Select(m => m.name))}");
        // With orphan, Ann takes the pointer's view and then leaves; the output shows whether the
        // pointer was destroyed.
        if (args.Contains("orphan")) {
            NtJoin();
            PhotonHost.SetOwner(PhotonHost.AddPlayer("Ann"), view);
            UnityHost.Frame();
            PhotonHost.RemovePlayer(view.Owner);
            UnityHost.Frame();
            Console.WriteLine($"owner left, master {PhotonNetwork.IsMasterClient}: destroyed {pointer == null}");
        }
    }

    static void NetworkedTool(string[] args) {
        // The inactive Pen object is registered in the pool's cache under the name the wrapper's
        // _networkPrefab gives.
        var prefab = PhotonNetwork.PrefabPool.ResourceCache["Pen"] = new GameObject("Pen");
        prefab.SetActive(false);
        prefab.AddComponent<PhotonView>();
        var hand = new GameObject("").transform;
        var graphics = new GameObject("");
        var pen = UnityHost.LoadComponent<NetworkedToolWrapper>("Pen", hand, ("_networkPrefab", "Pen"), ("graphicsObject", graphics));
        pen.AddSpawnEventListener(t => Console.WriteLine($"spawned at {t.transform.position}"));
        pen.AddDespawnEventListener(t => Console.WriteLine("despawned"));
        Transform t = null;
        // "start" is prepended so the initial state is printed before any step.
        foreach (var step in args.Prepend("start")) {
            // "=0,0,0" defaults the vector: move=1,2,3 gives 1,2,3, and steps without a value give
            // zero.
            var v = V((step + "=0,0,0").Split('=')[1]);
            switch (step.Split('=')[0]) {
                case "join": NtJoin(); break;
                case "spawn": pen.Spawn(); break;
                case "despawn": pen.Despawn(); break;
                case "destroy": UnityEngine.Object.Destroy(pen.gameObject); break;
                // lose destroys the instance found after the previous step.
                case "lose": UnityEngine.Object.Destroy(t.gameObject); break;
                case "takeover": PhotonHost.SetOwner(PhotonHost.AddPlayer("Ann"), t.GetComponent<PhotonView>()); break;
                case "move": hand.position = v; break;
                case "scale": hand.localScale = v; break;
            }
            UnityHost.Run(0.1f);
            // Instantiated copies get "(Clone)" appended, so the spawned tool is looked up by that
            // name after every step.
            t = GameObject.Find("Pen(Clone)")?.transform;
            Console.WriteLine($"{step}: graphics {OnOff(graphics)}, tool " + (t == null ? "none" :
                $"at {t.position} scale {t.localScale} owner #{t.GetComponent<PhotonView>().OwnerActorNr}"));
        }
    }

    static void ObjectBounds(string[] args) {
        var parent = new GameObject("").transform;
        // Arguments are bounds centre, bounds size, parent scale and an optional parent rotation
        // in Euler angles.
        parent.localScale = V(args[2]);
        parent.rotation = Quaternion.Euler(args.Length > 3 ? V(args[3]) : Vector3.zero);
        var box = UnityHost.LoadComponent<GameObjectBounds>("Box", parent, ("_localBounds", new Bounds(V(args[0]), V(args[1])))).bounds;
        Console.WriteLine($"center {box.center}, size {box.size}");
    }
}
