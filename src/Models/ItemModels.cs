using System;
using System.Collections.Generic;
using UnityEngine;

namespace YggdrasilNetwork.Models
{
    // Modelos de ítems armados con las primitivas de `ModelKit` (Lit, Glow, StoneTexture), en la misma paleta que el resto.
    //
    //   • Cristal de acceso: una gema azul de cuatro puntas con la runa Raido blanca a ambos lados.
    //   • Cetro de las Profundidades: una gema de piedra oscura de siete puntas con la runa violeta a ambos lados.
    //   • Cristal del velo: tres agujas de cristal morado, una grande y dos pequeñas inclinadas.
    internal static class ItemModels
    {
        // La runa Raido: pares de puntos, cada par un trazo.
        private static readonly Vector2[] Raido =
        {
            ModelKit.V(-0.07f, -0.15f), ModelKit.V(-0.07f, 0.15f),                                                 // R1
            ModelKit.V(-0.07f, 0.15f), ModelKit.V(0.07f, 0.07f), ModelKit.V(0.07f, 0.07f), ModelKit.V(-0.07f, 0f), // R2
            ModelKit.V(-0.07f, 0f), ModelKit.V(0.08f, -0.15f),                                                     // R2 → R3
        };

        // Cristal de acceso: gema azul y runa blanca.
        private static readonly Color AccessGem = new(0.45f, 0.75f, 1f);       // sobre ModelKit.GlowBlue
        private static readonly Color AccessRuneLine = new(0.85f, 0.95f, 1f);

        // Runa del cetro: violeta.
        private static readonly Color VoidGlow = new(0.62f, 0.25f, 0.95f);

        // Cristal del velo: morado.
        private static readonly Color CrystalColor = new(0.62f, 0.3f, 0.92f);

        // ── Cristal de acceso ───────────────────────────────────────────────────────────────────────────────────────────
        public static void AccessRune(GameObject prefab)
        {
            Safe(nameof(AccessRune), () => BuildAccessRune(prefab));
        }

        private static void BuildAccessRune(GameObject prefab)
        {
            MeshBuilder mb = new(2) { Shade = true };
            // Rombo de cuatro puntas, sin irregularidad.
            Gem(mb, 0, Outline(4, 0.3f, 0.5f, 0f, 0), thickness: 0.11f, tableScale: 0.6f);

            // La runa va sin sombreado, en el segundo submesh.
            mb.Shade = false;
            // faceDist 0.115 is just past the gem's tip at 0.11. The scepter below uses 0.135
            // against 0.13 in the same way.
            RuneBothSides(mb, 1, faceDist: 0.115f, scale: 0.95f, width: 0.03f);

            // The materials are in submesh order: 0 for the gem and 1 for the rune.
            Apply(prefab, mb.Build("YggdrasilAccessRune"), new[]
            {
                ModelKit.Glow("ygg_item_gem_blue", AccessGem * 1.1f),
                ModelKit.Glow("ygg_item_rune_white", AccessRuneLine * 1.4f),
            }, ModelKit.GlowBlue);
        }

        // ── Cetro de las Profundidades: gema de piedra oscura ───────────────────────────────────────────────────────────
        public static void VoidRune(GameObject prefab)
        {
            Safe(nameof(VoidRune), () => BuildVoidRune(prefab));
        }

        private static void BuildVoidRune(GameObject prefab)
        {
            Material stone = ModelKit.Lit("ygg_item_void_stone",
                ModelKit.StoneTexture("ygg_stone_dark", new Color(0.075f, 0.07f, 0.09f), new Color(0.205f, 0.19f, 0.235f), 11), Color.white);
            // Unity's null check on the material. If it returns here, nothing on the prefab has
            // been touched yet.
            if (!stone) return;

            // Gema irregular de siete puntas.
            MeshBuilder mb = new(2);
            Gem(mb, 0, Outline(7, 0.3f, 0.5f, 0.22f, 7), thickness: 0.13f, tableScale: 0.62f);

            // Runa violeta al frente y atrás.
            RuneBothSides(mb, 1, faceDist: 0.135f, scale: 0.9f, width: 0.03f);

            Apply(prefab, mb.Build("YggdrasilVoidRune"),
                new[] { stone, ModelKit.Glow("ygg_item_rune_void", VoidGlow * 1.4f) },
                ModelKit.GlowPurple);
        }

