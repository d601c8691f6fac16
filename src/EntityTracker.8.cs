/*
 * Holds the tuning values and runtime state for entity encounters, and turns that state into sound
 * and pictures. The two encounter sound sources get their clips chosen by
 * IsInterplanetaryEncounter and their volumes crossfaded by distance each update, while
 * ground-entity audio follows the chase flags. The entity textures are loaded from the mod's
 * Textures folder through coroutines and drawn as screen-space GUI overlays, with a world-space
 * quad billboard for the eye. It can also shake the game window for a few frames through native
 * window calls, and can force fog off for debugging. OnDestroy undoes crew, EVA, window and fog
 * changes, despawns entities and unsubscribes the game events.
 */
using KSP.UI.Screens;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Random = UnityEngine.Random;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// NonPublic is included so that private members of the game's types can be read through
    /// reflection.
    /// </summary>
    private static readonly BindingFlags ExpressionFieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// GetField returns null when the game type has no field of that name, so each of these may be
    /// null; they are resolved once, when the class is first used.
    /// </summary>
    private static readonly FieldInfo ExpressionPanicLevelField = typeof(kerbalExpressionSystem).GetField("panicLevel", ExpressionFieldFlags);
    private static readonly FieldInfo ExpressionFearFactorField = typeof(kerbalExpressionSystem).GetField("fearFactor", ExpressionFieldFlags);
    private static readonly FieldInfo ExpressionWheeLevelField = typeof(kerbalExpressionSystem).GetField("wheeLevel", ExpressionFieldFlags);
    private static readonly FieldInfo ExpressionTargetField = typeof(kerbalExpressionSystem).GetField("targetExpression", ExpressionFieldFlags);
    private static readonly FieldInfo ExpressionCurrentField = typeof(kerbalExpressionSystem).GetField("expression", ExpressionFieldFlags);
    private static readonly FieldInfo EvaRunSpeedField = typeof(KerbalEVA).GetField("runSpeed", ExpressionFieldFlags);
    private static readonly FieldInfo EvaBoundSpeedField = typeof(KerbalEVA).GetField("boundSpeed", ExpressionFieldFlags);
    /// <summary>
    /// Fixed model rotations: identity leaves the Laythe creature unturned, while the others rotate
    /// 90 degrees about X, the rake in the opposite direction.
    /// </summary>
    private static readonly Quaternion LaytheCreatureModelAxisCorrection = Quaternion.identity;
    private static readonly Quaternion SeaModelAxisCorrection = Quaternion.Euler(90f, 0f, 0f);
    private static readonly Quaternion BloopModelAxisCorrection = Quaternion.Euler(90f, 0f, 0f);
    private static readonly Quaternion RakeModelAxisCorrection = Quaternion.Euler(-90f, 0f, 0f);

    /// <summary>
    /// Speeds saved per KerbalEVA in evaSpeedBeforePanic.
    /// </summary>
    private sealed class EvaSpeedState
    {
        public float runSpeed;
        public float boundSpeed;
    }

    /// <summary>
    /// Parameters for one entry in mapContacts; radius is a double while the other fields are
    /// floats.
    /// </summary>
    private class UnknownMapContact
    {
        public float phase;
        public double radius;
        public float inclination;
        public float angularRate;
        public float visibleStart;
    }

    /// <summary>
    /// Distance scale for UpdateSound: proximity is 1 - distance / this value, so at 25000 m it is
    /// 0.5, and at 50000 m or beyond it is 0.
    /// </summary>
    private float currentSpawnDistanceMetres = 50000f;
    private bool alwaysVisible = true;
    private bool tufxGlitchOnArrival = true;
    private bool randomEncounters = true;
    private bool debugTools = true;
    private float approachSpeedMetresPerSecond = 120f;
    private float blackboxSpeedMultiplier = 1f;
    private float groundEntitySpeedMultiplier = 1f;
    private float seaEntitySpeedMultiplier = 1f;
    private float eyeSpeedMultiplier = 1f;
    /// <summary>
    /// Timers are in seconds, and the chance values are fractions between 0 and 1.
    /// </summary>
    private float randomCheckSeconds = 45f;
    private float baseEncounterChance = 0.025f;
    private float groundEncounterChance = 0.25f;
    private float highEncounterMultiplier = 8f;
    private float rareEncounterMultiplier = 0.2f;
    private float randomCooldownSeconds = 1800f;
    private float groundEncounterCooldownSeconds = 600f;
    /// <summary>
    /// Comma-separated body names.
    /// </summary>
    private string immuneBodies = "Laythe,Vall,Tylo,Bop";
    private string highEncounterBodies = "Eeloo";
    private string rareEncounterBodies = "Pol,Kerbin";
    private float escapeDistanceGainMetres = 3000f;
    private float survivalEscapeSeconds = 180f;
    private bool survivalJolt = true;
    private int lastCountdownSecond = -1;
    private float bulkEncounterChance = 0.25f;
    private float bulkEncounterCooldownSeconds = 600f;
    /// <summary>
    /// Each status string starts as "NONE".
    /// </summary>
    private string bulkEntityStatus = "NONE";
    private float laytheCreatureEncounterChance = 0.18f;
    private float laytheCreatureEncounterCooldownSeconds = 600f;
    private string laytheCreatureStatus = "NONE";
    private float seaEncounterChance = 0.18f;
    private float seaEncounterCooldownSeconds = 600f;
    private string seaEntityStatus = "NONE";
    private float bloopEncounterChance = 0.14f;
    private float bloopEncounterCooldownSeconds = 900f;
    private string bloopEntityStatus = "NONE";
    private float rakeEncounterChance = 0.06f;
    private float rakeEncounterCooldownSeconds = 1200f;
    private string rakeEntityStatus = "NONE";
    private bool groundEntityDebugRadar = true;
    private string groundEntityStatus = "NONE";
    private bool unknownMapContacts = true;
    private readonly List<UnknownMapContact> mapContacts = new List<UnknownMapContact>();
    private readonly Dictionary<AudioSource, float> mutedMusicSources = new Dictionary<AudioSource, float>();
    private readonly Dictionary<ProtoCrewMember, float> courageBeforeTerror = new Dictionary<ProtoCrewMember, float>();
    private readonly Dictionary<KerbalEVA, EvaSpeedState> evaSpeedBeforePanic = new Dictionary<KerbalEVA, EvaSpeedState>();
    private bool trackerVisible = true;
    /// <summary>
    /// GUI rectangles in pixels; the toolbar panel starts at y 285, which is 20 px below the
    /// tracker panel's bottom edge at 120 + 145.
    /// </summary>
    private Rect panel = new Rect(18f, 120f, 275f, 145f);
    private Rect toolbarPanel = new Rect(18f, 285f, 250f, 320f);
    /// <summary>
    /// File names are looked up under GameData, the mod folder, then Textures.
    /// </summary>
    private const string VisualFileName = "black-box.png";
    private const string InterplanetaryVisualFileName = "red-box.png";
    /// <summary>
    /// Textures created by LoadEyeVisual, kept here as well as in eyeTexture and eyeBlinkTexture.
    /// </summary>
    private Texture2D eyeRawTexture;
    private Texture2D eyeBlinkRawTexture;

    /// <summary>
    /// Chooses the interplanetary clip when one is set and falls back to the normal clip otherwise.
    /// The clip is swapped only when it differs, so repeated calls do not restart a sound that is
    /// already playing.
    /// </summary>
    private void ApplyDistantSoundForEncounter()
    {
        if (distantAudio == null)
        {
            return;
        }

        AudioClip desiredClip = IsInterplanetaryEncounter()
            ? (interplanetaryDistantClip ?? normalDistantClip)
            : normalDistantClip;

        // A null desired clip leaves whatever clip is already assigned.
        if (desiredClip != null && distantAudio.clip != desiredClip)
        {
            bool wasPlaying = distantAudio.isPlaying;

            distantAudio.Stop();
            distantAudio.clip = desiredClip;

            // Playback resumes only if the source was playing and the game is not paused;
            // UpdateSound starts it later otherwise.
            if (wasPlaying && Time.timeScale > 0f)
            {
                distantAudio.Play();
            }
        }

        // PlayIfLoaded in UpdateSound reads this flag, so a source with no clip is never started.
        distantSoundLoaded = distantAudio.clip != null;
    }

    /// <summary>
    /// Same clip selection as ApplyDistantSoundForEncounter, for the nearby source and its flag.
    /// </summary>
    private void ApplyNearbySoundForEncounter()
    {
        if (nearbyAudio == null)
        {
            return;
        }

        AudioClip desiredClip = IsInterplanetaryEncounter()
            ? (interplanetaryNearbyClip ?? normalNearbyClip)
            : normalNearbyClip;

        if (desiredClip != null && nearbyAudio.clip != desiredClip)
        {
            bool wasPlaying = nearbyAudio.isPlaying;

            nearbyAudio.Stop();
            nearbyAudio.clip = desiredClip;

            if (wasPlaying && Time.timeScale > 0f)
            {
                nearbyAudio.Play();
            }
        }

        nearbySoundLoaded = nearbyAudio.clip != null;
    }

    /// <summary>
    /// Fills the existing visualTexture in place with the image that suits the encounter type. It
    /// stops quietly if the file is missing, the request fails, or visualTexture is null.
    /// </summary>
    private IEnumerator LoadVisual()
    {
        string filename = IsInterplanetaryEncounter()
            ? InterplanetaryVisualFileName
            : VisualFileName;

        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Textures", filename);
        if (!File.Exists(path))
        {
            yield break;
        }

        // The URL is built by hand, turning Windows backslashes into forward slashes.
        using (WWW www = new WWW("file:///" + path.Replace("\\", "/")))
        {
            yield return www;

            if (!string.IsNullOrEmpty(www.error) || visualTexture == null)
            {
                yield break;
            }

            // LoadImage resizes the texture to the image, and passing false keeps it readable on
            // the CPU so that GetPixels still works on it.
            visualTexture.LoadImage(www.bytes, false);

            // The interplanetary texture, when one exists, takes the same bytes only when they are
            // the interplanetary image, so a normal load never replaces it.
            if (filename == InterplanetaryVisualFileName)
                interplanetaryVisualTexture?.LoadImage(www.bytes, false);
        }
    }

    /// <summary>
    /// Unlike LoadVisual, this creates a new texture, so it works even when
    /// interplanetaryVisualTexture is still null.
    /// </summary>
    private IEnumerator LoadInterplanetaryVisual()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Textures", InterplanetaryVisualFileName);

        if (!File.Exists(path))
        {
            yield break;
        }

        // Uri.AbsoluteUri gives an escaped file URL for the path.
        using (WWW w = new WWW(new System.Uri(path).AbsoluteUri))
        {
            yield return w;

            if (!string.IsNullOrEmpty(w.error))
            {
                yield break;
            }

            // The 2x2 size is only a starting size; LoadImage replaces it with the image's
            // dimensions.
            Texture2D loadedTexture = new Texture2D(2, 2);

            loadedTexture.LoadImage(w.bytes, false);

            // RAW interplanetary image.
            interplanetaryVisualTexture = loadedTexture;
        }
    }

    /// <summary>
    /// The blink flag chooses both the target field and its backing raw texture. The load is
    /// skipped unless that target field is already non-null, and the field is then replaced by a
    /// newly created texture.
    /// </summary>
    private IEnumerator LoadEyeVisual(string filename, bool blink)
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Textures", filename);
        if (!File.Exists(path) || (blink ? eyeBlinkTexture : eyeTexture) == null)
        {
            yield break;
        }

        using (WWW w = new WWW(new System.Uri(path).AbsoluteUri))
        {
            yield return w;

            if (!string.IsNullOrEmpty(w.error))
            {
                yield break;
            }

            if (blink)
            {
                eyeBlinkRawTexture = new Texture2D(2, 2);
                eyeBlinkRawTexture.LoadImage(w.bytes, false);
                eyeBlinkTexture = eyeBlinkRawTexture;
            }
            else
            {
                eyeRawTexture = new Texture2D(2, 2);
                eyeRawTexture.LoadImage(w.bytes, false);
                eyeTexture = eyeRawTexture;
            }
        }
    }

    /// <summary>
    /// Clears alpha on pixels whose three channels all exceed 0.92: (0.95, 0.95, 0.93) turns
    /// transparent, while (0.95, 0.95, 0.90) is kept. The texture must be readable, and Apply
    /// uploads the result to the GPU.
    /// </summary>
    private static void MakeNearWhiteTransparent(Texture2D texture)
    {
        Color[] pixels = texture.GetPixels();
        for (int i = 0; i < pixels.Length; i++)
        {
            Color p = pixels[i];
            if (p.r > 0.92f && p.g > 0.92f && p.b > 0.92f)
            {
                p.a = 0f;
            }
            pixels[i] = p;
        }
        texture.SetPixels(pixels);
        texture.Apply();
    }

    /// <summary>
    /// Crossfades the two sources by distance. Example with a 50000 m scale and the entity at 20000
    /// m: proximity is 0.6, InverseLerp(0, 0.6) gives 1, so distantVolume is 0.7. In the
    /// non-interplanetary branch the distant fade is InverseLerp(0.55, 1) = 0.11, about 0.026 after
    /// SmoothStep, giving a distant volume of about 0.68. The nearby source gets InverseLerp(0.35,
    /// 1) = 0.38, which becomes about 0.31.
    /// </summary>
    private void UpdateSound()
    {
        if (distantAudio == null || nearbyAudio == null)
        {
            return;
        }

        // When tracking stops, no vessel is active, or the game is paused, both sources are
        // silenced and paused.
        if (!tracking || FlightGlobals.ActiveVessel == null || Time.timeScale <= 0f)
        {
            PauseAudio(distantAudio);
            PauseAudio(nearbyAudio);
            return;
        }

        // The sound object follows the entity so that fully 3D (spatialBlend 1) playback comes
        // from the entity's position.
        entitySoundObject.transform.position = entityPosition;

        double distanceMetres = (entityPosition - FlightGlobals.ActiveVessel.GetWorldPos3D()).magnitude;

        float proximity01 =
            Mathf.Clamp01(1f - (float)(distanceMetres / currentSpawnDistanceMetres));

        float distantVolume =
            Mathf.SmoothStep(0f, 0.7f, Mathf.InverseLerp(0f, 0.6f, proximity01));

        // Interplanetary encounters play as 2D sound, so the source position has no effect. The
        // crossfade is keyed to SpawnDistanceMetres instead of currentSpawnDistanceMetres.
        if (IsInterplanetaryEncounter())
        {
            distantAudio.spatialBlend = 0f;
            nearbyAudio.spatialBlend = 0f;

            // 0 at the normal encounter distance, 1 when the entity is on top of the vessel.
            float interplanetaryCloseBlend = Mathf.InverseLerp(
                SpawnDistanceMetres,
                0f,
                (float)distanceMetres);

            distantAudio.volume =
                distantVolume * (1f - Mathf.SmoothStep(0f, 1f, interplanetaryCloseBlend));

            nearbyAudio.volume =
                Mathf.SmoothStep(0f, 0.95f, interplanetaryCloseBlend);
        }
        else
        {
            distantAudio.spatialBlend = 1f;
            nearbyAudio.spatialBlend = 1f;

            distantAudio.volume =
                distantVolume * (1f - Mathf.SmoothStep(0f, 0.75f, Mathf.InverseLerp(0.55f, 1f, proximity01)));

            nearbyAudio.volume =
                Mathf.SmoothStep(0f, 0.95f, Mathf.InverseLerp(0.35f, 1f, proximity01));
        }

        // Play is called only on a source that is not already playing, so a running clip is not
        // restarted.
        PlayIfLoaded(distantAudio, distantSoundLoaded);
        PlayIfLoaded(nearbyAudio, nearbySoundLoaded);
    }

    /// <summary>
    /// Ground audio runs only while the entity is active and chasing, not standing down or
    /// retreating, and the game is not paused.
    /// </summary>
    private void UpdateGroundEntitySound()
    {
        bool shouldPlayGroundAudio =
            groundEntityActive && groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating && Time.timeScale > 0f;

        UpdateGroundAudioSource(groundFootstepsAudio, groundFootstepsLoaded, shouldPlayGroundAudio);
        UpdateGroundAudioSource(groundScreamAudio, groundScreamLoaded, shouldPlayGroundAudio);
    }

    /// <summary>
    /// A null source is ignored, and a source with nothing loaded is never started; one that is no
    /// longer needed is paused, not stopped.
    /// </summary>
    private static void UpdateGroundAudioSource(AudioSource source, bool loaded, bool shouldPlay)
    {
        if (source == null)
        {
            return;
        }

        if (!shouldPlay)
        {
            if (source.isPlaying)
            {
                source.Pause();
            }
            return;
        }

        if (loaded && !source.isPlaying)
        {
            source.Play();
        }
    }

    /// <summary>
    /// There is no null check here, so the caller must pass a live source; UpdateSound checks both
    /// sources before calling.
    /// </summary>
    private static void PauseAudio(AudioSource source)
    {
        source.volume = 0f;

        if (source.isPlaying)
        {
            source.Pause();
        }
    }

    private static void PlayIfLoaded(AudioSource source, bool loaded)
    {
        if (loaded && !source.isPlaying)
        {
            source.Play();
        }
    }

    /// <summary>
    /// Does nothing when the jolt setting is off or the game is fullscreen. It saves the window's
    /// rectangle through GetWindowRect and arms eight frames of shaking for UpdateWindowJolt.
    /// </summary>
    private void TriggerWindowJolt()
    {
        if (!survivalJolt || Screen.fullScreen)
        {
            return;
        }

        IntPtr window = Process.GetCurrentProcess().MainWindowHandle;

        // If the rectangle cannot be read, nothing is armed, so RestoreWindowPosition never moves
        // the window to an unread position.
        if (window == IntPtr.Zero || !GetWindowRect(window, out originalWindowRect))
        {
            return;
        }

        hasOriginalWindowRect = true;
        joltFramesRemaining = 8;
    }

    /// <summary>
    /// Each call uses up one frame: frames 7 to 1 move the window, and reaching 0 restores its
    /// saved position. That gives seven random moves from an arming of 8.
    /// </summary>
    private void UpdateWindowJolt()
    {
        if (joltFramesRemaining <= 0)
        {
            return;
        }

        IntPtr window = Process.GetCurrentProcess().MainWindowHandle;

        if (window == IntPtr.Zero)
        {
            joltFramesRemaining = 0;
            return;
        }

        joltFramesRemaining--;

        if (joltFramesRemaining == 0)
        {
            RestoreWindowPosition();
            return;
        }

        // Random.Range with ints excludes its upper bound, so each offset is between -32 and 32
        // pixels from the saved corner.
        int left = originalWindowRect.Left + Random.Range(-32, 33);
        int top = originalWindowRect.Top + Random.Range(-32, 33);

        SetWindowPos(window, IntPtr.Zero, left, top, 0, 0, NoSizeNoZOrderNoActivate);
    }

    /// <summary>
    /// The real fog state is captured only on the first disable, so repeated disables do not
    /// overwrite it with false. Re-enabling restores that state and clears the capture.
    /// </summary>
    private void SetDebugWaterFogDisabled(bool disabled)
    {
        if (disabled && !fogStateCaptured)
        {
            fogEnabledBeforeDebug = RenderSettings.fog;
            fogStateCaptured = true;
        }

        debugDisableWaterFog = disabled;

        if (!disabled && fogStateCaptured)
        {
            RenderSettings.fog = fogEnabledBeforeDebug;
            fogStateCaptured = false;
        }
    }

    /// <summary>
    /// Forces fog off on every call while the override is set; restoring fog happens only in
    /// SetDebugWaterFogDisabled(false).
    /// </summary>
    private void UpdateDebugFogOverride()
    {
        if (debugDisableWaterFog)
        {
            RenderSettings.fog = false;
        }
    }

    /// <summary>
    /// The saved rectangle and the frame count are cleared even when no window handle is available.
    /// </summary>
    private void RestoreWindowPosition()
    {
        if (!hasOriginalWindowRect)
        {
            return;
        }

        IntPtr window = Process.GetCurrentProcess().MainWindowHandle;

        if (window != IntPtr.Zero)
        {
            SetWindowPos(
                window,
                IntPtr.Zero,
                originalWindowRect.Left,
                originalWindowRect.Top,
                0,
                0,
                NoSizeNoZOrderNoActivate);
        }

        hasOriginalWindowRect = false;
        joltFramesRemaining = 0;
    }

    /// <summary>
    /// Draws the eye through GUI calls, so it must run in the GUI pass. It is skipped when the eye
    /// is behind the camera, blocked by anything other than the active vessel, or entirely off
    /// screen.
    /// </summary>
    private void DrawEyeOverlay()
    {
        if (!eyeEntityActive || eyeTexture == null || FlightGlobals.ActiveVessel == null)
        {
            return;
        }

        Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;

        if (camera == null)
        {
            return;
        }

        Vector3 screenPoint = camera.WorldToScreenPoint(eyeEntityPosition);

        if (screenPoint.z <= 0f)
        {
            return;
        }
        Vector3 path = eyeEntityPosition - camera.transform.position;
        float range = path.magnitude;
        if (range > 0.01f)
        {
            // The ray covers all layers, ignores triggers, and stops 0.05 m short of the eye; the
            // first hit that is not part of the active vessel hides the eye.
            RaycastHit[] hits = Physics.RaycastAll(camera.transform.position, path / range, range - 0.05f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                Transform hitTransform = h.collider != null ? h.collider.transform : null;
                if (hitTransform != null && hitTransform.IsChildOf(FlightGlobals.ActiveVessel.transform))
                {
                    continue;
                }
                return;
            }
        }

        // This is the focal length in pixels. With a 60 degree field of view and a 1080 px screen
        // it is 1080 / (2 * tan 30) ≈ 935, so 6 m at 1000 m depth draws at about 5.6 px.
        float screenHeightMetres = Screen.height / (2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
        float sizePixels = 6f * screenHeightMetres / Mathf.Max(0.01f, screenPoint.z);
        // The pixel size is capped at the value of SeaSpawnMinimumMetres.
        sizePixels = Mathf.Min(sizePixels, SeaSpawnMinimumMetres);

        // The eye is culled only when it lies fully outside the screen, allowing a half-size
        // margin on each side.
        if (screenPoint.x < -sizePixels * 0.5f || screenPoint.x > Screen.width + sizePixels * 0.5f ||
            screenPoint.y < -sizePixels * 0.5f || screenPoint.y > Screen.height + sizePixels * 0.5f)
        {
            return;
        }

        // A blink lasts 0.3 s of every 3 s of real time, so it continues while the game is paused
        // or time-warped.
        bool blinking = Mathf.Repeat(Time.realtimeSinceStartup, 3f) < 0.3f;
        Texture2D textureToUse = blinking && eyeBlinkTexture != null ? eyeBlinkTexture : eyeTexture;

        // GUI y runs downward while screen-point y runs upward, hence Screen.height - y.
        GUI.DrawTexture(new Rect(screenPoint.x - sizePixels * 0.5f, Screen.height - screenPoint.y - sizePixels * 0.5f,
            sizePixels, sizePixels), textureToUse, ScaleMode.ScaleToFit, true);
    }

    /// <summary>
    /// Creates the quad the first time it is needed. Its collider is removed so it cannot block the
    /// raycast in DrawEyeOverlay. If neither shader is found, the object is destroyed and creation
    /// is tried again on the next call.
    /// </summary>
    private void UpdateEyeBillboard()
    {
        if (!eyeEntityActive || eyeTexture == null) return;

        if (eyeBillboardObject == null)
        {
            eyeBillboardObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
            eyeBillboardObject.name = "EntityTracker_JoolEye";
            Collider billboardCollider = eyeBillboardObject.GetComponent<Collider>();
            if (billboardCollider != null) Destroy(billboardCollider);

            Shader shader = Shader.Find("Unlit/Transparent");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            if (shader == null)
            {
                Destroy(eyeBillboardObject);
                eyeBillboardObject = null;
                return;
            }

            eyeBillboardMaterial = new Material(shader);
            Renderer renderer = eyeBillboardObject.GetComponent<Renderer>();
            renderer.material = eyeBillboardMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if (camera == null || eyeBillboardMaterial == null) return;

        bool blinking = Mathf.Repeat(Time.realtimeSinceStartup, 3f) < 0.3f;
        eyeBillboardMaterial.mainTexture = blinking && eyeBlinkTexture != null ? eyeBlinkTexture : eyeTexture;

        eyeBillboardObject.transform.position = eyeEntityPosition;
        Vector3 toCamera = camera.transform.position - eyeBillboardObject.transform.position;
        // LookRotation is skipped when the camera is almost exactly at the quad, where the
        // direction would be zero.
        if (toCamera.sqrMagnitude > 0.001f)
        {
            eyeBillboardObject.transform.rotation = Quaternion.LookRotation(toCamera.normalized, camera.transform.up);
        }

        // The quad is 6 units wide, with a height of about 0.61 of its width.
        eyeBillboardObject.transform.localScale = new Vector3(6f, 3.6757345f, 1f);
    }

    /// <summary>
    /// The font is 5.5% of the smaller screen side, for example 59 px on a 1080 px screen. Alpha
    /// stays at full until the timer drops below 10 and then fades with it.
    /// </summary>
    private void DrawEyeWarning()
    {
        if (eyeWarningTextTimer <= 0f)
        {
            return;
        }

        GUIStyle style = new GUIStyle(GUI.skin.label);
        style.fontSize = Mathf.RoundToInt(Mathf.Min(Screen.width, Screen.height) * 0.055f);
        style.fontStyle = FontStyle.Bold;
        style.alignment = TextAnchor.MiddleCenter;
        style.normal.textColor = new Color(1f, 0.08f, 0.08f, Mathf.Clamp01(eyeWarningTextTimer / 10f));

        GUI.Label(new Rect(0f, Screen.height * 0.62f, Screen.width, style.fontSize * 1.7f), "DON'T GO TO BOP", style);
    }

    /// <summary>
    /// Sizes the entity by its actual distance to the vessel rather than by camera depth, with no
    /// occlusion test. Interplanetary encounters multiply the 6 m size by
    /// ScientistFleeDistanceMetres. The alwaysVisible setting keeps a floor of 3 px, and the value
    /// of SeaSpawnMinimumMetres caps the size.
    /// </summary>
    private void DrawVisualOverlay()
    {
        if (visualTexture == null || FlightGlobals.ActiveVessel == null)
        {
            return;
        }

        Camera camera =
            FlightCamera.fetch != null
                ? FlightCamera.fetch.mainCamera
                : Camera.main;

        if (camera == null)
        {
            return;
        }

        Vector3 screenPoint =
            camera.WorldToScreenPoint(entityPosition);

        if (screenPoint.z <= 0f)
        {
            return;
        }

        float screenHeightMetres =
            Screen.height /
            (2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));

        double actualDistanceMetres =
            (entityPosition - FlightGlobals.ActiveVessel.GetWorldPos3D()).magnitude;

        // In interplanetary encounters, the target size is scaled up by ScientistFleeDistanceMetres.
        float logicalTargetSize =
            6f * (
                IsInterplanetaryEncounter()
                    ? ScientistFleeDistanceMetres
                    : 1f
            );

        float sizePixels =
            logicalTargetSize *
            screenHeightMetres /
            Mathf.Max(0.01f, (float)actualDistanceMetres);

        if (alwaysVisible)
        {
            // Normal rule: far away remains visible from a distance.
            sizePixels = Mathf.Max(sizePixels, 3f);
        }

        // Prevent giant blobs when very close.
        sizePixels = Mathf.Min(sizePixels, SeaSpawnMinimumMetres);

        float halfSize = sizePixels * 0.5f;

        float centreX = screenPoint.x;
        float centreY = screenPoint.y;

        if (centreX < -halfSize ||
            centreX > Screen.width + halfSize ||
            centreY < -halfSize ||
            centreY > Screen.height + halfSize)
        {
            return;
        }

        Rect guiRect =
            new Rect(
                centreX - halfSize,
                Screen.height - centreY - halfSize,
                sizePixels,
                sizePixels);

        // Falls back to visualTexture when the interplanetary texture has not loaded.
        Texture2D textureToDraw =
            IsInterplanetaryEncounter() &&
            interplanetaryVisualTexture != null
                ? interplanetaryVisualTexture
                : visualTexture;

        GUI.DrawTexture(
            guiRect,
            textureToDraw,
            ScaleMode.ScaleToFit,
            true);
    }

    /// <summary>
    /// The static instance is cleared only if it still points at this component. The component then
    /// undoes its changes, despawns every entity, and removes its event handlers so the game stops
    /// calling into a destroyed object.
    /// </summary>
    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }

        RestoreCrewCourage();
        RestoreEvaPanicSpeed();
        RestoreWindowPosition();
        SetDebugWaterFogDisabled(false);
        DespawnGroundEntity();
        DespawnBulkEntity();
        DespawnSeaEntity();
        DespawnBloopEntity();
        DespawnRakeEntity();
        DespawnEyeEntity();

        GameEvents.onGUIApplicationLauncherReady.Remove(AddToolbarButton);
        GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveToolbarButton);
        GameEvents.onGameStateLoad.Remove(OnGameStateLoaded);
        GameEvents.OnScienceRecieved.Remove(OnScienceReceived);
        GameEvents.OnExperimentDeployed.Remove(OnExperimentDeployed);

        RemoveToolbarButton();

        if (entitySoundObject != null)
        {
            Destroy(entitySoundObject);
        }

        if (ambientSoundObject != null)
        {
            Destroy(ambientSoundObject);
        }
    }

    /// <summary>
    /// The signed angle is measured around the vessel's up axis from its forward axis. Adding 360
    /// and taking the remainder maps -90 to 270, so the result runs from 0 to 360.
    /// </summary>
    private int BearingTo(Vessel vessel)
    {
        Vector3 toEntity = (entityPosition - vessel.GetWorldPos3D()).normalized;

        float bearing =
            Vector3.SignedAngle(vessel.transform.forward, toEntity, vessel.transform.up);

        return Mathf.RoundToInt((bearing + 360f) % 360f);
    }

    /// <summary>
    /// For example, 1500 gives "1.50 km", while 999.6 stays in metres and rounds to "1000 m".
    /// </summary>
    private static string FormatDistance(double metres)
    {
        return metres >= 1000
            ? (metres / 1000).ToString("F2") + " km"
            : metres.ToString("F0") + " m";
    }

    /// <summary>
    /// Returns true whenever any GUI control holds keyboard focus.
    /// </summary>
    private static bool IsTypingInControl()
    {
        return GUIUtility.keyboardControl != 0;
    }

}
