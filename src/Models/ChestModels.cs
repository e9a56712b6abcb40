/*
 * Adds extra geometry to chest prefabs. Linked and Abyssal each run Build through Safe, which
 * measures the prefab from its solid colliders, gathers plates and rune strokes into one
 * four-submesh MeshBuilder and attaches the result as a child named YggdrasilDecor. The submesh
 * constants index the material array that Build passes in the same order. All positions are in the
 * prefab root's local space, so the decor follows the chest's transform. The abyssal variant also
 * adds a stone ring, spikes and a spinning rune crown, and enlarges the root. The linked variant
 * adds circuit-like traces and a floating crystal.
 */
using System;
using UnityEngine;

namespace YggdrasilNetwork.Models
{
    /// <summary>
    /// Decoración de los cofres.
    /// </summary>
    internal static class ChestModels
    {
        /// <summary>
        /// Submesh indices for the shared MeshBuilder. They must match the order of the material
        /// array given to ModelKit.Child at the end of Build: body, rune, dark, stone.
        /// </summary>
        private const int Metal = 0, Rune = 1, Black = 2, Stone = 3;

        // Cofre vinculado.
        public static void Linked(GameObject prefab)
        {
            Safe("cofre vinculado", () => Build(prefab, ModelKit.GlowBlue, false));
        }

        // El abisal es visiblemente más grande y oscuro.
        public static void Abyssal(GameObject prefab)
        {
            Safe("cofre abisal", () => Build(prefab, ModelKit.GlowPurple, true));
        }

        /// <summary>
        /// Runs a build step and turns any exception into a logged warning with its message. The
        /// exception never reaches the caller, which gets no other sign that decoration failed.
        /// </summary>
        private static void Safe(string what, Action build)
        {
            try { build(); }
            catch (Exception e)
            {
                YggdrasilPlugin.Log.LogWarning("Modelo de " + what + ": no se pudo decorar. " + e.Message);
            }
        }

        // ---- construcción ----

        private static readonly Vector2[] Fehu =
        {
            ModelKit.V(-0.06f, -0.15f), ModelKit.V(-0.06f, 0.15f),
            ModelKit.V(-0.06f, 0.08f), ModelKit.V(0.08f, 0.15f),
            ModelKit.V(-0.06f, -0.02f), ModelKit.V(0.08f, 0.05f)
        };

        /// <summary>
        /// Only the body material is checked, and the chest is left untouched if it is missing. The
        /// plate is 42% of the chest height, clamped to 0.18..0.4, and sits 40% of the way up. For
        /// example, a 0.6 tall chest gets a 0.252 plate at min.y + 0.24, while a 1.2 tall chest
        /// clamps to 0.4.
        /// </summary>
        private static void Build(GameObject prefab, Color glow, bool abyssal)
        {
            Material body = ModelKit.Lit("ygg_chest_iron",
                ModelKit.MetalTexture("ygg_metal_iron",
                    new Color(0.22f, 0.22f, 0.24f), new Color(0.42f, 0.42f, 0.45f), 29), Color.white);
            if (!body) return;
            Material rune = ModelKit.Glow(abyssal ? "ygg_chest_rune_void" : "ygg_chest_rune_blue",
                glow * 1.3f);
            Material stone = ModelKit.Lit("ygg_chest_stone",
                ModelKit.StoneTexture("ygg_stone_dark",
                    new Color(0.075f, 0.07f, 0.09f), new Color(0.205f, 0.19f, 0.235f), 11),
                Color.white);
            Material dark = ModelKit.Lit("ygg_chest_black",
                ModelKit.MetalTexture("ygg_metal_black",
                    new Color(0.035f, 0.032f, 0.04f), new Color(0.12f, 0.11f, 0.135f), 23),
                Color.white);

            Vector3 min, max;
            if (!Bounds(prefab, out min, out max))
            {
                YggdrasilPlugin.Log.LogWarning("Cofre: no se pudo medir el modelo original.");
                return;
            }
            Vector3 size = max - min;
            Vector3 center = (min + max) * 0.5f;
            float plateY = min.y + size.y * 0.4f;
            float plate = Mathf.Clamp(size.y * 0.42f, 0.18f, 0.4f);

            // One submesh per material constant. Plate and both variant decor methods all write
            // into this single mesh.
            var mb = new MeshBuilder(4);

            // Runa en cada costado largo.
            int pick = abyssal ? Black : Metal;
            // Cross(forward, up) is -x, so u is negated to put the plate at center.x. On the back
            // face the side axis is +x, and faceDist is -min.z because the normal points toward
            // -z.
            Plate(mb, Vector3.forward, max.z, -center.x, plateY, plate, pick, abyssal);
            Plate(mb, Vector3.back, -min.z, center.x, plateY, plate, pick, abyssal);
            if (abyssal) AbyssalDecor(prefab, mb, min, max);
            else LinkedDecor(prefab, mb, min, max, plateY, plate);

            // Attached last, after AbyssalDecor may already have rescaled the root. As a child at
            // the local origin, the decor inherits that scale.
            ModelKit.Child(prefab.transform, "YggdrasilDecor", prefab.layer, mb.Build("YggdrasilChestDecor"),
                new[] { body, rune, dark, stone }).transform.localPosition = Vector3.zero;
        }

