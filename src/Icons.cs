/*
 * Resolves textures for tree keys of the form "kind:Name" plus a god name, and for per-god
 * backgrounds. It tries image files beside the DLL, then resources embedded in this assembly, then
 * resources of a loaded assembly named DemigodPanel, and finally Nd.AbilityIcon for abilities.
 * Found icons are cached by key and god. Overlay textures (radial glow, rings, socket glow and a
 * disc sprite) are drawn procedurally on first access and kept in static fields, with the ring and
 * glow preferring DemigodPanel art when it exists.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    /// <summary>
    /// Art resolution, in this order:
    ///   1. A file next to the DLL:
    ///       Icons/Fireball.png  <- one image per key (ability + god), when present
    ///       Nova.png            <- plain drop-in overrides
    ///       Backgrounds/Brokkr.png <- backdrop per god
    ///   2. The art embedded in this DLL.
    ///   3. NorseDemigodsUI's embedded resources, when that mod is loaded.
    ///   4. The ability's own icon from the demigod mod.
    /// </summary>
    internal static class Icons
    {
        /// <summary>
        /// The DemigodPanel lookup happens once; searchedPanel stops later searches even when
        /// nothing was found.
        /// </summary>
        private static Assembly panel;
        private static bool searchedPanel;
        private static string folder;

        /// <summary>
        /// Icon entries use "key@god" and backgrounds use "bg@god".
        /// </summary>
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        private static Texture2D ring, glow, circleTex;
        private static Sprite circle;

        /// <summary>"ability:BloodSlash" -> "BloodSlash".</summary>
        public static string ShortName(string key)
        {
            // With no colon IndexOf gives -1, so the whole string is used. "Ability" is 7
            // characters and "Attribute" is 9, so "ability:AbilityFireball" becomes "Fireball".
            string name = key.Substring(key.IndexOf(':') + 1);
            if (name.StartsWith("Ability")) return name.Substring(7);
            if (name.StartsWith("Attribute")) return name.Substring(9);
            return name;
        }

        /// <summary>Full icon for an ability or an acquired attribute pick.</summary>
        public static Texture2D Get(string key, string god)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string cacheKey = key + "@" + god;
            // A destroyed Unity texture compares equal to null, so such an entry is reloaded
            // instead of returned.
            if (cache.TryGetValue(cacheKey, out var cached) && cached != null) return cached;

            // key must contain a colon; without one IndexOf gives -1 and Substring(0, -1) throws.
            string kind = key.Substring(0, key.IndexOf(':'));
            string name = ShortName(key);
            // Each FromFolder call also tries the embedded art. For Fireball with Surtr the order
            // is file Fireball_Surtr, embedded Fireball_Surtr, file Fireball, embedded Fireball,
            // then DemigodPanel.
            Texture2D t = FromFolder(name + "_" + god) ?? FromFolder(name) ?? FromPanel(kind, name, god);
            if (t == null && kind == "ability")
                t = Nd.AbilityIcon(key.Substring(key.IndexOf(':') + 1));
            // Misses are not cached, so a missing icon is searched for again on every call.
            if (t != null) cache[cacheKey] = t;
            return t;
        }

        // -------------------------------------------------------------- files --

        internal static Texture2D FromFolder(string name)
        {
            if (folder == null)
                folder = Path.GetDirectoryName(typeof(Icons).Assembly.Location) ?? "";
            string[] paths = { Path.Combine(folder, "Icons", name + ".png"),
                               Path.Combine(folder, Path.GetFileName(name) + ".png") };
            foreach (string p in paths)
                if (File.Exists(p))
                {
                    try
                    {
                        // A file that exists but does not decode gives null here, and the next path
                        // or the built-in art is tried.
                        Texture2D t = Load(File.ReadAllBytes(p), name);
                        if (t != null) return t;
                    }
                    catch (System.Exception e)
                    {
                        Plugin.Log.LogWarning("Could not load icon " + p + ": " + e.Message);
                        // A read or decode exception is logged and the next path is tried.
                        continue;
                    }
                }
            // Only the file-name part is used, so a background looks up the same embedded resource
            // as a plain icon of that name.
            return FromEmbedded(Path.GetFileName(name));   // built into the DLL
        }

        private const string EmbeddedPrefix = "NorseDemigodsTree.Icons.";
        private static HashSet<string> embedded;

        /// <summary>
        /// The art compiled into the DLL itself.
        /// </summary>
        private static Texture2D FromEmbedded(string name)
        {
            Assembly asm = typeof(Icons).Assembly;
            if (embedded == null)
            {
                // Resource names are read once into a set, so an absent icon costs only a lookup.
                embedded = new HashSet<string>(asm.GetManifestResourceNames());
                Plugin.Debug("[Icons] " + embedded.Count + " icons built into the DLL.");
            }
            string resource = EmbeddedPrefix + name + ".png";
            if (!embedded.Contains(resource)) return null;
            try
            {
                using (Stream s = asm.GetManifestResourceStream(resource))
                using (MemoryStream ms = new MemoryStream())
                {
                    // Copied into a MemoryStream because LoadImage takes the whole byte array.
                    s.CopyTo(ms);
                    return Load(ms.ToArray(), name);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not load built-in icon " + name + ": " + e.Message);
                return null;
            }
        }

        // ------------------------------------------------------- NorseDemigodsUI --

        private static string[] panelResources = System.Array.Empty<string>();

        private static void FindPanel()
        {
            if (searchedPanel) return;
            searchedPanel = true;
            // Matched by simple assembly name among the assemblies already loaded at the first
            // call.
            panel = System.Array.Find(System.AppDomain.CurrentDomain.GetAssemblies(),
                                      a => a.GetName().Name == "DemigodPanel");
            if (panel != null)
            {
                // If listing fails the list stays empty: FromPanel then finds nothing, while
                // explicit names passed to PanelResource can still load.
                try { panelResources = panel.GetManifestResourceNames(); }
                catch { panelResources = System.Array.Empty<string>(); }
                Plugin.Log.LogInfo("NorseDemigodsUI found: using its art for the tree ("
                                   + panelResources.Length + " resources).");
            }
        }

        private static Texture2D PanelResource(string resource)
        {
            FindPanel();
            // A null resource name, as returned by a failed Find, yields null.
            if (panel == null || resource == null) return null;
            try
            {
                using (Stream s = panel.GetManifestResourceStream(resource))
                {
                    if (s == null) return null;
                    byte[] bytes = new byte[s.Length];
                    int read = 0;
                    // Read may return fewer bytes than requested, so it loops until the buffer is
                    // full or the stream ends.
                    while (read < bytes.Length)
                    {
                        int n = s.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    return Load(bytes, resource);
                }
            }
            catch { return null; }
        }

        private static Texture2D FromPanel(string kind, string name, string god)
        {
            // Does a case-insensitive exact match against the resource list and returns null when
            // absent.
            string Find(string exact) => System.Array.Find(panelResources,
                r => string.Equals(r, exact, System.StringComparison.OrdinalIgnoreCase));

            FindPanel();
            if (panel == null) return null;

            if (kind == "god")
            {
                // God icons use the lowercased name.
                return PanelResource(Find("DemigodPanel.Assets.GodIcons." + name.ToLowerInvariant() + ".png"));
            }
            if (kind == "ability")
            {
                // Tries name_god, then name, then the first resource starting with name_ for any
                // god. For Slash with Surtr it checks Slash_Surtr.png, then Slash.png, then a
                // variant such as Slash_Fenrir.png.
                return PanelResource(Find("DemigodPanel.Assets.Icons." + name + "_" + god + ".png")
                                  ?? Find("DemigodPanel.Assets.Icons." + name + ".png")
                                  ?? System.Array.Find(panelResources,
                                        r => r.StartsWith("DemigodPanel.Assets.Icons." + name + "_",
                                                          System.StringComparison.OrdinalIgnoreCase)));
            }
            return null;
        }

        private static Texture2D Load(byte[] bytes, string name)
        {
            // The 2×2 size is only initial; LoadImage resizes the texture to the decoded image.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            // On decode failure the texture is destroyed rather than left allocated, and null is
            // returned.
            if (!ImageConversion.LoadImage(t, bytes)) { Object.Destroy(t); return null; }
            return t;
        }

        public static Texture2D Background(string god)
        {
            string id = "bg@" + god;
            // Unlike Get, a missing background is cached as null and is not searched for again.
            if (cache.TryGetValue(id, out var bg)) return bg;
            bg = FromFolder(Path.Combine("Backgrounds", god));
            cache[id] = bg;
            return bg;
        }

        // ------------------------------------------------------------ overlays --

        private static Texture2D radialGlow, thinRing;

        /// <summary>Smooth radial falloff, tinted at draw time.</summary>
        public static Texture2D RadialGlow => radialGlow ? radialGlow : (radialGlow = DrawRadial(256));

        /// <summary>Thin anti-aliased white ring.</summary>
        public static Texture2D ThinRing => thinRing ? thinRing
            : (thinRing = DrawRing(512, 0.985f, 0.998f, Color.white));

        private static Texture2D DrawRadial(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            float c = (size - 1) / 2f, half = size / 2f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // r is the distance from the centre divided by half the size, clamped to 1, so
                    // the corners are fully transparent. Alpha is (1 − r)^1.8, which is about 0.29
                    // at r 0.5.
                    float r = Mathf.Clamp01(Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / half);
                    float a = Mathf.Pow(1f - r, 1.8f);
                    px[y * size + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// <summary>
        /// Unity's bool check rebuilds the texture if it was destroyed. The DemigodPanel socket
        /// ring is preferred over a drawn amber ring spanning radius 0.86 to 0.98.
        /// </summary>
        public static Texture2D Ring => ring ? ring
            : (ring = PanelResource("DemigodPanel.Assets.Slots.socket_ring.png")
                      ?? DrawRing(256, 0.86f, 0.98f, new Color(0.86f, 0.62f, 0.30f)));

        /// <summary>
        /// Follows the same pattern as Ring, falling back to a drawn orange band.
        /// </summary>
        public static Texture2D Glow => glow ? glow
            : (glow = PanelResource("DemigodPanel.Assets.Slots.socket_glow.png")
                      ?? DrawGlow(256, new Color(1f, 0.62f, 0.20f)));

        /// <summary>An anti-aliased disc.</summary>
        public static Sprite Circle
        {
            get
            {
                // Built once; later calls return the cached sprite while it is still alive.
                if (circle) return circle;
                circleTex = DrawDisc(256);
                circle = Sprite.Create(circleTex, new Rect(0, 0, circleTex.width, circleTex.height),
                                       new Vector2(0.5f, 0.5f));
                return circle;
            }
        }

        private static Texture2D DrawDisc(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            // r leaves a one-pixel margin, and alpha clamp(r − dist + 0.5) fades the edge over
            // about one pixel. With size 256, c is 127.5 and r is 127, so a pixel at distance 127
            // gets alpha 127.
            float c = (size - 1) / 2f, r = size / 2f - 1f;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    byte a = (byte)(Mathf.Clamp01(r - dist + 0.5f) * 255f);
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
            t.SetPixels32(px); t.Apply();
            return t;
        }

        private static Texture2D DrawRing(int size, float inner, float outer, Color col)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            float c = (size - 1) / 2f, half = size / 2f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / half;
                    // Each factor ramps from 0 to 1 over 2/size of normalised radius, which is one
                    // pixel. For ThinRing at 512, the band from 0.985 to 0.998 is about 3.3 pixels
                    // wide.
                    float a = Mathf.Clamp01((r - inner) * size / 2f) * Mathf.Clamp01((outer - r) * size / 2f);
                    // Brightness rises from 0.75 at both band edges to 1 at the middle of the
                    // band.
                    float n = 0.75f + 0.25f * Mathf.Sin((r - inner) / (outer - inner) * Mathf.PI);
                    px[y * size + x] = new Color(col.r * n, col.g * n, col.b * n, a);
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        private static Texture2D DrawGlow(int size, Color col)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            float c = (size - 1) / 2f, half = size / 2f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / half;
                    // The band peaks at r 0.72 and reaches 0 at 0.44 and 1.0, and squaring it
                    // softens the falloff. At r 0.86 the band is 0.5, giving alpha 0.5 × 0.5 ×
                    // 0.85 ≈ 0.21.
                    float band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.72f) / 0.28f);
                    float a = band * band * 0.85f;
                    px[y * size + x] = new Color(col.r, col.g, col.b, a);
                }
            t.SetPixels(px); t.Apply();
            return t;
        }
    }
}
