/*
 * Produces and caches the Map's sprites for celestial bodies and their rings. Request resolves a
 * body at a pixel size by one of three routes: a shipped image loaded by address, a star disc
 * tinted by the light read off the body's scaled prefab, or a shaded sphere sampled from that
 * prefab's surface texture. Callers asking for the same key while it is being made wait on one
 * list and are all answered together. Prefab reads and drawing are queued as jobs that a hidden
 * MonoBehaviour starts one at a time, each job freeing the queue through its completion callback.
 * Rings are drawn on demand from ring bands and profiles read from the prefab, and Preload warms
 * those source reads so later requests hit the caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using KERNEL.Ledger;
using KSP.Game;
using KSP.Rendering;
using ReduxLib.Logging;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UIElements;

namespace KERNEL.UI;

/// <summary>
/// Art for the celestial bodies in the Map.
///
/// If an image is shipped for a body, that image is its art. Otherwise a star gets a drawn disc and
/// corona in the hue of her light. Any other body gets a lit sphere wrapped from its surface texture and
/// reduced to five colours. Rings are drawn in two halves: one behind the body and one in front of it.
/// </summary>
internal static class BodyArt
{
    // Map units per texture pixel of the art.
    public const float Unit = 2f;

    /// <summary>The foreshortening of a body's rings.</summary>
    public const float RingTilt = 0.32f;

    // A star's corona, each side of her disc, as a fraction of her size (never less than two pixels).
    private const float GlowFraction = 0.08f;

    /// <summary>How much larger a star's art is than her disc, corona included.</summary>
    public static float StarArtScale(int discPixels) => (discPixels + 2f * Glow(discPixels)) / discPixels;

    /// <summary>
    /// Corona width in pixels each side of the disc: 8% of the disc, rounded, at least 2. A
    /// 40-pixel disc gets round(3.2) = 3, so StarArtScale(40) = (40 + 6) / 40 = 1.15; a 10-pixel
    /// disc gets round(0.8) = 1, raised to 2.
    /// </summary>
    private static int Glow(int discPixels) => Mathf.Max(2, Mathf.RoundToInt(discPixels * GlowFraction));

    /// <summary>How many texture pixels a body spans at the Map's size: the sprite is drawn at texel size.</summary>
    public static int Pixels(float size) => Mathf.Max(6, Mathf.RoundToInt(size / Unit));

    /// <summary>
    /// The body's art at this size. If it is cached, it is delivered at once. Otherwise it is delivered
    /// once it is made. It is null when the body has none.
    /// </summary>
    public static void Request(BodyEntry body, float size, Action<Sprite> done)
    {
        // Sizes that round to the same pixel count share one sprite: size 30 gives 15 pixels,
        // while size 10 gives round(5) = 5, raised to the minimum of 6.
        int pixels = Pixels(size);
        // The key is name and pixel count; ring sprites reuse it with suffixes, so body art and
        // rings for one size sit in the same dictionary.
        string key = $"{body.BodyName}@{pixels}";
        // A cached null is delivered too, so a body already found to have no art is not looked up
        // again.
        if (Cache.TryGetValue(key, out var sprite))
        {
            done(sprite);
            return;
        }

        // A build for this key is already in flight: the callback joins its waiters instead of
        // starting a second build.
        if (Pending.TryGetValue(key, out var waiting))
        {
            waiting.Add(done);
            return;
        }

        // The waiter list exists before any asynchronous step, so requests arriving while the
        // address lookup runs find it and wait.
        Pending[key] = [done];
        string shipped = string.Format(ShippedAddress, body.BodyName);
        // Order of preference: a shipped image, then a drawn star, then a shaded sphere from the
        // surface map.
        Exists(shipped, hasShipped =>
        {
            if (hasShipped)
            {
                // The shipped image goes straight through the game's asset loader, not the job
                // queue; a null texture delivers null.
                GameManager.Instance!.Assets!.Load<Texture2D>(shipped, texture => Deliver(texture == null ? null : ToSprite(texture)), true);
                return;
            }

            if (body.IsStar)
            {
                // Drawing waits for the star's light colour, then runs as a queued job; Run frees
                // the queue even if drawing throws.
                GetStarLight(body.BodyName, light => Enqueue(jobDone => Run(jobDone,
                    () => Deliver(ToSprite(Sun(pixels, body.BodyName, light))))));
                return;
            }

            GetSurface(body.BodyName, surface =>
            {
                // No scaled prefab, or no surface texture on it, leaves the body without art.
                if (surface == null)
                {
                    Deliver(null);
                    return;
                }

                Enqueue(jobDone => Run(jobDone, () => Deliver(ToSprite(Sphere(surface, pixels)))));
            });
        });

        // Caches the result before answering, so a callback that requests the same key again gets
        // it at once; the waiter list is removed before the callbacks run, and if there is none
        // only the cache is written.
        void Deliver(Sprite? delivered)
        {
            Cache[key] = delivered!;
            if (!Pending.TryGetValue(key, out var waiting))
            {
                return;
            }

            Pending.Remove(key);
            foreach (var pending in waiting)
            {
                pending(delivered!);
            }
        }
    }

    /// <summary>A body's mask: white wherever its art is, keeping the art's alpha.</summary>
    public static Sprite? Silhouette(Sprite? art)
    {
        if (art == null)
        {
            return null;
        }

        // Masks are cached by the source sprite, so each art sprite is converted once.
        if (Silhouettes.TryGetValue(art, out var mask))
        {
            return mask;
        }

        var texture = art.texture;
        // Shipped textures may not be CPU-readable; those are copied back through the GPU at their
        // own size.
        var pixels = texture.isReadable ? texture.GetPixels32() : ReadBack(texture, texture.width, texture.height);
        for (var index = 0; index < pixels.Length; index++)
        {
            // RGB forced to white with alpha kept, so the art's transparent edges stay transparent
            // in the mask.
            pixels[index] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, pixels[index].a);
        }

        var output = NewTexture(texture.width, texture.height);
        output.SetPixels32(pixels);
        output.Apply();
        var sprite = ToSprite(output);
        Silhouettes[art] = sprite;
        return sprite;
    }

    /// <summary>Reads every body's source art ahead of time and calls done once all of it has been read.</summary>
    public static void Preload(Action done)
    {
        // Null anywhere along the game chain, or no bodies at all, finishes at once.
        var bodies = GameManager.Instance?.Game?.CelestialBodies?.GetAllBodiesData();
        if (bodies == null || bodies.Count == 0)
        {
            done();
            return;
        }

        // One pending read per body; ringed bodies add one more for their ring profiles, and done
        // fires when the count returns to zero.
        var remaining = bodies.Count;
        void Finished()
        {
            remaining--;
            if (remaining == 0)
            {
                done();
            }
        }

        foreach (var pair in bodies)
        {
            var name = pair.Key;
            // A body without data has nothing to read and counts as finished straight away.
            if (pair.Value?.data == null)
            {
                Finished();
                continue;
            }

            if (pair.Value.data.ringGroupData is { Count: > 0 })
            {
                // Incremented before the ring read starts, so a read answered at once from the
                // cache cannot bring the count to zero early.
                remaining++;
                GetRingProfiles(name, _ => Finished());
            }

            // Instance and Game are non-null here, since the bodies lookup above went through
            // them.
            var isStar = GameManager.Instance.Game.CelestialBodies.GetStarStatus(name);
            var shipped = string.Format(ShippedAddress, name);
            // The same route choice as Request, but only source data is read and nothing is drawn,
            // so later requests find surfaces, lights and profiles cached.
            Exists(shipped, hasShipped =>
            {
                if (hasShipped)
                {
                    Finished();
                    return;
                }

                if (isStar)
                {
                    GetStarLight(name, _ => Finished());
                    return;
                }

                GetSurface(name, _ => Finished());
            });
        }
    }

    // The images shipped for bodies, and the game's scaled body prefabs, by body name.
    private const string ShippedAddress = "KERNEL/Bodies/{0}.png";
    /// <summary>
    /// Filled with a body name; ReadScaledPrefab checks that the address exists before loading it.
    /// </summary>
    private const string ScaledPrefabAddress = "Celestial.{0}.Scaled.prefab";

    /// <summary>
    /// The material texture property searched for a body's surface map.
    /// </summary>
    private const string SurfaceTextureProperty = "_MainTex";

    // The direction the spheres are lit from.
    private static readonly Vector3 Light = new Vector3(-0.62f, 0.35f, 0.7f).normalized;

    private const float Rotation = 0.25f; // turns the surface map is rotated by on the sphere

    // The samples a ring texture is averaged into across its width, and the alpha below which a ring shows a gap.
    private const int RingProfileLength = 64;
    /// <summary>
    /// Profile samples with alpha below this leave the ring pixel transparent.
    /// </summary>
    private const byte RingGapAlpha = 48;
    /// <summary>
    /// The surface map is always read back at 256 by 128, two to one, whatever the source texture's
    /// size; Sphere's sampling assumes these dimensions.
    /// </summary>
    private const int SurfaceWidth = 256;
    private const int SurfaceHeight = 128;

    // One job runs at a time; it frees the runner when it is finished.
    private static bool _busy;
    /// <summary>
    /// Created on the first Enqueue; its Update drives the job queue.
    /// </summary>
    private static JobRunner? _runner;

    /// <summary>
    /// Raised with a body's name after its ring profiles are stored, so a listener can call Rings
    /// again and get the coloured version that is also cached.
    /// </summary>
    public static event Action<string>? RingColoursRead;

    /// <summary>
    /// Receives exceptions thrown synchronously by queued jobs.
    /// </summary>
    public static ILogger? Logger { get; set; }

    /// <summary>
    /// Surface maps are cached per body, null included, and concurrent requests gather in one
    /// waiter list so the prefab is loaded once.
    /// </summary>
    private static void GetSurface(string textureBody, Action<Color32[]> done)
    {
        if (Surfaces.TryGetValue(textureBody, out var cached))
        {
            done(cached);
            return;
        }

        if (SurfaceWaiters.TryGetValue(textureBody, out var waiting))
        {
            waiting.Add(done);
            return;
        }

        SurfaceWaiters[textureBody] = [done];
        ReadScaledPrefab<Color32[]?>(textureBody, prefab =>
        {
            var texture = SurfaceTexture(prefab);
            // The GPU read scales the texture to the fixed surface size rather than reading it at
            // its own size.
            return texture != null ? ReadBack(texture, SurfaceWidth, SurfaceHeight) : null;
        }, surface =>
        {
            // The waiter list is taken and removed before the callbacks run, so a callback that
            // asks again hits the cache.
            Surfaces[textureBody] = surface!;
            var waiters = SurfaceWaiters[textureBody];
            SurfaceWaiters.Remove(textureBody);
            foreach (var waiter in waiters)
            {
                waiter(surface!);
            }
        });
    }

    /// <summary>
    /// Light colours are cached per star, null meaning the prefab had no lighting data; calls made
    /// while a read is in flight each start their own read.
    /// </summary>
    private static void GetStarLight(string star, Action<Color?> done)
    {
        if (StarLights.TryGetValue(star, out var cached))
        {
            done(cached);
            return;
        }

        ReadScaledPrefab<Color?>(star, prefab =>
        {
            var lighting = prefab != null ? prefab.GetComponentInChildren<CelestialBodyLighting>(true) : null;
            // Null when the prefab, its lighting component or that component's data is missing;
            // SunColours then keeps the default palette.
            return lighting?.Data == null ? default(Color?) : lighting.Data.color;
        }, light =>
        {
            StarLights[star] = light;
            done(light);
        });
    }

    /// <summary>
    /// One profile per ring component on the scaled prefab, ordered by inner radius; a ring without
    /// a texture leaves a null entry, which Rings draws with the fallback palette.
    /// </summary>
    private static void GetRingProfiles(string body, Action<List<Color32[]>> done)
    {
        if (RingProfiles.TryGetValue(body, out var cached))
        {
            done(cached);
            return;
        }

        ReadScaledPrefab<List<Color32[]>>(body, prefab =>
        {
            var profiles = new List<Color32[]>();
            if (prefab == null)
            {
                return profiles;
            }

            foreach (var ring in prefab.GetComponentsInChildren<CelestialBodyRing>(true).OrderBy(r => r.innerRadius))
            {
                profiles.Add(ring.ringTexture != null ? RingProfile(ring.ringTexture) : null);
            }

            return profiles;
        }, profiles =>
        {
            // A missing prefab yields default, stored as an empty list so the body is not read
            // again.
            RingProfiles[body] = profiles ?? new List<Color32[]>();
            done(RingProfiles[body]);
            RingColoursRead?.Invoke(body);
        });
    }

    /// <summary>A ring texture's colours from its inner edge to its outer one, averaged over its rows.</summary>
    private static Color32[] RingProfile(Texture texture)
    {
        // The GPU read squeezes the ring texture to 64 by 4; each column is then averaged over the
        // 4 rows, giving one colour for each of 64 steps from the inner edge outward.
        var rows = ReadBack(texture, RingProfileLength, 4);
        var profile = new Color32[RingProfileLength];
        for (var x = 0; x < RingProfileLength; x++)
        {
            var red = 0;
            var green = 0;
            var blue = 0;
            var alpha = 0;
            for (var y = 0; y < 4; y++)
            {
                var colour = rows[(y * RingProfileLength) + x];
                red += colour.r;
                green += colour.g;
                blue += colour.b;
                alpha += colour.a;
            }

            // The average of four byte values always fits back in a byte.
            profile[x] = new Color32((byte)(red / 4), (byte)(green / 4), (byte)(blue / 4), (byte)(alpha / 4));
        }

        return profile;
    }

    /// <summary>Loads a body's scaled prefab as a job, reads it, and releases it; default when there is none.</summary>
    private static void ReadScaledPrefab<T>(string body, Func<GameObject, T> read, Action<T> done)
    {
        // The address is checked first, so a body without a scaled prefab answers default without
        // loading anything.
        var address = string.Format(ScaledPrefabAddress, body);
        Exists(address, hasPrefab =>
        {
            if (!hasPrefab)
            {
                done(default!);
                return;
            }

            // Loading is queued, so only one prefab is loaded and read at a time; the job stays
            // busy until the load callback runs.
            Enqueue(jobDone => GameManager.Instance!.Assets!.Load<GameObject>(address, prefab =>
            {
                T result = default!;
                try
                {
                    result = read(prefab);
                }
                finally
                {
                    // The prefab is released whether or not read throws, and done still receives a
                    // result, default on failure, before the queue is freed.
                    if (prefab != null)
                    {
                        GameManager.Instance.Assets.ReleaseAsset(prefab);
                    }

                    done(result);
                    jobDone();
                }
            }, true));
        });
    }

    /// <summary>
    /// Wraps synchronous work so jobDone runs even when work throws; the exception still reaches
    /// the runner's catch and is logged.
    /// </summary>
    private static void Run(Action jobDone, Action work)
    {
        try
        {
            work();
        }
        finally
        {
            jobDone();
        }
    }

    /// <summary>
    /// Five steps from the disc's centre outward, indexed by the step Sun picks; SunColours re-hues
    /// them per star.
    /// </summary>
    private static readonly Color32[] SunPalette =
    [
        new(0xFF, 0xFA, 0xD6, 0xFF),
        new(0xFF, 0xE8, 0x96, 0xFF),
        new(0xFF, 0xCC, 0x5C, 0xFF),
        new(0xF6, 0xA0, 0x3A, 0xFF),
        new(0xD6, 0x70, 0x28, 0xFF),
    ];

    /// <summary>
    /// Fallback ring colours, cycled by band index when no profile is available for that band.
    /// </summary>
    private static readonly Color32[] RingPalette =
    [
        new(0xDE, 0xC8, 0x9E, 0xFF),
        new(0xEC, 0xDC, 0xBA, 0xFF),
        new(0xC4, 0xAA, 0x80, 0xFF),
    ];

    private static readonly Dictionary<string, List<Color32[]>> RingProfiles = new();
    /// <summary>
    /// Keyed by name@pixels for body art, with /rings-back and /rings-front suffixes for ring
    /// halves; body art entries may be null.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Cache = new();
    /// <summary>
    /// Keyed by the art sprite itself.
    /// </summary>
    private static readonly Dictionary<Sprite, Sprite> Silhouettes = new();
    private static readonly Dictionary<string, List<Action<Sprite>>> Pending = new();
    private static readonly Dictionary<string, Color32[]> Surfaces = new();
    private static readonly Dictionary<string, List<Action<Color32[]>>> SurfaceWaiters = new();
    private static readonly Dictionary<string, Color?> StarLights = new();
    /// <summary>
    /// Each job receives a completion callback that it must call, at once or later, before the next
    /// job can start.
    /// </summary>
    private static readonly Queue<Action<Action>> Jobs = new();

    /// <summary>
    /// Starts at most one job per frame, and none while the previous job has not called its
    /// completion callback.
    /// </summary>
    private sealed class JobRunner : MonoBehaviour
    {
        private void Update()
        {
            if (_busy || Jobs.Count == 0)
            {
                return;
            }

            _busy = true;
            var job = Jobs.Dequeue();
            try
            {
                // For asynchronous jobs the callback runs later, so _busy stays set across frames
                // until then.
                job(() => _busy = false);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex);
                _busy = false; // a failed job must not stall the queue
            }
        }
    }

    /// <summary>
    /// Jobs are only queued here; they start on a later Update of the runner, never inside this
    /// call.
    /// </summary>
    private static void Enqueue(Action<Action> job)
    {
        Jobs.Enqueue(job);
        if (_runner != null)
        {
            return;
        }

        // The host object is made lazily, on the first job queued.
        var host = new GameObject("KERNEL Body Art");
        UnityEngine.Object.DontDestroyOnLoad(host); // kept across scenes
        host.hideFlags = HideFlags.HideAndDontSave; // hidden and never saved
        _runner = host.AddComponent<JobRunner>();
    }

    /// <summary>
    /// A ringed body's rings at this size: the half behind the body, the half in front of it, and their
    /// size in Map units. Null for a body without rings.
    /// </summary>
    public static (Sprite, Sprite, Vector2)? Rings(BodyEntry body, float size)
    {
        // Bodies without rings, or with no positive radius to scale them by, get no ring art.
        if (body.Rings.Count == 0 || body.Radius <= 0d)
        {
            return null;
        }

        var pixels = Pixels(size);
        var key = $"{body.BodyName}@{pixels}";
        // Both halves must be cached; they are only stored once the body's ring profiles have been
        // read.
        if (Cache.TryGetValue(key + "/rings-back", out var back) && Cache.TryGetValue(key + "/rings-front", out var front))
        {
            return (back, front, new Vector2(back.texture.width, back.texture.height) * Unit);
        }

        var hasProfiles = RingProfiles.TryGetValue(body.BodyName, out var profiles);
        if (!hasProfiles)
        {
            // Starts the profile read without waiting: this call draws with fallback colours, and
            // RingColoursRead signals when a coloured redraw is possible.
            GetRingProfiles(body.BodyName, _ => { });
        }

        // Ring bounds scale with the disc radius in pixels. Example: 20 pixels and an outermost
        // ring at 2 radii give radius 10, width ceil(40) + 4 = 44 and height max(20, ceil(12.8)) +
        // 4 = 24; both differ from 20 by an even amount, so Even leaves them.
        var radius = pixels / 2f;
        // Each band is its inner and outer radius in body radii, in the order of body.Rings.
        var bands = body.Rings.Select(ring => ((float)(ring.Inner / body.Radius), (float)(ring.Outer / body.Radius))).ToList();
        var reach = bands.Max(band => band.Item2);
        var width = Even(Mathf.CeilToInt(2f * radius * reach) + 4, pixels);
        var height = Even(Mathf.Max(pixels, Mathf.CeilToInt(2f * radius * reach * RingTilt)) + 4, pixels);
        var backTexture = NewTexture(width, height);
        var frontTexture = NewTexture(width, height);
        var colours = new Color32?[width * height];
        var centerX = width / 2f;
        var centerY = height / 2f;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Each pixel takes the first band that any of its nine sub-samples falls in;
                // pixels in no band stay empty.
                var band = RingBand(x, y, centerX, centerY, radius, bands);
                if (band < 0)
                {
                    continue;
                }

                // Profiles are matched to bands by index; a missing or null profile uses the
                // fallback palette directly, without brightening.
                var profile = hasProfiles && band < profiles!.Count ? profiles[band] : null;
                if (profile == null)
                {
                    colours[(y * width) + x] = RingPalette[band % RingPalette.Length];
                    continue;
                }

                var (inner, outer) = bands[band];
                // Bands narrower than 3 pixels take one alpha-weighted average, so they draw in a
                // single colour; wider bands sample the profile at the pixel's fraction across the
                // band, and a gap leaves the pixel empty.
                var colour = (outer - inner) * radius < 3f
                    ? AverageColour(profile)
                    : ProfileColour(profile, (RingDistance(x, y, centerX, centerY, radius) - inner) / (outer - inner));
                if (colour.HasValue)
                {
                    colours[(y * width) + x] = Brighten(colour.Value);
                }
            }
        }

        // All ring pixels of both halves are reduced to one shared five-colour palette.
        var palette = FivePalette(colours.Where(c => c.HasValue).Select(c => c.Value).ToList());
        var backPixels = new Color32[width * height];
        var frontPixels = new Color32[width * height];
        for (var index = 0; index < colours.Length; index++)
        {
            if (!colours[index].HasValue)
            {
                continue;
            }

            var nearest = Nearest(palette, colours[index].Value);
            // Texture row 0 is the bottom, so rows below the centre form the front half and rows
            // above form the back half; both textures share size and centre.
            if ((index / width) + 0.5f < centerY)
            {
                frontPixels[index] = nearest;
            }
            else
            {
                backPixels[index] = nearest;
            }
        }

        backTexture.SetPixels32(backPixels);
        backTexture.Apply();
        frontTexture.SetPixels32(frontPixels);
        frontTexture.Apply();
        back = ToSprite(backTexture);
        front = ToSprite(frontTexture);
        // Without profiles the sprites are fallback-coloured and returned uncached, so a call
        // after the profiles arrive draws them again.
        if (hasProfiles)
        {
            Cache[key + "/rings-back"] = back;
            Cache[key + "/rings-front"] = front;
        }

        return (back, front, new Vector2(width, height) * Unit);
    }

    /// <summary>How far a body's rings reach, in body radii; one for a body without rings.</summary>
    public static float RingReach(BodyEntry body)
    {
        // Example: an outermost ring at 150 around a radius of 60 reaches 2.5; rings lying inside
        // the body still report 1.
        if (body.Rings.Count == 0 || body.Radius <= 0d)
        {
            return 1f;
        }

        return Mathf.Max(1f, (float)(body.Rings.Max(ring => ring.Outer) / body.Radius));
    }

    /// <summary>The ring band any part of this pixel falls in, or -1 for none.</summary>
    private static int RingBand(int x, int y, float cx, float cy, float radius, List<(float, float)> bands)
    {
        for (var band = 0; band < bands.Count; band++)
        {
            for (var sampleY = 0; sampleY < 3; sampleY++)
            {
                for (var sampleX = 0; sampleX < 3; sampleX++)
                {
                    // Sub-samples sit at 0.1, 0.5 and 0.9 across the pixel; dividing dy by
                    // RingTilt undoes the vertical squash, so the ring's ellipse is tested as a
                    // circle, and a pixel only partly covered by a thin band still counts.
                    var dx = x + 0.1f + (0.4f * sampleX) - cx;
                    var dy = (y + 0.1f + (0.4f * sampleY) - cy) / RingTilt;
                    var distance = Mathf.Sqrt((dx * dx) + (dy * dy)) / radius;
                    if (distance >= bands[band].Item1 && distance <= bands[band].Item2)
                    {
                        return band;
                    }
                }
            }
        }

        return -1;
    }

    private static float RingDistance(int x, int y, float cx, float cy, float radius)
    {
        // Measured from the pixel centre with the same tilt correction, in body radii.
        var dx = x + 0.5f - cx;
        var dy = (y + 0.5f - cy) / RingTilt;
        return Mathf.Sqrt((dx * dx) + (dy * dy)) / radius;
    }

    private static Color32? ProfileColour(Color32[] profile, float t)
    {
        // t from 0 to 1 across the band maps to one sample, clamped: with 64 samples, t = 0.5
        // reads index 32 and t = 1 reads the last.
        var colour = profile[Mathf.Clamp((int)(t * profile.Length), 0, profile.Length - 1)];
        return colour.a >= RingGapAlpha ? colour : null;
    }

    private static Color32 AverageColour(Color32[] profile)
    {
        var red = 0f;
        var green = 0f;
        var blue = 0f;
        var weight = 0f;
        foreach (var colour in profile)
        {
            // Weighted by alpha so transparent gap samples add nothing; a fully transparent
            // profile falls back to the first ring palette colour.
            red += colour.r * colour.a;
            green += colour.g * colour.a;
            blue += colour.b * colour.a;
            weight += colour.a;
        }

        if (weight <= 0f)
        {
            return RingPalette[0];
        }

        return new Color32((byte)(red / weight), (byte)(green / weight), (byte)(blue / weight), byte.MaxValue);
    }

    /// <summary>The size, made one larger where needed so the body's disc sits centred in it.</summary>
    private static int Even(int size, int disc) => (size - disc) % 2 != 0 ? size + 1 : size;

    private static void Exists(string address, Action<bool> answer)
    {
        // Asks the addressable catalogue for locations only, loading nothing. A failed or empty
        // lookup answers false, and the handle is released before answering.
        Addressables.LoadResourceLocationsAsync(address).Completed += handle =>
        {
            var found = handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null && handle.Result.Count > 0;
            Addressables.Release(handle);
            answer(found);
        };
    }

    private static Texture? SurfaceTexture(GameObject prefab)
    {
        if (prefab == null)
        {
            return null;
        }

        // Returns the first material, in component order, whose surface property holds a
        // Texture2D; other texture types are passed over.
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var material in renderer.sharedMaterials)
            {
                if (material != null && material.HasProperty(SurfaceTextureProperty) && material.GetTexture(SurfaceTextureProperty) is Texture2D texture)
                {
                    return texture;
                }
            }
        }

        return null;
    }

    /// <summary>A lit sphere wrapped from the body's surface map, reduced to five colours.</summary>
    private static Texture2D Sphere(Color32[] map, int pixels)
    {
        // Spacing between neighbour samples in the surface map, at least 1: 20 pixels gives 256 /
        // 44 = 5.8, truncated to 5, so samples are 5 texels apart; large spheres use adjacent
        // texels.
        var spread = Mathf.Max(1, (int)(SurfaceWidth / (pixels * 2.2f)));
        var shaded = new Color32?[pixels * pixels];
        for (var row = 0; row < pixels; row++)
        {
            for (var column = 0; column < pixels; column++)
            {
                // x and y run from -1 to 1 over the pixel centres, y upward; pixels outside the
                // unit circle stay empty.
                var x = ((column + 0.5f) / pixels * 2f) - 1f;
                var y = 1f - ((row + 0.5f) / pixels * 2f);
                var squared = (x * x) + (y * y);
                if (squared > 1f)
                {
                    continue;
                }

                var z = Mathf.Sqrt(1f - squared);
                var latitude = Mathf.Asin(y);
                // Longitude from x and z, shifted by Rotation and wrapped to 0..1: the centre
                // pixel (x = 0) gets u = 0.25, column 64 of 256. v is 0 at the north pole and 1 at
                // the south.
                var u = Mathf.Repeat((Mathf.Atan2(x, z) + (Rotation * 2f * Mathf.PI)) / (2f * Mathf.PI), 1f);
                var v = 0.5f - (latitude / Mathf.PI);
                var mapX = (int)(u * SurfaceWidth);
                var mapY = Mathf.Min(SurfaceHeight - 1, (int)(v * SurfaceHeight));
                var red = 0f;
                var green = 0f;
                var blue = 0f;
                var samples = 0;
                // A 3 by 3 grid of samples around the texel; columns wrap around the map, rows
                // clamp at the poles.
                for (var dy = -spread; dy <= spread; dy += spread)
                {
                    for (var dx = -spread; dx <= spread; dx += spread)
                    {
                        var sampleY = Mathf.Clamp(mapY + dy, 0, SurfaceHeight - 1);
                        var sampleX = (((mapX + dx) % SurfaceWidth) + SurfaceWidth) % SurfaceWidth;
                        // Readback rows start at the bottom, so the row index is flipped to put v
                        // = 0 at the top.
                        var sample = map[((SurfaceHeight - 1 - sampleY) * SurfaceWidth) + sampleX];
                        red += sample.r;
                        green += sample.g;
                        blue += sample.b;
                        samples++;
                    }
                }

                var colour = Brighten(new Color(red / samples / 255f, green / samples / 255f, blue / samples / 255f));
                // Lighting runs from 0.72 on the side facing away to 1.05 facing the light; the
                // conversion to Color32 clamps the product.
                var lighting = 0.72f + (0.33f * Mathf.Max(0f, Vector3.Dot(new Vector3(x, y, z), Light)));
                shaded[(row * pixels) + column] = colour * lighting;
            }
        }

        var palette = FivePalette(shaded.Where(c => c.HasValue).Select(c => c.Value).ToList());
        var output = NewTexture(pixels, pixels);
        var colours = new Color32[pixels * pixels];
        for (var row = 0; row < pixels; row++)
        {
            for (var column = 0; column < pixels; column++)
            {
                var pixel = shaded[(row * pixels) + column];
                if (pixel.HasValue)
                {
                    // shaded was filled top row first while texture row 0 is the bottom, so rows
                    // are flipped here; Nearest returns opaque palette colours.
                    colours[((pixels - 1 - row) * pixels) + column] = Nearest(palette, pixel.Value);
                }
            }
        }

        output.SetPixels32(colours);
        output.Apply();
        return output;
    }

    /// <summary>A star's disc and corona, drawn at the Map's size.</summary>
    private static Texture2D Sun(int pixels, string name, Color? light)
    {
        var palette = SunColours(light);
        var glow = Glow(pixels);
        // The texture holds the disc plus the corona on each side, the same sum StarArtScale uses.
        var side = pixels + (glow * 2);
        var rand = new System.Random((int)ResearchSidebar.Hash(name)); // seeded by name: the same sun each time
        var colours = new Color32[side * side];
        var center = side / 2f;
        var radius = pixels / 2f;
        for (var y = 0; y < side; y++)
        {
            for (var x = 0; x < side; x++)
            {
                var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(center, center));
                if (distance <= radius)
                {
                    // Normalised distance plus up to 0.09 of jitter either way picks the palette
                    // step, giving ragged bands: without jitter, t = 0.5 is step 1 and t = 0.9 is
                    // step 3.
                    var t = (distance / radius) + (((float)rand.NextDouble() - 0.5f) * 0.18f);
                    var step = t < 0.35f ? 0 : t < 0.62f ? 1 : t < 0.84f ? 2 : t < 0.95f ? 3 : 4;
                    colours[(y * side) + x] = palette[Mathf.Clamp(step, 0, 4)];
                }
                else if (distance <= radius + glow)
                {
                    // t is 1 at the disc edge and 0 at the corona's outside; the corona uses
                    // palette step 3 at 55%, 30% or 12% alpha in three rings.
                    var t = 1f - ((distance - radius) / glow);
                    var corona = palette[3];
                    corona.a = (byte)(255f * (t > 0.66f ? 0.55f : t > 0.33f ? 0.3f : 0.12f));
                    colours[(y * side) + x] = corona;
                }
            }
        }

        var output = NewTexture(side, side);
        output.SetPixels32(colours);
        output.Apply();
        return output;
    }

    /// <summary>The sun palette, turned to the hue of the star's light.</summary>
    private static Color32[] SunColours(Color? light)
    {
        if (!light.HasValue)
        {
            return SunPalette;
        }

        var full = light.Value;
        // Dividing by the brightest channel makes a dim light give the same tint as a bright one
        // with equal channel ratios; a black light keeps the default palette.
        var brightest = Mathf.Max(full.r, Mathf.Max(full.g, full.b));
        if (brightest <= 0f)
        {
            return SunPalette;
        }

        RgbToHls(new Color(full.r / brightest, full.g / brightest, full.b / brightest), out var hue, out _, out var strength);
        return SunPalette.Select(step =>
        {
            // Each step keeps its own lightness, so the disc's light-to-dark order survives the
            // re-hue; a white light has saturation 0 and turns the palette grey.
            RgbToHls(step, out _, out var lightness, out var stepSaturation);
            Color32 shift = HlsToRgb(hue, lightness, stepSaturation * strength); // her light's hue, saturation scaled by hers
            shift.a = byte.MaxValue;
            return shift;
        }).ToArray();
    }

    /// <summary>Any texture's pixels, read back through the GPU at the size asked for.</summary>
    private static Color32[] ReadBack(Texture source, int width, int height)
    {
        // Blit scales the source into a temporary ARGB32 target of the requested size; the
        // previously active render texture is restored before the target is released.
        var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(source, target);
        var previous = RenderTexture.active;
        RenderTexture.active = target;
        var readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
        readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
        readback.Apply();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(target);
        var pixels = readback.GetPixels32();
        // The pixels are already copied out, so the temporary texture can go.
        UnityEngine.Object.Destroy(readback);
        return pixels;
    }

    private static Color Brighten(Color colour)
    {
        RgbToHls(colour, out var hue, out var lightness, out var saturation);
        // Example: lightness 0.4 and saturation 0.3 become 0.56 and 0.485; lightness is capped at
        // 0.92 so nothing turns pure white.
        lightness = Mathf.Min(0.92f, (lightness * 1.25f) + 0.06f);
        saturation = Mathf.Min(1f, (saturation * 1.45f) + 0.05f);
        return HlsToRgb(hue, lightness, saturation);
    }

    private static Color32[] FivePalette(List<Color32> colours)
    {
        // An empty set gets a single grey, so Nearest always has a palette.
        if (colours.Count == 0)
        {
            return [new Color32(0x80, 0x80, 0x80, 0xFF)];
        }

        // k-means with five centres seeded at brightness quantiles: with 9 colours, sorted indices
        // 0, 2, 4, 6 and 8. Twelve passes assign each colour to its nearest centre, ties to the
        // lower index, and move centres to their means; a centre with no colours stays put, so
        // duplicates are possible.
        var sorted = colours.OrderBy(c => c.r + c.g + c.b).ToList();
        var centers = new Vector3[5];
        for (var i = 0; i < 5; i++)
        {
            var c = sorted[i * (sorted.Count - 1) / 4];
            centers[i] = new Vector3(c.r, c.g, c.b);
        }

        for (var iter = 0; iter < 12; iter++)
        {
            var sums = new Vector3[5];
            var counts = new int[5];
            foreach (var c in colours)
            {
                var v = new Vector3(c.r, c.g, c.b);
                var best = 0;
                for (var i = 1; i < 5; i++)
                {
                    if ((v - centers[i]).sqrMagnitude < (v - centers[best]).sqrMagnitude)
                    {
                        best = i;
                    }
                }

                sums[best] += v;
                counts[best]++;
            }

            for (var i = 0; i < 5; i++)
            {
                if (counts[i] > 0)
                {
                    centers[i] = sums[i] / counts[i];
                }
            }
        }

        // Centres are truncated to bytes and come out opaque.
        return centers.Select(c => new Color32((byte)c.x, (byte)c.y, (byte)c.z, 255)).ToArray();
    }

    private static Color32 Nearest(Color32[] palette, Color32 colour)
    {
        // Squared RGB distance, alpha ignored; on ties the earlier palette entry wins.
        var best = palette[0];
        var bestDist = int.MaxValue;
        foreach (var c in palette)
        {
            var dr = c.r - colour.r;
            var dg = c.g - colour.g;
            var db = c.b - colour.b;
            var d = (dr * dr) + (dg * dg) + (db * db);
            if (d < bestDist)
            {
                best = c;
                bestDist = d;
            }
        }

        return best;
    }

    private static void RgbToHls(Color c, out float h, out float l, out float s)
    {
        var max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        var min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        // Hue, lightness and saturation all lie in 0..1; greys get hue and saturation 0.
        l = (max + min) / 2f;
        if (Mathf.Approximately(max, min))
        {
            h = s = 0f;
            return;
        }

        var d = max - min;
        s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
        if (Mathf.Approximately(max, c.r))
        {
            h = ((c.g - c.b) / d) + (c.g < c.b ? 6f : 0f);
        }
        else if (Mathf.Approximately(max, c.g))
        {
            h = ((c.b - c.r) / d) + 2f;
        }
        else
        {
            h = ((c.r - c.g) / d) + 4f;
        }

        // Hue sectors 0..6 scaled to 0..1: pure red is 0, green 1/3, blue 2/3.
        h /= 6f;
    }

    private static Color HlsToRgb(float h, float l, float s)
    {
        if (s <= 0f)
        {
            return new Color(l, l, l);
        }

        // Inverse of RgbToHls: each channel reads Hue at the hue shifted by a third of a turn.
        var q = l < 0.5f ? l * (1f + s) : l + s - (l * s);
        var p = (2f * l) - q;
        return new Color(Hue(p, q, h + (1f / 3f)), Hue(p, q, h), Hue(p, q, h - (1f / 3f)));
    }

    private static float Hue(float p, float q, float t)
    {
        // Channel value over the wrapped hue: a ramp up, a plateau at q, a ramp down, then p.
        t = Mathf.Repeat(t, 1f);
        if (t < 1f / 6f)
        {
            return p + ((q - p) * 6f * t);
        }

        if (t < 0.5f)
        {
            return q;
        }

        if (t < 2f / 3f)
        {
            return p + ((q - p) * ((2f / 3f) - t) * 6f);
        }

        return p;
    }

    private static Texture2D NewTexture(int width, int height)
    {
        // Art textures are uncompressed, without mipmaps, point-filtered and clamped so pixels
        // stay sharp at texel size.
        return new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
    }

    private static Sprite ToSprite(Texture2D texture)
    {
        // Set again here because shipped textures arrive from the loader with their own filter
        // mode.
        texture.filterMode = FilterMode.Point;
        // The pivot is the sprite's centre.
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
}