        // Placas en los costados cortos; un aro de piedra alrededor de la base
        // con runas pequeñas, púas en las esquinas y una corona de runas que
        // gira despacio sobre la tapa.
        private static void AbyssalDecor(GameObject prefab, MeshBuilder mb, Vector3 min, Vector3 max)
        {
            Vector3 size = max - min;
            Vector3 c = (min + max) * 0.5f;
            // Same formulas as in Build, so the end plates line up in height with the long-side
            // plates.
            float plateY = min.y + size.y * 0.4f;
            float plate = Mathf.Clamp(size.y * 0.42f, 0.18f, 0.4f);

            // End plates are 85% the size of the long-side ones. The sign of u follows Cross(n,
            // up), which is +z for right and -z for left.
            Plate(mb, Vector3.right, max.x, c.z, plateY, plate * 0.85f, Black, true);
            Plate(mb, Vector3.left, -min.x, -c.z, plateY, plate * 0.85f, Black, true);

            // aro de piedra alrededor de la base
            float x0 = min.x - 0.02f - 0.24f, x1 = max.x + 0.02f + 0.24f;
            // The ring bars are 0.24 deep and stand 0.02 off the body. x0..x1 and z0..z1 are the
            // ring's outer edges.
            float z0 = min.z - 0.02f - 0.24f, z1 = max.z + 0.02f + 0.24f;
            mb.Box(Stone, new Vector3(c.x, min.y + 0.10f, z1 - 0.12f), new Vector3(x1 - x0, 0.2f, 0.24f));
            mb.Box(Stone, new Vector3(c.x, min.y + 0.10f, z0 + 0.12f), new Vector3(x1 - x0, 0.2f, 0.24f));
            // Side bars are 0.48 shorter (two bar depths), so they fit between the front and back
            // bars without overlapping at the corners. Every bar is 0.2 high and rests on min.y.
            mb.Box(Stone, new Vector3(x1 - 0.12f, min.y + 0.10f, c.z), new Vector3(0.24f, 0.2f, z1 - z0 - 0.48f));
            mb.Box(Stone, new Vector3(x0 + 0.12f, min.y + 0.10f, c.z), new Vector3(0.24f, 0.2f, z1 - z0 - 0.48f));

            // runas pequeñas recorriendo la base
            var sides = new[]
            {
                new SkirtSide(Vector3.forward, z1, x1 - x0, -c.x),
                new SkirtSide(Vector3.back, -z0, x1 - x0, c.x),
                new SkirtSide(Vector3.right, x1, z1 - z0, c.z),
                new SkirtSide(Vector3.left, -x0, z1 - z0, -c.z)
            };
            // Counts across all four sides, so the glyph sequence continues around the ring
            // instead of restarting on each side.
            int glyph = 0;
            foreach (var s in sides)
            {
                float len = s.Length;
                // One glyph per 0.26 of length, with at least three. For example, a 1.52 side
                // gives floor(5.85) = 5 glyphs, each centered in a 0.304 slot.
                int count = Mathf.Max(3, Mathf.FloorToInt(len / 0.26f));
                for (int i = 0; i < count; i++)
                {
                    // Slot center measured from the side's middle, then shifted by Axis so the row
                    // is centered on the chest.
                    float along = -len * 0.5f + (i + 0.5f) * len / count + s.Axis;
                    float d = s.Dist;
                    ModelKit.Strokes(mb, Rune, ModelKit.Glyphs[glyph % ModelKit.Glyphs.Length],
                        s.N, _ => d, along, min.y + 0.10f, 0.42f, 0.014f, 0.010f);
                    glyph++;
                }
            }

            // púas en las cuatro esquinas
            float spike = Mathf.Max(0.9f, size.y * 1.15f);
            foreach (float cx in new[] { -1f, 1f })
                foreach (float cz in new[] { -1f, 1f })
                {
                    // Corner point is the middle of the ring bar's depth, 0.2 up at its top. Each
                    // corner gets three spikes: a tall one leaning outward, a shorter one pointing
                    // out diagonally, and a small one from the body corner at 30% of its height.
                    // The main length is at least 0.9, or 1.15 times the chest height.
                    Vector3 corner = new Vector3(cx > 0 ? x1 : x0, min.y + 0.2f, cz > 0 ? z1 : z0)
                                     - new Vector3(cx, 0, cz) * 0.24f * 0.5f;
                    mb.Spike(Black, corner - Vector3.up * 0.05f,
                             new Vector3(cx * 0.35f, 1f, cz * 0.35f), spike, 0.1f);
                    mb.Spike(Black, corner + Vector3.up * 0.02f,
                             new Vector3(cx, 0.25f, cz), spike * 0.42f, 0.06f);
                    Vector3 ground = new Vector3(cx > 0 ? max.x : min.x, min.y + size.y * 0.3f,
                                                 cz > 0 ? max.z : min.z);
                    mb.Spike(Black, ground - new Vector3(cx, 0, cz) * 0.04f,
                             new Vector3(cx, 0.35f, cz), spike * 0.3f, 0.05f);
                }

            // corona de runas sobre la tapa, separada y girando
            float radius = Mathf.Max(size.x, size.z) * 0.62f;
            // Separate one-submesh builder, because the crown becomes its own child object with
            // its own spin.
            var ring = new MeshBuilder(1);
            const int n = 10;
            for (int i = 0; i < n; i++)
            {
                // Ten glyphs at 36° steps on a circle whose radius is 0.62 times the larger of
                // width and depth, e.g. 0.62 for a chest 1.0 wide.
                float a = Mathf.PI * 2f * i / n;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                ModelKit.Strokes(ring, 0, ModelKit.Glyphs[i % ModelKit.Glyphs.Length], dir, _ => radius, 0f, 0f,
                    0.9f, 0.022f, 0.012f);
            }
            var aura = ModelKit.Child(prefab.transform, "YggdrasilRuneRing", prefab.layer, ring.Build("YggdrasilRuneRing"),
                new[] { ModelKit.Glow("ygg_chest_ring", ModelKit.GlowPurple * 1.1f) });
            // Centered over the lid, 0.45 above its top.
            aura.transform.localPosition = new Vector3(c.x, max.y + 0.45f, c.z);
            var spin = aura.AddComponent<FloatSpin>();
            spin.DegreesPerSecond = 14f;
            spin.BobHeight = 0.06f;
            spin.BobSpeed = 0.9f;

            // Sets the root scale to 1.15 rather than multiplying it. This runs after Bounds, so
            // every position computed here stays in unscaled local space and grows with the chest.
            prefab.transform.localScale = Vector3.one * 1.15f;
        }