        // ── Cristal del velo: tres agujas de cristal ───────────────────────────────────────────────────────────────────
        public static void VoidCrystal(GameObject prefab)
        {
            Safe(nameof(VoidCrystal), () => BuildVoidCrystal(prefab));
        }

        private static void BuildVoidCrystal(GameObject prefab)
        {
            MeshBuilder mb = new(1) { Shade = true };

            // La aguja central y dos menores, inclinadas a los lados.
            Spire(mb, 0, Vector3.zero, Quaternion.identity, 0.2f, -0.3f, 0.2f, 0.48f, -0.46f, 6);
            // Rotating −32° about z tips this spire toward +x, away from the central spire. The
            // one below tips toward −x with +28°.
            Spire(mb, 0, new Vector3(0.18f, -0.18f, 0.04f), Quaternion.Euler(0f, 0f, -32f), 0.09f, -0.1f, 0.08f, 0.22f, -0.16f, 6);
            Spire(mb, 0, new Vector3(-0.15f, -0.22f, -0.05f), Quaternion.Euler(10f, 0f, 28f), 0.07f, -0.08f, 0.06f, 0.16f, -0.12f, 5);

            Apply(prefab, mb.Build("YggdrasilVoidCrystal"),
                new[] { ModelKit.Glow("ygg_item_crystal", CrystalColor * 1.1f) },
                ModelKit.GlowPurple);
        }

        // ── Bancos ─────────────────────────────────────────────────────────────────────────────────────────────────────
        private static void Safe(string what, Action build)
        {
            // Any exception from a build is logged as a warning with only its message and does not
            // reach the caller.
            try
            {
                build();
            }
            catch (Exception e)
            {
                YggdrasilPlugin.Log.LogWarning($"Modelo de {what}: no se pudo armar, queda el original. {e.Message}");
            }
        }

        // Contorno: `points` puntos sobre una elipse de semiejes halfW × halfH, empezando arriba; cada distancia se escala por
        // 1 − jitter·(0…1), siempre hacia adentro.
        private static Vector3[] Outline(int points, float halfW, float halfH, float jitter, int seed)
        {
            // A fixed seed gives the same outline every time the model is built.
            System.Random rnd = new(seed);
            Vector3[] o = new Vector3[points];
            for (int i = 0; i < points; i++)
            {
                // Points start at π/2, so the first one is at the top and the rest go
                // counter-clockwise. With 4 points this gives top, left, bottom, right.
                float a = Mathf.PI * 0.5f + 2f * Mathf.PI * i / points;
                // NextDouble is in [0, 1), so k lies in (1 − jitter, 1]. With jitter 0.22, each
                // point sits between 78 % and 100 % of the ellipse.
                float k = 1f - (float)rnd.NextDouble() * jitter;
                o[i] = new Vector3(Mathf.Cos(a) * halfW * k, Mathf.Sin(a) * halfH * k, 0f);
            }
            return o;
        }

        // Gema tallada: el contorno como cintura, una tabla achicada (tableScale) a cada lado a distancia `thickness`, y cada
        // tabla cerrada hacia su punta central.
        private static void Gem(MeshBuilder mb, int sub, Vector3[] outline, float thickness, float tableScale)
        {
            int count = outline.Length;

            // Las dos tablas, atrás y adelante.
            Vector3[] back = new Vector3[count], front = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                back[i] = outline[i] * tableScale + Vector3.forward * thickness;
                front[i] = outline[i] * tableScale - Vector3.forward * thickness;
            }

