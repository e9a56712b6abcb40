/*
 * Replaces the network core's model with a built stone pedestal. Apply makes the materials and has
 * BuildMesh produce a three-submesh mesh. It then swaps that mesh in with two box colliders
 * through ModelKit.Replace and adds a separate floating, spinning crystal child at CrystalPos. If
 * the stone or metal material cannot be made, nothing changes and Apply returns false.
 */
using UnityEngine;

namespace YggdrasilNetwork.Models
{
    /// <summary>
    /// Núcleo de la red, modelo propio.
    /// </summary>
    internal static class CoreModel
    {
        /// <summary>
        /// Submesh indices, in the same order as the stone, metal, rune material array in Apply.
        /// </summary>
        private const int Stone = 0, Metal = 1, Rune = 2;
        /// <summary>
        /// The pedestal spans y 0.30 to 1.30 and tapers from half-width 0.30 to 0.25. BuildMesh and
        /// HalfAt share these values.
        /// </summary>
        private const float PedBottom = 0.30f, PedTop = 1.30f;
        private const float PedHalfBottom = 0.30f, PedHalfTop = 0.25f;

        public static readonly Vector3 CrystalPos = new Vector3(0f, 1.88f, 0f);

        public static bool Apply(GameObject prefab)
        {
            Material stone = ModelKit.Lit("ygg_core_stone",
                ModelKit.StoneTexture("ygg_stone_gray", new Color(0.16f, 0.17f, 0.19f),
                    new Color(0.36f, 0.37f, 0.40f), 31), Color.white);
            Material metal = ModelKit.Lit("ygg_core_metal",
                ModelKit.MetalTexture("ygg_metal_black", new Color(0.035f, 0.032f, 0.04f),
                    new Color(0.12f, 0.11f, 0.135f), 23), Color.white);
            if (!stone || !metal)
            {
                YggdrasilPlugin.Log.LogWarning("Núcleo: sin materiales del juego, se deja el modelo original.");
                return false;
            }
            Material rune = ModelKit.Glow("ygg_core_rune", ModelKit.GlowBlue * 1.2f);
            Material crystalMat = ModelKit.Glow("ygg_core_crystal",
                new Color(0.50f, 0.80f, 1.00f) * 1.25f);

            var mesh = BuildMesh();
            // Colliders are the 1 by 0.3 base slab and a column from y 0.30 to 1.46, covering the
            // pedestal and its cap.
            var boxes = new[]
            {
                new BoxSpec(new Vector3(0f, 0.15f, 0f), new Vector3(1f, 0.3f, 1f)),
                new BoxSpec(new Vector3(0f, 0.88f, 0f), new Vector3(0.62f, 1.16f, 0.62f))
            };
            GameObject go = ModelKit.Replace(prefab, mesh, new[] { stone, metal, rune }, boxes);
            GameObject cry = ModelKit.Child(prefab.transform, "YggdrasilCrystal", go.layer,
                BuildCrystal(), new[] { crystalMat });
            // 1.88 is above the metal cap, which ends at 1.49.
            cry.transform.localPosition = CrystalPos;
            cry.AddComponent<FloatSpin>();
            return true;
        }

        // Semianchura de la sección en una altura dada.
        private static float HalfAt(float y)
        {
            // InverseLerp clamps, so heights outside the pedestal get its end widths. For example,
            // y 0.80 gives t = 0.5 and a half-width of 0.275.
            float t = Mathf.InverseLerp(PedBottom, PedTop, y);
            return Mathf.Lerp(PedHalfBottom, PedHalfTop, t);
        }

        private static Mesh BuildMesh()
        {
            var mb = new MeshBuilder(3);   // 0 = piedra, 1 = metal, 2 = runa

            // Base escalonada y pedestal.
            mb.Frustum(Stone, 0.00f, 0.18f, 0.50f, 0.47f);
            mb.Frustum(Stone, 0.18f, PedBottom, 0.40f, 0.37f);
            // Built from the same constants as HalfAt, so strokes placed with HalfAt sit on the
            // sloped faces.
            mb.Frustum(Stone, PedBottom, PedTop, PedHalfBottom, PedHalfTop);

            // Anillo de metal al pie del pedestal.
            mb.Frustum(Metal, 0.29f, 0.38f, 0.32f, 0.315f);

            // Remate sobre el pedestal.
            mb.Frustum(Stone, PedTop, 1.40f, 0.33f, 0.31f);
            mb.Frustum(Stone, 1.40f, 1.46f, 0.27f, 0.22f);
            mb.Frustum(Metal, 1.46f, 1.49f, 0.12f, 0.09f);

            // Dos runas en cada costado.
            for (int i = 0; i < ModelKit.Faces.Length; i++)
            {
                Vector3 n = ModelKit.Faces[i];
                // Two glyphs per face, side by side at ±0.095, with table indices two apart.
                ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[i % ModelKit.Glyphs.Length],
                    n, HalfAt, -0.095f, 0.86f, 0.8f, 0.024f, 0.018f);
                ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[(i + 2) % ModelKit.Glyphs.Length],
                    n, HalfAt, 0.095f, 0.86f, 0.8f, 0.024f, 0.018f);

                // El marco sigue a la sección.
                ModelKit.Frame(mb, Metal, n, HalfAt, 0.215f, 0.48f, 1.2f, 0.026f, 0.024f);

                // Línea dentada sobre las runas.
                ModelKit.Strokes(mb, Rune, ModelKit.Chevron,
                    n, HalfAt, 0f, 1.12f, 0.9f, 0.020f, 0.018f);
            }
            return mb.Build("YggdrasilCore");
        }

        private static Mesh BuildCrystal()
        {
            var mb = new MeshBuilder(1) { Shade = true };
            mb.Crystal(0, Vector3.zero, 0.16f, 0.32f, 0.240f, 4, 45f);
            return mb.Build("YggdrasilCoreCrystal");
        }
    }
}
