using UnityEngine;

namespace YggdrasilNetwork.Models
{
    /// <summary>
    /// Terminal model: a stone slab on a wooden and stone base, with a beveled top, a
    /// metal frame and columns and rows of small blue runes on the front and back, plus a
    /// framed panel of two larger runes in the middle.
    /// </summary>
    internal static class TerminalModel
    {
        /// <summary>
        /// Submesh indices. They must match the order of the material array passed to Replace.
        /// </summary>
        private const int Stone = 0;
        private const int Metal = 1;
        private const int Rune = 2;
        private const int Wood = 3;
        private const int BaseStone = 4;

        // Slab of the terminal.
        private const float SlabBottom = 0.3f;
        private const float SlabTop = 1.45f;
        private const float SlabHalfW = 0.44f;
        private const float SlabHalfT = 0.11f;

        /// <summary>Puts the model of the terminal on the piece, or leaves the original one if the materials can't be created.</summary>
        public static bool Apply(GameObject prefab)
        {
            Material stone = ModelKit.Lit("ygg_terminal_stone", ModelKit.StoneTexture("ygg_stone_light",
                new Color(0.24f, 0.25f, 0.27f), new Color(0.48f, 0.49f, 0.52f), 41), Color.white);
            // Each texture has its own name because the cache is keyed by name. ygg_metal_black is
            // requested with the same arguments as in the pillar, so both models share one
            // texture.
            Material baseStone = ModelKit.Lit("ygg_terminal_base", ModelKit.StoneTexture("ygg_stone_gray", new Color(0.16f, 0.17f, 0.19f), new Color(0.36f, 0.37f, 0.4f), 31), Color.white);
            Material metal = ModelKit.Lit("ygg_terminal_metal",
                ModelKit.MetalTexture("ygg_metal_black", new Color(0.035f, 0.032f, 0.04f), new Color(0.12f, 0.11f, 0.135f), 23), Color.white);
            Material wood = ModelKit.Lit("ygg_terminal_wood", ModelKit.WoodTexture("ygg_wood",
                new Color(0.2f, 0.12f, 0.07f), new Color(0.4f, 0.26f, 0.15f), 53), Color.white);
            // The rune material is not checked: its fallback fails only when Lit fails, which this
            // check already rules out.
            if (!stone || !metal || !wood || !baseStone)
            {
                YggdrasilPlugin.Log.LogWarning("Terminal: sin materiales del juego, se deja el modelo original.");
                return false;
            }

            // Brightened by 1.1. The boxes that follow put the base from 0 to 0.3 over the 1.25 by
            // 0.62 wood footprint, and the slab from 0.3 to 1.62, the bevel top, 0.88 wide.
            Material rune = ModelKit.Glow("ygg_terminal_rune", ModelKit.GlowBlue * 1.1f);

            // Colliders: base and slab.
            ModelKit.Replace(prefab, BuildMesh(), new[] { stone, metal, rune, wood, baseStone }, new[]
            {
                new BoxSpec(new Vector3(0f, 0.15f, 0f), new Vector3(1.25f, SlabBottom, 0.62f)),
                new BoxSpec(new Vector3(0f, 0.96f, 0f), new Vector3(0.88f, 1.32f, 0.28f)),
            });
            return true;
        }

        /// <summary>Distance of the front and back faces from the center: the slab has straight sides.</summary>
        private static float Front(float y)
        {
            // Matches the slab box, 0.22 deep, and is the same at every height.
            return SlabHalfT;
        }

        /// <summary>
        /// Stone block between two heights whose half-widths (x) and half-depths (z) go
        /// from the bottom values to the top values.
        /// </summary>
        private static void Bevel(MeshBuilder mb, float y0, float y1, float hx0, float hx1, float hz0, float hz1)
        {
            // Corner index bits: 1 selects +x, 2 selects +z and 4 selects the top. This is the
            // order Hexa receives.
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                bool top = (i & 4) != 0;
                float hx = top ? hx1 : hx0;
                float hz = top ? hz1 : hz0;
                corners[i] = new Vector3((i & 1) != 0 ? hx : -hx, top ? y1 : y0, (i & 2) != 0 ? hz : -hz);
            }
            mb.Hexa(Stone, corners);
        }