            // Los lados, de la cintura a cada tabla.
            Vector3 center = Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                int j = (i + 1) % count;
                // Orientation uses the origin as the center, so the outline must surround the
                // origin.
                mb.Quad(sub, outline[i], outline[j], back[j], back[i], center);
                mb.Quad(sub, outline[i], outline[j], front[j], front[i], center);
            }

            // Las tablas, en triángulos hacia la punta de cada lado.
            Vector3 tipBack = Vector3.forward * thickness, tipFront = -tipBack;
            for (int i = 0; i < count; i++)
            {
                int j = (i + 1) % count;
                mb.Tri(sub, back[i], back[j], tipBack, center);
                mb.Tri(sub, front[i], front[j], tipFront, center);
            }
        }

        // Una aguja de `sides` lados: radio rBottom en yBottom, radio rTop en el hombro (al 28 % de la distancia entre yTip y
        // yBottom, medido desde yTip), punta arriba en yTip y punta abajo en yBottomTip; colocada en `pos` con `rot`.
        private static void Spire(MeshBuilder mb, int sub, Vector3 pos, Quaternion rot,
            float rBottom, float yBottom, float rTop, float yTip, float yBottomTip, int sides)
        {
            Vector3[] b = new Vector3[sides], t = new Vector3[sides];
            // For the central spire, this is 0.48 − 0.78 · 0.28 ≈ 0.26.
            float yTop = yTip - (yTip - yBottom) * 0.28f;   // el hombro
            for (int i = 0; i < sides; i++)
            {
                float a = 2f * Mathf.PI * i / sides;
                Vector3 d = new(Mathf.Cos(a), 0f, Mathf.Sin(a));
                b[i] = pos + rot * (d * rBottom + Vector3.up * yBottom);
                t[i] = pos + rot * (d * rTop + Vector3.up * yTop);
            }
            Vector3 topTip = pos + rot * (Vector3.up * yTip), bottomTip = pos + rot * (Vector3.up * yBottomTip);
            // The midpoint between the two tips lies inside the spire and orients every face
            // outward.
            Vector3 center = pos + rot * (Vector3.up * ((yTip + yBottomTip) * 0.5f));
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                mb.Quad(sub, b[i], b[j], t[j], t[i], center);      // el cuerpo
                mb.Tri(sub, t[i], t[j], topTip, center);           // la punta de arriba
                mb.Tri(sub, b[i], b[j], bottomTip, center);        // la punta de abajo
            }
        }

        // La runa al frente y atrás, a `faceDist` del centro, con un relieve de 0.02.
        private static void RuneBothSides(MeshBuilder mb, int sub, float faceDist, float scale, float width)
        {
            foreach (Vector3 n in new[] { Vector3.forward, Vector3.back })
                ModelKit.Strokes(mb, sub, Raido, n, _ => faceDist, 0f, 0f, scale, width, 0.02f);
        }

        // Se vuelca a la escala del prefab original: sus renderers se ocultan, sus luces toman `lightColor` (intensidad hasta 1)
        // y el modelo nuevo queda como hijo, centrado y escalado a lo que medía el original.
        private static void Apply(GameObject prefab, Mesh mesh, Material[] materials, Color lightColor)
        {
            Transform t = prefab.transform;
            bool measured = false;
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            // The original is measured before the holder is added, so the new mesh never counts
            // toward the size it is scaled to. Inactive children are included.
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh) continue;
                Bounds b = mf.sharedMesh.bounds;
                // This maps each child mesh's local space into the prefab root's space, so meshes
                // under scaled or offset children are measured where they actually sit.
                Matrix4x4 m = t.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The three bits of i choose the sign on each axis, giving the eight corners
                    // of the bounds.
                    Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) > 0 ? 1 : -1, (i & 2) > 0 ? 1 : -1, (i & 4) > 0 ? 1 : -1));
                    Vector3 q = m.MultiplyPoint3x4(p);
                    lo = Vector3.Min(lo, q);
                    hi = Vector3.Max(hi, q);
                }
                measured = true;
            }
            Vector3 c = measured ? (lo + hi) * 0.5f : Vector3.zero;
            // With no mesh to measure, the model is placed at the root and sized to 0.3.
            float size = measured ? Mathf.Max(hi.x - lo.x, Mathf.Max(hi.y - lo.y, hi.z - lo.z)) : 0.3f;

            // Renderers are hidden before the new child is created, so the new model's own
            // renderer is not switched off with the original ones.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            foreach (Light lt in prefab.GetComponentsInChildren<Light>(true))
            {
                lt.color = lightColor;
                // Brighter lights are capped at 1 and dimmer ones keep their intensity.
                lt.intensity = Mathf.Min(lt.intensity, 1f);
            }

            mesh.RecalculateBounds();
            Vector3 meshSize = mesh.bounds.size;
            float meshMax = Mathf.Max(meshSize.x, Mathf.Max(meshSize.y, meshSize.z));
            GameObject holder = ModelKit.Child(t, "YggdrasilModel", prefab.layer, mesh, materials);
            holder.transform.localPosition = c;
            // This scales the new mesh's largest side to the original's largest side. For example,
            // an original of 0.6 and a mesh of 1.0 give a scale of 0.6. The 0.01 floor prevents
            // division by zero for a flat or empty mesh.
            holder.transform.localScale = Vector3.one * (size / Mathf.Max(0.01f, meshMax));
        }
    }

    // Generador de mallas: caras de doble lado, normales planas por cara, UV planares escaladas por `UvScale`, un submesh por
    // material y, con `Shade`, un sombreado por caras en el color de los vértices.
    internal class MeshBuilder
    {
        private readonly List<Vector3> _v = new(), _n = new();
        private readonly List<Vector2> _u = new();
        private readonly List<Color>   _c = new();   // color de vértice: gris del sombreado o blanco
        private readonly List<int>[]   _subs;
        public float UvScale = 0.5f;
        public bool  Shade;                          // sombrear las caras según su orientación

        private static readonly Vector3 ShadeLight = new Vector3(0.45f, 0.8f, 0.4f).normalized;

        public MeshBuilder(int submeshes)
        {
            // The submesh count is fixed here, and a sub index outside 0…submeshes − 1 throws.
            _subs = new List<int>[submeshes];
            for (int i = 0; i < submeshes; i++) _subs[i] = new List<int>();
        }

        public void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 solidCenter)
        {
            // La normal apunta hacia afuera del centro del sólido; si no, se invierte el orden.
            Vector3 n = Vector3.Cross(b - a, c - a);
            // If a, b and c are collinear, the cross product is near zero, so c and d give the
            // normal instead.
            if (n.sqrMagnitude < 1e-12f) n = Vector3.Cross(c - a, d - a);
            // This flips the face so its normal points away from the solid's center. Swapping b
            // and d reverses the winding while keeping the four corners in order around the quad.
            if (Vector3.Dot(n, (a + b + c + d) * 0.25f - solidCenter) < 0f)
            {
                (b, d) = (d, b);
                n = -n;
            }
            n.Normalize();
            // All corners share origin a and edge b − a, so the whole face gets one continuous
            // planar UV mapping.
            int start = Add(a, n, a, b - a);
            Add(b, n, a, b - a);
            Add(c, n, a, b - a);
            Add(d, n, a, b - a);
            _subs[sub].Add(start); _subs[sub].Add(start + 1); _subs[sub].Add(start + 2);
            _subs[sub].Add(start); _subs[sub].Add(start + 2); _subs[sub].Add(start + 3);
            // Each face is written a second time with reversed winding so it shows from both
            // sides. The two copies share vertices and so share one normal.
            _subs[sub].Add(start); _subs[sub].Add(start + 2); _subs[sub].Add(start + 1);
            _subs[sub].Add(start); _subs[sub].Add(start + 3); _subs[sub].Add(start + 2);
        }

        public void Tri(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 solidCenter)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(n, (a + b + c) / 3f - solidCenter) < 0f)
            {
                (b, c) = (c, b);
                n = -n;
            }
            n.Normalize();
            int start = Add(a, n, a, b - a);
            Add(b, n, a, b - a);
            Add(c, n, a, b - a);
            _subs[sub].Add(start); _subs[sub].Add(start + 1); _subs[sub].Add(start + 2);
            _subs[sub].Add(start); _subs[sub].Add(start + 2); _subs[sub].Add(start + 1);
        }

        // Un hexaedro de 8 esquinas (c[i] con el bit del cubo: 1 = +x, 2 = +y, 4 = +z): sus seis caras.
        public void Hexa(int sub, Vector3[] c)
        {
            Vector3 center = Vector3.zero;
            foreach (Vector3 p in c) center += p;
            center /= 8f;
            for (int axis = 0; axis < 3; axis++)
            {
                int u = (axis + 1) % 3, v = (axis + 2) % 3;
                for (int hi = 0; hi < 2; hi++)
                {
                    // Bit `axis` picks the side of the face and bits u and v walk its corners. For
                    // axis 0 this is c[hi | x << 1 | y << 2].
                    Vector3 P(int x, int y) => c[(hi << axis) | (x << u) | (y << v)];
                    Quad(sub, P(0, 0), P(1, 0), P(1, 1), P(0, 1), center);
                }
            }
        }

        // Un tronco de pirámide cuadrada de y0 a y1, con semilado half0 abajo y half1 arriba, desplazado `offset`.
        public void Frustum(int sub, float y0, float y1, float half0, float half1, Vector3 offset = default)
        {
            Vector3[] v = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                float x = (i & 1) > 0 ? 1f : -1f, z = (i & 2) > 0 ? 1f : -1f;
                bool top = (i & 4) > 0;
                float half = top ? half1 : half0;
                v[i] = offset + new Vector3(x * half, top ? y1 : y0, z * half);
            }
            Hexa(sub, v);
        }

        // Una caja alineada a los ejes, de centro `center` y tamaño `size`.
        public void Box(int sub, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Vector3[] v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = center + new Vector3((i & 1) > 0 ? h.x : -h.x, (i & 4) > 0 ? h.y : -h.y, (i & 2) > 0 ? h.z : -h.z);
            Hexa(sub, v);
        }

        // Una bipirámide: anillo de `sides` lados de radio `radius`, girado `rotationDeg`, con punta `up` arriba y `down` abajo.
        public void Crystal(int sub, Vector3 center, float radius, float up, float down, int sides, float rotationDeg)
        {
            Vector3[] ring = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                // rotationDeg is in degrees and is converted together with the ring angle.
                float a = (rotationDeg + 360f * i / sides) * Mathf.Deg2Rad;
                ring[i] = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
            }
            Vector3 apex = center + Vector3.up * up, cusp = center - Vector3.up * down;
            for (int i = 0; i < sides; i++)
            {
                Tri(sub, ring[i], ring[(i + 1) % sides], apex, center);
                Tri(sub, ring[i], ring[(i + 1) % sides], cusp, center);
            }
        }

        // Una pirámide de base cuadrilátera y su tapa.
        public void Pyramid(int sub, Vector3[] baseQuad, Vector3 tip)
        {
            Vector3 center = (baseQuad[0] + baseQuad[1] + baseQuad[2] + baseQuad[3]) * 0.25f;
            // Punto interior, a un cuarto del camino de la base a la punta, para orientar las caras.
            Vector3 belly = center + (tip - center) * 0.25f;
            for (int i = 0; i < 4; i++)
                Tri(sub, baseQuad[i], baseQuad[(i + 1) % 4], tip, belly);
            Quad(sub, baseQuad[0], baseQuad[1], baseQuad[2], baseQuad[3], belly);
        }

        // Una púa: pirámide de base cuadrada de semilado `half` en `origin`, con la punta a `length` en la dirección `dir`.
        public void Spike(int sub, Vector3 origin, Vector3 dir, float length, float half)
        {
            dir.Normalize();
            // The helper axis switches when dir is nearly vertical, so the cross product never
            // collapses to zero.
            Vector3 side1 = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 side2 = Vector3.Cross(dir, side1).normalized;
            Vector3[] ring = { origin + (side1 + side2) * half, origin + (-side1 + side2) * half, origin + (-side1 - side2) * half, origin + (side1 - side2) * half };
            Pyramid(sub, ring, origin + dir * length);
        }

        // Una barra de p1 a p2, alargada media anchura en cada extremo, de ancho `width` y espesor `depth` a lo largo de `normal`.
        public void Bar(int sub, Vector3 p1, Vector3 p2, Vector3 normal, float width, float depth)
        {
            Vector3 toward = (p2 - p1).normalized;
            // Both ends are extended by half the width, so bars that share an endpoint overlap at
            // the joint.
            p1 -= toward * (width * 0.5f);
            p2 += toward * (width * 0.5f);
            Vector3 side = Vector3.Cross(toward, normal).normalized * (width * 0.5f);
            Vector3 up = normal.normalized * (depth * 0.5f);
            Vector3[] ring = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                Vector3 o = (i & 4) > 0 ? p2 : p1;
                ring[i] = o + ((i & 1) > 0 ? side : -side) + ((i & 2) > 0 ? up : -up);
            }
            Hexa(sub, ring);
        }

        // Agrega un vértice con su normal, UV planar sobre la cara (ejes: la arista `edge` y su perpendicular) más un
        // desplazamiento según `origin`, y el color del sombreado.
        private int Add(Vector3 p, Vector3 n, Vector3 origin, Vector3 edge)
        {
            int i = _v.Count;
            // A zero-length edge falls back to the x axis, so normalizing never divides by zero.
            Vector3 u = edge.sqrMagnitude > 1e-12f ? edge.normalized : Vector3.right;
            Vector3 v = Vector3.Cross(n, u);
            Vector3 dr = p - origin;
            // The offset is taken from the face origin, so neighbouring faces don't all start
            // their texture at UV 0.
            Vector2 tile = new Vector2(origin.x + origin.z, origin.y) * UvScale;
            _v.Add(p); _n.Add(n); _u.Add(new Vector2(Vector3.Dot(dr, u), Vector3.Dot(dr, v)) * UvScale + tile);
            if (Shade)
            {
                // The shade ranges from 0.55, for faces edge-on to the light, up to 1. The
                // absolute value gives both sides of a face the same shade.
                float shade = 0.55f + 0.45f * Mathf.Abs(Vector3.Dot(n, ShadeLight));
                _c.Add(new Color(shade, shade, shade, 1f));
            }
            else _c.Add(Color.white);
            return i;
        }

        public Mesh Build(string name)
        {
            Mesh mesh = new() { name = name };
            mesh.SetVertices(_v); mesh.SetNormals(_n); mesh.SetUVs(0, _u); mesh.SetColors(_c);
            // The submesh count must be set before triangles are assigned to each index.
            mesh.subMeshCount = _subs.Length;
            for (int s = 0; s < _subs.Length; s++) mesh.SetTriangles(_subs[s], s);
            mesh.RecalculateBounds();
            // Tangents are computed from the normals and UVs, so these must already be set.
            mesh.RecalculateTangents();
            return mesh;
        }
    }

    internal class BoxSpec
    {
        public Vector3 Center, Size;
        public BoxSpec(Vector3 center, Vector3 size) { Center = center; Size = size; }
    }
}
