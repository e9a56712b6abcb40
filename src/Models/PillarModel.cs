using System.Collections.Generic;
using UnityEngine;

namespace YggdrasilNetwork.Models
{
    /// <summary>
    /// Dark matte stone pillar: a tapering shaft on a stepped plinth with a pyramid tip,
    /// metal bands and spikes, a metal frame and purple glowing glyphs on every face.
    /// </summary>
    internal static class PillarModel
    {
        /// <summary>
        /// Submesh indices. They must match the order of the material array passed to Replace.
        /// </summary>
        private const int Stone = 0;
        private const int Metal = 1;
        private const int Rune = 2;

        // Shaft: tapering square prism.
        private const float ShaftBottom = 0.42f;
        private const float ShaftTop = 2.6f;
        private const float ShaftHalfBottom = 0.3f;
        private const float ShaftHalfTop = 0.22f;
        private const float TipTop = 3.15f;

        /// <summary>Glow color of the pillar runes.</summary>
        public static Color RuneColor { get { return ModelKit.GlowPurple; } }

        /// <summary>Puts the pillar model on the piece, or leaves the original one if the materials can't be created.</summary>
        public static bool Apply(GameObject prefab)
        {
            Material stone = ModelKit.Lit("ygg_pillar_stone", ModelKit.StoneTexture("ygg_stone_dark",
                new Color(0.075f, 0.07f, 0.09f), new Color(0.205f, 0.19f, 0.235f), 11), Color.white);
            Material metal = ModelKit.Lit("ygg_pillar_metal",
                ModelKit.MetalTexture("ygg_metal_black", new Color(0.035f, 0.032f, 0.04f), new Color(0.12f, 0.11f, 0.135f), 23), Color.white);
            // The rune material is not checked: its fallback fails only when Lit fails, which this
            // check already rules out.
            if (!stone || !metal)
            {
                YggdrasilPlugin.Log.LogWarning("Pilar: sin materiales del juego, se deja el modelo original.");
                return false;
            }

            // Brightened by 1.5. Glow resets the alpha that this factor also scales.
            Material rune = ModelKit.Glow("ygg_pillar_rune", ModelKit.GlowPurple * 1.5f);

            // Boxes: the plinth spans heights 0 to 0.42 (0.21 ± 0.21) and is 1.1 wide. The shaft
            // spans 0.42 to 3.15 (1.785 ± 1.365), tip included, and is 0.6 wide, twice
            // ShaftHalfBottom.
            Mesh mesh = BuildMesh();
            // Colliders: plinth and shaft.
            ModelKit.Replace(prefab, mesh, new[] { stone, metal, rune }, new[]
            {
                new BoxSpec(new Vector3(0f, 0.21f, 0f), new Vector3(1.1f, ShaftBottom, 1.1f)),
                new BoxSpec(new Vector3(0f, 1.785f, 0f), new Vector3(0.6f, 2.73f, 0.6f)),
            });
            return true;
        }

        /// <summary>Half-width of the shaft at a height: narrower toward the top.</summary>
        private static float HalfAt(float y)
        {
            // InverseLerp clamps, so heights outside the shaft give the end widths; y = 1.51 gives
            // 0.26.
            return Mathf.Lerp(ShaftHalfBottom, ShaftHalfTop, Mathf.InverseLerp(ShaftBottom, ShaftTop, y));
        }

