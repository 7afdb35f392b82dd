using System;
using UnityEngine;

namespace Norvetec.Guilds.UI
{
    /// <summary>
    /// /guild hall toggles a golden LineRenderer ground ring around the hall rim.
    ///
    ///  - The ring never reads the shared renderer material: it builds its own material
    ///    instance and only writes its colour.
    ///  - The ring is a fresh GameObject of its own.
    ///  - Containment: every step is wrapped; any failure is a log line and the ring simply
    ///    stops. It can never block guild actions or take the mod down.
    /// </summary>
    internal static class HallRing
    {
        /// <summary>
        /// 64 segments plus one closing vertex gives 65 positions; the last repeats the first at t
        /// = 2π.
        /// </summary>
        private const int Segments = 64;
        /// <summary>
        /// Vertices may rise at most 4 units above the lowest rim sample, so a ring crossing a wall
        /// or roof stays near ground level.
        /// </summary>
        private const float DrapeClamp = 4f;

        private static GameObject _ring;
        /// <summary>The ring's own material; destroying the GameObject does not free it, so Hide does.</summary>
        private static Material _ringMat;
        private static bool _wanted;
        private static bool _hasGeo;
        /// <summary>
        /// Hall centre x/y/z and radius; _cy also anchors the raycast origin and the ground
        /// fallback height.
        /// </summary>
        private static float _cx, _cy, _cz, _cr;

        /// <summary>Called by the store refresh with the hall's geometry; rebuilds the ring
        /// if it is currently on.</summary>
        internal static void SetGeo(float x, float y, float z, float r)
        {
            _cx = x; _cy = y; _cz = z; _cr = r;
            // A radius of zero or less means no usable hall, so the ring is hidden and Toggle
            // refuses to build.
            _hasGeo = r > 0f;
            if (!_hasGeo) { Hide(); return; }
            // Only a ring the player has switched on is rebuilt; a hidden ring stays hidden across
            // refreshes.
            if (_wanted) Build(); // rebuild with the fresh position after a move
        }

        /// <summary>Called when the tribe has no hall any more.</summary>
        internal static void ClearGeo()
        {
            _hasGeo = false;
            Hide();
        }

        /// <summary>Player-driven toggle (/guild hall).</summary>
        internal static void Toggle()
        {
            try
            {
                if (!_hasGeo)
                {
                    // _wanted is left unchanged here, so a later toggle still starts from the off
                    // state.
                    GuildService.Print("No hall geometry yet - run /guild info first.");
                    return;
                }
                // Hide also clears _wanted, so after a geometry clear the next toggle turns the
                // ring on.
                _wanted = !_wanted;
                if (_wanted) Build(); else Hide();
                GuildService.Print(_wanted ? "Hall ring shown." : "Hall ring hidden.");
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null)
                    GuildService.Log.LogWarning("[Guilds] Hall ring toggle failed: " + ex.Message);
            }
        }

        /// <summary>Turn the ring off and destroy its GameObject and material (our own - never a neighbour's).</summary>
        private static void Hide()
        {
            // Build calls Hide first and sets _wanted again afterwards, so this reset does not
            // cancel a rebuild.
            _wanted = false;
            if (_ring != null)
            {
                try { UnityEngine.Object.Destroy(_ring); } catch (Exception) { }
                _ring = null;
            }
            if (_ringMat != null)
            {
                try { UnityEngine.Object.Destroy(_ringMat); } catch (Exception) { }
                _ringMat = null;
            }
        }

        /// <summary>Ground height at (x,z) plus a small lift; falls back to the hall's height
        /// when nothing is hit.</summary>
        private static float SampleGround(float x, float z)
        {
            try
            {
                // Casting from 60 units above the hall height over 150 units reaches ground down
                // to 90 units below the hall.
                Vector3 from = new Vector3(x, _cy + 60f, z);
                RaycastHit hit;
                if (Physics.Raycast(from, Vector3.down, out hit, 150f))
                    return hit.point.y + 0.4f;
            }
            catch (Exception) { }
            // A miss puts this point at hall height; the clamp in Build still keeps it within the
            // drape band.
            return _cy + 0.4f;
        }

