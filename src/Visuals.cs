/*
 * Loads piece icons from PNG resources embedded in the plugin assembly, falling back to an Assets
 * folder beside the DLL, and wraps them in centred sprites. It also recolours a piece's renderers
 * and can add a point light to a piece. Icon goes through EmbeddedTexture, which decodes through
 * the LoadImage handle resolved once by reflection. The tint and light helpers keep no state, and
 * no call order is required.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Utils;
using UnityEngine;

namespace YggdrasilNetwork
{
    /// <summary>Íconos embebidos y materiales de las piezas (sin AssetBundle).</summary>
    internal static class Visuals
    {
        // Definido en tiempo de ejecución por reflexión (ImageConversionModule puede no estar vinculado).
        private static readonly MethodInfo LoadImage = Type.GetType(
                "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>
        /// Resolves to an "Assets" folder beside the plugin DLL. If the directory name is null,
        /// this becomes the relative path "Assets".
        /// </summary>
        private static string AssetsDir
        {
            get
            {
                return Path.Combine(
                    Path.GetDirectoryName(typeof(YggdrasilPlugin).Assembly.Location) ?? "",
                    "Assets");
            }
        }

        /// <summary>Toma el ícono incrustado en la DLL; si no existe, lo busca en Assets/ (compatibilidad).</summary>
        public static Sprite Icon(string name)
        {
            Texture2D tex = EmbeddedTexture("icon_" + name + ".png");
            // Unity's bool conversion treats both a null and a destroyed texture as missing.
            if (!tex)
            {
                string path = Path.Combine(AssetsDir, "icon_" + name + ".png");
                if (File.Exists(path)) tex = AssetUtils.LoadTexture(path, false);
            }
            if (!tex)
            {
                YggdrasilPlugin.Log.LogWarning("Falta el ícono icon_" + name + ".png");
                return null;
            }
            // The sprite covers the whole texture with its pivot at the centre. A 64x64 icon gives
            // Rect(0,0,64,64) and pivot (0.5,0.5).
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        private static Texture2D EmbeddedTexture(string file)
        {
            using (Stream stream = typeof(YggdrasilPlugin).Assembly
                .GetManifestResourceStream("YggdrasilNetwork.Assets." + file))
            {
                if (stream == null) return null;
                byte[] bytes = new byte[stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than requested, so reading repeats until the
                // buffer is full. A zero read ends the loop early.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                // The 2x2 size is only a starting point, because LoadImage resizes the texture to
                // the decoded image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.name = file;
                return LoadImage != null && (bool)LoadImage.Invoke(null, new object[] { tex, bytes })
                    ? tex : null;
            }
        }

        public static readonly Color RuneBlue = new Color(0.30f, 0.70f, 1.00f);
        public static readonly Color RunePurple = new Color(0.72f, 0.40f, 1.00f);

        /// <summary>Tiñe los materiales de una pieza.</summary>
        public static void Tint(GameObject go, Color tint, Color emission)
        {
            // Passing true includes renderers on inactive children.
            Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rends)
            {
                // Los ParticleSystemRenderer no se tiñen.
                if (r.GetType().Name == "ParticleSystemRenderer") continue;
                // Each slot gets a new Material copied from the shared one, so the shared
                // originals are not modified. Null slots stay null in the new array.
                Material[] mats = r.sharedMaterials;
                Material[] tinted = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    Material m = new Material(mats[i]);
                    // Multiplication is per channel. A base of (0.5,0.5,0.5) tinted with RuneBlue
                    // (0.30,0.70,1.00) gives (0.15,0.35,0.50).
                    if (m.HasProperty("_Color")) m.SetColor("_Color", m.GetColor("_Color") * tint);
                    // Passing Color.black skips emission entirely. The _EMISSION keyword is
                    // enabled so the emission colour is used.
                    if (emission != Color.black && m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", emission);
                    }
                    tinted[i] = m;
                }
                // The whole array is assigned back, because changing elements of the array read
                // from sharedMaterials does not alter the renderer.
                r.sharedMaterials = tinted;
            }
        }

        /// <summary>Luz propia sobre el modelo.</summary>
        public static void AddLight(GameObject go, Color color, float range, float intensity, float height)
        {
            // Each call adds another child light. With worldPositionStays false, the light sits
            // height units above the parent's origin in local space.
            GameObject lightGo = new GameObject("RuneVaultLight");
            lightGo.transform.SetParent(go.transform, false);
            lightGo.transform.localPosition = new Vector3(0, height, 0);
            Light light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
        }
    }
}
