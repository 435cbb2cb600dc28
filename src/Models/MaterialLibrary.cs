/*
 * Turns the material names used by the drill's models into Unity materials and caches one per
 * name. Names starting with "decal:", "emit:" or "color:" always get a new material built from
 * their parameters. Any other name first looks for a loaded material of the same name, then falls
 * back to a colour table, and finally to magenta. All built materials are copies of a single
 * template: an existing lit material, or a bare HDRP/Lit one, with its texture maps cleared.
 * Instantiate loads a TDM model and gives each submesh the material named for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheDrill.Models
{
    /// <summary>
    /// Resolves our models' material names: a loaded vanilla material of that name if
    /// there is one, else an HDRP/Lit look-alike cloned from a template whose texture
    /// maps are cleared, so only colour/metal/smoothness/emission remains.
    /// "decal:file", "emit:r,g,b" and "color:r,g,b,metallic,smoothness" build one
    /// from scratch.
    /// </summary>
    internal static class MaterialLibrary
    {
        /// <summary>
        /// Name-to-material map of all materials loaded when first needed; it is not refreshed, so
        /// materials loaded later are not found.
        /// </summary>
        private static Dictionary<string, Material> _vanilla;
        /// <summary>
        /// Texture-free lit material that every built material is copied from; created once by
        /// NewLit.
        /// </summary>
        private static Material _template;
        
        /// <summary>
        /// Per name: base colour, metallic, smoothness, emissive colour. Used only when no loaded
        /// material has the name.
        /// </summary>
        private static readonly Dictionary<string, (Color, float, float, Color)> Fallbacks =
            new Dictionary<string, (Color, float, float, Color)>
        {
            { "Frame",         (new Color(0.31f, 0.31f, 0.31f), 0.75f, 0.50f, Color.black) },
            { "TankLight",     (Color.black,                    0.40f, 0.63f, new Color(5.99f, 5.71f, 2.48f)) },
            { "ShinySteel",    (new Color(0.60f, 0.60f, 0.60f), 0.70f, 0.50f, Color.black) },
            { "BlackRubber",   (new Color(0.02f, 0.02f, 0.02f), 0.00f, 0.09f, Color.black) },
            { "YellowRubber",  (new Color(0.91f, 0.80f, 0.33f), 0.00f, 0.50f, Color.black) },
            { "GoldMat",       (new Color(1.00f, 0.88f, 0.53f), 0.77f, 0.67f, Color.black) },
            { "ClosetRedFrame",(new Color(0.43f, 0.12f, 0.13f), 0.00f, 0.52f, Color.black) },
            { "SteelBolt",     (new Color(0.62f, 0.62f, 0.60f), 0.35f, 0.37f, Color.black) },
            { "Cord",          (new Color(0.25f, 0.24f, 0.19f), 0.44f, 0.50f, Color.black) },
            { "YellowCord",    (new Color(0.56f, 0.56f, 0.33f), 0.00f, 0.50f, Color.black) },
            { "SteelProngs",   (new Color(0.15f, 0.15f, 0.15f), 0.26f, 0.50f, Color.black) },
            { "BlackButtons",  (new Color(0.10f, 0.10f, 0.10f), 0.70f, 0.00f, Color.black) }
        };

        /// <summary>
        /// Result per requested name, including prefixed names, so each string is built or looked
        /// up once.
        /// </summary>
        private static readonly Dictionary<string, Material> Resolved = new Dictionary<string, Material>();
        public static Material Get(string name)
        {
            if (Resolved.TryGetValue(name, out Material cached) && cached != null)
            {
                return cached;
            }
            cached = Create(name);
            Resolved[name] = cached;
            return cached;
        }

        private static Material Create(string name)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // "decal:Logo" becomes a white, non-metallic material at smoothness 0.35 carrying
            // Textures/Logo.png; if the texture is missing, it stays plain white.
            if (name.StartsWith("decal:"))
            {
                // Textured decal, barely glossy.
                Material mat = NewLit(name, Color.white, 0f, 0.35f, Color.black);
                Texture2D tex = EmbeddedAssets.Texture("Textures", name.Substring(6) + ".png");
                if (tex != null)
                {
                    // Sets both the HDRP and the built-in texture property names, whichever the
                    // template's shader has.
                    if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
                }
                return mat;
            }
            if (name.StartsWith("emit:"))
            {
                // Self-lit glow.
                float[] v = name.Substring(5).Split(',').Select(s => float.Parse(s, inv)).ToArray();
                return NewLit(name, Color.black, 0f, 0.6f, new Color(v[0], v[1], v[2]));
            }
            if (name.StartsWith("color:"))
            {
                // "color:0.5,0.5,0.5,0.8" gives grey with metallic 0.8 and the default smoothness
                // 0.5; with only three numbers, metallic defaults to 0.
                float[] v = name.Substring(6).Split(',').Select(s => float.Parse(s, inv)).ToArray();
                return NewLit(name, new Color(v[0], v[1], v[2]), v.Length > 3 ? v[3] : 0f, v.Length > 4 ? v[4] : 0.5f, Color.black);
            }
            // Collects every material Unity has loaded, keeping the first one of each name.
            _vanilla ??= Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m != null)
                .GroupBy(m => m.name).Select(g => g.First())
                .ToDictionary(m => m.name, m => m);
            if (_vanilla.TryGetValue(name, out Material vanilla))
            {
                // A found material is returned as the shared instance, not a copy.
                return vanilla;
            }
            Plugin.Log.LogWarning($"Vanilla material '{name}' not found; using a look-alike.");
            // An unknown name with no table entry is shown in magenta.
            return Fallbacks.TryGetValue(name, out var f) ? NewLit(name, f.Item1, f.Item2, f.Item3, f.Item4) : NewLit(name, Color.magenta, 0f, 0.5f, Color.black);
        }

        private static Material NewLit(string name, Color color, float metal, float smooth, Color emissive)
        {
            if (_template == null)
            {
                Material template = null;
                _vanilla ??= Resources.FindObjectsOfTypeAll<Material>()
                    .Where(m => m != null)
                    .GroupBy(m => m.name).Select(g => g.First())
                    .ToDictionary(m => m.name, m => m);
                // Tries these names in order as the template; if none is loaded, any material
                // using the HDRP/Lit shader is used, and failing that a new HDRP/Lit material.
                foreach (string candidate in new[] { "Frame", "ShinySteel", "BlackRubber", "SteelBar" })
                {
                    if (_vanilla.TryGetValue(candidate, out template) && template != null)
                    {
                        break;
                    }
                }
                if (template == null)
                {
                    template = _vanilla.Values
                        .FirstOrDefault(m => m.shader != null && m.shader.name == "HDRP/Lit");
                }

                // Copies the chosen material so clearing its maps below does not change the
                // original.
                _template = template != null ? new Material(template) : new Material(Shader.Find("HDRP/Lit"));
                // Clears texture maps and their keywords, so colour, metal, smoothness and
                // emission alone decide the look.
                foreach (string texture in new[] { "_BaseColorMap", "_MainTex", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_DetailMap" })
                {
                    if (_template.HasProperty(texture)) _template.SetTexture(texture, null);
                }
                _template.DisableKeyword("_NORMALMAP");
                _template.DisableKeyword("_MASKMAP");
                _template.DisableKeyword("_EMISSIVE_COLOR_MAP");
                _template.name = "TheDrill_LitTemplate";
            }
            // Each call returns a new copy of the template, named "TheDrill_" plus the requested
            // name.
            Material mat = new Material(_template) { name = "TheDrill_" + name };
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metal);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smooth);
            if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", emissive);
            return mat;
        }

        /// <summary>
        /// Instantiates a child GameObject carrying the decoded mesh, returning it so
        /// callers can place and register it.
        /// </summary>
        public static GameObject Instantiate(string modelFile, Transform parent, int layer)
        {
            TdmLoader.TdmModel model = TdmLoader.Load(modelFile);
            if (model == null)
            {
                return null;
            }
            // A mesh named "TheDrill_drill.tdm" gives a GameObject named "Model_drill.tdm".
            GameObject go = new GameObject("Model_" + model.Mesh.name.Replace("TheDrill_", ""))
            {
                layer = layer
            };
            go.transform.SetParent(parent, worldPositionStays: false);
            go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
            // Material order follows the model's material list, so material i lands on submesh i.
            go.AddComponent<MeshRenderer>().sharedMaterials = model.MaterialNames.Select(Get).ToArray();
            return go;
        }
        
    }
}