        /// <summary>
        /// A material for the ring, in preference order:
        /// 1) a copy of the builtin "Sprites-Default.mat" resource;
        /// 2) a new material on the "Sprites/Default" shader;
        /// 3) a new material on the "Unlit/Color" shader;
        /// 4) null -> the LineRenderer keeps its default material.
        /// </summary>
        private static Material ResolveLineMaterial(Color tint, out string source)
        {
            // This only labels the log line; it never changes which material is used.
            source = "default"; // track OUR lookup only - the LineRenderer fallback isn't a lookup

            Material shared = null;
            try { shared = UnityEngine.Resources.GetBuiltinResource<Material>("Sprites-Default.mat"); }
            catch (Exception) { }
            if (shared != null) source = "builtin Sprites-Default";

            Shader shader = null;
            // Shader lookups run only when the builtin material is missing, so the first hit wins.
            if (shared == null)
            {
                try { shader = Shader.Find("Sprites/Default"); } catch (Exception) { }
                if (shader != null) source = "Sprites/Default shader";
            }
            if (shared == null && shader == null)
            {
                try { shader = Shader.Find("Unlit/Color"); } catch (Exception) { }
                if (shader != null) source = "Unlit/Color shader";
            }

            Material material = null;
            try
            {
                // Copying the builtin material means setting the tint below never alters the
                // shared resource.
                if (shared != null) material = new Material(shared);
                else if (shader != null) material = new Material(shader);
            }
            catch (Exception) { material = null; }     // a failed construction must not kill the ring
            if (material != null)
            {
                // Tint where supported (startColor is also set, so either path yields the gold).
                try { if (material.HasProperty("_Color")) material.color = tint; } catch (Exception) { }
            }
            else
                source = "default (all lookups missed)"; // LineRenderer uses its own default

            return material;
        }

        private static void Build()
        {
            // Destroying first keeps at most one ring GameObject alive, even when geometry
            // refreshes repeatedly.
            Hide();
            // Hide cleared _wanted, so it is set again before building.
            _wanted = true;
            try
            {
                Color gold = new Color(0.91f, 0.76f, 0.35f, 0.9f);
                GameObject go = new GameObject("NorvetecHallRing");
                LineRenderer lr = go.AddComponent<LineRenderer>();
                string src;
                Material mat = ResolveLineMaterial(gold, out src);
                _ringMat = mat;
                if (mat != null)
                    lr.material = mat;      // own instance, never the shared default
                // Vertex colour is set as well, so the ring is gold even when no material could be
                // tinted.
                lr.startColor = gold;
                lr.endColor = gold;
                lr.startWidth = 0.5f;
                lr.endWidth = 0.5f;
                lr.loop = true;
                lr.useWorldSpace = true;

                // Raycast the whole circle first, find the LOWEST rim point, then clamp every
                // vertex to [that low point, low point + DrapeClamp] - a hard ceiling no wall may exceed.
                float[] heights = new float[Segments + 1];
                for (int i = 0; i <= Segments; i++)
                {
                    double t = (2.0 * Math.PI) * i / Segments;
                    heights[i] = SampleGround(_cx + _cr * (float)Math.Cos(t),
                                              _cz + _cr * (float)Math.Sin(t));
                }
                float lowest = heights[0];
                for (int i = 1; i < heights.Length; i++)
                    if (heights[i] < lowest) lowest = heights[i];
                // Example: with a lowest sample of 10.4 and DrapeClamp 4, every vertex lands
                // between 10.4 and 14.4.
                float ceiling = lowest + DrapeClamp;

                lr.positionCount = Segments + 1;
                for (int i = 0; i <= Segments; i++)
                {
                    double t = (2.0 * Math.PI) * i / Segments;
                    float x = _cx + _cr * (float)Math.Cos(t);
                    float z = _cz + _cr * (float)Math.Sin(t);
                    float y = heights[i];
                    if (y > ceiling) y = ceiling;
                    // This floor never triggers, because lowest is the minimum of these same
                    // heights; only the ceiling trims.
                    if (y < lowest) y = lowest;
                    lr.SetPosition(i, new Vector3(x, y, z));
                }

                // _ring is set only after every step succeeds, so a failed build leaves no tracked
                // object.
                _ring = go;
                if (GuildService.Log != null)
                    GuildService.Log.LogInfo("[Guilds] Hall ring shown at (" + _cx.ToString("0")
                        + ", " + _cz.ToString("0") + ") r=" + _cr.ToString("0")
                        + " mat=" + src);
            }
            catch (Exception ex)
            {
                _wanted = false; // a failed construct must not come back on the next refresh
                if (GuildService.Log != null)
                    GuildService.Log.LogWarning("[Guilds] Hall ring build failed: " + ex.Message);
            }
        }
    }
}