        private static Mesh BuildMesh()
        {
            MeshBuilder mb = new MeshBuilder(5);

            // Two runners along x, 0 to 0.07 high, at z = ±0.17.
            mb.Box(Wood, new Vector3(0f, 0.035f, 0.17f), new Vector3(1.25f, 0.07f, 0.22f));
            mb.Box(Wood, new Vector3(0f, 0.035f, -0.17f), new Vector3(1.25f, 0.07f, 0.22f));
            // Cross pieces on top of the runners, 0.07 to 0.13 high, at x = ±0.45.
            mb.Box(Wood, new Vector3(0.45f, 0.1f, 0f), new Vector3(0.16f, 0.06f, 0.62f));
            mb.Box(Wood, new Vector3(-0.45f, 0.1f, 0f), new Vector3(0.16f, 0.06f, 0.62f));
            // Stone base from 0.1 to 0.3, ending at SlabBottom.
            mb.Box(BaseStone, new Vector3(0f, 0.2f, 0f), new Vector3(1.04f, 0.2f, 0.48f));
            mb.Box(Metal, new Vector3(0.4f, 0.22f, 0f), new Vector3(0.06f, 0.22f, 0.52f));
            mb.Box(Metal, new Vector3(-0.4f, 0.22f, 0f), new Vector3(0.06f, 0.22f, 0.52f));
            // Slab from 0.3 to 1.45 (0.875 ± 0.575), i.e. SlabBottom to SlabTop. It is 0.88 by
            // 0.22, twice SlabHalfW and SlabHalfT.
            mb.Box(Stone, new Vector3(0f, 0.875f, 0f), new Vector3(0.88f, 1.15f, 0.22f));
            // Two bevels narrow the top: width 0.88 to 0.68 up to 1.55, then to 0.36 at 1.62.
            Bevel(mb, SlabTop, 1.55f, SlabHalfW, 0.34f, SlabHalfT, SlabHalfT);
            Bevel(mb, 1.55f, 1.62f, 0.34f, 0.18f, SlabHalfT, 0.1f);
            // Front and back: metal frame, two columns and two rows of small runes, and a
            // framed panel with two larger runes in the middle.
            foreach (Vector3 n in new[] { Vector3.forward, Vector3.back })
            {
                // On the back face the tangent is +x, so u still runs to the viewer's right and
                // both faces look alike from outside.
                ModelKit.Frame(mb, Metal, n, Front, 0.37f, 0.4f, 1.37f, 0.035f, 0.022f);
                int row = 0;
                // Float loop: y takes 0.52 + 0.105k for k = 0..6, seven rows up to 1.15. The next
                // value, 1.255, exceeds the limit.
                for (float y = 0.52f; y <= 1.25f; y += 0.105f)
                {
                    // Columns sit at u = ±0.3. Scale 0.22 makes each small rune about 0.066 high,
                    // and the right column starts two glyphs later.
                    ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[row % ModelKit.Glyphs.Length],
                        n, Front, -0.3f, y, 0.22f, 0.012f, 0.012f);
                    ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[(row + 2) % ModelKit.Glyphs.Length],
                        n, Front, 0.3f, y, 0.22f, 0.012f, 0.012f);
                    row++;
                }
                for (int i = -2; i <= 2; i++)
                {
                    // Adding 4 and 5 keeps the index non-negative down to i = -2, since % of a
                    // negative number is negative in C#.
                    ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[(i + 4) % ModelKit.Glyphs.Length],
                        n, Front, i * 0.105f, 1.29f, 0.22f, 0.012f, 0.012f);
                    ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[(i + 5) % ModelKit.Glyphs.Length],
                        n, Front, i * 0.105f, 0.48f, 0.22f, 0.012f, 0.012f);
                }
                // This inner frame uses the rune material so it glows. It spans 0.66 to 1.14
                // around the large runes, which reach about 0.81 to 0.99 at scale 0.62.
                ModelKit.Frame(mb, Rune, n, Front, 0.17f, 0.66f, 1.14f, 0.016f, 0.012f);
                ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[2], n, Front, -0.075f, 0.9f, 0.62f, 0.022f, 0.018f);
                ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[3], n, Front, 0.075f, 0.9f, 0.62f, 0.022f, 0.018f);
            }
            return mb.Build("YggdrasilTerminal");
        }
    }
}
