/*
 * Checks the drawing indicator, a line drawn from the pen tip to the controller as a scaled object
 * with an inner child, under Unity's loop. Indicator places the controller, adds the component to
 * the tip and calls Init with the two materials and a width of 0.005. Each test finds the line by
 * its object name, so only one indicator may exist per test.
 */
using System.Linq;
using BelvoTo.DrawingSynchronization;
using UnityEngine;
using Xunit;

namespace Pelberia.Tests {
    public class DrawingIndicatorTests : Scene {
        readonly Transform _tip = new GameObject("Pen Tip").transform;
        readonly Transform _controller = new GameObject("Controller").transform;
        /// <summary>
        /// The inner material is opaque and the outer one has 0.4 alpha; both start in render queue
        /// 3000.
        /// </summary>
        readonly Material _inner = Material("Inner", 1f);
        readonly Material _outer = Material("Outer", 0.4f);

        static Material Material(string name, float alpha) {
            var material = new Material(Shader.Find("Unlit")) { name = name, renderQueue = 3000 };
            material.SetColor("_BaseColor", new Color(1, 1, 1, alpha));
            return material;
        }

        PelberiaDrawingIndicator Indicator(Vector3 controller) {
            _controller.position = controller;
            var indicator = _tip.gameObject.AddComponent<PelberiaDrawingIndicator>();
            indicator.Init(_tip, _controller, _inner, _outer, 0.005f);
            return indicator;
        }

        [Fact]
        public void LateUpdate_LaysTheLineBetweenTipAndController() {
            Indicator(new Vector3(0, 0.2f, 0.2f));
            var line = GameObject.Find("PelberiaDrawingIndicator");
            var inner = line.transform.Cast<Transform>().Single();
            _tip.position = new Vector3(0.3f, 0.4f, 0);
            _controller.position = Vector3.zero;
            UnityHost.Frame();

            // Tip (0.3, 0.4, 0) and controller at the origin give the midpoint (0.15, 0.2, 0), the
            // unit direction (0.6, 0.8, 0) as up, and length 0.5 as the y scale with the width
            // 0.005 on x and z.
            Near(new Vector3(0.15f, 0.2f, 0), line.transform.position);
            Near(new Vector3(0.6f, 0.8f, 0), line.transform.up);
            Near(new Vector3(0.005f, 0.5f, 0.005f), line.transform.localScale);
            // The inner child's x and z scale depend on the line length; at length 0.7 below it is
            // full size.
            Near(new Vector3(1 - 0.25f / 0.3f, 1, 1 - 0.25f / 0.3f), inner.localScale);
            Assert.Null(line.GetComponent<Collider>());
            Assert.Null(inner.GetComponent<Collider>());
            // The line's own material instance is queued 10 above 3000, while the shared outer
            // material stays at 3000.
            Assert.Equal(3010, line.GetComponent<Renderer>().material.renderQueue);
            Assert.Equal(3000, _outer.renderQueue);
            // The inner child uses the shared inner material itself, not an instance.
            Assert.Same(_inner, inner.GetComponent<Renderer>().material);

            _tip.position = new Vector3(0, 0.7f, 0);
            UnityHost.Frame();
            Near(new Vector3(0, 1, 0), inner.localScale);
        }

        [Fact]
        public void Colour_KeepsTheMaterialsAlphaUnlessTracing() {
            var indicator = Indicator(Vector3.one);
            var material = GameObject.Find("PelberiaDrawingIndicator").GetComponent<Renderer>().material;
            // SetColor takes the colour's RGB but keeps the material's alpha 0.4 until tracing is
            // on, when the given 0.9 applies; the shared outer material is not recoloured, so its
            // green stays 1.
            indicator.SetColor(new Color(1, 0, 0, 0.9f));
            Assert.Equal(0.4f, material.GetColor("_BaseColor").a);
            indicator.SetTracing(true);
            Assert.Equal(0.9f, material.GetColor("_BaseColor").a);
            Assert.Equal(1f, material.GetColor("_BaseColor").r);
            Assert.Equal(1f, _outer.GetColor("_BaseColor").g);
        }

        [Fact]
        public void DisablingHidesTheLine_AndDestroyingRemovesItAndItsMaterial() {
            var indicator = Indicator(Vector3.one);
            var line = GameObject.Find("PelberiaDrawingIndicator");
            var material = line.GetComponent<Renderer>().material;
            // Disabling and enabling the component hides and shows the line object.
            indicator.enabled = false;
            Assert.False(line.activeSelf);
            indicator.enabled = true;
            Assert.True(line.activeSelf);

            // Destroying the component destroys the line and its material instance by the next
            // frame and logs the destruction.
            Object.Destroy(indicator);
            UnityHost.Frame();
            Assert.True(line == null);
            Assert.True(material == null);
            Assert.Contains("PelberiaDrawingIndicator Destroy this", Log.ToString());
        }
    }
}
