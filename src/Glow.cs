using System.Diagnostics.CodeAnalysis;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace Evremex;

// When a creature is sent away, it stands still and turns white. A ball of
// light grows at the middle of its body, and a sound plays. The white then
// fades out. After that the creature is removed, or hidden for a while, or
// given back its own look. A pillar of light rises where it stood and goes
// out again. When a creature is called in, the pillar comes down from
// above. The ball grows and the creature fades in from white. It then
// shows its own look again, and the light goes out.
[SuppressMessage("ReSharper", "InconsistentNaming")]
internal static class Glow
{
    // Everything is made from the game's own primitives: a sphere for the
    // ball of light and a cylinder for the pillar.
    private static readonly Color White = new Color(3f, 3f, 3f, 1f);
    /// <summary>
    /// Channels above 1 push the white past plain white.
    /// </summary>
    private static readonly Color LightColor = new Color(1f, 0.95f, 0.8f, 1f);

    // How long the white takes to come in, how long it holds, and how long
    // it takes to go out.
    private const float GlowIn = 0.35f;
    private const float GlowHold = 0.25f;
    private const float FadeOut = 0.7f;

    // The life of the pillar and of the ball beside it.
    private const float PillarUp = 0.3f;
    private const float BallIn = 0.25f;
    private const float BallOut = 0.25f;
    private const float PillarOut = 0.6f;
    private const float Height = 60f;
    private const float PillarWidth = 0.3f;

    // The size of the ball when no spot gives one, and how strong its light is.
    private const float BallSize = 0.45f;
    private const float LightIntensity = 2.4f;

    // The game's own sound prefabs. The start of the healing sound plays as
    // the glow comes in. Its end plays as an arrival finishes. The offering
    // sound goes with the pillar. Each is played at a lower volume.
    private const string ShineSound = "sfx_dverger_heal_start";
    private const string ShownSound = "sfx_dverger_heal_finish";
    private const string PillarSound = "sfx_offering";
    private const float SoundVolume = 0.7f;

    // The poses a light spot can be given for.
    private const string Idle = "idle";
    private const string Walk = "walk";
    private const string Run = "run";

    // The routed RPC that tells the other clients of a glow. It carries the
    // creature's id and a kind: 0 for leaving, 1 for arriving.
    private const string Rpc = "Evremex_Glow";
    /// <summary>
    /// Null values are kept for prefabs that were not found.
    /// </summary>
    private static readonly Dictionary<string, GameObject> _sounds = new Dictionary<string, GameObject>();
    private static GameObject _soundHold;

    private static Material NewMat(Color c)
    {
        Shader shader = Shader.Find("Sprites/Default");
        // Null when the shader is missing; callers then skip the white, and shapes keep their
        // default material.
        if (!shader) return null;
        return new Material(shader) { color = c };
    }

    private static void SetAlpha(Material m, Color c, float a)
    {
        if (m) m.color = new Color(c.r, c.g, c.b, a);
    }

    private static GameObject Shape(PrimitiveType type, string name, Material m)
    {
        GameObject shape = GameObject.CreatePrimitive(type);
        shape.name = name;
        Collider collider = shape.GetComponent<Collider>();
        // The shapes are only for show, so nothing should bump into them.
        if (collider) Object.Destroy(collider);
        Renderer renderer = shape.GetComponent<Renderer>();
        if (m) renderer.sharedMaterial = m;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return shape;
    }

    // The renderers of the creature's body. Its rope is left out.
    private static List<Renderer> Skin(Character c)
    {
        List<Renderer> skin = new List<Renderer>();
        foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
        {
            if (!r || !r.enabled) continue;
            if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
            if (r.name.StartsWith("Evremex_Rope")) continue;
            skin.Add(r);
        }
        return skin;
    }

    // The body's own materials with the white laid over them.
    private static void Overlay(List<Renderer> skin, Dictionary<Renderer, Material[]> own, Material white)
    {
        foreach (Renderer r in skin)
        {
            if (!r) continue;
            // Every renderer in skin has an entry, as own is filled from the same list.
            Material[] mats = own[r];
            // A material past the mesh's submesh count is drawn again over the last submesh, so
            // the white lies on top of the body's own look.
            Material[] over = new Material[mats.Length + 1];
            mats.CopyTo(over, 0);
            over[mats.Length] = white;
            r.sharedMaterials = over;
        }
    }

