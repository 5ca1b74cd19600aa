/*
 * Shows a short-lived violet fan of beams from each summoning site to one apex point 110 units
 * above the island origin. Show builds a root object holding one two-point LineRenderer per site
 * and a point light, and Update on that root grows, holds and shrinks the beam widths before
 * destroying the whole group after six seconds. All beams share one material, created on the first
 * Show call and kept after that.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace TheEndMod.Awakening
{
    /// <summary>Violet beams fan from the summoning sites up to one point high above the island.</summary>
    internal class SummonBeams : MonoBehaviour
    {
        /// <summary>
        /// Shared by every beam group; it is built lazily on the first Show.
        /// </summary>
        private static Material mat;
        private readonly List<LineRenderer> lines = new List<LineRenderer>();
        private float age;
        private Vector3 apex;

        public static void Show(EndAwakening aw)
        {
            if (!mat)
                mat = Assets.Lit("matSummonSky", PixelTextures.White, new Color(0.5f, 0.1f, 0.8f),
                                 0f, PixelTextures.White, new Color(0.6f, 0.15f, 1f), 2.2f);
            // The beams are children of this root, so destroying it in Update removes all of them
            // together.
            var root = new GameObject("SummonBeams"); var s = root.AddComponent<SummonBeams>();
            s.apex = EndIsland.Origin + Vector3.up * 110f;
            // Entries equal to Vector3.zero are skipped and get no beam.
            foreach (var p in aw.SitePositions.Where(p => p != Vector3.zero))
            {
                var go = new GameObject("Beam"); go.transform.SetParent(root.transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.material = mat; lr.positionCount = 2; lr.useWorldSpace = true;
                lr.SetPosition(0, p + Vector3.up * 3f); lr.SetPosition(1, s.apex);
                lr.startWidth = 1.2f; lr.endWidth = 0.4f;
                s.lines.Add(lr);
            }
            var light = root.AddComponent<Light>();
            // Beams use world space, so moving the root here only places the light at the apex.
            root.transform.position = s.apex;
            light.color = new Color(0.8f, 0.4f, 1f); light.range = 160f; light.intensity = 3f;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Ramps from 0 to 1 over the first half second, holds at 1 until 4.5 s, then falls to
            // 0 at 6 s; at age 5.25 the fade is (6 − 5.25) / 1.5 = 0.5.
            float fade = age < 0.5f ? age / 0.5f : Mathf.Clamp01((6f - age) / 1.5f);
            foreach (var lr in lines)
            {
                // A fast sine adds a ±0.15 flicker to the start width on top of the fade.
                lr.startWidth = 1.4f * fade + Mathf.Sin(age * 20f) * 0.15f;
                lr.endWidth = 0.5f * fade;
            }
            if (age > 6f) Destroy(gameObject);
        }
    }
}