        private static Mesh BuildMesh()
        {
            MeshBuilder mb = new MeshBuilder(3);

            // Plinth in two steps, shaft, metal bands and pyramid tip.
            mb.Frustum(Stone, 0f, ShaftHalfTop, 0.55f, 0.52f);
            // The lower step ends at 0.22, the value of ShaftHalfTop. This upper step runs to 0.42
            // and narrows from 0.42 to 0.38, with ShaftBottom reused as a width.
            mb.Frustum(Stone, ShaftHalfTop, ShaftBottom, ShaftBottom, 0.38f);
            mb.Frustum(Stone, ShaftBottom, ShaftTop, ShaftHalfBottom, ShaftHalfTop);
            // The bands stand out from the shaft: 0.335 against about 0.30 at the foot, and 0.255
            // against about 0.223 near the top.
            mb.Frustum(Metal, 0.41f, 0.52f, 0.335f, 0.33f);
            mb.Frustum(Metal, 2.52f, 2.62f, 0.255f, 0.25f);
            // The pyramid base uses the shaft's top half-width so the tip sits flush on the shaft.
            float h = ShaftHalfTop;
            mb.Pyramid(Stone,
                new[] { new Vector3(h, ShaftTop, h), new Vector3(-h, ShaftTop, h), new Vector3(-h, ShaftTop, -h), new Vector3(h, ShaftTop, -h) },
                new Vector3(0f, TipTop, 0f));

            // Metal spikes on the corners at three heights, shorter toward the top.
            foreach (float y in new[] { 0.95f, 1.55f, 2.15f })
            {
                foreach (Vector3 edge in Corners())
                {
                    // Corner directions have ±1 components, so the base sits 75% of the way to the
                    // corner edge, inside the stone.
                    float halfAt = HalfAt(y) * 0.75f;
                    Vector3 outward = (edge + Vector3.up * 0.45f).normalized;
                    // With the 0.06 added below, spike width falls from 0.52 at 0.95 m to 0.38 at
                    // 2.15 m.
                    float width = Mathf.Lerp(0.46f, 0.32f, Mathf.InverseLerp(0.95f, 2.15f, y));
                    mb.Spike(Metal, new Vector3(edge.x * halfAt, y, edge.z * halfAt), outward, width + 0.06f, 0.055f);
                }
            }
            // Four spikes at the foot, one per corner.
            foreach (Vector3 edge in Corners())
            {
                Vector3 outward = (edge + Vector3.up * 0.15f).normalized;
                // Placed at ±0.5 on both axes and 0.12 high, on the lower step, whose half-width
                // is 0.55 to 0.52.
                mb.Spike(Metal, new Vector3(edge.x * 0.5f, 0.12f, edge.z * 0.5f), outward, 0.34f, 0.06f);
            }

            // On every face: glyphs at three heights, a chevron below the tip, a metal frame
            // around them and short marks on the plinth.
            for (int f = 0; f < ModelKit.Faces.Length; f++)
            {
                Vector3 n = ModelKit.Faces[f];
                float[] heights = { 1.05f, 1.55f, 2.05f };
                for (int i = 0; i < heights.Length; i++)
                {
                    // Index (f + i) % 4 shifts the glyphs per face: face 0 shows glyphs 0, 1, 2
                    // and face 1 shows 1, 2, 3.
                    ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[(f + i) % ModelKit.Glyphs.Length],
                        n, HalfAt, 0f, heights[i], 1f, 0.024f);
                }
                ModelKit.Strokes(mb, Rune, ModelKit.Chevron, n, HalfAt, 0f, 2.42f, 1f, 0.024f);
                // The frame, from 0.8 to 2.3, encloses the glyphs, which reach 0.9 to 2.2 at ±0.15
                // around their heights.
                ModelKit.Frame(mb, Metal, n, HalfAt, 0.155f, 0.8f, 2.3f, 0.028f);
                for (int i = -3; i <= 3; i++)
                {
                    // Seven marks at u = -0.3 to 0.3, 0.26 to 0.38 high, placed against the upper
                    // plinth step through PlinthAt.
                    ModelKit.Strokes(mb, Rune, new[] { ModelKit.V(0f, 0.26f), ModelKit.V(0f, 0.38f) },
                        n, PlinthAt, i * 0.1f, 0f, 1f, 0.022f, 0.016f);
                }
            }

            return mb.Build("YggdrasilPillar");
        }

        /// <summary>Half-width of the upper plinth step at a height.</summary>
        private static float PlinthAt(float y)
        {
            // Mathf.Lerp clamps t, so heights 0.22 to 0.42 map to widths 0.42 to 0.38; y = 0.26
            // gives 0.412.
            return Mathf.Lerp(ShaftBottom, 0.38f, (y - ShaftHalfTop) / 0.2f);
        }

        /// <summary>The four corner directions of the prism.</summary>
        private static IEnumerable<Vector3> Corners()
        {
            yield return new Vector3(1f, 0f, 1f);   // NE
            yield return new Vector3(-1f, 0f, 1f);  // NW
            yield return new Vector3(-1f, 0f, -1f); // SW
            yield return new Vector3(1f, 0f, -1f);  // SE
        }
    }
}
