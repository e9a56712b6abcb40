using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace YggdrasilNetwork.Models
{
    /// <summary>
    /// Toolkit for the programmatic models of the Yggdrasil pieces. Only the mesh and
    /// collider of a prefab are replaced; the other components stay intact. Lit materials
    /// are copied from a vanilla building piece so the lighting behaves like the game's own
    /// pieces, and runes use an unlit material so they glow in the dark.
    /// </summary>
    internal static class ModelKit
    {
        /// <summary>Blue glow of the terminal runes.</summary>
        public static readonly Color GlowBlue = new Color(0.22f, 0.55f, 1f);
        /// <summary>Purple glow of the network runes.</summary>
        public static readonly Color GlowPurple = new Color(0.34f, 0.08f, 0.6f);

        // ------------------------------------------------------------------ setup
        private static Material _base;
        /// <summary>
        /// Set before the search runs, so a failed search is not repeated and BaseMaterial keeps
        /// returning null afterwards.
        /// </summary>
        private static bool _searched;
        /// <summary>
        /// Shared by every Matte call, so only the first material's zeroed properties are traced.
        /// </summary>
        private static bool _loggedProps;
        /// <summary>
        /// Keyed by texture name only: a later request with the same name returns the first
        /// texture, whatever size, colors or seed it passes.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        /// <summary>Debug trace, written only when debug logging is enabled.</summary>
        public static void Diag(string msg)
        {
            // DebugLog is null-checked so a trace issued before the setting exists is dropped
            // instead of throwing.
            if (YggdrasilPlugin.DebugLog != null && YggdrasilPlugin.DebugLog.Value)
            {
                YggdrasilPlugin.Log.LogInfo(msg);
            }
        }

        // ------------------------------------------------------------- replacement
        /// <summary>
        /// Replaces the vanilla mesh of a prefab: disables its renderers, removes its
        /// colliders and the child <c>snappoint</c> objects, and adds the new render model
        /// as a child object plus a child holding the new box colliders. Returns the model
        /// object.
        /// </summary>
        public static GameObject Replace(GameObject prefab, Mesh mesh, Material[] materials, IEnumerable<BoxSpec> boxes)
        {
            // Falls back to the prefab's own layer when it has no collider. Otherwise the last
            // collider's layer wins, so the new model and boxes collide like the old piece.
            int layer = prefab.layer;

            // Renderers are only disabled, inactive children included, so the components
            // themselves stay on the prefab.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
            {
                layer = c.gameObject.layer;
                // Removed at once rather than with Destroy, which would wait until the end of the
                // frame and leave the old colliders on anything instantiated meanwhile.
                Object.DestroyImmediate(c);
            }
            // The vanilla snap points don't fit the new model: they are removed.
            List<GameObject> extras = new List<GameObject>();
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                // The root is skipped even when tagged, since destroying it would destroy the
                // whole prefab.
                if (t != prefab.transform && t.CompareTag("snappoint"))
                {
                    extras.Add(t.gameObject);
                }
            }
            foreach (GameObject go in extras)
            {
                Object.DestroyImmediate(go);
            }

            GameObject model = Child(prefab.transform, "YggdrasilModel", layer, mesh, materials);

            // One child holds every box. An empty sequence leaves the piece with no collider at
            // all.
            GameObject col = new GameObject("YggdrasilCollider") { layer = layer };
            // Attached with an identity local transform, so BoxSpec centers and sizes are in the
            // prefab root's space.
            col.transform.SetParent(prefab.transform, false);
            foreach (BoxSpec b in boxes)
            {
                BoxCollider bc = col.AddComponent<BoxCollider>();
                bc.center = b.Center;
                bc.size = b.Size;
            }
            return model;
        }

        /// <summary>Creates a render model child of the prefab: mesh, materials, layer.</summary>
        public static GameObject Child(Transform parent, string name, int layer, Mesh mesh, Material[] materials)
        {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            // The mesh is assigned as shared, so every instance of the prefab uses the same mesh
            // object.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return go;
        }

        /// <summary>Self-contained light source (point light, no shadows) on a child object.</summary>
        public static void AddLight(GameObject go, Color color, float range, float intensity, Vector3 localPos)
        {
            GameObject lg = new GameObject("YggdrasilLight");
            lg.transform.SetParent(go.transform, false);
            lg.transform.localPosition = localPos;
            Light l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.intensity = intensity;
            // With shadows off the light only tints nearby surfaces.
            l.shadows = LightShadows.None;
        }

        // -------------------------------------------------------------- materials
        /// <summary>
        /// Material of a vanilla building piece, searched once among a few candidate
        /// prefabs: the base of the lit materials. Null if none is found.
        /// </summary>
        public static Material BaseMaterial()
        {
            if (_searched)
            {
                return _base;
            }
            _searched = true;
            // Order sets priority: the first matching material of the first prefab found is used.
            string[] candidates = { "stone_pillar", "stone_wall_1x1", "wood_pole2", "piece_chest_blackmetal" };
            foreach (string name in candidates)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (!prefab)
                {
                    continue;
                }
                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    foreach (Material m in mr.sharedMaterials)
                    {
                        if (!m || !m.shader)
                        {
                            continue;
                        }
                        string shader = m.shader.name;
                        // An exact Custom/Piece shader always qualifies. Other shaders with Piece
                        // in their name qualify only when the material name has no "snow".
                        bool pieceMaterial = shader == "Custom/Piece" ||
                                             (shader.Contains("Piece") && !m.name.ToLower().Contains("snow"));
                        if (pieceMaterial)
                        {
                            _base = m;
                            Diag("Modelos: material base de " + name + " (" + m.name + ", shader " + shader + ")");
                            return _base;
                        }
                    }
                }
            }
            YggdrasilPlugin.Log.LogWarning("Modelos: no se encontró un material de piezas del juego.");
            return null;
        }

        /// <summary>
        /// Material lit like a vanilla piece: a copy of the base material with the given
        /// texture and color, no normal map, no alpha test, no emission and every gloss
        /// parameter at zero.
        /// </summary>
        public static Material Lit(string name, Texture tex, Color color)
        {
            Material src = BaseMaterial();
            if (!src)
            {
                return null;
            }
            // Copied, so the vanilla material the game's pieces use is never modified.
            Material m = new Material(src) { name = name };
            // Each property is guarded because the base shader is whichever one matched, and it
            // may lack the property.
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex);
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", color);
            }
            if (m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", null);
            }
            if (m.HasProperty("_Cutoff"))
            {
                // Cutoff 0 together with the keyword turned off means no pixel is clipped.
                m.SetFloat("_Cutoff", 0f);
            }
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", Color.black);
            }
            // Runs last so the zeroing applies to the finished copy.
            Matte(m);
            return m;
        }

        /// <summary>
        /// Rune material: Sprites/Default, unlit, so the runes keep their full color in the
        /// dark. The color is made opaque. Falls back to a lit material when the shader is
        /// missing.
        /// </summary>
        public static Material Glow(string name, Color color)
        {
            Shader sh = Shader.Find("Sprites/Default");
            if (!sh)
            {
                YggdrasilPlugin.Log.LogWarning("Modelos: no está el shader Sprites/Default.");
                // Lit returns null only when no base material exists. Both Apply methods check
                // that before calling Glow.
                return Lit(name, Texture2D.whiteTexture, color);
            }
            Material m = new Material(sh) { name = name };
            // Multiplying a Color also scales its alpha. GlowPurple * 1.5 has alpha 1.5, so alpha
            // is reset to 1 for this blending shader.
            color.a = 1f;
            m.SetColor("_Color", color);
            // 3000 is the transparent queue, drawn after the opaque stone and metal.
            m.renderQueue = 3000;
            return m;
        }

        /// <summary>
        /// Sets to zero every float parameter of the shader whose name mentions gloss,
        /// smoothness, metal, specular, wetness or reflection, so the material stays matte.
        /// The zeroed parameters are traced once.
        /// </summary>
        private static void Matte(Material m)
        {
            Shader sh = m.shader;
            int n = sh.GetPropertyCount();
            List<string> zeroed = new List<string>();
            for (int i = 0; i < n; i++)
            {
                ShaderPropertyType t = sh.GetPropertyType(i);
                // Only Float and Range properties are touched; colors and textures keep their
                // values.
                if (t != ShaderPropertyType.Float && t != ShaderPropertyType.Range)
                {
                    continue;
                }
                string name = sh.GetPropertyName(i);
                string lower = name.ToLowerInvariant();
                // Substring match on the lower-case name: any numeric property containing one of
                // these words is zeroed, whatever it controls.
                if (lower.Contains("gloss") || lower.Contains("smooth") || lower.Contains("metal") ||
                    lower.Contains("spec") || lower.Contains("wet") || lower.Contains("reflect"))
                {
                    // The old value is recorded before it is overwritten, for the trace.
                    zeroed.Add(name + "=" + m.GetFloat(name).ToString("0.##"));
                    m.SetFloat(name, 0f);
                }
            }
            if (!_loggedProps)
            {
                _loggedProps = true;
                Diag("Modelos: propiedades puestas en 0 en " + sh.name + ": " + string.Join(", ", zeroed));
            }
        }

        /// <summary>
        /// Recolors the decorative metal of an object: every renderer gets copies of its
        /// materials with the <c>_MetalColor</c> property set to the given color. The color
        /// properties of each shader are traced once.
        /// </summary>
        public static void RecolorAccents(GameObject go, Color color)
        {
            // Scoped to one call: each shader and property pair is traced once per object.
            HashSet<string> seen = new HashSet<string>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i])
                    {
                        continue;
                    }
                    // Copied so materials shared with other objects keep their color. Every slot
                    // of every renderer gets its own copy.
                    Material m = new Material(mats[i]);
                    Shader sh = m.shader;
                    for (int p = 0; p < sh.GetPropertyCount(); p++)
                    {
                        if (sh.GetPropertyType(p) != ShaderPropertyType.Color)
                        {
                            continue;
                        }
                        string name = sh.GetPropertyName(p);
                        string lower = name.ToLowerInvariant();
                        if (seen.Add(sh.name + name))
                        {
                            Diag("Cofre: " + m.name + " " + name + " = " + m.GetColor(name));
                        }
                        // Only a property named _MetalColor, in any letter case, changes. Other
                        // shaders still get an untouched copy.
                        if (lower == "_metalcolor")
                        {
                            m.SetColor(name, color);
                        }
                    }
                    mats[i] = m;
                }
                // The sharedMaterials getter returns a copy of the array, so the edited array must
                // be assigned back.
                r.sharedMaterials = mats;
            }
        }

        // ----------------------------------------------------------------- noise
        /// <summary>Stone: mottled with dark cracks.</summary>
        public static Texture2D StoneTexture(string name, Color dark, Color light, int seed)
        {
            return Noise(name, 128, dark, light, 1f, 1f, 0.9f, seed);
        }

        /// <summary>Metal: fine, even mottling without cracks.</summary>
        public static Texture2D MetalTexture(string name, Color dark, Color light, int seed)
        {
            return Noise(name, 64, dark, light, 1f, 1f, 0f, seed);
        }

        /// <summary>Wood: grain stretched along one axis.</summary>
        public static Texture2D WoodTexture(string name, Color dark, Color light, int seed)
        {
            // The v frequencies are six times higher, e.g. 4 and 24 cycles for the first octave,
            // so features run long along u.
            return Noise(name, 128, dark, light, 1f, 6f, 0f, seed);
        }

        /// <summary>
        /// Seamless texture from three octaves of Perlin noise (<see cref="Tile"/>), cached
        /// by name. <paramref name="cracks"/> darkens thin ridges of an independent noise.
        /// </summary>
        private static Texture2D Noise(string name, int size, Color dark, Color light, float stretchU, float stretchV, float cracks, int seed)
        {
            Texture2D cached;
            if (Textures.TryGetValue(name, out cached))
            {
                return cached;
            }
            // Seeded, so the same seed always yields the same offsets and the same texture. The
            // offsets pick different regions of the noise field.
            System.Random rnd = new System.Random(seed);
            float ox = rnd.Next(0, 5000);
            float oy = rnd.Next(0, 5000);
            // Mipmapped. Apply(true) below regenerates the mip chain from the new pixels.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // u and v stay in [0, 1), so the last column is the neighbor of the first when
                    // the texture repeats.
                    float u = (float)x / size;
                    float v = (float)y / size;
                    // The weights add up to 1, so n stays in the 0..1 range of a single octave.
                    float n = Tile(u, v, 4f * stretchU, 4f * stretchV, ox, oy) * 0.55f
                            + Tile(u, v, 10f * stretchU, 10f * stretchV, ox + 300f, oy) * 0.3f
                            + Tile(u, v, 24f * stretchU, 24f * stretchV, ox, oy + 300f) * 0.15f;
                    // Contrast stretch: 0.25 and below give dark, 0.75 and above give light, and
                    // 0.5 stays 0.5.
                    n = Mathf.Clamp01((n - 0.25f) * 2f);
                    float crack = 0f;
                    if (cracks > 0f)
                    {
                        // ridge is 1 where the noise equals 0.5. Cracks start above 0.955, i.e.
                        // noise within about 0.0225 of 0.5, which gives thin lines.
                        float ridge = 1f - Mathf.Abs(Tile(u, v, 12f, 12f, ox + 900f, oy + 900f) * 2f - 1f);
                        crack = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.955f, 0.995f, ridge)) * cracks;
                    }
                    // Up to 45% darker at full crack strength. Stone's 0.9 gives at most 40.5%.
                    Color c = Color.Lerp(dark, light, n) * (1f - crack * 0.45f);
                    // The multiplication above scaled alpha too, so opacity is restored here.
                    c.a = 1f;
                    px[y * size + x] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply(true);
            Textures[name] = tex;
            return tex;
        }

        /// <summary>Seamless Perlin noise: the four wrapped samples blended by position.</summary>
        private static float Tile(float u, float v, float fu, float fv, float ox, float oy)
        {
            float P(float x, float y) { return Mathf.PerlinNoise(ox + x * fu, oy + y * fv); }
            float n00 = P(u, v);
            float n10 = P(u - 1f, v);
            float n01 = P(u, v - 1f);
            float n11 = P(u - 1f, v - 1f);
            // The blend reaches P(0, v) both at u = 0 and as u nears 1, and likewise in v. The
            // edges therefore match for any frequency, not only whole numbers.
            return Mathf.Lerp(Mathf.Lerp(n00, n10, u), Mathf.Lerp(n01, n11, u), v);
        }

        // ----------------------------------------------------------- glow glyphs
        /// <summary>
        /// Glow strokes over a face of a model. <paramref name="segs"/> come in pairs of 2D
        /// points (x along the face, y height), scaled by <paramref name="scale"/> around the
        /// center <paramref name="cu"/>/<paramref name="cy"/>; <paramref name="faceDist"/> gives
        /// the distance of the face from the axis at each height.
        /// </summary>
        public static void Strokes(MeshBuilder mb, int sub, Vector2[] segs, Vector3 n,
            System.Func<float, float> faceDist, float cu, float cy, float scale, float width, float depth = 0.018f)
        {
            // n must be horizontal: with n = up the tangent is zero and every stroke collapses.
            // For n = forward, tan is (-1, 0, 0), so u grows to the right of someone facing the
            // face.
            Vector3 tan = Vector3.Cross(n, Vector3.up);
            System.Func<Vector2, Vector3> position = delegate(Vector2 s)
            {
                float heightOnModel = cy + s.y * scale;
                // The face distance is sampled at each point's own height, so strokes follow a
                // tapering face. They sit half their depth plus 3 mm beyond it.
                return n * (faceDist(heightOnModel) + depth * 0.5f + 0.003f)
                     + tan * (cu + s.x * scale) + Vector3.up * heightOnModel;
            };
            // Points are read in pairs; an odd last point is ignored.
            for (int i = 0; i + 1 < segs.Length; i += 2)
            {
                mb.Bar(sub, position(segs[i]), position(segs[i + 1]), n, width, depth);
            }
        }

        /// <summary>Thin rectangular frame on a face: four strokes.</summary>
        public static void Frame(MeshBuilder mb, int sub, Vector3 n, System.Func<float, float> faceDist,
            float halfU, float y0, float y1, float width, float depth = 0.024f)
        {
            Vector2[] segs =
            {
                V(-halfU, y0), V(-halfU, y1),
                V(halfU, y0), V(halfU, y1),
                V(-halfU, y0), V(halfU, y0),
                V(-halfU, y1), V(halfU, y1),
            };
            // With center 0 and scale 1, halfU, y0 and y1 are absolute positions on the face.
            Strokes(mb, sub, segs, n, faceDist, 0f, 0f, 1f, width, depth);
        }

        /// <summary>2D point of a stroke: x along the face, y height.</summary>
        public static Vector2 V(float x, float y)
        {
            return new Vector2(x, y);
        }

        /// <summary>Rune glyphs as stroke pairs, centered on the origin (unit = meters).</summary>
        public static readonly Vector2[][] Glyphs =
        {
            new[] { V(0f, -0.15f), V(0f, 0.15f), V(0f, 0.15f), V(-0.085f, 0.05f), V(0f, 0.15f), V(0.085f, 0.05f) },
            new[]
            {
                V(0f, 0.15f), V(0.08f, 0.04f), V(0.08f, 0.04f), V(0f, -0.06f), V(0f, -0.06f), V(-0.08f, 0.04f),
                V(-0.08f, 0.04f), V(0f, 0.15f), V(0f, -0.06f), V(-0.09f, -0.15f), V(0f, -0.06f), V(0.09f, -0.15f)
            },
            new[] { V(0f, -0.15f), V(0f, 0.15f), V(0f, 0.01f), V(-0.09f, 0.13f), V(0f, 0.01f), V(0.09f, 0.13f) },
            new[]
            {
                V(-0.09f, -0.13f), V(-0.09f, 0.13f), V(0.09f, -0.13f), V(0.09f, 0.13f),
                V(-0.09f, 0.13f), V(0.09f, -0.13f), V(-0.09f, -0.13f), V(0.09f, 0.13f)
            }
        };

        /// <summary>V-shaped chevron.</summary>
        public static readonly Vector2[] Chevron = new[]
        {
            V(-0.13f, 0.05f), V(0f, -0.04f), V(0f, -0.04f), V(0.13f, 0.05f)
        };

        /// <summary>Outward normals of the four side faces of a model.</summary>
        public static readonly Vector3[] Faces = { Vector3.forward, Vector3.right, Vector3.back, Vector3.left };
    }

    /// <summary>Slow spin around the vertical axis with a gentle up-and-down bob.</summary>
    public class FloatSpin : MonoBehaviour
    {
        /// <summary>Turning speed in degrees per second.</summary>
        public float DegreesPerSecond = 22f;
        /// <summary>Vertical swing of 5 cm.</summary>
        public float BobHeight = 0.05f;
        /// <summary>Angular speed of the bob, in radians per second.</summary>
        public float BobSpeed = 1.3f;

        /// <summary>
        /// Captured once in Awake. Later changes to the local position are overwritten every frame.
        /// </summary>
        private Vector3 _base;

        private void Awake()
        {
            _base = transform.localPosition;
        }

        private void Update()
        {
            float t = Time.time;
            // Rotation is absolute, not incremental, so any initial local rotation is replaced.
            // Time.time keeps all instances in the same phase.
            transform.localRotation = Quaternion.Euler(0f, t * DegreesPerSecond, 0f);
            // The offset swings between -BobHeight and +BobHeight. At 1.3 rad/s one cycle takes
            // about 4.8 s.
            transform.localPosition = _base + Vector3.up * (Mathf.Sin(t * BobSpeed) * BobHeight);
        }
    }
}