        // Vinculado: las runas trazan trayectorias en los costados, y sobre la
        // tapa flota un cristal de enlace que gira. Costados largos: tramo
        // central, codos y remates.
        private static void LinkedDecor(GameObject prefab, MeshBuilder mb, Vector3 min, Vector3 max,
                                        float plateY, float plate)
        {
            Vector3 size = max - min;
            Vector3 c = (min + max) * 0.5f;
            // Same ratio as the plate width in Plate (0.78 of its height), so the traces start
            // just past the plate's edge.
            float w = plate * 0.78f;

            var faces = new[]
            {
                new SkirtSide(Vector3.forward, max.z, size.x, -c.x),
                new SkirtSide(Vector3.back, -min.z, size.x, c.x)
            };
            foreach (var face in faces)
            {
                float half = face.Length * 0.5f;
                float dist = face.Dist;
                foreach (float s in new[] { -1f, 1f })
                {
                    float x = s * (w * 0.5f + 0.03f);      // junto a la placa
                    float a = s * half * 0.55f;            // codo
                    float e = s * (half - 0.14f);          // remate
                    float yTop = plateY + size.y * 0.24f;
                    float yBase = min.y + size.y * 0.12f;
                    // Points are listed as endpoint pairs: a run from the plate to the end, a rise
                    // and a drop at the elbow, and a top stub to the end. For example, with half =
                    // 0.5 and s = 1, the elbow is at 0.275 and the end at 0.36.
                    Vector2[] segs =
                    {
                        ModelKit.V(x, plateY), ModelKit.V(e, plateY),                 // tramo
                        ModelKit.V(a, plateY), ModelKit.V(a, yTop),                   // subida
                        ModelKit.V(a, yTop), ModelKit.V(e, yTop),                     // remate
                        ModelKit.V(a, plateY), ModelKit.V(a, yBase)                   // bajada
                    };
                    // Lifted 0.008 off the face, so the strokes sit in front of the chest surface
                    // instead of in its plane.
                    Trace(mb, face, segs, dist + 0.008f, 0.014f);
                    // Nodes mark the run's end, the top stub's end, the drop's foot and the elbow
                    // junction.
                    foreach (var node in new[] { ModelKit.V(e, plateY), ModelKit.V(e, yTop),
                                                 ModelKit.V(a, yBase), ModelKit.V(a, plateY) })
                        Node(mb, face, node, dist + 0.008f, 0.050f);
                }
            }

            // costados cortos: una línea con tres nodos
            var ends = new[]
            {
                new SkirtSide(Vector3.right, max.x, size.z, c.z),
                new SkirtSide(Vector3.left, -min.x, size.z, -c.z)
            };
            foreach (var face in ends)
            {
                // The line stops 0.14 short of each edge, with nodes at both ends and in the
                // middle.
                float half = face.Length * 0.5f - 0.14f;
                Trace(mb, face, new[] { ModelKit.V(-half, plateY), ModelKit.V(half, plateY) },
                      face.Dist + 0.008f, 0.014f);
                foreach (float s in new[] { -half, 0f, half })
                    Node(mb, face, ModelKit.V(s, plateY), face.Dist + 0.008f, 0.050f);
            }

            // cristal de enlace
            var geo = new MeshBuilder(1) { Shade = true };
            geo.Crystal(0, Vector3.zero, 0.09f, 0.18f, 0.130f, 4, 45f);
            var crystal = ModelKit.Child(prefab.transform, "YggdrasilLinkCrystal", prefab.layer, geo.Build("YggdrasilLinkCrystal"),
                new[] { ModelKit.Glow("ygg_link_crystal", new Color(0.5f, 0.8f, 1f) * 1.2f) });
            // Floats 0.65 above the lid. BobSpeed is not set here, so FloatSpin keeps its own
            // value.
            crystal.transform.localPosition = new Vector3(c.x, max.y + 0.65f, c.z);
            var spin = crystal.AddComponent<FloatSpin>();
            spin.DegreesPerSecond = 35f;
            spin.BobHeight = 0.05f;
        }

