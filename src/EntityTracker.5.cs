/*
 * Runs the lifecycle of several monster encounters: a submerged creature on Laythe, an eye that
 * watches and then chases near Jool and Bop, and the spawn and sight checks for a land creature.
 * Each spawn method clears any old instance, loads a model from GameDatabase, removes its
 * colliders and rigidbodies, and stores the position as an offset from the body's centre. Each
 * update method rebuilds the world position from that offset, moves one TimeWarp.deltaTime step
 * toward the active vessel, and despawns before handling a catch. The despawn methods reset every
 * shared field, so a later spawn starts clean and status strings read back as "NONE" or similar.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    private void SpawnBloopEntity(bool debugForce)
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if(vessel == null || vessel.mainBody == null || !string.Equals(vessel.mainBody.bodyName, "Laythe",
            StringComparison.OrdinalIgnoreCase))
        {
            bloopEntityStatus = "LAYTHE REQUIRED";
            return;
        }

        // debugForce skips only the depth check; the Laythe check above still applies.
        if(!debugForce && !CanBloopRemainActive(vessel))
        {
            bloopEntityStatus = "100 M DEPTH REQUIRED";
            return;
        }

        // Despawn nulls bloopEntityBody, so the body must be assigned after this call, not before.
        DespawnBloopEntity();
        bloopEntityBody = vessel.mainBody;
        Vector3 radialUp = (vessel.GetWorldPos3D() - bloopEntityBody.position).normalized;
        // Removes the radial part of the vessel's forward vector, leaving a horizontal heading; a
        // vessel pointing straight up or down gives a near-zero result, handled by the fallback
        // below.
        Vector3 heading = vessel.transform.forward - radialUp * Vector3.Dot(vessel.transform.forward, radialUp);
        if(heading.sqrMagnitude < 0.01f) heading = Vector3.Cross(radialUp, Vector3.right);
        heading.Normalize();
        // Picks a point between BloopSpawnMinimumMetres and 10 km ahead along that heading, before
        // snapping it to sea depth.
        Vector3d targetPosition = vessel.GetWorldPos3D() + (Vector3d)(heading * UnityEngine.Random.Range(
            BloopSpawnMinimumMetres, 10000f));
        // Keeps the point's latitude and longitude but forces altitude to -70 m.
        Vector3d targetSurfacePosition = ProjectToBloopSea(targetPosition, bloopEntityBody);

        bloopEntityObject = GameDatabase.Instance != null ? GameDatabase.Instance.GetModel(BloopModelPath) : null;
        if(bloopEntityObject == null)
        {
            // Undoes the body assignment so a failed spawn leaves no half-set state.
            bloopEntityBody = null;
            bloopEntityStatus = "MODEL UNAVAILABLE";
            return;
        }

        bloopEntityObject.name = "EntityTracker_LaytheBloop";
        bloopEntityObject.SetActive(true);
        bloopEntityObject.transform.localScale = Vector3.one * 6f;
        // Passing true includes inactive children, so parts disabled in the asset are switched on;
        // layer 0 is Unity's Default layer.
        Transform[] transforms = bloopEntityObject.GetComponentsInChildren<Transform>(true);
        for(int i = 0; i < transforms.Length; i++)
        {
            Transform transform = transforms[i];
            transform.gameObject.SetActive(true);
            transform.gameObject.layer = 0;
        }
        Renderer[] renderers = bloopEntityObject.GetComponentsInChildren<Renderer>(true);
        for(int i = 0; i < renderers.Length; i++) renderers[i].enabled = true;
        ConfigureLitEntityMaterials(bloopEntityObject);
        // Colliders and rigidbodies are removed so the model never takes part in physics; Destroy
        // takes effect at the end of the frame.
        Collider[] colliders = bloopEntityObject.GetComponentsInChildren<Collider>(true);
        for(int i = 0; i < colliders.Length; i++)
            UnityEngine.Object.Destroy(colliders[i]);
        Rigidbody[] rigidbodies = bloopEntityObject.GetComponentsInChildren<Rigidbody>(true);
        for(int i = 0; i < rigidbodies.Length; i++)
            UnityEngine.Object.Destroy(rigidbodies[i]);
        // Storing the offset from the body centre lets UpdateBloopEntity follow the body as its
        // world position changes.
        bloopEntityRelativePosition = targetSurfacePosition - bloopEntityBody.position;
        bloopEntityObject.transform.position = targetSurfacePosition;
        // The burrow clip is non-looping and loads asynchronously in the coroutine;
        // DespawnBloopEntity clears bloopBurrowLoaded.
        bloopBurrowAudio = ConfigureGroundAudioSource(bloopEntityObject.AddComponent<AudioSource>(), 6000f, 0.90f);
        bloopBurrowAudio.loop = false;
        StartCoroutine(LoadBloopBurrowSoundCoroutine());
        bloopEntityActive = true;
        bloopEntityChasing = false;
        // A random start phase in [0, 2π) sets where the swim bob begins.
        bloopAnimationPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        bloopBurrowTimer = UnityEngine.Random.Range(10f, 24f);
        bloopCloseCuePlayed = false;
        bloopEntityStatus = "DORMANT";
    }

    /// <summary>
    /// Called per step, the entity chases only while the vessel is below -100 m on Laythe. It
    /// catches within 120 m and otherwise swims toward the vessel.
    /// </summary>
    private void UpdateBloopEntity()
    {
        if(!bloopEntityActive || bloopEntityObject == null || bloopEntityBody == null) return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        // Leaving Laythe's sphere of influence, or losing the active vessel, removes the creature.
        if(vessel == null || vessel.mainBody != bloopEntityBody)
        {
            DespawnBloopEntity();
            return;
        }

        Vector3d previousSurfacePosition = bloopEntityBody.position + bloopEntityRelativePosition;
        Vector3d delta = vessel.GetWorldPos3D() - previousSurfacePosition;
        double distance = delta.magnitude;
        // Targeting uses the same rule as staying active: Laythe and altitude at most -100 m. A
        // vessel that rises stops the chase, but the creature stays spawned.
        bool canTarget = CanBloopTarget(vessel);
        if(!canTarget)
        {
            bloopEntityChasing = false;
            bloopEntityStatus = "WAITING BELOW -100 M";
        }
        else if(!bloopEntityChasing && distance <= 8000d)
        {
            // A chase starts only within 8 km. Once started, it continues at any distance until
            // the vessel rises above -100 m.
            bloopEntityChasing = true;
        }
        if(canTarget && bloopEntityChasing && distance <= 120d)
        {
            // Despawning first means the entity state is cleared even when HandleEntityCatch
            // destroys the vessel.
            DespawnBloopEntity();
            HandleEntityCatch(vessel);
            return;
        }
        Vector3d radialUp = (previousSurfacePosition - bloopEntityBody.position).normalized;
        Vector3d surfacePosition = previousSurfacePosition;
        if(canTarget && bloopEntityChasing && Time.timeScale > 0f)
        {
            // Within 300 m the creature heads straight at the vessel in 3D and may leave sea
            // depth. Farther out it moves along the surface. The sqrMagnitude > 1 guard avoids
            // normalising a near-zero vector.
            if(distance <= 300d && delta.sqrMagnitude > 1d)
            {
                surfacePosition += delta.normalized * GetSeaEntitySpeed(18f) * TimeWarp.deltaTime;
            }
            else
            {
                // Strips the radial part so movement is horizontal. The result is then snapped
                // back to -70 m.
                Vector3d tangentDelta = delta - radialUp * Vector3d.Dot(delta, radialUp);
                if(tangentDelta.sqrMagnitude > 1d)
                {
                    surfacePosition += tangentDelta.normalized * GetSeaEntitySpeed(18f) * TimeWarp.deltaTime;
                    surfacePosition = ProjectToBloopSea(surfacePosition, bloopEntityBody);
                }
            }
            bloopEntityRelativePosition = surfacePosition - bloopEntityBody.position;
            bloopEntityStatus = "CHASING";
            // The phase advances 0.65 rad per second of game time, so one swim cycle lasts about
            // 2π/0.65 ≈ 9.7 s.
            bloopAnimationPhase += TimeWarp.deltaTime * 0.65f;
        }
        // Recomputed because the position may have moved this step.
        radialUp = (surfacePosition - bloopEntityBody.position).normalized;
        if(delta.sqrMagnitude > 0.01)
        {
            // Facing uses delta from the pre-move position, flattened onto the local horizontal
            // plane so the model stays upright.
            Vector3 facing = (Vector3)delta;
            facing -= (Vector3)radialUp * Vector3.Dot(facing, (Vector3)radialUp);
            if(facing.sqrMagnitude > 0.01f)
                bloopEntityObject.transform.rotation = Quaternion.LookRotation(facing.normalized, (Vector3)radialUp) *
                    Quaternion.Euler(0f, 180f, 0f) * BloopModelAxisCorrection * Quaternion.Euler(0f, 90f, 0f) *
                    Quaternion.Euler(0f, 0f, -90f);
        }
        // The bob amplitude is 2 m along radial up while chasing. Otherwise it is 0, so a dormant
        // creature sits exactly at its logical position.
        float swim = bloopEntityChasing ? Mathf.Sin(bloopAnimationPhase) * 2f : 0f;
        PositionBloopVisual(surfacePosition, (Vector3)radialUp, swim);
        // Distance here is measured from the position before this step's move.
        UpdateBloopBurrowSound(distance);
    }

    /// <summary>
    /// Places the object and then shifts it so the combined renderer bounds centre lands on the
    /// target point. For example, if the bounds centre sits 5 m above the pivot, the object moves 5
    /// m down.
    /// </summary>
    private void PositionBloopVisual(Vector3d logicalPosition, Vector3 radialUp, float swim)
    {
        if(bloopEntityObject == null) return;
        Vector3 target = (Vector3)(logicalPosition + radialUp * (0f + swim));
        bloopEntityObject.transform.position = target;
        Renderer[] renderers = bloopEntityObject.GetComponentsInChildren<Renderer>(true);
        // With no renderers, the pivot simply stays at the target.
        if(renderers.Length == 0) return;
        Bounds bounds = renderers[0].bounds;
        for(int i = 1; i < renderers.Length; i++)
            if(renderers[i] != null) bounds.Encapsulate(renderers[i].bounds);
        bloopEntityObject.transform.position += target - bounds.center;
    }

    /// <summary>
    /// Resets every bloop field to its default and works even when nothing is spawned.
    /// </summary>
    private void DespawnBloopEntity()
    {
        if(bloopEntityObject != null) UnityEngine.Object.Destroy(bloopEntityObject);
        bloopEntityObject = null;
        // The AudioSource is a component of the destroyed object, so only the reference needs
        // clearing.
        bloopBurrowAudio = null;
        bloopBurrowLoaded = false;
        bloopBurrowTimer = 0f;
        bloopCloseCuePlayed = false;
        bloopEntityBody = null;
        bloopEntityRelativePosition = Vector3d.zero;
        bloopEntityActive = false;
        bloopEntityChasing = false;
        bloopAnimationPhase = 0f;
        bloopEntityStatus = "NONE";
    }

    private void HandleEntityCatch(Vessel vessel)
    {
        // With debugImmortality set, the caller has already despawned the creature, but the vessel
        // survives.
        if(debugImmortality) return;
        DestroyCaughtVessel(vessel);
    }

    /// <summary>
    /// Moves the vessel to the first active monster in this fixed order: eye, bloop, sea, bulk,
    /// ground, rake. The eye stores a world position; the others store a body plus an offset.
    /// </summary>
    private void TeleportToActiveMonster()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if(vessel == null) return;
        Vector3d targetPosition;
        if(eyeEntityActive) targetPosition = eyeEntityPosition;
        else if(bloopEntityActive && bloopEntityBody != null)
            targetPosition = bloopEntityBody.position + bloopEntityRelativePosition;
        else if(seaEntityActive && seaEntityBody != null) targetPosition = seaEntityBody.position + seaEntityRelativePosition;
        else if(bulkEntityActive && bulkEntityBody != null) targetPosition = bulkEntityBody.position + bulkEntityRelativePosition;
        else if(groundEntityActive && groundEntityBody != null) targetPosition = groundEntityBody.position + groundEntityRelativePosition;
        else if(rakeEntityActive && rakeEntityBody != null)
            targetPosition = rakeEntityBody.position + rakeEntityRelativePosition;
        else return;
        vessel.SetPosition(targetPosition);
    }

    private static void DestroyCaughtVessel(Vessel vessel)
    {
        if(vessel == null) return;
        // A vessel with no parts is removed directly.
        if(vessel.parts == null || vessel.parts.Count == 0)
        {
            vessel.Die();
            return;
        }

        // Loops over a copy so iteration does not depend on vessel.parts staying unchanged while
        // parts explode.
        List<Part> parts = new List<Part>(vessel.parts);
        foreach(Part part in parts)
        {
            if(part != null) part.explode();
        }
    }

    /// <summary>
    /// Spawns the eye with a 25% roll each time the vessel moves into Jool's SOI from another body.
    /// It keeps the eye only at Jool or Bop, and arriving at Bop switches it from watching to
    /// chasing.
    /// </summary>
    private void UpdateEyeEntity()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if(vessel == null || vessel.mainBody == null) return;
        CelestialBody body = vessel.mainBody;
        string bodyName = body.bodyName ?? string.Empty;
        // eyeLastObservedBody starts null, so a vessel already at Jool on the first call never
        // triggers a spawn.
        bool enteredBody = eyeLastObservedBody != null && eyeLastObservedBody != body;
        if(!eyeEntityActive && enteredBody && string.Equals(bodyName, "Jool", StringComparison.OrdinalIgnoreCase) &&
            UnityEngine.Random.value <= 0.25f)
            SpawnEyeEntity(vessel);
        // Recorded before the active check so every call updates the last body, whether or not an
        // eye exists.
        eyeLastObservedBody = body;
        if(!eyeEntityActive) return;

        if(!string.Equals(bodyName, "Jool", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(bodyName, "Bop", StringComparison.OrdinalIgnoreCase))
        {
            DespawnEyeEntity();
            return;
        }

        if(string.Equals(bodyName, "Bop", StringComparison.OrdinalIgnoreCase) && !eyeEntityChasing)
        {
            // The chase snapshots the eye's offset from Bop and the vessel's orbital velocity as
            // the eye's starting velocity. The warning sound plays once here if it is loaded.
            eyeEntityChasing = true;
            eyeChaseReferenceBody = vessel.mainBody;
            eyeChaseRelativePosition = eyeEntityPosition - eyeChaseReferenceBody.position;
            eyeChaseBaseVelocity = vessel.orbit != null ? vessel.orbit.GetVel() : Vector3d.zero;
            if(eyeWarningAudio != null && eyeWarningSoundLoaded) eyeWarningAudio.Play();
        }

        if(eyeEntityChasing)
        {
            if(Time.timeScale > 0f) eyeChaseTimer += TimeWarp.deltaTime;
            // Speed is 1000^(t/10) m/s: t=0 gives 1, t=5 about 31.6, and t≥10 gives 1000. It is
            // then scaled by the multiplier clamped to [0.05, 20].
            float speed = Mathf.Min(1000f, Mathf.Pow(1000f, Mathf.Min(eyeChaseTimer, 10f) / 10f)) *
                Mathf.Clamp(eyeSpeedMultiplier, 0.05f, 20f);
            UpdateEyeChaseOrbit(vessel, speed);
            if(eyeChaseAudio != null && eyeChaseSoundLoaded && Time.timeScale > 0f && !eyeChaseAudio.isPlaying) eyeChaseAudio.Play();
            // A 3 m catch sends an EVA kerbal to the main menu; any other vessel has its parts
            // exploded.
            if((eyeEntityPosition - vessel.GetWorldPos3D()).magnitude <= 3d)
            {
                DespawnEyeEntity();
                if(vessel.isEVA) HighLogic.LoadScene(GameScenes.MAINMENU);
                else DestroyCaughtVessel(vessel);
            }
            UpdateEyeBillboard();
            return;
        }

        // Watch distance swings between 38 and 62 m over about 14 s of real time, so it keeps
        // moving while the game is paused.
        float watchDistance = 50f + Mathf.Sin(Time.realtimeSinceStartup * 0.45f) * 12f;
        // The eye keeps a fixed world-axis direction from the vessel, chosen at spawn.
        eyeEntityPosition = vessel.GetWorldPos3D() + eyeWatchDirection * watchDistance;
        UpdateEyeBillboard();
    }

    private void SpawnEyeEntity(Vessel vessel)
    {
        if(vessel == null) return;
        // A random unit direction places the eye 50 m from the vessel. The vessel's right axis is
        // the fallback if the length is near zero.
        eyeWatchDirection = UnityEngine.Random.onUnitSphere;
        if(eyeWatchDirection.sqrMagnitude < 0.01) eyeWatchDirection = vessel.transform.right;
        eyeWatchDirection.Normalize();
        eyeEntityPosition = vessel.GetWorldPos3D() + eyeWatchDirection * 50d;
        eyeEntityActive = true;
        eyeEntityChasing = false;
        eyeChaseTimer = 0f;
        eyeWarningTextTimer = 10f;
    }

    /// <summary>
    /// Skips the 25% roll and the entry condition, and is allowed in Jool's or Bop's SOI. Forcing
    /// it at Bop leads the next update to start a chase at once.
    /// </summary>
    private void ForceSpawnEyeEntity()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if(vessel == null || vessel.mainBody == null) return;
        string bodyName = vessel.mainBody.bodyName ?? string.Empty;
        if(!string.Equals(bodyName, "Jool", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(bodyName, "Bop", StringComparison.OrdinalIgnoreCase))
        {
            ScreenMessages.PostScreenMessage(
                "The Jool Eye can only be forced in Jool's or Bop's SOI.",
                4f, ScreenMessageStyle.UPPER_LEFT);
            return;
        }

        DespawnEyeEntity();
        SpawnEyeEntity(vessel);
        // Recording the current body keeps the next update from treating this frame as an entry.
        eyeLastObservedBody = vessel.mainBody;
    }

    /// <summary>
    /// Each step is capped at the remaining distance so the eye never overshoots. For example,
    /// distance 5 m, speed 100 m/s and deltaTime 0.02 s give a step of min(5, 2) = 2 m.
    /// </summary>
    private void MoveEyeToward(Vector3d target, float speed)
    {
        if(Time.timeScale <= 0f) return;
        Vector3d delta = target - eyeEntityPosition;
        double distance = delta.magnitude;
        if(distance <= 0.01) return;
        double step = Math.Min(distance, speed * TimeWarp.deltaTime);
        eyeEntityPosition += delta.normalized * step;
    }

    /// <summary>
    /// Integrates a simple orbit around the chase body. Gravity μ/r² toward the centre accumulates
    /// into the base velocity. Pursuit velocity is added each step but never accumulated, so the
    /// eye coasts on its captured orbit with the pursuit on top.
    /// </summary>
    private void UpdateEyeChaseOrbit(Vessel vessel, float chaseSpeed)
    {
        if(vessel == null || eyeChaseReferenceBody == null || Time.timeScale <= 0f) return;
        // Refreshes the world position from the stored offset before aiming at the vessel.
        eyeEntityPosition = eyeChaseReferenceBody.position + eyeChaseRelativePosition;
        Vector3d toVessel = vessel.GetWorldPos3D() - eyeEntityPosition;
        Vector3d pursuitVelocity = toVessel.sqrMagnitude > 0.01 ? toVessel.normalized * chaseSpeed : Vector3d.zero;
        double radiusSquared = eyeChaseRelativePosition.sqrMagnitude;
        // Skipping radii under 1 m avoids dividing by a near-zero r².
        if(radiusSquared > 1d)
        {
            Vector3d gravity = -eyeChaseRelativePosition.normalized * (eyeChaseReferenceBody.gravParameter / radiusSquared);
            eyeChaseBaseVelocity += gravity * TimeWarp.deltaTime;
        }
        eyeChaseRelativePosition += (eyeChaseBaseVelocity + pursuitVelocity) * TimeWarp.deltaTime;
        eyeEntityPosition = eyeChaseReferenceBody.position + eyeChaseRelativePosition;
    }

    /// <summary>
    /// Stops the sounds but keeps their AudioSources; only the billboard object is destroyed.
    /// </summary>
    private void DespawnEyeEntity()
    {
        eyeEntityActive = false;
        eyeEntityChasing = false;
        eyeChaseTimer = 0f;
        eyeWarningTextTimer = 0f;
        eyeEntityPosition = Vector3d.zero;
        eyeChaseReferenceBody = null;
        eyeChaseRelativePosition = Vector3d.zero;
        eyeChaseBaseVelocity = Vector3d.zero;
        if(eyeWarningAudio != null) eyeWarningAudio.Stop();
        if(eyeChaseAudio != null) eyeChaseAudio.Stop();
        if(eyeBillboardObject != null) UnityEngine.Object.Destroy(eyeBillboardObject);
        eyeBillboardObject = null;
        eyeBillboardMaterial = null;
    }

    /// <summary>
    /// Keeps latitude and longitude and sets altitude to -18 m below sea level.
    /// </summary>
    private static Vector3d ProjectToEveSea(Vector3d worldPosition, CelestialBody body)
    {
        double latitude = body.GetLatitude(worldPosition, false);
        double longitude = body.GetLongitude(worldPosition, false);
        return body.GetWorldSurfacePosition(latitude, longitude, -18.0);
    }

    /// <summary>
    /// True on Eve at or below 30 m altitude.
    /// </summary>
    private static bool IsSeaEntityActiveRange(Vessel vessel)
    {
        return vessel != null && vessel.mainBody != null && vessel.altitude <= 30.0 &&
            string.Equals(vessel.mainBody.bodyName, "Eve", StringComparison.OrdinalIgnoreCase);
    }

    private static bool CanSeaEntityTarget(Vessel vessel)
    {
        // Also requires the vessel to be splashed or below -0.1 m.
        return IsSeaEntityActiveRange(vessel) && (vessel.Splashed || vessel.altitude < -0.1);
    }

    private static Vector3d ProjectToBloopSea(Vector3d worldPosition, CelestialBody body)
    {
        double latitude = body.GetLatitude(worldPosition, false);
        double longitude = body.GetLongitude(worldPosition, false);
        return body.GetWorldSurfacePosition(latitude, longitude, -70.0);
    }

    private static bool CanBloopRemainActive(Vessel vessel)
    {
        // Altitude is measured from sea level, so this requires a vessel at least 100 m underwater
        // on Laythe.
        return vessel != null && vessel.mainBody != null && vessel.altitude <= -100.0 &&
            string.Equals(vessel.mainBody.bodyName, "Laythe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool CanBloopTarget(Vessel vessel)
    {
        return CanBloopRemainActive(vessel);
    }

    /// <summary>
    /// Spawns the land creature at a position found by TryFindLandSpawnPosition with bounds 6000
    /// and 18000. It starts in the WATCHING state, unseen and not chasing.
    /// </summary>
    private void SpawnRakeEntity()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if(!IsEligibleForRakeEncounter(vessel))
        {
            rakeEntityStatus = "NOT ON AN ELIGIBLE BODY";
            return;
        }

        // Despawn clears rakeEntityBody, so it is set afterwards and cleared again on each failure
        // path.
        DespawnRakeEntity();
        rakeEntityBody = vessel.mainBody;
        if(!TryFindLandSpawnPosition(vessel, rakeEntityBody, 6000f, 18000f, out Vector3d targetPosition))
        {
            rakeEntityBody = null;
            rakeEntityStatus = "NO LAND SPAWN POSITION";
            return;
        }

        rakeEntityObject = GameDatabase.Instance != null ? GameDatabase.Instance.GetModel(RakeModelPath) : null;
        if(rakeEntityObject == null)
        {
            rakeEntityBody = null;
            rakeEntityStatus = "MODEL UNAVAILABLE";
            return;
        }

        rakeEntityObject.name = "EntityTracker_Rake";
        rakeEntityObject.SetActive(true);
        rakeEntityObject.transform.localScale = Vector3.one * 1.20f;
        Transform[] transforms = rakeEntityObject.GetComponentsInChildren<Transform>(true);
        for(int i = 0; i < transforms.Length; i++)
        {
            Transform transform = transforms[i];
            transform.gameObject.SetActive(true);
            transform.gameObject.layer = 0;
        }
        Renderer[] renderers = rakeEntityObject.GetComponentsInChildren<Renderer>(true);
        for(int i = 0; i < renderers.Length; i++)
            renderers[i].enabled = true;
        Collider[] colliders = rakeEntityObject.GetComponentsInChildren<Collider>(true);
        for(int i = 0; i < colliders.Length; i++)
            UnityEngine.Object.Destroy(colliders[i]);
        Rigidbody[] rigidbodies = rakeEntityObject.GetComponentsInChildren<Rigidbody>(true);
        for(int i = 0; i < rigidbodies.Length; i++)
            UnityEngine.Object.Destroy(rigidbodies[i]);

        rakeEntityRelativePosition = targetPosition - rakeEntityBody.position;
        rakeEntityObject.transform.position = targetPosition;
        // Both animation components are configured against the model root.
        rakeEntityAnimation = rakeEntityObject.AddComponent<RakeEntityAnimation>();
        rakeEntityAnimation.Configure(rakeEntityObject);
        rakeBoneAnimation = rakeEntityObject.AddComponent<RakeBoneAnimation>();
        rakeBoneAnimation.Configure(rakeEntityObject);
        // Unlike the bloop sound, the chase sound loops; its clip loads asynchronously.
        rakeChaseAudio = ConfigureGroundAudioSource(rakeEntityObject.AddComponent<AudioSource>(), 4000f, 1.00f);
        rakeChaseAudio.loop = true;
        StartCoroutine(LoadRakeChaseSoundCoroutine());
        rakeEntityActive = true;
        rakeEntityChasing = false;
        rakeEntityStandingDown = false;
        rakeEntityRetreating = false;
        rakeWithdrawalTimer = 0f;
        rakeChaseSurvivalTimer = 0f;
        rakeEntityVisible = false;
        rakeObservationTimer = 0f;
        rakeAnimationPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        rakeEntityStatus = "WATCHING";
    }

    /// <summary>
    /// Eligible only when the vessel is not splashed, is under 10 m above terrain, is not at Kerbin
    /// or Mun, and the body has a PQS terrain controller.
    /// </summary>
    private static bool IsEligibleForRakeEncounter(Vessel vessel)
    {
        if(vessel == null || vessel.mainBody == null || vessel.Splashed ||
           vessel.heightFromTerrain >= 10f)
            return false;

        string bodyName = vessel.mainBody.bodyName;
        if(string.Equals(bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(bodyName, "Mun", StringComparison.OrdinalIgnoreCase))
            return false;

        return vessel.mainBody.pqsController != null;
    }

    /// <summary>
    /// Checks whether a point 7.66 m up from the model's pivot is on screen and has a clear line of
    /// sight from the camera.
    /// </summary>
    private bool IsRakeVisibleToPlayer(Vessel vessel)
    {
        Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if(camera == null || rakeEntityObject == null) return false;

        Vector3 radialUp = (rakeEntityObject.transform.position - rakeEntityBody.position).normalized;
        Vector3 midTorso = rakeEntityObject.transform.position + radialUp * 7.66f;
        Vector3 viewport = camera.WorldToViewportPoint(midTorso);
        // z ≤ 0 means the point is behind the camera; x or y outside [0, 1] means it is off
        // screen.
        if(viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f ||
            viewport.y > 1f)
            return false;

        Vector3 toMidTorso = midTorso - camera.transform.position;
        float distance = toMidTorso.magnitude;
        // A camera practically at the point counts as seeing it.
        if(distance < 0.01f) return true;

        // Uses all layers and ignores triggers. RaycastAll returns hits unordered, but any single
        // blocking hit is enough, so order does not matter.
        RaycastHit[] hits = Physics.RaycastAll(camera.transform.position, toMidTorso / distance, distance,
            ~0, QueryTriggerInteraction.Ignore);
        foreach(RaycastHit hit in hits)
        {
            Transform hitTransform = hit.collider != null ? hit.collider.transform : null;
            if(hitTransform == null) continue;
            // The player's own craft and the creature's own colliders do not count as blockers.
            if(vessel != null && hitTransform.IsChildOf(vessel.transform)) continue;
            if(rakeEntityObject != null && hitTransform.IsChildOf(rakeEntityObject.transform)) continue;
            return false;
        }
        return true;
    }
}
