using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TheDrill.Models
{
    /// <summary>
    /// Assets are compiled in as embedded resources named
    /// "TheDrill.Assets." + folder + "." + file; textures and icons are cached.
    /// </summary>
    internal static class EmbeddedAssets
    {
        /// <summary>
        /// Caches that keep one texture and one sprite per asset; an entry whose Unity object has
        /// been destroyed compares equal to null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        public static Stream Open(string folder, string file)
        {
            // For folder "Icons" and file "drill.png" the resource name is
            // "TheDrill.Assets.Icons.drill.png".
            string name = $"TheDrill.Assets.{folder}.{file}";
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (stream == null)
            {
                Plugin.Log.LogError($"Embedded asset missing: {name}");
            }
            return stream;
        }

        public static string ReadText(string folder, string file)
        {
            using (Stream stream = Open(folder, file))
            {
                if (stream == null)
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static Texture2D Texture(string folder, string file, bool linear = false)
        {
            // The cache key joins folder and file, so the same file name in two folders gets two
            // entries.
            string key = $"{folder}/{file}";
            if (Textures.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                return cached;
            }
            using (Stream stream = Open(folder, file))
            {
                if (stream == null)
                {
                    return null;
                }
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                // Created at 2x2 as a placeholder; LoadImage resizes it to the decoded image's
                // size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear)
                {
                    name = "TheDrill_" + file
                };
                // Kept readable here so Apply can still build mipmaps before it marks the texture
                // non-readable.
                ImageConversion.LoadImage(texture, data, markNonReadable: false);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                texture.anisoLevel = 4;
                texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                // Flagged so unloading unused assets does not free a cached texture.
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Textures[key] = texture;
                return texture;
            }
        }

        public static Sprite Icon(string file)
        {
            if (Sprites.TryGetValue(file, out Sprite cached) && cached != null)
            {
                return cached;
            }
            Texture2D texture = Texture("Icons", file);
            if (texture == null)
            {
                return null;
            }
            // Uses the whole texture with a centred pivot at 100 pixels per unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "TheDrill_" + Path.GetFileNameWithoutExtension(file);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sprites[file] = sprite;
            return sprite;
        }
    }
}