        // Una cara lateral del baúl.
        private class SkirtSide
        {
            /// <summary>
            /// Outward normal of the face.
            /// </summary>
            public readonly Vector3 N;
            /// <summary>
            /// Distance of the face plane from the local origin along N. This is why the back and
            /// left faces pass negated min values.
            /// </summary>
            public readonly float Dist;
            public readonly float Length;
            /// <summary>
            /// Offset along the face's horizontal axis that moves a face-centered drawing onto the
            /// chest's center.
            /// </summary>
            public readonly float Axis;
            public SkirtSide(Vector3 n, float dist, float length, float axis)
            { N = n; Dist = dist; Length = length; Axis = axis; }
        }

        /// <summary>
        /// Moves a face-centered drawing onto the face by adding Axis to each x, then draws it with
        /// zero offset and scale 1.
        /// </summary>
        private static void Trace(MeshBuilder mb, SkirtSide face, Vector2[] segs,
                                  float dist, float width)
        {
            var shifted = new Vector2[segs.Length];
            for (int i = 0; i < segs.Length; i++)
                shifted[i] = new Vector2(segs[i].x + face.Axis, segs[i].y);
            ModelKit.Strokes(mb, Rune, shifted, face.N, _ => dist, 0f, 0f, 1f, width, 0.010f);
        }