    // Every material of the body replaced by the white.
    private static void AllWhite(List<Renderer> skin, Dictionary<Renderer, Material[]> own, Material white)
    {
        foreach (Renderer r in skin)
        {
            if (!r) continue;
            // A renderer with no materials still gets one white.
            Material[] mats = new Material[Mathf.Max(1, own[r].Length)];
            for (int i = 0; i < mats.Length; i++) mats[i] = white;
            r.sharedMaterials = mats;
        }
    }

    private static void Restore(List<Renderer> skin, Dictionary<Renderer, Material[]> own)
    {
        foreach (Renderer r in skin)
        {
            if (r) r.sharedMaterials = own[r];
        }
    }

    // A sound prefab by name: from the scene's prefabs, else from any loaded
    // root object of that name that is not a networked one. Looked up once.
    private static GameObject FindSound(string name)
    {
        if (_sounds.TryGetValue(name, out GameObject prefab)) return prefab;
        prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        if (!prefab)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Only root objects without a ZNetView, so a copy never becomes a networked
                // object.
                if (go && go.name == name && !go.transform.parent && !go.GetComponent<ZNetView>())
                {
                    prefab = go;
                    break;
                }
            }
        }
        // A missing prefab is cached as null too, so the full object search runs only once per
        // name.
        _sounds[name] = prefab;
        Plugin.Debug("[glow] sound " + name + (prefab ? " found" : " not found"));
        return prefab;
    }

    // The sound is made under an inactive holder, so its volume can be
    // turned down before it starts to play.
    private static void Sound(string name, Vector3 at)
    {
        try
        {
            GameObject prefab = FindSound(name);
            if (!prefab) return;
            // Rebuilt if the holder was destroyed.
            if (!_soundHold)
            {
                _soundHold = new GameObject("Evremex_SoundHold");
                // Objects made under an inactive parent stay inactive, so their sounds do not
                // start during Instantiate.
                _soundHold.SetActive(false);
                Object.DontDestroyOnLoad(_soundHold);
            }
            GameObject sound = Object.Instantiate(prefab, at, Quaternion.identity, _soundHold.transform);
            foreach (ZSFX sfx in sound.GetComponentsInChildren<ZSFX>(true))
            {
                sfx.m_minVol *= SoundVolume;
                sfx.m_maxVol *= SoundVolume;
            }
            foreach (AudioSource source in sound.GetComponentsInChildren<AudioSource>(true)) source.volume *= SoundVolume;
            // Moving the sound out of the inactive holder makes it active, so it starts with the
            // lowered volume; the world position is kept.
            sound.transform.SetParent(null, true);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("[glow] sound " + name + ": " + ex.Message);
        }
    }

    // Where the light sits on a creature, for each prefab and pose, as a
    // point in the creature's own space and a ball size. The spots are read
    // from glow.txt in Evremex_models. Without that file, the one built
    // into the plugin is used. The file is read again when it changes.
    private static string SpotsFile => Path.Combine(Path.Combine(Paths.ConfigPath, "Evremex_models"), "glow.txt");
    private static Dictionary<string, Spot> _spots = null;
    private static System.DateTime _spotsTime = System.DateTime.MinValue;
    private class Spot
    {
        public Vector3 at;
        public float size;
    }

    // Each row holds a prefab, an optional pose, x y z, and an optional
    // size. Empty rows and rows starting with "#" are skipped.
    private static Dictionary<string, Spot> ReadSpots(string text)
    {
        Dictionary<string, Spot> spots = new Dictionary<string, Spot>();
        foreach (string raw in text.Split('\n'))
        {
            string row = raw.Trim();
            // Trim also drops the carriage return left by splitting on '\n' only.
            if (row.Length == 0 || row.StartsWith("#")) continue;
            
        string[] cells = row.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (cells.Length < 4) continue;
        
            // When the second cell is not a number, it is the pose.
            float size = BallSize;
            CultureInfo info = CultureInfo.InvariantCulture;
            NumberStyles styles = NumberStyles.Float;
            int first = 1;
            string pose = Idle;
            // "Wolf 0 1.2 0.5" is an idle spot at (0, 1.2, 0.5) of size 0.45; "Wolf run 0 1.2 0.5
            // 0.8" is a run spot of size 0.8. A pose that reads as a number is taken as x.
            if (!float.TryParse(cells[1], styles, info, out float _))
            {
                // Keys are matched case-sensitively, so only the lowercase idle, walk and run are
                // ever looked up.
                pose = cells[1];
                first = 2;
            }
            // With a pose, five cells are needed; the check above only ensured four.
            if (cells.Length < first + 3) continue;
            if (!float.TryParse(cells[first], styles, info, out float x) ||
                !float.TryParse(cells[first + 1], styles, info, out float y) ||
                !float.TryParse(cells[first + 2], styles, info, out float z)) continue;
            // On failure TryParse writes 0 into size, which the clamp below lifts to 0.1, not to
            // the default.
            if (cells.Length > first + 3) float.TryParse(cells[first + 3], styles, info, out size);
            
            // Keyed "prefab|pose". A row without a pose counts as idle.
            spots[cells[0] + "|" + pose] = new Spot
            {
                at = new Vector3(x, y, z),
                size = Mathf.Clamp(size, 0.1f, 3f),
            };
        }
        return spots;
    }

    // How the creature is moving right now. A drake on the ground walks.
    // In the air it runs only when it moves fast. Any other creature
    // goes by its speed and by whether it runs.
    private static string PoseOf(Character c)
    {
        if (!c) return Idle;
        Vector3 v = c.GetVelocity();
        // Only horizontal speed counts.
        v.y = 0f;
        float s = v.magnitude;
        if (Drake.Is(c))
        {
            if (c.IsFlying())
            {
                return s > 3f ? Run : Idle;
            }
            return Walk;
        }
        // At 0.3 m/s it is idle, at 3 m/s walking unless it runs, at 6 m/s running.
        return s < 0.5f ? Idle : (c.IsRunning() || s > 5f ? Run : Walk);
    }

    // The spot for the creature's prefab and pose. When that pose has none,
    // the first of idle, walk and run that has one is used.
    private static Spot SpotOf(Character c, string pose)
    {
        try
        {
            string f = SpotsFile;
            // A changed write time reloads the file; if the file is removed after being read, the
            // spots already read stay in use.
            if (File.Exists(f))
            {
                System.DateTime t = File.GetLastWriteTimeUtc(f);
                if (_spots == null || t != _spotsTime)
                {
                    _spots = ReadSpots(File.ReadAllText(f));
                    _spotsTime = t;
                    Plugin.Debug("[glow] light spots from " + f + ": " + _spots.Count);
                }
            }
            else if (_spots == null)
            {
                // No file: the one built into the plugin, read once.
                _spots = new Dictionary<string, Spot>();
                using (System.IO.Stream s = typeof(Glow).Assembly.GetManifestResourceStream("Evremex.glow.txt"))
                {
                    // Without the resource the spots stay empty, and every creature uses the
                    // body's middle.
                    if (s != null) using (System.IO.StreamReader r = new System.IO.StreamReader(s)) _spots = ReadSpots(r.ReadToEnd());
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("[glow] light spots: " + ex.Message);
            // On failure the spots last read are kept, or an empty set if none were.
            if (_spots == null) _spots = new Dictionary<string, Spot>();
        }
        if (!c) return null;
        string prefab = Utils.GetPrefabName(c.gameObject);
        if (_spots.TryGetValue(prefab + "|" + pose, out Spot spot)) return spot;
        foreach (string fallback in new[] { Idle, Walk, Run }) if (_spots.TryGetValue(prefab + "|" + fallback, out spot)) return spot;
        return null;
    }

    // The ball's size, scaled with the creature.
    private static float SizeOf(Character c, string pose)
    {
        Spot spot = SpotOf(c, pose);
        // A spot size of 0.45 on a creature scaled 2 gives a 0.9 m ball; the scale never counts
        // below 0.1.
        float scale = c ? Mathf.Max(0.1f, c.transform.lossyScale.y) : 1f;
        return (spot != null ? spot.size : BallSize) * scale;
    }

    // The spot when there is one. Otherwise the middle of the largest
    // skinned mesh, or the creature's own centre point.
    private static Vector3 Centre(Character c, List<Renderer> skin, string pose)
    {
        Spot spot = SpotOf(c, pose);
        if (spot != null)
        {
            Transform t = c.transform;
            // The spot is in the creature's own space, so it follows its position, turn and scale.
            return t.TransformPoint(spot.at);
        }
        Renderer big = null;
        float volume = 0f;
        foreach (Renderer r in skin)
        {
            if (!r || !(r is SkinnedMeshRenderer)) continue;
            Bounds b = r.bounds;
            // The size diagonal stands in for volume; only skinned meshes are compared.
            float v = b.size.sqrMagnitude;
            if (v > volume) { volume = v; big = r; }
        }
        return big != null ? big.bounds.center : c.GetCenterPoint();
    }

    // Stops the creature where it is: its AI is turned off and it is pinned.
    private static void Hold(Character c)
    {
        if (!c) return;
        BaseAI ai = c.GetComponent<BaseAI>();
        if (ai) ai.enabled = false;
        c.SetMoveDir(Vector3.zero);
        // At most one pin per creature.
        if (!c.GetComponent<Pinned>()) c.gameObject.AddComponent<Pinned>();
    }

    private static void Release(Character c)
    {
        if (!c) return;
        Pinned pinned = c.GetComponent<Pinned>();
        // The pin's OnDestroy gives the animation its speed back.
        if (pinned) Object.Destroy(pinned);
        BaseAI ai = c.GetComponent<BaseAI>();
        if (ai) ai.enabled = true;
    }

    // Sends a creature away with the glow. "gone" removes it at the end.
    internal static void Leave(Character c, bool gone)
    {
        if (!c || !Plugin.Instance)
        {
            // With no plugin to run the glow, a creature to be removed is removed at once.
            if (gone) Remove(c);
            return;
        }
        // Told before the glow starts, while the creature's view is still valid.
        Tell(c, GlowAway);
        Plugin.Instance.StartCoroutine(LeaveNow(c, gone, false));
    }

    private static IEnumerator LeaveNow(Character c, bool gone, bool hidden)
    {
        // "gone": the creature is removed at the end. "hidden": it stays
        // out of sight for a while, as seen by the other clients.
        Material white = NewMat(White);
        Material ballMat = NewMat(LightColor);
        List<Renderer> skin = Skin(c);
        Dictionary<Renderer, Material[]> own = new Dictionary<Renderer, Material[]>();
        foreach (Renderer r in skin) own[r] = r.sharedMaterials;
        bool removed = false;
        // The pose is read before Hold pins the creature, because PoseOf goes by velocity and a
        // held creature stands still.
        string pose = PoseOf(c);
        Vector3 centre = Centre(c, skin, pose);
        float size = SizeOf(c, pose);
        Plugin.Debug("[glow] " + Utils.GetPrefabName(c.gameObject) + " (" + pose + "): light " + (SpotOf(c, pose) != null ? "where the editor put it" : "at the middle of its body") + ", ball " + size.ToString("0.00") + " m");
        GameObject ball;
        Light lamp;
        try
        {
            Hold(c);
            if (white != null) Overlay(skin, own, white);

            ball = Shape(PrimitiveType.Sphere, "Evremex_LightBall", ballMat);
            // Starts at zero size and grows with the white.
            ball.transform.localScale = Vector3.zero;
            lamp = ball.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = LightColor;
            lamp.range = 10f; lamp.intensity = 0f;

            Sound(ShineSound, centre);
            // The ball, its light and the white grow in together.
            float t = 0f;
            // Every loop on the creature stops early once it has been destroyed.
            while (t < GlowIn && c)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / GlowIn);
                centre = Centre(c, skin, pose);
                SetAlpha(white, White, k);
                ball.transform.position = centre;
                ball.transform.localScale = Vector3.one * size * k;
                lamp.intensity = LightIntensity * k;
                yield return null;
            }
            // From here the body shows only the white, so fading its alpha to zero below leaves
            // the creature unseen.
            if (c && white != null) AllWhite(skin, own, white);
            // Full white even when the loop above ended early.
            SetAlpha(white, White, 1f);
            t = 0f;
            while (t < GlowHold && c)
            {
                t += Time.deltaTime;
                centre = Centre(c, skin, pose);
                ball.transform.position = centre;
                yield return null;
            }
            // The white fades out.
            t = 0f;
            while (t < FadeOut && c)
            {
                t += Time.deltaTime;
                SetAlpha(white, White, 1f - Mathf.Clamp01(t / FadeOut));
                yield return null;
            }
            if (gone)
            {
                Remove(c);
                removed = true;
            }
            else if (hidden && c)
            {
                // The creature stays unseen for a while, then gets back its
                // own look.
                Plugin.Instance.StartCoroutine(ShowAgainLater(c, skin, own, white));
                // The white material still sits on every renderer of the now unseen body, so it
                // passes to ShowAgainLater, which destroys it after restoring; clearing it here
                // keeps the finally block below from destroying it early.
                white = null;
            }
            else if (c)
            {
                Restore(skin, own);
                Release(c);
            }
        }
        finally
        {
            // Also removes the creature when the steps above throw before it was removed.
            if (gone && !removed) Remove(c);
            if (white != null) Object.Destroy(white);
        }
        // The pillar rises where the creature was. The ball goes out beside it.
        yield return PillarNow(centre, ball, lamp, ballMat);
    }
    
    private static IEnumerator PillarNow(Vector3 at, GameObject ball, Light lamp, Material ballMat)
    {
        // Called from Pillar there is no ball yet, so one is made at full size and full light.
        if (!ball)
        {
            ballMat = NewMat(LightColor);
            ball = Shape(PrimitiveType.Sphere, "Evremex_LightBall", ballMat);
            ball.transform.position = at;
            ball.transform.localScale = Vector3.one * BallSize;
            lamp = ball.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = LightColor;
            lamp.range = 10f;
            lamp.intensity = LightIntensity;
        }
        Material pillarMat = NewMat(LightColor);
        GameObject pillar = Shape(PrimitiveType.Cylinder, "Evremex_LightPillar", pillarMat);
        Sound(PillarSound, at);
        try
        {
            float t = 0f;
            while (t < PillarUp)
            {
                t += Time.deltaTime;
                float h = Height * Mathf.Clamp01(t / PillarUp);
                // The cylinder primitive is 2 units tall, so a y scale of h/2 gives height h, and
                // raising it by h/2 keeps its foot at the spot; at h = 60 the scale is 30 and the
                // middle sits 30 m up.
                pillar.transform.localScale = new Vector3(PillarWidth, h * 0.5f, PillarWidth);
                pillar.transform.position = at + Vector3.up * (h * 0.5f);
                yield return null;
            }
            // The ball and its light go out beside the pillar.
            t = 0f;
            // Shrinks from whatever size the ball had, full size when called from Pillar.
            Vector3 full = ball.transform.localScale;
            while (t < BallOut)
            {
                t += Time.deltaTime;
                float k = 1f - Mathf.Clamp01(t / BallOut);
                ball.transform.localScale = full * k;
                if (lamp) lamp.intensity = LightIntensity * k;
                yield return null;
            }
            ball.SetActive(false);
            // The pillar fades and gets thinner.
            t = 0f;
            while (t < PillarOut)
            {
                t += Time.deltaTime;
                float k = 1f - Mathf.Clamp01(t / PillarOut);
                SetAlpha(pillarMat, LightColor, k);
                // The width goes from 0.3 down to 0.12 m while the height stays full.
                float w = PillarWidth * (0.4f + (1f - 0.4f) * k);
                pillar.transform.localScale = new Vector3(w, Height * 0.5f, w);
                yield return null;
            }
            yield break;
        }
        finally
        {
            // Runs when the pillar ends as well as when the coroutine is stopped.
            Object.Destroy(pillar);
            if (ball) Object.Destroy(ball);
            if (pillarMat) Object.Destroy(pillarMat);
            if (ballMat) Object.Destroy(ballMat);
        }
    }

    private static IEnumerator ShowAgainLater(Character c, List<Renderer> skin, Dictionary<Renderer, Material[]> own, Material white)
    {
        // Until then the creature stays pinned and unseen.
        yield return new WaitForSeconds(StealthDelay);
        if (c) { Restore(skin, own); Release(c); }
        if (white != null) Object.Destroy(white);
    }

    // The routed RPC is registered once on each ZRoutedRpc instance.
    private static ZRoutedRpc _registeredOn;
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private const int GlowAway = 0, GlowAppear = 1;
    // How long a client waits for the creature to show up, how near it must
    // be for the glow to be shown, and how long a creature stays hidden.
    private const float AwayWait = 0.3f, AppearWait = 2f;
    private const float Range = 150f;
    private const float StealthDelay = 5f;

    internal static void Register()
    {
        // A new ZRoutedRpc instance gets the handler again; the same one never gets it twice.
        if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _registeredOn) return;
        ZRoutedRpc.instance.Register<ZDOID, int>(Rpc, OnGlow);
        _registeredOn = ZRoutedRpc.instance;
    }

    // Tells every client of the glow, by the creature's id and the kind.
    private static void Tell(Character c, int kind)
    {
        ZNetView view = Leash.View(c);
        if (ZRoutedRpc.instance == null || !view || !view.IsValid()) return;
        Register();
        // Everybody includes the sender, which OnGlow skips.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, view.GetZDO().m_uid, kind);
    }

    private static void OnGlow(long sender, ZDOID id, int kind)
    {
        // The sender shows the glow already.
        if (sender == ZNet.GetUID() || !Plugin.Instance || !Player.m_localPlayer) return;
        Plugin.Instance.StartCoroutine(Remote(id, kind));
    }

    // Waits a little for the creature to be there on this client, then
    // shows the glow if it is near enough. A leaving creature is only
    // hidden here; its removal comes over the network.
    private static IEnumerator Remote(ZDOID id, int kind)
    {
        // An arriving creature may still be coming in over the network, so it is looked for up to
        // 2 s, 20 tries; a leaving one is already there, so 3 tries.
        float wait = kind == GlowAppear ? AppearWait : AwayWait;
        float t = 0f;
        while (t < wait)
        {
            GameObject object_ = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            Character c = object_ ? object_.GetComponent<Character>() : null;
            if (c)
            {
                // Beyond 150 m from the local player no glow is shown.
                if (Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) > Range) break;
                if (kind == GlowAway)
                {
                    // Hidden rather than removed: it comes back after StealthDelay unless the
                    // network removes it first.
                    yield return LeaveNow(c, false, true);
                    break;
                }
                else
                {
                    yield return ArriveNow(c);
                    yield break;
                }
            }
            yield return new WaitForSeconds(0.1f);
            // Counts in fixed steps, not in real time passed.
            t += 0.1f;
        }
    }

    // Only the pillar, at a given spot.
    internal static void Pillar(Vector3 at)
    {
        if (Plugin.Instance) Plugin.Instance.StartCoroutine(PillarNow(at, null, null, null));
    }

    private static void Remove(Character c)
    {
        if (!c) return;
        ZNetView view = Leash.View(c);
        if (!view || !view.IsValid()) return;
        // This client takes ownership before it destroys the networked object.
        if (!view.IsOwner()) view.ClaimOwnership();
        ZNetScene.instance.Destroy(c.gameObject);
    }

    // Calls a creature in with the glow.
    internal static void Arrive(Character c)
    {
        if (!c || !Plugin.Instance) return;
        Tell(c, GlowAppear);
        Plugin.Instance.StartCoroutine(ArriveNow(c));
    }

    private static IEnumerator ArriveNow(Character c)
    {
        Hold(c);
        yield return null;
        // The creature may be gone after the frame.
        if (!c) yield break;
        Material white = NewMat(White);
        Material ballMat = NewMat(LightColor);
        Material pillarMat = NewMat(LightColor);
        List<Renderer> skin = Skin(c);
        Dictionary<Renderer, Material[]> own = new Dictionary<Renderer, Material[]>();
        foreach (Renderer r in skin) own[r] = r.sharedMaterials;
        string pose = PoseOf(c);
        Vector3 centre = Centre(c, skin, pose);
        float size = SizeOf(c, pose);
        Plugin.Debug("[glow] " + Utils.GetPrefabName(c.gameObject) + " arrives (" + pose + "): light " + (SpotOf(c, pose) != null ? "where the editor put it" : "at the middle of its body"));
        GameObject ball = Shape(PrimitiveType.Sphere, "Evremex_LightBall", ballMat);
        ball.transform.position = centre;
        ball.transform.localScale = Vector3.zero;
        Light lamp = ball.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = LightColor;
        lamp.range = 10f;
        GameObject pillar = Shape(PrimitiveType.Cylinder, "Evremex_LightPillar", pillarMat);
        try
        {
            // The creature starts out all white and unseen.
            if (white != null)
            {
                AllWhite(skin, own, white);
                SetAlpha(white, White, 0f);
            }
            Sound(PillarSound, centre);
            // The pillar comes down from above.
            float t = 0f;
            while (t < PillarUp)
            {
                t += Time.deltaTime;
                float h = Height * Mathf.Clamp01(t / PillarUp);
                pillar.transform.localScale = new Vector3(PillarWidth, h * 0.5f, PillarWidth);
                // The top stays at Height above the centre while the foot comes down; at h = 30
                // the pillar spans 30 to 60 m up, and at h = 60 it spans 0 to 60 m.
                pillar.transform.position = centre + Vector3.up * (Height - h * 0.5f);
                yield return null;
            }
            // The ball grows in while the pillar fades and gets thinner.
            t = 0f;
            // The ball reaches full size after 0.25 s while the pillar fades over the full 0.6 s.
            while (t < PillarOut)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / BallIn);
                float fade = 1f - Mathf.Clamp01(t / PillarOut);
                ball.transform.localScale = Vector3.one * size * k;
                lamp.intensity = LightIntensity * k;
                SetAlpha(pillarMat, LightColor, fade);
                float w = PillarWidth * (0.4f + (1f - 0.4f) * fade);
                pillar.transform.localScale = new Vector3(w, Height * 0.5f, w);
                yield return null;
            }
            pillar.SetActive(false);
            Sound(ShownSound, centre);
            // The creature fades in, white.
            t = 0f;
            while (t < FadeOut)
            {
                t += Time.deltaTime;
                SetAlpha(white, White, Mathf.Clamp01(t / FadeOut));
                // If the creature is gone, the finally block still destroys the ball, the pillar
                // and the materials.
                if (!c) yield break;
                yield return null;
            }
            SetAlpha(white, White, 1f);
            t = 0f;
            while (t < GlowHold)
            {
                t += Time.deltaTime;
                if (!c) yield break;
                yield return null;
            }
            // Its own look comes back under the white, and the white and the
            // ball go out.
            if (c && white != null) Overlay(skin, own, white);
            t = 0f;
            while (t < PillarOut)
            {
                t += Time.deltaTime;
                float k = 1f - Mathf.Clamp01(t / PillarOut);
                SetAlpha(white, White, k);
                ball.transform.localScale = Vector3.one * size * k;
                lamp.intensity = LightIntensity * k;
                if (!c) yield break;
                yield return null;
            }
        }
        finally
        {
            // Restores the look and releases the pin whenever the creature still exists, however
            // the steps above ended.
            if (c)
            {
                Restore(skin, own);
                Release(c);
            }
            Object.Destroy(pillar);
            Object.Destroy(ball);
            if (white != null) Object.Destroy(white);
            if (ballMat != null) Object.Destroy(ballMat);
            if (pillarMat != null) Object.Destroy(pillarMat);
        }
    }

    // Keeps a creature where it stood. Its body is held in place, and after
    // the second frame its animation is frozen. The animation speed comes
    // back when the pin is removed.
    internal class Pinned : MonoBehaviour
    {
        private Vector3 _pos;
        private Quaternion _rot;
        private Rigidbody _body;
        private Character _c;
        private Animator _anim;
        private int _frames;
        private float _animSpeed = 1f;

        private void Awake()
        {
            // Awake runs within AddComponent, so the pin holds the place where Hold was called.
            _pos = transform.position;
            _rot = transform.rotation;
            _body = GetComponent<Rigidbody>();
            _c = GetComponent<Character>();
        }

        private void Keep()
        {
            if (_c) _c.SetMoveDir(Vector3.zero);
            if (_body)
            {
                _body.velocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
                _body.position = _pos;
                _body.rotation = _rot;
            }
            transform.position = _pos;
            transform.rotation = _rot;
        }

        /// <summary>
        /// Held after each physics step and again after each frame's update.
        /// </summary>
        private void FixedUpdate()
        {
            Keep();
        }

        private void LateUpdate()
        {
            Keep();
            if (++_frames == 2)
            {
                _anim = GetComponentInChildren<Animator>();
                if (_anim)
                {
                    _animSpeed = _anim.speed;
                    _anim.speed = 0f;
                }
            }
            else if (_anim && _frames > 2)
            {
                // Kept at zero each frame after the second.
                _anim.speed = 0f;
            }
        }

        private void OnDestroy()
        {
            // A stored speed of zero comes back as 1; if no animator was found, nothing is
            // changed.
            if (_anim) _anim.speed = _animSpeed > 0f ? _animSpeed : 1f;
        }
    }
}
