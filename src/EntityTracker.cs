/*
 * Runs a flight-scene MonoBehaviour that moves a hidden pursuer toward the active vessel each
 * frame and ends the chase through arrival, escape or surviving a countdown. Awake keeps a single
 * instance alive across scenes and hooks game events. Start launches coroutines that load sounds
 * and textures. Update first counts down shared display timers and advances every other entity and
 * ambience routine, then moves the main entity. That position is stored relative to a reference
 * body between frames and, while the vessel is orbital, held at a fixed offset from it. OnGUI
 * reads the same timers to draw the countdown, the SAFE message and the panels.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using KSP.UI.Screens;

/// <summary>
/// Entity Tracker - drives "The Blackbox" and the other entities.
/// Plays audio cues as a hidden entity closes in on the player.
/// Toggle tracking with P.
/// </summary>
[KSPAddon(KSPAddon.Startup.Flight, false)]
public partial class EntityTracker : MonoBehaviour
{
    const string ModFolderName = "Kraken's Quavitro";
    /// <summary>
    /// In this file it is the far end of the interplanetary screen-shake ramp, which runs from 50
    /// km down to ArrivalDistanceMetres.
    /// </summary>
    const float SpawnDistanceMetres = 50000f;
    /// <summary>
    /// An encounter counts as interplanetary when currentSpawnDistanceMetres is at least this
    /// value; GetApproachSpeed then multiplies speed by InterplanetarySpeedMultiplier.
    /// </summary>
    const float InterplanetarySpawnDistanceMetres = 1000000f;
    /// <summary>
    /// Radius at which the main entity has reached the vessel; each approach step is clipped so it
    /// stops at this radius rather than passing through.
    /// </summary>
    const float ArrivalDistanceMetres = 15f;
    const float VisualWorldSizeMetres = 6f;
    const float EyeVisualWorldSizeMetres = 6f;
    const float MaximumApproachSpeedMetresPerSecond = 1500f;
    /// <summary>
    /// Has two roles: the survival countdown starts inside this distance, and it is the near end of
    /// the speed blend in GetApproachSpeed, below which the base approach speed applies.
    /// </summary>
    const float SlowdownDistanceMetres = 10000f;
    const float OrbitalSpeedMultiplier = 10f;
    const float InterplanetarySpeedMultiplier = 40f;
    const float GroundSpawnMinimumMetres = 6000f;
    const float GroundSpawnMaximumMetres = 18000f;
    const float GroundActivationMetres = 16000f;
    const float GroundSightHeightMetres = 35f;
    const float VesselSightHeightMetres = 6f;
    const float GroundIgnoreAltitudeMetres = 10f;
    const float GroundArrivalDistanceMetres = 2f;
    const float GroundChaseSpeedMetresPerSecond = 30f;
    const float GroundRoamSpeedMetresPerSecond = 2.5f;
    const float GroundVisualClearanceMetres = 0.12f;
    const float ScientistFollowSpeedMetresPerSecond = 9f;
    const float ScientistFleeSpeedMetresPerSecond = 28f;
    const float ScientistFleeDistanceMetres = 100f;
    const float ScientistFleeSeconds = 5f;
    const float BulkSpawnMinimumMetres = 6000f;
    const float BulkSpawnMaximumMetres = 18000f;
    const float BulkActivationMetres = 16000f;
    const float BulkArrivalDistanceMetres = 8f;
    const float BulkChaseSpeedMetresPerSecond = 42f;
    const float BulkVisualScale = 2.2f;
    const float WithdrawalStandSeconds = 3f;
    const float WithdrawalFleeSeconds = 30f;
    const float BulkEscapeDistanceMetres = 10000f;
    const string BulkModelPath = ModFolderName + "/Models/nightmare_creature_1";
    const bool LaytheLandCreatureEnabled = false;
    const float LaytheCreatureSpawnMinimumMetres = 6000f;
    const float LaytheCreatureSpawnMaximumMetres = 18000f;
    const float LaytheCreatureActivationMetres = 2500f;
    const float LaytheCreatureArrivalDistanceMetres = 3f;
    const float LaytheCreatureChaseSpeedMetresPerSecond = 34f;
    const float LaytheCreatureRoamSpeedMetresPerSecond = 2.4f;
    const float LaytheCreatureVisualScale = 0.42f;
    const string LaytheCreatureModelPath = ModFolderName + "/Models/the_smile";
    const float SeaSpawnMinimumMetres = 900f;
    const float SeaSpawnMaximumMetres = 2200f;
    const float SeaActivationMetres = 1500f;
    const float SeaArrivalDistanceMetres = 18f;
    const float SeaChaseSpeedMetresPerSecond = 52f;
    const float SeaDepthMetres = 18f;
    const float SeaVisualElevationMetres = 16f;
    const float SeaVisualScale = 0.035f;
    const string SeaModelPath = ModFolderName + "/Models/sea_monster_shark_concept";
    const float BloopSpawnMinimumMetres = 3000f;
    const float BloopSpawnMaximumMetres = 10000f;
    const float BloopActivationMetres = 8000f;
    const float BloopArrivalDistanceMetres = 120f;
    const float BloopCloseLungeDistanceMetres = 300f;
    const float BloopChaseSpeedMetresPerSecond = 18f;
    const float BloopDepthMetres = 70f;
    const float BloopVisualElevationMetres = 0f;
    const float BloopVisualScale = 6f;
    const string BloopModelPath = ModFolderName + "/Models/bloop";
    const float RakeSpawnMinimumMetres = 6000f;
    const float RakeSpawnMaximumMetres = 18000f;
    const float RakeActivationMetres = 16000f;
    const float RakeArrivalDistanceMetres = 8f;
    const float RakeChaseSpeedMetresPerSecond = 58f;
    const float RakeObservationEscapeSeconds = 20f;
    const float RakeModelRootBelowFeetMetres = 6.56f;
    const string RakeModelPath = ModFolderName + "/Models/the_rake";
    /// <summary>
    /// Win32 SetWindowPos flags SWP_NOSIZE (1), SWP_NOZORDER (4) and SWP_NOACTIVATE (16) add up to
    /// 21, so a move keeps the window's size, stacking order and focus.
    /// </summary>
    const uint NoSizeNoZOrderNoActivate = 21u;

    /// <summary>
    /// The one live tracker; Awake destroys any later copy.
    /// </summary>
    static EntityTracker instance;
    int windowId;
    bool tracking;
    bool arrived;
    bool arrivalHandled;
    bool debugDisableWaterFog;
    bool debugImmortality;
    bool quitOnArrival;
    bool fogStateCaptured;
    bool fogEnabledBeforeDebug;
    ApplicationLauncherButton toolbarButton;
    Texture2D toolbarIcon;
    bool toolbarVisible;
    Vector2 toolbarScrollPosition;
    bool tufxGlitchStarted;
    int glitchFramesRemaining;
    /// <summary>
    /// World-space position of the main entity, rebuilt from entityReferenceBody and
    /// entityBodyRelativePosition at the start of each tracked frame and saved back after it moves.
    /// </summary>
    Vector3d entityPosition;
    CelestialBody entityReferenceBody;
    Vector3d entityBodyRelativePosition;
    Vector3d lastTrackingVesselPosition;
    bool hasLastTrackingVesselPosition;
    /// <summary>
    /// Vessel-to-entity offset held while the vessel is orbital, so the entity is carried along
    /// with the vessel's orbital motion.
    /// </summary>
    Vector3d orbitalTetherOffset;
    bool orbitalTetherActive;
    float encounterCheckTimer;
    float encounterCooldownTimer;
    float groundEncounterCooldownTimer;
    /// <summary>
    /// Starts at MaxValue so the first measured distance always becomes the closest; escape is
    /// measured against this minimum.
    /// </summary>
    double closestEncounterDistance = double.MaxValue;
    bool survivalTimerStarted;
    float survivalTimer;
    float countdownTextShakeTimer;
    float safeMessageTimer;
    int joltFramesRemaining;
    float proximityJoltTimer;

    /// <summary>
    /// Native user32 imports for reading and positioning a window rectangle laid out as WindowRect.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr handle, out WindowRect rect);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr handle, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    WindowRect originalWindowRect;
    bool hasOriginalWindowRect;

    GameObject bulkEntityObject;
    BulkEntityBoneAnimation bulkEntityBoneAnimation;
    AudioSource bulkFootstepsAudio;
    bool bulkFootstepsLoaded;
    CelestialBody bulkEntityBody;
    Vector3d bulkEntityRelativePosition;
    bool bulkEntityActive;
    bool bulkEntityChasing;
    bool bulkEntityStandingDown;
    bool bulkEntityRetreating;
    float bulkWithdrawalTimer;
    float bulkEncounterCooldownTimer;
    float bulkChaseAnimationPhase;
    Quaternion bulkEntityFacing;

    float laytheCreatureEncounterCooldownTimer;
    GameObject laytheCreatureObject;
    LaytheCreatureBoneAnimation laytheCreatureBoneAnimation;
    Animation laytheCreatureAnimation;
    AudioSource laytheCreatureFootstepsAudio;
    AudioSource laytheCreatureScreamAudio;
    bool laytheCreatureFootstepsLoaded;
    bool laytheCreatureScreamLoaded;
    CelestialBody laytheCreatureBody;
    Vector3d laytheCreatureRelativePosition;
    bool laytheCreatureActive;
    bool laytheCreatureChasing;
    float laytheCreatureAnimationPhase;

    float seaEncounterCooldownTimer;
    GameObject seaEntityObject;
    AudioSource seaGrowlAudio;
    bool seaGrowlLoaded;
    CelestialBody seaEntityBody;
    Vector3d seaEntityRelativePosition;
    bool seaEntityActive;
    bool seaEntityChasing;
    float seaAnimationPhase;

    float bloopEncounterCooldownTimer;
    GameObject bloopEntityObject;
    AudioSource bloopBurrowAudio;
    bool bloopBurrowLoaded;
    float bloopBurrowTimer;
    bool bloopCloseCuePlayed;
    CelestialBody bloopEntityBody;
    Vector3d bloopEntityRelativePosition;
    bool bloopEntityActive;
    bool bloopEntityChasing;
    float bloopAnimationPhase;

    float rakeEncounterCooldownTimer;
    GameObject rakeEntityObject;
    RakeEntityAnimation rakeEntityAnimation;
    RakeBoneAnimation rakeBoneAnimation;
    AudioSource rakeChaseAudio;
    bool rakeChaseSoundLoaded;
    bool rakeChaseSoundRequested;
    CelestialBody rakeEntityBody;
    Vector3d rakeEntityRelativePosition;
    bool rakeEntityActive;
    bool rakeEntityChasing;
    bool rakeEntityStandingDown;
    bool rakeEntityRetreating;
    float rakeWithdrawalTimer;
    float rakeChaseSurvivalTimer;
    bool rakeEntityVisible;
    float rakeObservationTimer;
    float rakeAnimationPhase;

    GameObject groundEntityObject;
    GroundEntityGlitchAnimation groundEntityAnimation;
    AudioSource groundFootstepsAudio;
    AudioSource groundScreamAudio;
    bool groundFootstepsLoaded;
    bool groundScreamLoaded;
    CelestialBody groundEntityBody;
    Vector3d groundEntityRelativePosition;
    bool groundEntityActive;
    bool groundEntityChasing;
    bool groundEntityFleeing;
    float groundEntityFleeTimer;
    bool groundEntityStandingDown;
    bool groundEntityRetreating;
    float groundEntityWithdrawalTimer;
    float groundEntityChaseSurvivalTimer;
    GroundVariant groundVariant = GroundVariant.Pilot;
    Vector3d groundRoamDirection;
    float groundRoamDirectionTimer;

    GameObject entitySoundObject;
    AudioSource distantAudio;
    AudioSource nearbyAudio;
    AudioClip normalDistantClip;
    AudioClip interplanetaryDistantClip;
    AudioClip normalNearbyClip;
    AudioClip interplanetaryNearbyClip;
    Texture2D visualTexture;
    Texture2D interplanetaryVisualTexture;
    Texture2D eyeTexture;
    Texture2D eyeBlinkTexture;
    GameObject eyeBillboardObject;
    Material eyeBillboardMaterial;
    CelestialBody eyeLastObservedBody;
    Vector3d eyeEntityPosition;
    Vector3d eyeWatchDirection;
    CelestialBody eyeChaseReferenceBody;
    Vector3d eyeChaseRelativePosition;
    Vector3d eyeChaseBaseVelocity;
    bool eyeEntityActive;
    bool eyeEntityChasing;
    float eyeChaseTimer;
    float eyeWarningTextTimer;
    AudioSource eyeWarningAudio;
    AudioSource eyeChaseAudio;
    AudioSource randomHorrorAudio;
    bool randomHorrorLoaded;
    float randomHorrorCheckTimer;
    GameObject ambientSoundObject;
    AudioSource kerbinAmbientAudio;
    bool kerbinAmbientLoaded;
    float kerbinAmbientCheckTimer;
    AudioSource laytheAmbientAudio;
    bool laytheAmbientLoaded;
    float laytheAmbientCheckTimer;
    AudioSource eveAmbientAudio;
    bool eveAmbientLoaded;
    float eveAmbientCheckTimer;
    bool eyeWarningSoundLoaded;
    bool eyeChaseSoundLoaded;
    bool distantSoundLoaded;
    bool nearbySoundLoaded;
    bool blackboxScienceAwarded;
    bool groundScienceAwarded;
    bool touristScienceAwarded;
    float evaPanicSpeedCheckTimer;
    bool crewTerrorActive;
    bool bulkEvaScienceAwarded;
    bool bulkSeismometerScienceAwarded;
    bool seaScienceAwarded;

    public void Awake()
    {
        // The addon is created each time flight loads, while the first copy survives through
        // DontDestroyOnLoad, so any newer copy removes itself and only one tracker handles input
        // and events.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        // OnGUI uses windowId for the tracker window and windowId + 1 for the toolbar panel,
        // keeping their ids apart.
        windowId = Guid.NewGuid().GetHashCode();
        LoadSettings();

        // Kept across scene loads; Update despawns whatever is still active once the scene is no
        // longer flight.
        DontDestroyOnLoad(gameObject);
        GameEvents.onGUIApplicationLauncherReady.Add(AddToolbarButton);
        GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveToolbarButton);
        GameEvents.onGameStateLoad.Add(OnGameStateLoaded);
        GameEvents.OnScienceRecieved.Add(OnScienceReceived);
        GameEvents.OnExperimentDeployed.Add(OnExperimentDeployed);
    }

    public void Start()
    {
        CreateWorldSoundSource();
        CreateUnknownMapContacts();
        // If the launcher is already ready, its ready event has already fired, so the button is
        // added here directly.
        if (ApplicationLauncher.Ready) AddToolbarButton();
        // The four calls pass each combination of the two boolean flags exactly once.
        StartCoroutine(LoadSoundCoroutine(true, false, "DistantA120.mp3.mpeg"));
        StartCoroutine(LoadSoundCoroutine(true, true, "orin-ayo-made-with-Voicemod.mp3"));
        StartCoroutine(LoadSoundCoroutine(false, false, "NearbyA120.mp3.mpeg"));
        StartCoroutine(LoadSoundCoroutine(false, true, "radio-glitch-sound-(loud)-made-with-Voicemod.mp3"));
        StartCoroutine(LoadVisualTextureCoroutine());
        StartCoroutine(LoadInterplanetaryVisualTextureCoroutine());
        StartCoroutine(LoadEyeTextureCoroutine("eye.png", false));
        StartCoroutine(LoadEyeTextureCoroutine("eye blink.png", true));
        StartCoroutine(LoadEyeWarningSoundCoroutine(false, "alex_jauk-horrifying-entity-scream-216936.mp3"));
        StartCoroutine(LoadEyeWarningSoundCoroutine(true, "eye-chase.mp3"));
        StartCoroutine(LoadRandomHorrorSoundCoroutine());
        StartCoroutine(LoadKerbinAmbientSoundCoroutine());
        StartCoroutine(LoadLaytheAmbientSoundCoroutine());
        StartCoroutine(LoadEveAmbientSoundCoroutine());
    }

    public void Update()
    {
        UpdateWindowJolt();
        UpdateDebugFogOverride();
        // These display timers use unscaled time, so the countdown shake, SAFE message and eye
        // warning last the same real time at any warp rate.
        countdownTextShakeTimer = Mathf.Max(0f, countdownTextShakeTimer - Time.unscaledDeltaTime);
        safeMessageTimer = Mathf.Max(0f, safeMessageTimer - Time.unscaledDeltaTime);
        eyeWarningTextTimer = Mathf.Max(0f, eyeWarningTextTimer - Time.unscaledDeltaTime);
        // Outside flight, the main encounter ends and each active entity is despawned, so none
        // carry over into another scene.
        if (tracking && !HighLogic.LoadedSceneIsFlight) EvadeEncounter();
        if (groundEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnGroundEntity();
        if (bulkEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnBulkEntity();
        if (laytheCreatureActive && !HighLogic.LoadedSceneIsFlight) DespawnLaytheCreature();
        if (seaEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnSeaEntity();
        if (bloopEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnBloopEntity();
        if (rakeEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnRakeEntity();
        if (eyeEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnEyeEntity();
        // The IsTypingInControl check stops a P typed into a text field from toggling tracking.
        if (Input.GetKeyDown(KeyCode.P) && !IsTypingInControl())
        {
            ToggleTracking();
        }

        // Every entity and ambience routine runs each frame before the main-entity checks below,
        // so they keep working while tracking is off.
        UpdateRandomEncounters();
        UpdateGroundEntity();
        UpdateBulkEntity();
        UpdateLaytheCreature();
        UpdateSeaEntity();
        UpdateBloopEntity();
        UpdateRakeEntity();
        UpdateEyeEntity();
        UpdateRandomHorrorMusicEvent();
        UpdateKerbinNightAmbience();
        UpdateLaytheNightAmbience();
        UpdateEveNightAmbience();
        UpdateProximityScreenShake();
        UpdateCrewTerror();
        UpdateEvaPanicSpeed();

        // With no chase to advance, sound is still updated so its cues can follow the current
        // state.
        if (!tracking || arrived || FlightGlobals.ActiveVessel == null)
        {
            UpdateSound();
            return;
        }

        // While the game is paused the entity does not move, but sound is still refreshed.
        if (Time.timeScale <= 0f)
        {
            UpdateSound();
            return;
        }

        Vessel vessel = FlightGlobals.ActiveVessel;
        // The world position is rebuilt from the body first because the body's world position
        // changes between frames.
        RestoreEntityWorldPosition();

        Vector3d vesselWorldPosition = vessel.GetWorldPos3D();
        // On the first orbital frame the current offset is captured, then reapplied every frame;
        // an entity captured 8000 m away stays 8000 m away however fast the vessel orbits, until
        // approach steps shrink the offset.
        if (IsOrbital(vessel))
        {
            if (!orbitalTetherActive)
            {
                orbitalTetherOffset = entityPosition - vesselWorldPosition;
                orbitalTetherActive = true;
            }

            entityPosition = vesselWorldPosition + orbitalTetherOffset;
        }
        else
        {
            orbitalTetherActive = false;
        }

        lastTrackingVesselPosition = vesselWorldPosition;
        hasLastTrackingVesselPosition = true;
        Vector3d vector = vesselWorldPosition - entityPosition;
        double distance = vector.magnitude;

        // The closest distance only ever shrinks; once the vessel gets escapeDistanceGainMetres
        // beyond that minimum, the encounter ends without an arrival.
        if (distance < closestEncounterDistance)
        {
            closestEncounterDistance = distance;
        }
        else if (distance >= closestEncounterDistance + escapeDistanceGainMetres)
        {
            EndEncounter();
            return;
        }

        // The countdown starts the first time the entity is within 10 km and keeps running even if
        // the vessel pulls back out; warped delta time makes it run faster under time warp.
        if (!survivalTimerStarted && distance <= SlowdownDistanceMetres)
        {
            survivalTimerStarted = true;
        }

        if (survivalTimerStarted)
        {
            survivalTimer += TimeWarp.deltaTime;
            int secondsRemaining = Mathf.CeilToInt(survivalEscapeSeconds - survivalTimer);
            // lastCountdownSecond limits each of the final ten whole seconds to one shake and
            // jolt; 9.4 s left shows 10, and 8.7 s left then shows 9.
            if (secondsRemaining > 0 && secondsRemaining <= 10 && secondsRemaining != lastCountdownSecond)
            {
                lastCountdownSecond = secondsRemaining;
                countdownTextShakeTimer = 0.22f;
                TriggerWindowJolt();
            }
            // Lasting the full survival time shows SAFE for 10 seconds and ends the encounter.
            if (survivalTimer >= survivalEscapeSeconds)
            {
                safeMessageTimer = 10f;
                EndEncounter();
                return;
            }
        }

        // The glitch starts when the entity is within about three frames of travel from the
        // arrival radius; with approachSpeedMetresPerSecond 100 and a 0.02 s step that is 15 + 6 =
        // 21 m.
        if (!tufxGlitchStarted &&
            distance <= ArrivalDistanceMetres + approachSpeedMetresPerSecond * TimeWarp.deltaTime * 3.0)
        {
            tufxGlitchStarted = true;
            glitchFramesRemaining = 3;
            if (tufxGlitchOnArrival) TryActivateTufxGlitch();
        }

        // The counter is set to 3 on the triggering frame, so arrival lands on the third frame
        // counting that one. The entity does not move meanwhile, but the escape and survival
        // checks above still run each frame.
        if (glitchFramesRemaining > 0)
        {
            glitchFramesRemaining--;
            if (glitchFramesRemaining > 0) return;
            entityPosition = vesselWorldPosition;
            arrived = true;
            UpdateSound();
            HandleArrival();
            return;
        }

        // Arrival snaps the entity onto the vessel and refreshes sound before HandleArrival runs;
        // arrived then skips all movement on later frames.
        if (distance <= ArrivalDistanceMetres)
        {
            entityPosition = vesselWorldPosition;
            arrived = true;
            UpdateSound();
            HandleArrival();
            return;
        }

        // The step is clipped so the entity stops exactly at the arrival radius: at 20 m with a 30
        // m step it moves 5 m to 15 m, and arrival fires next frame.
        double approachStep = GetApproachSpeed(distance) * TimeWarp.deltaTime;
        entityPosition += vector.normalized * Math.Min(approachStep, distance - ArrivalDistanceMetres);
        // The tether is re-captured after the step; otherwise the next frame would reapply the old
        // offset and undo this approach.
        if (orbitalTetherActive) orbitalTetherOffset = entityPosition - vesselWorldPosition;

        // The position is stored relative to the body again so the restore at the start of the
        // next frame follows the body.
        SaveEntityWorldPosition();
        UpdateSound();
    }

    /// <summary>
    /// Speed ramps from approachSpeedMetresPerSecond at 10 km up to
    /// MaximumApproachSpeedMetresPerSecond at the spawn distance. With a 50 km spawn and 30 km
    /// distance the blend is 0.5, so a base of 100 gives 800 m/s. The blackbox multiplier is then
    /// applied, and the result is ×40 for interplanetary encounters.
    /// </summary>
    float GetApproachSpeed(double distance)
    {
        float blend = Mathf.InverseLerp(SlowdownDistanceMetres, currentSpawnDistanceMetres, (float)distance);
        float speed = Mathf.Lerp(approachSpeedMetresPerSecond, MaximumApproachSpeedMetresPerSecond, blend);
        // The multiplier is limited to at least 0.05 and at most 20 (the value of
        // RakeObservationEscapeSeconds).
        speed *= Mathf.Clamp(blackboxSpeedMultiplier, 0.05f, RakeObservationEscapeSeconds);
        return IsInterplanetaryEncounter() ? speed * InterplanetarySpeedMultiplier : speed;
    }

    /// <summary>
    /// Returns 40 for a vessel orbiting the Sun, 10 for any other orbital situation, and 1 on the
    /// surface or for a null vessel.
    /// </summary>
    static float GetPursuitSpeedMultiplier(Vessel vessel)
    {
        if (vessel == null) return 1f;
        if (IsInterplanetaryOrbit(vessel)) return InterplanetarySpeedMultiplier;
        return IsOrbital(vessel) ? OrbitalSpeedMultiplier : 1f;
    }

    /// <summary>
    /// SUB_ORBITAL and ESCAPING both count, so a suborbital hop is treated as orbital too.
    /// </summary>
    static bool IsOrbital(Vessel vessel)
    {
        return vessel != null && (vessel.situation == Vessel.Situations.ORBITING ||
            vessel.situation == Vessel.Situations.ESCAPING ||
            vessel.situation == Vessel.Situations.SUB_ORBITAL);
    }

    /// <summary>
    /// True only for an orbital vessel whose main body is the Sun.
    /// </summary>
    static bool IsInterplanetaryOrbit(Vessel vessel)
    {
        return IsOrbital(vessel) && vessel.mainBody != null && Planetarium.fetch != null &&
            vessel.mainBody == Planetarium.fetch.Sun;
    }

    bool IsInterplanetaryEncounter()
    {
        return tracking && currentSpawnDistanceMetres >= InterplanetarySpawnDistanceMetres;
    }

    /// <summary>
    /// Caps the warped step at ten times the real frame time: a 1 s warped step with a 0.02 s real
    /// frame gives 0.2 s.
    /// </summary>
    static float GetCappedSpawnCheckDelta()
    {
        return Mathf.Min(TimeWarp.deltaTime, Time.unscaledDeltaTime * 10f);
    }

    /// <summary>
    /// Builds an intensity from 0 to 1 from the nearest threatening entity; higher intensity
    /// shortens the gap between window jolts.
    /// </summary>
    void UpdateProximityScreenShake()
    {
        if (Time.timeScale <= 0f || !HighLogic.LoadedSceneIsFlight) return;
        float encounter = 0f;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel != null && groundEntityActive && groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating &&
            groundEntityBody == vessel.mainBody)
        {
            // A chasing ground entity adds shake from 350 m inward, reaching full strength at 2 m;
            // at 176 m the intensity is about 0.5.
            Vector3d position = groundEntityBody.position + groundEntityRelativePosition;
            encounter = Mathf.InverseLerp(350f,
                GroundArrivalDistanceMetres, (float)(position - vessel.GetWorldPos3D()).magnitude);
        }
        // An interplanetary chase ramps from 50 km to 15 m, and the stronger of the two sources is
        // kept.
        if (tracking && IsInterplanetaryEncounter() && vessel != null)
        {
            double distance = (entityPosition - vessel.GetWorldPos3D()).magnitude;
            encounter = Mathf.Max(encounter,
                Mathf.InverseLerp(SpawnDistanceMetres, ArrivalDistanceMetres, (float)distance));
        }
        if (encounter <= 0f)
        {
            proximityJoltTimer = 0f;
            return;
        }

        // The next jolt is scheduled 0.7 s out at the faintest intensity and 0.2 s out at full;
        // 0.5 gives 0.45 s. No new jolt starts while one is still playing.
        proximityJoltTimer -= Time.unscaledDeltaTime;
        if (proximityJoltTimer <= 0f && joltFramesRemaining <= 0)
        {
            proximityJoltTimer = Mathf.Lerp(.7f, .2f, encounter);
            TriggerWindowJolt();
        }
    }

    /// <summary>
    /// Works with SaveEntityWorldPosition to carry the entity with its reference body; with no body
    /// set, the world position is left as it is.
    /// </summary>
    void RestoreEntityWorldPosition()
    {
        if (entityReferenceBody != null) entityPosition = entityReferenceBody.position + entityBodyRelativePosition;
    }

    void SaveEntityWorldPosition()
    {
        if (entityReferenceBody != null) entityBodyRelativePosition = entityPosition - entityReferenceBody.position;
    }

    /// <summary>
    /// Drawing happens only in flight. Map contacts, panels and radars come first, and the tracker
    /// window only when debugTools and trackerVisible are both set.
    /// </summary>
    public void OnGUI()
    {
        if (!HighLogic.LoadedSceneIsFlight) return;
        if (unknownMapContacts && MapView.MapIsEnabled) DrawUnknownMapContacts();
        if (toolbarVisible) toolbarPanel = GUI.Window(windowId + 1, toolbarPanel, DrawToolbarPanel, "ENTITY TRACKER");
        if (groundEntityDebugRadar && groundEntityActive) DrawGroundEntityRadar();
        if (groundEntityDebugRadar && bulkEntityActive) DrawBulkEntityRadar();
        if (groundEntityDebugRadar && laytheCreatureActive) DrawLaytheCreatureRadar();
        if (groundEntityDebugRadar && seaEntityActive) DrawSeaEntityRadar();
        if (groundEntityDebugRadar && bloopEntityActive) DrawBloopEntityRadar();
        if (groundEntityDebugRadar && rakeEntityActive) DrawRakeEntityRadar();
        if (groundEntityDebugRadar) DrawSpawnDebugPanel();
        // The countdown is drawn even when tracking is off, so the SAFE message still shows after
        // EndEncounter.
        DrawSurvivalCountdown();
        if (eyeEntityActive)
        {
            DrawEyeWarning();
        }
        if (!tracking) return;

        DrawVisualOverlay();

        if (!debugTools || !trackerVisible) return;
        panel = GUI.Window(windowId, panel, DrawTracker, "ENTITY TRACKER");
    }

    void DrawSurvivalCountdown()
    {
        GUIStyle countdownStyle = new GUIStyle(GUI.skin.label);
        // Text is 35% of the smaller screen side: 378 px on a 1080-pixel-high screen.
        countdownStyle.fontSize = Mathf.RoundToInt(Mathf.Min(Screen.width, Screen.height) * 0.35f);
        countdownStyle.fontStyle = FontStyle.Bold;
        countdownStyle.alignment = TextAnchor.MiddleCenter;
        if (survivalTimerStarted)
        {
            int secondsRemaining = Mathf.CeilToInt(survivalEscapeSeconds - survivalTimer);
            if (secondsRemaining > 0 && secondsRemaining <= 10)
            {
                // For 0.22 s after each new second, the text jumps by up to 28 px in a random
                // direction each frame.
                Vector2 offset = countdownTextShakeTimer > 0f
                    ? UnityEngine.Random.insideUnitCircle * 28f
                    : Vector2.zero;
                countdownStyle.normal.textColor = new Color(1f, 0f, 0f, 0.55f);
                GUI.Label(new Rect(offset.x, offset.y, Screen.width, Screen.height),
                    secondsRemaining.ToString(), countdownStyle);
            }
        }

        if (safeMessageTimer > 0f)
        {
            // Alpha fades linearly from 0.8 when safeMessageTimer is 10 down to 0; with 5 s left
            // it is 0.4.
            float alpha = Mathf.Clamp01(safeMessageTimer / 10f) * .8f;
            countdownStyle.fontSize = Mathf.RoundToInt(Mathf.Min(Screen.width, Screen.height) * 0.24f);
            countdownStyle.normal.textColor = new Color(.25f, 1f, .35f, alpha);
            GUI.Label(new Rect(0f, 0f, Screen.width, Screen.height), "SAFE", countdownStyle);
        }
    }
}
