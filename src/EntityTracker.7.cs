/*
 * Reads the mod's settings file, rolls for random encounters, and loads and plays the mod's
 * sounds. LoadSettings fills the tuning fields that UpdateRandomEncounters reads.
 * UpdateRandomEncounters counts down per-entity cooldowns, then on each check period tries the
 * tracking encounter first and each other entity in a fixed order, each gated on the earlier ones
 * being inactive. The entity, eye, horror and ambient loaders need CreateWorldSoundSource to have
 * built their sources first. Each loader coroutine fetches a WAV from the mod's Sounds folder,
 * stores the clip and sets a loaded flag that the matching Update method checks before it plays
 * anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour {
    const string ModName = "EntityTracker";
    // The mod folder as a file URL, for the loaders' non-Windows branch.
    static string ModPath {
        get { return "file://" + Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName); }
    }
    /// <summary>
    /// One non-looping, non-spatial source per interplanetary clip that LoadEntitySound has loaded,
    /// added in load order.
    /// </summary>
    readonly List<AudioSource> interplanetaryTrackAudios = new List<AudioSource>();
    /// <summary>
    /// Counts interplanetary clips loaded so far; LoadEntitySound compares it with the list's count
    /// to set interplanetarySoundLoaded.
    /// </summary>
    int interplanetaryTrackClipsLoaded;
    bool interplanetarySoundLoaded;

    /// <summary>
    /// Each setting that is present overwrites its field; a missing file or key leaves the field's
    /// default value in place.
    /// </summary>
    private void LoadSettings() {
        string path = Path.Combine(KSPUtil.ApplicationRootPath,
            "GameData", ModFolderName, "settings.cfg");
        // With no settings.cfg the node stays null, and every read below checks for null before
        // touching it.
        ConfigNode settings = File.Exists(path) ? ConfigNode.Load(path) : null;

        // If a value is present but unparseable, such as "yes", the flag ends up false, because
        // bool.TryParse writes false to its out argument on failure.
        if (settings != null && settings.HasValue("quitOnArrival")) bool.TryParse(settings.GetValue("quitOnArrival"), out quitOnArrival);
        if (settings != null && settings.HasValue("alwaysVisible")) bool.TryParse(settings.GetValue("alwaysVisible"), out alwaysVisible);
        if (settings != null && settings.HasValue("tufxGlitchOnArrival")) bool.TryParse(settings.GetValue("tufxGlitchOnArrival"), out tufxGlitchOnArrival);
        if (settings != null && settings.HasValue("randomEncounters")) bool.TryParse(settings.GetValue("randomEncounters"), out randomEncounters);
        if (settings != null && settings.HasValue("debugTools")) bool.TryParse(settings.GetValue("debugTools"), out debugTools);
        if (settings != null && settings.HasValue("unknownMapContacts")) bool.TryParse(settings.GetValue("unknownMapContacts"), out unknownMapContacts);
        if (settings != null && settings.HasValue("groundEntityDebugRadar")) bool.TryParse(settings.GetValue("groundEntityDebugRadar"), out groundEntityDebugRadar);
        // Float settings go through ReadFloatSetting, so an unparseable value keeps the default
        // instead of zeroing it.
        ReadFloatSetting(settings, "randomCheckSeconds", ref randomCheckSeconds);
        ReadFloatSetting(settings, "baseEncounterChance", ref baseEncounterChance);
        ReadFloatSetting(settings, "groundEncounterChance", ref groundEncounterChance);
        ReadFloatSetting(settings, "groundEncounterCooldownSeconds", ref groundEncounterCooldownSeconds);
        ReadFloatSetting(settings, "highEncounterMultiplier", ref highEncounterMultiplier);
        ReadFloatSetting(settings, "rareEncounterMultiplier", ref rareEncounterMultiplier);
        ReadFloatSetting(settings, "randomCooldownSeconds", ref randomCooldownSeconds);
        ReadFloatSetting(settings, "approachSpeedMetresPerSecond", ref approachSpeedMetresPerSecond);
        ReadFloatSetting(settings, "blackboxSpeedMultiplier", ref blackboxSpeedMultiplier);
        ReadFloatSetting(settings, "groundEntitySpeedMultiplier", ref groundEntitySpeedMultiplier);
        ReadFloatSetting(settings, "seaEntitySpeedMultiplier", ref seaEntitySpeedMultiplier);
        ReadFloatSetting(settings, "eyeSpeedMultiplier", ref eyeSpeedMultiplier);
        ReadFloatSetting(settings, "escapeDistanceGainMetres", ref escapeDistanceGainMetres);
        ReadFloatSetting(settings, "survivalEscapeSeconds", ref survivalEscapeSeconds);
        ReadFloatSetting(settings, "bulkEncounterChance", ref bulkEncounterChance);
        ReadFloatSetting(settings, "bulkEncounterCooldownSeconds", ref bulkEncounterCooldownSeconds);
        ReadFloatSetting(settings, "bloopEncounterChance", ref bloopEncounterChance);
        ReadFloatSetting(settings, "bloopEncounterCooldownSeconds", ref bloopEncounterCooldownSeconds);
        ReadFloatSetting(settings, "rakeEncounterChance", ref rakeEncounterChance);
        ReadFloatSetting(settings, "rakeEncounterCooldownSeconds", ref rakeEncounterCooldownSeconds);
        if (settings != null && settings.HasValue("survivalJolt")) bool.TryParse(settings.GetValue("survivalJolt"), out survivalJolt);
        // The body lists are kept as raw comma-separated strings and only split when
        // BodyListContains checks them.
        if (settings != null && settings.HasValue("immuneBodies")) immuneBodies = settings.GetValue("immuneBodies");
        if (settings != null && settings.HasValue("highEncounterBodies")) highEncounterBodies = settings.GetValue("highEncounterBodies");
        if (settings != null && settings.HasValue("rareEncounterBodies")) rareEncounterBodies = settings.GetValue("rareEncounterBodies");
    }

    /// <summary>
    /// Writes to value only when the key exists and parses; for example "abc" or a missing key
    /// leaves the current value unchanged.
    /// </summary>
    private static void ReadFloatSetting(ConfigNode settings, string name,
                                         ref float value) {
        if (settings == null || !settings.HasValue(name))
            return;
        float parsed;
        if (float.TryParse(settings.GetValue(name), out parsed))
            value = parsed;
    }

    /// <summary>
    /// The multiplier is clamped from 0.05 up to RakeObservationEscapeSeconds. For example, a base
    /// of 10 with a multiplier of 0.01 gives 10 × 0.05 = 0.5.
    /// </summary>
    private float GetGroundEntitySpeed(float baseSpeed) {
        return baseSpeed * Mathf.Clamp(groundEntitySpeedMultiplier, 0.05f,
            RakeObservationEscapeSeconds);
    }

    /// <summary>
    /// Uses the same clamp as GetGroundEntitySpeed, applied to seaEntitySpeedMultiplier.
    /// </summary>
    private float GetSeaEntitySpeed(float baseSpeed) {
        return baseSpeed * Mathf.Clamp(seaEntitySpeedMultiplier, 0.05f,
            RakeObservationEscapeSeconds);
    }

    /// <summary>
    /// Called repeatedly. It ticks every cooldown, then rolls dice once per randomCheckSeconds of
    /// accumulated check time. A successful roll only sets a cooldown when the spawn really made
    /// its entity active.
    /// </summary>
    private void UpdateRandomEncounters() {
        // While paused, tracking or already arrived, nothing ticks, so cooldowns and the check
        // timer freeze.
        if (!randomEncounters || tracking || arrived ||
            Time.timeScale <= 0f) return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null) return;

        // Cooldowns count down in real time, unaffected by time warp, and do so on every call, not
        // just on check periods.
        float dt = Time.unscaledDeltaTime;
        // Mathf.Max keeps each cooldown at zero rather than letting it run negative; "<= 0" below
        // therefore means ready.
        encounterCooldownTimer = Mathf.Max(0f,
            encounterCooldownTimer - dt);
        groundEncounterCooldownTimer = Mathf.Max(0f,
            groundEncounterCooldownTimer - dt);
        bulkEncounterCooldownTimer = Mathf.Max(0f,
            bulkEncounterCooldownTimer - dt);
        laytheCreatureEncounterCooldownTimer = Mathf.Max(0f,
            laytheCreatureEncounterCooldownTimer - dt);
        seaEncounterCooldownTimer = Mathf.Max(0f,
            seaEncounterCooldownTimer - dt);
        bloopEncounterCooldownTimer = Mathf.Max(0f,
            bloopEncounterCooldownTimer - dt);
        rakeEncounterCooldownTimer = Mathf.Max(0f,
            rakeEncounterCooldownTimer - dt);

        // The check timer uses GetCappedSpawnCheckDelta rather than dt, so its rate can differ
        // from the cooldowns'.
        encounterCheckTimer += GetCappedSpawnCheckDelta();
        if (encounterCheckTimer < randomCheckSeconds) return;
        // Resetting to zero instead of subtracting drops any overshoot, so checks are at least
        // randomCheckSeconds apart.
        encounterCheckTimer = 0f;

        string bodyName = vessel.mainBody.bodyName;
        // Both multipliers apply if a body is in both lists. For example, base 0.1 × high 3 × rare
        // 0.5 = 0.15, and Clamp01 below caps the result at 1.
        float chance = baseEncounterChance;
        if (BodyListContains(highEncounterBodies, bodyName)) chance *= highEncounterMultiplier;
        if (BodyListContains(rareEncounterBodies, bodyName)) chance *= rareEncounterMultiplier;

        // Immune bodies never start tracking, but the later entity checks ignore the immune list.
        if (!BodyListContains(immuneBodies, bodyName) && encounterCooldownTimer <= 0f
            && UnityEngine.Random.value <= Mathf.Clamp01(chance)) {
            // The cooldown is armed before StartTracking, so it holds even if tracking does not
            // begin.
            encounterCooldownTimer = randomCooldownSeconds;
            StartTracking(vessel);
        }

        // Each later block requires every earlier entity to be inactive. A spawn that succeeds in
        // this pass therefore blocks every block after it in the same pass.
        if (!tracking && !groundEntityActive && groundEncounterCooldownTimer <= 0f
            && IsEligibleForAnyGroundVariant(vessel)
            && UnityEngine.Random.value <= Mathf.Clamp01(groundEncounterChance)) {
            SpawnGroundEntity(PickGroundVariant(), true);
            // If the spawn failed to activate, the cooldown stays at zero and the next check can
            // roll again.
            if (groundEntityActive)
                groundEncounterCooldownTimer = groundEncounterCooldownSeconds;
        }

        // Bulk spawns need a non-splashed vessel within 10 m of the terrain on a body accepted by
        // IsBulkEntityBody.
        if (!tracking && !groundEntityActive && !bulkEntityActive
            && bulkEncounterCooldownTimer <= 0f
            && IsEligibleForBulkEncounter(vessel)
            && UnityEngine.Random.value <= Mathf.Clamp01(bulkEncounterChance)) {
            SpawnBulkEntity();
            if (bulkEntityActive) bulkEncounterCooldownTimer = bulkEncounterCooldownSeconds;
        }

        // The sea roll uses seaEncounterChance and seaEncounterCooldownSeconds, neither of which
        // LoadSettings reads.
        if (!tracking && !groundEntityActive && !bulkEntityActive
            && !seaEntityActive && seaEncounterCooldownTimer <= 0f
            && CanSeaEntityTarget(vessel)
            && UnityEngine.Random.value <= Mathf.Clamp01(seaEncounterChance)) {
            SpawnSeaEntity();
            if (seaEntityActive) seaEncounterCooldownTimer = seaEncounterCooldownSeconds;
        }

        // The bloop check also requires no sea entity to be active.
        if (!tracking && !groundEntityActive && !bulkEntityActive
            && !seaEntityActive && !bloopEntityActive
            && bloopEncounterCooldownTimer <= 0f && CanBloopTarget(vessel)
            && UnityEngine.Random.value <= Mathf.Clamp01(bloopEncounterChance)) {
            SpawnBloopEntity();
            if (bloopEntityActive) bloopEncounterCooldownTimer = bloopEncounterCooldownSeconds;
        }

        // The rake is last in the chain and is only reached when no other entity is active.
        if (!tracking && !groundEntityActive && !bulkEntityActive
            && !seaEntityActive && !bloopEntityActive && !rakeEntityActive
            && rakeEncounterCooldownTimer <= 0f && IsEligibleForRakeEncounter(vessel)
            && UnityEngine.Random.value <= Mathf.Clamp01(rakeEncounterChance)) {
            SpawnRakeEntity();
            if (rakeEntityActive) rakeEncounterCooldownTimer = rakeEncounterCooldownSeconds;
        }

    }

    /// <summary>
    /// Stricter than IsEligibleForAnyGroundVariant: it also rejects blocked biomes and requires
    /// night at the vessel.
    /// </summary>
    private static bool IsEligibleForGroundEncounter(Vessel vessel) {
        if (vessel == null || vessel.mainBody == null || vessel.Splashed
            || vessel.heightFromTerrain >= 10f
            || !string.Equals(vessel.mainBody.bodyName, "Kerbin",
                StringComparison.OrdinalIgnoreCase)) return false;
        // A body without a biome map gives "UNKNOWN", which is not blocked.
        if (IsBlockedGroundBiome(GetCurrentBiomeName(vessel))) return false;
        return IsNightAtVessel(vessel);
    }

    /// <summary>
    /// Landed or nearly landed on Kerbin: not splashed and under 10 m above the terrain. No biome
    /// or time-of-day test is applied.
    /// </summary>
    private static bool IsEligibleForAnyGroundVariant(Vessel vessel) {
        return vessel != null && vessel.mainBody != null && !vessel.Splashed
            && vessel.heightFromTerrain < 10f
            && string.Equals(vessel.mainBody.bodyName, "Kerbin",
                StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Same height and splash test as the ground check, with the body decided by IsBulkEntityBody
    /// instead of a name.
    /// </summary>
    private static bool IsEligibleForBulkEncounter(Vessel vessel) {
        return vessel != null && vessel.mainBody != null && !vessel.Splashed && vessel.heightFromTerrain < 10f && IsBulkEntityBody(vessel.mainBody);
    }

    /// <summary>
    /// The Laythe counterpart of IsEligibleForAnyGroundVariant: not splashed, under 10 m above
    /// terrain, on Laythe.
    /// </summary>
    private static bool IsEligibleForLaytheCreature(Vessel vessel) {
        return vessel != null && vessel.mainBody != null && !vessel.Splashed
            && vessel.heightFromTerrain < 10f
            && string.Equals(vessel.mainBody.bodyName, "Laythe",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks up the biome at the vessel's latitude and longitude. Returns "UNKNOWN" if there is no
    /// vessel, no body or no biome map.
    /// </summary>
    private static string GetCurrentBiomeName(Vessel vessel) {
        if (vessel == null || vessel.mainBody == null ||
            vessel.mainBody.BiomeMap == null) return "UNKNOWN";
        return vessel.mainBody.BiomeMap.GetAtt(vessel.latitude,
            vessel.longitude).name;
    }

    /// <summary>
    /// Case-insensitive substring match, so for example "Northern Ice Shelf" passes while
    /// "Mountains" or "Arctic" is blocked.
    /// </summary>
    private static bool IsBlockedGroundBiome(string biome) {
        if (string.IsNullOrEmpty(biome)) return false;
        string value = biome.ToLowerInvariant();
        return value.Contains("ocean") || value.Contains("arctic")
            || value.Contains("mountain");
    }

    /// <summary>
    /// Night is judged geometrically: the sun counts as below the local horizon plane through the
    /// vessel, ignoring terrain and atmosphere.
    /// </summary>
    private static bool IsNightAtVessel(Vessel vessel) {
        CelestialBody sun = Planetarium.fetch != null
            ? Planetarium.fetch.Sun : null;
        if (vessel == null || vessel.mainBody == null || sun == null)
            return false;
        // Local up dotted with the direction to the sun: overhead gives 1, on the horizon gives 0,
        // and any negative value means night.
        return Vector3d.Dot((vessel.GetWorldPos3D()
            - vessel.mainBody.position).normalized,
            (sun.position - vessel.GetWorldPos3D()).normalized) < 0d;
    }

    /// <summary>
    /// Case-insensitive match against comma-separated entries with surrounding spaces trimmed. For
    /// example, "Kerbin, Mun" matches "mun".
    /// </summary>
    private static bool BodyListContains(string list, string bodyName) {
        // An empty list splits into one empty entry, which never equals a real body name.
        string[] entries = list.Split(',');
        for (int i = 0; i < entries.Length; i++)
            if (string.Equals(entries[i].Trim(), bodyName,
                    StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Runs at most once per encounter through arrivalHandled, except in debug immortality mode.
    /// </summary>
    private void HandleArrival() {
        if (arrivalHandled)
            return;

        // Immortality ends the encounter without setting arrivalHandled, so a later arrival is
        // handled again.
        if (debugImmortality) {
            EndEncounter();
            return;
        }

        // Set before leaving the scene so that repeated calls in the same frame do nothing.
        arrivalHandled = true;
        tracking = false;
        UpdateSound();
        // Sound state is refreshed with tracking already false; then the game either exits or
        // returns to the main menu.
        if (quitOnArrival)
            Application.Quit();
        else
            HighLogic.LoadScene(GameScenes.MAINMENU);
    }

    /// <summary>
    /// Looks through every loaded assembly for the TUFX loader by reflection, so there is no
    /// compile-time reference to it. If none is found, nothing happens.
    /// </summary>
    private static void TryActivateTufxGlitch() {
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < assemblies.Length; i++) {
            Assembly assembly = assemblies[i];
            // Passing false makes GetType return null instead of throwing when the type is absent.
            Type loaderType = assembly.GetType(
                "TUFX.TexturesUnlimitedFXLoader", false);
            if (loaderType == null)
                continue;

            // Needs a public static INSTANCE field and a public instance SetCurrentProfile method;
            // if either is missing, the search moves to the next assembly.
            FieldInfo instanceField = loaderType.GetField("INSTANCE",
                BindingFlags.Public | BindingFlags.Static);
            MethodInfo setCurrentProfile = loaderType.GetMethod(
                "SetCurrentProfile",
                BindingFlags.Public | BindingFlags.Instance);
            object loader = instanceField != null
                ? instanceField.GetValue(null)
                : null;
            if (loader != null && setCurrentProfile != null) {
                setCurrentProfile.Invoke(loader,
                    new object[] { "EntityTracker-Glitch" });
                // Stops after the first loader that accepts the profile, so the profile is applied
                // once.
                return;
            }
        }
    }

    /// <summary>
    /// Builds the persistent audio objects. Entity sources go on one object and the ambient sources
    /// on a second, so that moving the ambient object to place a cue leaves entity sounds where
    /// they are.
    /// </summary>
    private void CreateWorldSoundSource() {
        entitySoundObject = new GameObject("EntityTracker_SoundSource");
        // Keeps the sources, and any clips later loaded into them, across scene changes.
        DontDestroyOnLoad(entitySoundObject);

        // Distant and nearby sources start looping, 3D and at volume 0, and stay silent until a
        // volume is set.
        distantAudio = ConfigureAudioSource(
            entitySoundObject.AddComponent<AudioSource>());
        nearbyAudio = ConfigureAudioSource(
            entitySoundObject.AddComponent<AudioSource>());

        // The eye warning, eye chase and horror sources are switched to 2D (spatialBlend 0), so
        // they play at full volume wherever the object sits.
        eyeWarningAudio = ConfigureAudioSource(
            entitySoundObject.AddComponent<AudioSource>());
        eyeWarningAudio.spatialBlend = 0f;
        eyeWarningAudio.loop = false;
        eyeWarningAudio.volume = 0.95f;

        eyeChaseAudio = ConfigureAudioSource(
            entitySoundObject.AddComponent<AudioSource>());
        eyeChaseAudio.spatialBlend = 0f;
        eyeChaseAudio.loop = true;
        eyeChaseAudio.volume = 0.8f;
        randomHorrorAudio = ConfigureAudioSource(entitySoundObject.AddComponent<AudioSource>());
        randomHorrorAudio.spatialBlend = 0f;
        randomHorrorAudio.loop = false;
        randomHorrorAudio.volume = 0.95f;

        // The three ambient sources share this object, so placing it for one cue also moves the
        // other two.
        ambientSoundObject = new GameObject("EntityTracker_KerbinAmbient");
        DontDestroyOnLoad(ambientSoundObject);
        kerbinAmbientAudio = ambientSoundObject.AddComponent<AudioSource>();
        kerbinAmbientAudio.playOnAwake = false;
        kerbinAmbientAudio.loop = false;
        kerbinAmbientAudio.spatialBlend = 1f;
        kerbinAmbientAudio.rolloffMode = AudioRolloffMode.Logarithmic;
        // Logarithmic rolloff starts at BloopCloseLungeDistanceMetres and stops attenuating at
        // 6000 m.
        kerbinAmbientAudio.minDistance = BloopCloseLungeDistanceMetres;
        kerbinAmbientAudio.maxDistance = 6000f;
        kerbinAmbientAudio.volume = 0.38f;
        laytheAmbientAudio = ambientSoundObject.AddComponent<AudioSource>();
        laytheAmbientAudio.playOnAwake = false;
        laytheAmbientAudio.loop = false;
        laytheAmbientAudio.spatialBlend = 1f;
        laytheAmbientAudio.rolloffMode = AudioRolloffMode.Logarithmic;
        laytheAmbientAudio.minDistance = BloopCloseLungeDistanceMetres;
        laytheAmbientAudio.maxDistance = 6000f;
        laytheAmbientAudio.volume = 0.34f;
        eveAmbientAudio = ambientSoundObject.AddComponent<AudioSource>();
        eveAmbientAudio.playOnAwake = false;
        eveAmbientAudio.loop = false;
        eveAmbientAudio.spatialBlend = 1f;
        eveAmbientAudio.rolloffMode = AudioRolloffMode.Logarithmic;
        eveAmbientAudio.minDistance = BloopCloseLungeDistanceMetres;
        eveAmbientAudio.maxDistance = 6000f;
        eveAmbientAudio.volume = 0.32f;
    }

    /// <summary>
    /// Default for entity sources: looping, 3D, linear fade from 5 m down to silence at
    /// SpawnDistanceMetres.
    /// </summary>
    private static AudioSource ConfigureAudioSource(
            AudioSource source) {
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 5f;
        source.maxDistance = SpawnDistanceMetres;
        // Starting at volume 0 means a clip assigned later is not heard until a volume is set.
        source.volume = 0f;
        return source;
    }

    /// <summary>
    /// Like ConfigureAudioSource but with a 3 m inner radius, and with the caller choosing the
    /// audible range and starting volume.
    /// </summary>
    private static AudioSource ConfigureGroundAudioSource(
            AudioSource source, float maximumDistance, float volume) {
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 3f;
        source.maxDistance = maximumDistance;
        source.volume = volume;
        return source;
    }

    /// <summary>
    /// Loads one ground clip into targetAudio and marks either the footsteps or the scream as
    /// loaded, then refreshes ground sound so that a chase already in progress picks it up.
    /// </summary>
    private IEnumerator LoadGroundSound(string filename,
            AudioSource targetAudio, bool isFootsteps) {
        string directory = Application.platform == RuntimePlatform.WindowsPlayer
            ? "file:///" +
                Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
                    ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        using (WWW www = new WWW(directory + "/" + filename)) {
            // Yielding the WWW suspends the coroutine until the download finishes or fails; the
            // using block releases it afterwards.
            yield return www;
            if (!string.IsNullOrEmpty(www.error) ||
                    www.GetAudioClip(false, false) == null) {
                Debug.LogError(ModName + ": could not load ground sound "
                    + filename + ": " + www.error);
                yield break;
            }

            targetAudio.clip = www.GetAudioClip(false, false);
            // Both branches call UpdateGroundEntitySound, which sees whichever flags are set by
            // now.
            if (isFootsteps) {
                groundFootstepsLoaded = true;
                UpdateGroundEntitySound();
            } else {
                groundScreamLoaded = true;
                UpdateGroundEntitySound();
            }
        }
    }

    /// <summary>
    /// A one-shot loader; whether the clip plays at once depends on which source it was loaded
    /// into.
    /// </summary>
    private IEnumerator LoadGroundSpawnSound(string filename,
            AudioSource targetAudio) {
        string directory = Application.platform
            == RuntimePlatform.WindowsPlayer
            ? "file:///" + Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData", ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        using (WWW www = new WWW(directory + "/" + filename)) {
            yield return www;
            if (!string.IsNullOrEmpty(www.error)
                || www.GetAudioClip(false, false) == null) {
                Debug.LogError(ModName + ": could not load ground spawn sound "
                    + filename + ": " + www.error);
                yield break;
            }

            targetAudio.clip = www.GetAudioClip(false, false);
            // Only the bulk entity source has a loaded flag. Other targets, such as the ground
            // entity's spawn sound, play once their clip has loaded.
            if (ReferenceEquals(targetAudio, bulkFootstepsAudio))
                bulkFootstepsLoaded = true;
            else
                targetAudio.Play();
        }
    }

    /// <summary>
    /// Whichever finishes last, the load or the chase request, starts the music: this path covers a
    /// request made before the clip had loaded.
    /// </summary>
    private IEnumerator LoadRakeChaseSound() {
        string directory = Application.platform
            == RuntimePlatform.WindowsPlayer
            ? "file:///" + Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData", ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        using (WWW www = new WWW(directory + "/rake_chase.wav")) {
            yield return www;
            if (!string.IsNullOrEmpty(www.error)
                || www.GetAudioClip(false, false) == null) {
                Debug.LogError(ModName
                    + ": could not load Stranger chase music: " + www.error);
                yield break;
            }

            rakeChaseAudio.clip = www.GetAudioClip(false, false);
            rakeChaseSoundLoaded = true;
            // If no chase has been requested, the clip waits until PlayRakeChaseSoundIfReady or
            // UpdateRakeChaseSound plays it.
            if (rakeChaseSoundRequested)
                PlayRakeChaseSoundIfReady();
        }
    }

    /// <summary>
    /// After loading, the footsteps are refreshed as not chasing, so the source does not start on
    /// its own.
    /// </summary>
    private IEnumerator LoadBulkFootsteps() {
        string directory = Application.platform
            == RuntimePlatform.WindowsPlayer
            ? "file:///" + Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData", ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        using (WWW www = new WWW(directory
                + "/herobrine_footsteps.wav")) {
            yield return www;
            if (!string.IsNullOrEmpty(www.error)
                || www.GetAudioClip(false, false) == null) {
                Debug.LogError(ModName
                    + ": could not load footsteps: " + www.error);
                yield break;
            }

            bulkFootstepsAudio.clip = www.GetAudioClip(false, false);
            bulkFootstepsLoaded = true;
            // Passing false gives UpdateGroundAudioSource a play state of false.
            UpdateBulkFootsteps(false);
        }
    }

    /// <summary>
    /// Footsteps count as active only while chasing and the game is not paused.
    /// </summary>
    private void UpdateBulkFootsteps(bool chasing) {
        UpdateGroundAudioSource(bulkFootstepsAudio,
            bulkFootstepsLoaded, chasing && Time.timeScale > 0f);
    }

    /// <summary>
    /// Starts the chase music only when it has been both requested and loaded and is not already
    /// playing.
    /// </summary>
    private void PlayRakeChaseSoundIfReady() {
        if (rakeChaseSoundRequested && rakeChaseSoundLoaded
            && rakeChaseAudio != null && !rakeChaseAudio.isPlaying)
            rakeChaseAudio.Play();
    }

    /// <summary>
    /// Music plays only while the rake is actively chasing out of sight, not standing down or
    /// retreating, and the game is unpaused.
    /// </summary>
    private void UpdateRakeChaseSound() {
        bool shouldPlay = rakeEntityActive && rakeEntityChasing
            && !rakeEntityStandingDown && !rakeEntityRetreating
            && !rakeEntityVisible
            && rakeChaseSoundRequested && rakeChaseSoundLoaded
            && Time.timeScale > 0f;
        // The play decision is computed first, but nothing is done without a source.
        if (rakeChaseAudio == null) return;
        if (shouldPlay) {
            if (!rakeChaseAudio.isPlaying) rakeChaseAudio.Play();
        } else if (rakeChaseAudio.isPlaying) {
            // Pause rather than Stop, so the track resumes from the same point when the conditions
            // return.
            rakeChaseAudio.Pause();
        }
    }

    /// <summary>
    /// Loads the sea growl and immediately applies the distance-based volume and play state.
    /// </summary>
    private IEnumerator LoadSeaGrowl() {
        string directory = Application.platform
            == RuntimePlatform.WindowsPlayer
            ? "file:///" + Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData", ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        using (WWW www = new WWW(directory + "/ohiodion_chase.wav")) {
            yield return www;
            if (!string.IsNullOrEmpty(www.error)
                || www.GetAudioClip(false, false) == null) {
                Debug.LogError(ModName + ": could not load sea growl: "
                    + www.error);
                yield break;
            }

            seaGrowlAudio.clip = www.GetAudioClip(false, false);
            seaGrowlLoaded = true;
            UpdateSeaGrowl();
        }
    }

    private void UpdateSeaGrowl() {
        if (seaGrowlAudio == null) return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel != null && seaEntityBody != null) {
            // The sea entity's position is stored relative to its body and turned into a world
            // position here.
            Vector3d target = seaEntityBody.position + seaEntityRelativePosition;
            double distance = (target - vessel.GetWorldPos3D()).magnitude;
            // t is 0 at 1800 m and 1 at ScientistFleeDistanceMetres, clamped between them.
            float escape = Mathf.InverseLerp(1800f, ScientistFleeDistanceMetres,
                (float)distance);
            // SmoothStep eases volume between 0.04 and 0.8; for example, t = 0.5 gives 0.04 + 0.76
            // × 0.5 = 0.42.
            seaGrowlAudio.volume = Mathf.SmoothStep(0.04f, 0.8f, escape);
        }
        // With no vessel or body the volume keeps its last value, but play or pause still follows
        // seaEntityActive.
        bool playing = seaEntityActive && seaGrowlLoaded;
        if (playing) {
            if (!seaGrowlAudio.isPlaying) seaGrowlAudio.Play();
        } else if (seaGrowlAudio.isPlaying) {
            seaGrowlAudio.Pause();
        }
    }

    /// <summary>
    /// Only loads the clip; UpdateBloopBurrowSound decides when to play it.
    /// </summary>
    private IEnumerator LoadBloopBurrowSound() {
        string directory = Application.platform
            == RuntimePlatform.WindowsPlayer
            ? "file:///" + Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData", ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        using (WWW www = new WWW(directory + "/bloop_burrow.wav")) {
            yield return www;
            if (!string.IsNullOrEmpty(www.error)
                || www.GetAudioClip(false, false) == null) {
                Debug.LogError(ModName + ": could not load burrow audio: "
                    + www.error);
                yield break;
            }
            bloopBurrowAudio.clip = www.GetAudioClip(false, false);
            bloopBurrowLoaded = true;
        }
    }

    /// <summary>
    /// Two modes split at 1000 m: one cue on each close approach, and occasional random cues at
    /// longer range.
    /// </summary>
    private void UpdateBloopBurrowSound(double distance) {
        if (bloopBurrowAudio == null || !bloopBurrowLoaded
            || !bloopEntityChasing || Time.timeScale <= 0f) return;
        // Within 1000 m the cue plays once; bloopCloseCuePlayed stops it repeating until the
        // distance goes back above 1000 m.
        if (distance <= 1000d) {
            if (!bloopCloseCuePlayed) {
                bloopBurrowAudio.Play();
                bloopCloseCuePlayed = true;
            }
        } else {
            // Leaving close range re-arms the close cue for the next approach.
            bloopCloseCuePlayed = false;
            // This timer uses warp-scaled game time and only runs while the entity is chasing
            // beyond 1000 m.
            bloopBurrowTimer -= TimeWarp.deltaTime;
            if (bloopBurrowTimer > 0f) return;
            // Each expiry schedules the next try 12–30 s later and plays with a 35% chance, so on
            // average a cue every 21 / 0.35 ≈ 60 s.
            bloopBurrowTimer = UnityEngine.Random.Range(12f, 30f);
            if (!bloopBurrowAudio.isPlaying
                && UnityEngine.Random.value <= 0.35f)
                bloopBurrowAudio.Play();
        }
    }

    /// <summary>
    /// Loads a tracking clip in one of three ways: a new interplanetary source, the distant source
    /// or the nearby source. After any of them it refreshes the sound state.
    /// </summary>
    private IEnumerator LoadEntitySound(string filename,
            bool isDistantTrack, bool interplanetaryTrack) {
        string directory = Application.platform == RuntimePlatform.WindowsPlayer
            ? "file:///" +
                Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
                    ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        string url = directory + "/" + filename;

        using (WWW www = new WWW(url)) {
            yield return www;

            if (!string.IsNullOrEmpty(www.error)) {
                Debug.LogError(ModName + ": could not load sound file "
                    + filename + ": " + www.error);
                yield break;
            }

            AudioClip clip = www.GetAudioClip(false, false);
            if (clip == null) {
                Debug.LogError(ModName + ": sound file did not decode into "
                    + "an AudioClip: " + filename);
                yield break;
            }

            // Each interplanetary clip gets its own source on entitySoundObject, created here;
            // setting loop, blend and volume after ConfigureAudioSource overrides its defaults.
            if (interplanetaryTrack) {
                AudioSource source = ConfigureAudioSource(
                    entitySoundObject.AddComponent<AudioSource>());
                source.clip = clip;
                source.loop = false;
                source.spatialBlend = 0f;
                source.volume = 0.95f;
                interplanetaryTrackAudios.Add(source);
                interplanetaryTrackClipsLoaded++;
                if (interplanetaryTrackClipsLoaded >=
                        interplanetaryTrackAudios.Count)
                    interplanetarySoundLoaded = true;
            } else if (isDistantTrack) {
                distantAudio.clip = clip;
                distantSoundLoaded = true;
            } else {
                nearbyAudio.clip = clip;
                nearbySoundLoaded = true;
            }
            // Reached only after a clip has been stored, so UpdateSound sees the new loaded flag.
            UpdateSound();
        }
    }

    /// <summary>
    /// Fills either the eye chase or the eye warning source and sets its flag. Nothing is played
    /// from here.
    /// </summary>
    private IEnumerator LoadEyeSound(string filename,
            bool isChaseSound) {
        string directory = Application.platform == RuntimePlatform.WindowsPlayer
            ? "file:///" +
                Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
                    ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        string url = directory + "/" + filename;

        using (WWW www = new WWW(url)) {
            yield return www;

            if (!string.IsNullOrEmpty(www.error)) {
                Debug.LogError(ModName + ": could not load eye sound file "
                    + filename + ": " + www.error);
                yield break;
            }

            AudioClip clip = www.GetAudioClip(false, false);
            if (clip == null) {
                Debug.LogError(ModName + ": eye sound file did not decode into "
                    + "an AudioClip: " + filename);
                yield break;
            }

            // The sources already carry their loop and volume settings from
            // CreateWorldSoundSource.
            if (isChaseSound) {
                eyeChaseAudio.clip = clip;
                eyeChaseSoundLoaded = true;
            } else {
                eyeWarningAudio.clip = clip;
                eyeWarningSoundLoaded = true;
            }
        }
    }

    /// <summary>
    /// Only a failed download is logged; a clip that does not decode just stops the coroutine.
    /// </summary>
    private IEnumerator LoadRandomHorrorSound() {
        string directory = Application.platform == RuntimePlatform.WindowsPlayer
            ? "file:///" +
                Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
                    ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        string url = directory + "/Zefercraft.wav";

        using (WWW www = new WWW(url)) {
            yield return www;
            if (!string.IsNullOrEmpty(www.error)) {
                Debug.LogError(ModName + ": could not load horror event sound: " + www.error);
                yield break;
            }
            AudioClip clip = www.GetAudioClip(false, false);
            if (clip == null) yield break;
            randomHorrorAudio.clip = clip;
            randomHorrorLoaded = true;
            UpdateRandomHorrorMusicEvent();
        }
    }

    /// <summary>
    /// Rare one-off event in flight: every 30 s of unpaused real time there is a 2.5% roll, about
    /// once every 30 / 0.025 = 1200 s on average.
    /// </summary>
    private void UpdateRandomHorrorMusicEvent() {
        if (!HighLogic.LoadedSceneIsFlight || Time.timeScale <= 0f
            || !randomHorrorLoaded || randomHorrorAudio == null) return;
        // The timer only advances once the clip is loaded and the game is in flight and unpaused.
        randomHorrorCheckTimer += Time.unscaledDeltaTime;
        if (randomHorrorCheckTimer < 30f || randomHorrorAudio.isPlaying) return;
        randomHorrorCheckTimer = 0f;
        // A failed roll still resets the timer, so the next roll is a full 30 s away.
        if (UnityEngine.Random.value > 0.025f) return;

        // Clearing is safe because this point is only reached when the horror clip is not playing,
        // so no earlier restore is pending.
        mutedMusicSources.Clear();
        AudioSource[] sources = FindObjectsOfType<AudioSource>();
        for (int i = 0; i < sources.Length; i++) {
            AudioSource source = sources[i];
            // The mod's own entity sources are skipped so they are not silenced.
            if (source == randomHorrorAudio || source.gameObject == entitySoundObject) continue;
            string name = source.gameObject.name.ToLowerInvariant();
            // Music is found by a case-insensitive "music" in the GameObject name; each match has
            // its old volume recorded, then is muted.
            if (!name.Contains("music")) continue;
            mutedMusicSources[source] = source.volume;
            source.volume = 0f;
        }

        randomHorrorAudio.Play();
        // WaitForSeconds counts scaled time, so pausing delays the restore past the clip's real
        // length.
        StartCoroutine(RestoreMusicAfterHorror(randomHorrorAudio.clip.length));
    }

    /// <summary>
    /// Restores each muted source to its recorded volume once the horror clip has had time to
    /// finish.
    /// </summary>
    private IEnumerator RestoreMusicAfterHorror(float seconds) {
        yield return new WaitForSeconds(seconds);
        foreach (KeyValuePair<AudioSource, float> item in mutedMusicSources) {
            // Sources destroyed in the meantime compare equal to null and are skipped.
            if (item.Key != null) item.Key.volume = item.Value;
        }
        mutedMusicSources.Clear();
    }

    /// <summary>
    /// Loads the Kerbin cue and makes an immediate attempt to play it, which usually only advances
    /// the timer.
    /// </summary>
    private IEnumerator LoadKerbinAmbientSound() {
        string directory = Application.platform == RuntimePlatform.WindowsPlayer
            ? "file:///" +
                Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
                    ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        string url = directory + "/kerbin_ambient.wav";

        using (WWW www = new WWW(url)) {
            yield return www;

            if (!string.IsNullOrEmpty(www.error)) {
                Debug.LogError(ModName
                    + ": could not load Kerbin ambient audio: " + www.error);
                yield break;
            }

            AudioClip clip = www.GetAudioClip(false, false);
            if (clip == null) yield break;

            kerbinAmbientAudio.clip = clip;
            kerbinAmbientLoaded = true;
            UpdateKerbinNightAmbience();
        }
    }

    /// <summary>
    /// At night on Kerbin, in unpaused flight, this rolls 6% every 45 s, about one cue per 45 /
    /// 0.06 = 750 s. It then places the cue at a random horizontal distance from the vessel.
    /// </summary>
    private void UpdateKerbinNightAmbience() {
        if (!HighLogic.LoadedSceneIsFlight || Time.timeScale <= 0f
            || !kerbinAmbientLoaded || kerbinAmbientAudio == null
            || kerbinAmbientAudio.isPlaying) return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null ||
            !string.Equals(vessel.mainBody.bodyName, "Kerbin",
                StringComparison.OrdinalIgnoreCase) ||
            !IsNightAtVessel(vessel)) return;

        // The timer only counts while every condition above holds; daytime, other bodies or a
        // playing cue freeze it.
        kerbinAmbientCheckTimer += Time.unscaledDeltaTime;
        if (kerbinAmbientCheckTimer < 45f) return;
        kerbinAmbientCheckTimer = 0f;
        // A failed roll still resets the timer.
        if (UnityEngine.Random.value > 0.06f) return;

        // Local up at the vessel, used to flatten the facing direction onto the horizontal plane.
        Vector3d up = (vessel.GetWorldPos3D()
            - vessel.mainBody.position).normalized;
        // Removing forward's component along up leaves its horizontal part.
        Vector3 horizontal = vessel.transform.forward
            - (Vector3)up * Vector3.Dot(vessel.transform.forward, (Vector3)up);
        // When forward points almost straight up or down, the horizontal part is shorter than 0.1,
        // so right is used instead.
        if (horizontal.sqrMagnitude < 0.01f)
            horizontal = vessel.transform.right;
        // The distance is picked between SeaSpawnMaximumMetres and 4200 m.
        float distance = UnityEngine.Random.Range(
            SeaSpawnMaximumMetres, 4200f);
        // Moving the shared ambient object places this 3D cue ahead of the vessel before it plays.
        ambientSoundObject.transform.position = (Vector3)(
            vessel.GetWorldPos3D() + (Vector3d)horizontal.normalized * distance);
        kerbinAmbientAudio.Play();
    }

    /// <summary>
    /// Same load-then-try pattern as the Kerbin ambience, for Laythe.
    /// </summary>
    private IEnumerator LoadLaytheAmbientSound() {
        string directory = Application.platform == RuntimePlatform.WindowsPlayer
            ? "file:///" +
                Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
                    ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        string url = directory + "/laythe_ambient.wav";

        using (WWW www = new WWW(url)) {
            yield return www;

            if (!string.IsNullOrEmpty(www.error)) {
                Debug.LogError(ModName
                    + ": could not load Laythe ambient audio: " + www.error);
                yield break;
            }

            AudioClip clip = www.GetAudioClip(false, false);
            if (clip == null) yield break;

            laytheAmbientAudio.clip = clip;
            laytheAmbientLoaded = true;
            UpdateLaytheNightAmbience();
        }
    }

    /// <summary>
    /// Same timing, 6% roll and placement as UpdateKerbinNightAmbience, but only at night on
    /// Laythe, with its own timer.
    /// </summary>
    private void UpdateLaytheNightAmbience() {
        if (!HighLogic.LoadedSceneIsFlight || Time.timeScale <= 0f
            || !laytheAmbientLoaded || laytheAmbientAudio == null
            || laytheAmbientAudio.isPlaying) return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null ||
            !string.Equals(vessel.mainBody.bodyName, "Laythe",
                StringComparison.OrdinalIgnoreCase) ||
            !IsNightAtVessel(vessel)) return;
        // Laythe keeps a separate 45 s timer, so its rolls are independent of Kerbin's and Eve's.
        laytheAmbientCheckTimer += Time.unscaledDeltaTime;
        if (laytheAmbientCheckTimer < 45f) return;
        laytheAmbientCheckTimer = 0f;
        if (UnityEngine.Random.value > 0.06f) return;
        Vector3d up = (vessel.GetWorldPos3D()
            - vessel.mainBody.position).normalized;
        Vector3 horizontal = vessel.transform.forward
            - (Vector3)up * Vector3.Dot(vessel.transform.forward, (Vector3)up);
        if (horizontal.sqrMagnitude < 0.01f)
            horizontal = vessel.transform.right;
        ambientSoundObject.transform.position = (Vector3)(
            vessel.GetWorldPos3D() + (Vector3d)horizontal.normalized
            * UnityEngine.Random.Range(SeaSpawnMaximumMetres, 4200f));
        laytheAmbientAudio.Play();
    }

    /// <summary>
    /// Same load-then-try pattern as the Kerbin ambience, for Eve.
    /// </summary>
    private IEnumerator LoadEveAmbientSound() {
        string directory = Application.platform == RuntimePlatform.WindowsPlayer
            ? "file:///" +
                Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
                    ModFolderName, "Sounds").Replace("\\", "/")
            : Path.Combine(ModPath, "Sounds").Replace("\\", "/");
        string url = directory + "/eve_ambient.wav";

        using (WWW www = new WWW(url)) {
            yield return www;
            if (!string.IsNullOrEmpty(www.error)) {
                Debug.LogError(ModName
                    + ": could not load Eve ambient audio: " + www.error);
                yield break;
            }

            AudioClip clip = www.GetAudioClip(false, false);
            if (clip == null) yield break;

            eveAmbientAudio.clip = clip;
            eveAmbientLoaded = true;
            UpdateEveNightAmbience();
        }
    }

    /// <summary>
    /// Same timing, roll and placement as the other night ambiences, but only at night on Eve.
    /// </summary>
    private void UpdateEveNightAmbience() {
        if (!HighLogic.LoadedSceneIsFlight || Time.timeScale <= 0f
            || !eveAmbientLoaded || eveAmbientAudio == null
            || eveAmbientAudio.isPlaying) return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null ||
            !string.Equals(vessel.mainBody.bodyName, "Eve",
                StringComparison.OrdinalIgnoreCase) ||
            !IsNightAtVessel(vessel)) return;
        // Eve's timer advances only while the vessel is at Eve at night and the cue is not
        // playing.
        eveAmbientCheckTimer += Time.unscaledDeltaTime;
        if (eveAmbientCheckTimer < 45f) return;
        eveAmbientCheckTimer = 0f;
        if (UnityEngine.Random.value > 0.06f) return;

        Vector3d up = (vessel.GetWorldPos3D()
            - vessel.mainBody.position).normalized;
        Vector3 horizontal = vessel.transform.forward
            - (Vector3)up * Vector3.Dot(vessel.transform.forward, (Vector3)up);
        if (horizontal.sqrMagnitude < 0.01f)
            horizontal = vessel.transform.right;
        ambientSoundObject.transform.position = (Vector3)(
            vessel.GetWorldPos3D() + (Vector3d)horizontal.normalized
            * UnityEngine.Random.Range(SeaSpawnMaximumMetres, 4200f));
        eveAmbientAudio.Play();
    }
}