        /// <summary>
        /// Draws a dot as one short stroke, 0.5·size tall and size wide. With the 0.05 size used
        /// here, that is 0.025 by 0.05.
        /// </summary>
        private static void Node(MeshBuilder mb, SkirtSide face, Vector2 p,
                                 float dist, float size)
        {
            var a = ModelKit.V(p.x + face.Axis, p.y - size * 0.25f);
            var b = ModelKit.V(p.x + face.Axis, p.y + size * 0.25f);
            ModelKit.Strokes(mb, Rune, new[] { a, b }, face.N, _ => dist, 0f, 0f, 1f, size, 0.016f);
        }

        // Placa sobre una cara, con marco opcional y la runa encima.
        private static void Plate(MeshBuilder mb, Vector3 n, float faceDist,
                                  float u, float y, float h,
                                  int sub = 0, bool border = false)
        {
            // Width is 0.78 of the height. The slab center stands 0.03 out from the face, and the
            // depth offsets of -0.03 and +0.012 put its back flush on the face and its front at
            // faceDist + 0.042, where the frame and glyph are drawn.
            float w = h * 0.78f;
            Vector3 s = Vector3.Cross(n, Vector3.up);
            Vector3 center = n * (faceDist + 0.03f) + s * u + Vector3.up * y;
            var corners = new Vector3[8];
            // Corner index bits: bit 0 picks left or right, bit 1 back or front, bit 2 bottom or
            // top.
            for (int i = 0; i < 8; i++)
            {
                corners[i] = center
                    + s * (((i & 1) != 0) ? w * 0.5f : -w * 0.5f)
                    + Vector3.up * (((i & 4) != 0) ? h * 0.5f : -h * 0.5f)
                    + n * (((i & 2) != 0) ? 0.012f : -0.03f);
            }
            mb.Hexa(sub, corners);
            if (border)
            {
                // Four side strokes at 84% of the plate's width and height.
                var frame = new[]
                {
                    ModelKit.V(-w * 0.42f, -h * 0.42f), ModelKit.V(-w * 0.42f, h * 0.42f),
                    ModelKit.V(w * 0.42f, -h * 0.42f), ModelKit.V(w * 0.42f, h * 0.42f),
                    ModelKit.V(-w * 0.42f, -h * 0.42f), ModelKit.V(w * 0.42f, -h * 0.42f),
                    ModelKit.V(-w * 0.42f, h * 0.42f), ModelKit.V(w * 0.42f, h * 0.42f)
                };
                ModelKit.Strokes(mb, Rune, frame, n, _ => faceDist + 0.042f, u, y, 1f, 0.012f, 0.008f);
            }
            // Glyph scale grows with the plate and is 0.75 at h = 0.30. The stroke width scales
            // with it and is 0.018 at that size.
            float glyphScale = h / 0.30f * 0.75f;
            ModelKit.Strokes(mb, Rune, Fehu, n, _ => faceDist + 0.042f, u, y,
                             glyphScale, 0.018f * glyphScale / 0.75f, 0.012f);
        }

        // ---- helpers ----

        private static bool Bounds(GameObject prefab, out Vector3 min, out Vector3 max)
        {
            // Starts at the infinities so the first corner sets both. If no collider qualifies,
            // the values stay infinite and false is returned.
            min = Vector3.positiveInfinity;
            max = Vector3.negativeInfinity;
            bool any = false;
            var t = prefab.transform;
            foreach (var col in prefab.GetComponentsInChildren<Collider>(true))
            {
                // Triggers are skipped. Only box colliders and mesh colliders that have a mesh
                // count; other collider shapes are ignored.
                if (col.isTrigger) continue;
                Bounds local;
                if (col is BoxCollider box) local = new Bounds(box.center, box.size);
                else if (col is MeshCollider mc && mc.sharedMesh) local = mc.sharedMesh.bounds;
                else continue;
                // Chains collider-to-world with world-to-root, so each corner lands in root-local
                // space, including child offsets, rotations and scales.
                var toRoot = t.worldToLocalMatrix * col.transform.localToWorldMatrix;
                // All eight corners are transformed, because a rotated box's extent cannot be
                // taken from its min and max alone.
                for (int i = 0; i < 8; i++)
                {
                    var p = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1,
                                    (i & 4) != 0 ? 1 : -1));
                    p = toRoot.MultiplyPoint3x4(p);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                any = true;
            }
            if (any) ModelKit.Diag(string.Format(
                "Cofre: medidas por colisión {0:F2}, desde {1:F2}", max - min, min));
            return any;
        }
    }
}
