/*
 * Runs the per-frame behaviour of a surface-bound chasing entity, plus support code for ground
 * entities, map-view contacts and the tracker window of EntityTracker. UpdateRakeEntity moves the
 * chaser through idle, chasing, standing-down and retreating states kept in shared fields. It
 * reprojects the chaser onto terrain with ProjectToGround and gates the chase with
 * HasGroundLineOfSight. The two despawn methods reset those fields so a later spawn starts from
 * defaults. Spawn placement tries random headings in the vessel's forward/right plane and keeps
 * the first dry-ground candidate. StartTracking seeds the tracked signal's position and clears
 * every encounter flag before enabling tracking.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Advances the chaser by one frame. Its position is kept as an offset from the body centre, so
    /// it follows the body's moving world frame; each frame it is rebuilt, moved and written back.
    /// Steps run in a fixed order: chase start, observation timing, catch test, movement by state,
    /// then pose, animation and sound.
    /// </summary>
    void UpdateRakeEntity()
    {
        // Nothing runs until a spawn has set the active flag, the model object and the body.
        if (!rakeEntityActive || rakeEntityObject == null || rakeEntityBody == null)
            return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null)
            return;

        // Rebuilds this frame's world position from the stored body-relative offset.
        Vector3d entityWorldPosition = rakeEntityBody.position
            + rakeEntityRelativePosition;
        Vector3d vesselWorldPosition = vessel.GetWorldPos3D();
        Vector3d toVessel = vesselWorldPosition - entityWorldPosition;
        // This is the straight-line distance including height difference, so a vessel hovering 12
        // km above the chaser counts as 12 km away.
        double horizontalDistance = toVessel.magnitude;

        // The vessel must be less than 10 m above terrain, both for a chase to begin and for any
        // chasing or retreating movement.
        bool nearSubOrbitalRange = vessel.heightFromTerrain < 10f;
        // A chase starts only from the idle state, within 16 km, and with an unobstructed sight
        // line over terrain. The request flag is set before playback is attempted.
        if (!rakeEntityChasing
            && !rakeEntityStandingDown
            && !rakeEntityRetreating
            && nearSubOrbitalRange && horizontalDistance <= 16000.0
            && HasGroundLineOfSight(
                entityWorldPosition,
                vesselWorldPosition,
                rakeEntityBody))
        {
            rakeEntityChasing = true;
            rakeChaseSoundRequested = true;
            PlayRakeChaseSoundIfReady();
        }

        // The chaser can only count as seen while it is actively chasing; IsRakeVisibleToPlayer
        // makes the final decision.
        rakeEntityVisible = rakeEntityChasing && !rakeEntityStandingDown && !rakeEntityRetreating
            && IsRakeVisibleToPlayer(vessel);
        if (rakeEntityVisible)
        {
            // Watch time accumulates in warp-scaled seconds. Reaching RakeObservationEscapeSeconds
            // switches the chaser to standing down with a 3 second countdown.
            rakeObservationTimer += TimeWarp.deltaTime;
            if (rakeObservationTimer >= RakeObservationEscapeSeconds)
            {
                rakeEntityStandingDown = true;
                rakeEntityVisible = false;
                rakeWithdrawalTimer = 3f;
            }
        }
        else if (!rakeEntityRetreating && !rakeEntityStandingDown)
        {
            // Looking away during a chase resets the timer, so the observation must be continuous
            // to make the chaser stand down.
            rakeObservationTimer = 0f;
        }

        // While chasing, the close approach is the failure boundary.
        if (rakeEntityChasing && !rakeEntityStandingDown && !rakeEntityRetreating
            && !rakeEntityVisible && horizontalDistance <= 8.0)
        {
            // The despawn clears rakeEntityObject and every other chaser field, so the method must
            // return at once; the pose code further down would otherwise use a null object.
            DespawnRakeEntity();
            HandleEntityCatch(vessel);
            return;
        }

        // The world surface's local vertical is always the entity's own up axis.
        Vector3d up = (entityWorldPosition - rakeEntityBody.position).normalized;
        // Standing down holds the chaser still for 3 seconds, then turns into a 30 second retreat.
        if (rakeEntityStandingDown)
        {
            rakeWithdrawalTimer -= TimeWarp.deltaTime;
            rakeEntityStatus = "STANDING STILL";
            if (rakeWithdrawalTimer <= 0f)
            {
                rakeEntityStandingDown = false;
                rakeEntityRetreating = true;
                rakeWithdrawalTimer = 30f;
            }
        }
        else if (rakeEntityRetreating)
        {
            // The retreat countdown runs even when the vessel is too high or the game is paused;
            // only the movement is gated.
            rakeWithdrawalTimer -= TimeWarp.deltaTime;

            if (nearSubOrbitalRange && Time.timeScale > 0f)
            {
                // The away direction is the reverse of toVessel with its up component removed, so
                // the chaser retreats along the local horizontal. It does not move when that
                // direction is under 1 m, which avoids normalizing a near-zero vector.
                Vector3d awayFromVessel = -toVessel
                    - up * Vector3d.Dot(-toVessel, up);
                if (awayFromVessel.sqrMagnitude > 1.0)
                {
                    entityWorldPosition += awayFromVessel.normalized
                        * GetGroundEntitySpeed(RakeChaseSpeedMetresPerSecond)
                        * TimeWarp.deltaTime;
                    entityWorldPosition = ProjectToGround(
                        entityWorldPosition, rakeEntityBody);
                    rakeEntityRelativePosition = entityWorldPosition
                        - rakeEntityBody.position;
                }
            }
            rakeEntityStatus = "RETREATING";

            if (rakeWithdrawalTimer <= 0f)
            {
                // After 30 seconds of retreat the chaser is removed, and the method returns
                // because the cleared fields are no longer usable.
                DespawnRakeEntity();
                return;
            }
        }
        else if (rakeEntityVisible)
        {
            // While it is watched, the chaser does not move.
            rakeEntityStatus = "FROZEN - WATCHING";
        }
        else if (rakeEntityChasing && nearSubOrbitalRange && Time.timeScale > 0f)
        {
            // Within 20 m the chaser heads straight at the vessel, including the vertical
            // component, and skips ground projection. For example, a vessel 15 m away and 5 m up
            // makes it rise off the ground. Farther away it moves horizontally and is reprojected
            // onto terrain.
            if (horizontalDistance <= 20.0)
            {
                // Close-range snap prevents endless circling above the vessel.
                entityWorldPosition += toVessel.normalized
                    * GetGroundEntitySpeed(RakeChaseSpeedMetresPerSecond)
                    * TimeWarp.deltaTime;
            }
            else
            {
                Vector3d horizontal = toVessel - up * Vector3d.Dot(toVessel, up);
                // A horizontal separation of 1 m or less leaves the chaser where it is.
                if (horizontal.sqrMagnitude > 1.0)
                {
                    entityWorldPosition += horizontal.normalized
                        * GetGroundEntitySpeed(RakeChaseSpeedMetresPerSecond)
                        * TimeWarp.deltaTime;
                    entityWorldPosition = ProjectToGround(
                        entityWorldPosition, rakeEntityBody);
                }
            }

            // The offset is written back even when no step was taken, which keeps it in step with
            // the snapped close-range position.
            rakeEntityRelativePosition = entityWorldPosition
                - rakeEntityBody.position;
            rakeEntityStatus = "CHASING";
        }
        else if (rakeEntityChasing)
        {
            // The chaser is still chasing but stays put, either because the vessel is 10 m or more
            // above terrain or because the game is paused.
            rakeEntityStatus = "CANNOT REACH";
        }

        // Gait, sway and the chase animations run only while the chaser is chasing unseen.
        bool movingVisibly = rakeEntityChasing && !rakeEntityStandingDown && !rakeEntityRetreating && !rakeEntityVisible;
        // The phase advances 11 radians per warp-scaled second. The bob is |sin| × 0.22, a 0 to
        // 0.22 m lift with period π, or about 3.5 bobs per second.
        rakeAnimationPhase += movingVisibly
            ? TimeWarp.deltaTime * 11f
            : 0f;
        float rakeGait = movingVisibly
            ? Mathf.Abs(Mathf.Sin(rakeAnimationPhase)) * 0.22f
            : 0f;

        // Lower the model root below the feet so the rig's heels, not the
        // model root, rest on the terrain position.
        rakeEntityObject.transform.position = entityWorldPosition
            + up * (rakeGait - RakeModelRootBelowFeetMetres);

        // Facing is skipped within 0.1 m of the vessel, or when the vessel is almost straight
        // overhead so the flattened direction vanishes. The previous rotation is kept in those
        // cases.
        if (toVessel.sqrMagnitude > 0.01)
        {
            // A retreating chaser faces away from the vessel.
            Vector3d entityForward = rakeEntityRetreating ? -toVessel : toVessel;
            entityForward = entityForward - up * Vector3d.Dot(entityForward, up);
            if (entityForward.sqrMagnitude > 0.01)
            {
                // LookRotation aligns forward with the local up, then a 180° yaw and
                // RakeModelAxisCorrection match the model's own axes. While moving it adds ±3°
                // pitch at twice the phase rate and ±5° roll.
                Quaternion entityOrientation = Quaternion.LookRotation(
                    entityForward.normalized,
                    up) * Quaternion.Euler(0f, 180f, 0f) * RakeModelAxisCorrection;
                if (movingVisibly)
                    entityOrientation = entityOrientation * Quaternion.Euler(
                        3f * Mathf.Sin(rakeAnimationPhase * 2f),
                        0f,
                        5f * Mathf.Sin(rakeAnimationPhase));

                rakeEntityObject.transform.rotation = entityOrientation;
            }
        }

        // Both animation components are told the same moving state, and each may be absent.
        if (rakeEntityAnimation != null)
            rakeEntityAnimation.SetChasing(movingVisibly);

        if (rakeBoneAnimation != null)
            rakeBoneAnimation.SetChasing(movingVisibly);

        UpdateRakeChaseSound();
    }

    /// <summary>
    /// Destroys the chaser model and returns every chaser field to its default. With the active
    /// flag false, UpdateRakeEntity returns early until a new spawn sets it.
    /// </summary>
    void DespawnRakeEntity()
    {
        if (rakeEntityObject != null)
            Destroy(rakeEntityObject);

        rakeEntityObject = null;
        rakeEntityAnimation = null;
        rakeBoneAnimation = null;
        rakeChaseAudio = null;
        rakeChaseSoundLoaded = false;
        rakeChaseSoundRequested = false;
        rakeEntityBody = null;
        rakeEntityRelativePosition = Vector3d.zero;
        rakeEntityActive = false;
        rakeEntityChasing = false;
        rakeEntityStandingDown = false;
        rakeEntityRetreating = false;
        rakeWithdrawalTimer = 0f;
        rakeChaseSurvivalTimer = 0f;
        rakeEntityVisible = false;
        rakeObservationTimer = 0f;
        rakeAnimationPhase = 0f;
        rakeEntityStatus = "NONE";
    }

    /// <summary>
    /// Finds a ground point under a world position in two stages. First, the body's terrain height
    /// gives a fallback point raised by GroundVisualClearanceMetres. Then a physics ray may replace
    /// it with a collider surface.
    /// </summary>
    static Vector3d ProjectToGround(
        Vector3d worldPosition,
        CelestialBody body)
    {
        double latitude = body.GetLatitude(worldPosition);
        double longitude = body.GetLongitude(worldPosition);
        double groundRadius = body.TerrainAltitude(latitude, longitude);

        Vector3d terrainPosition = body.GetWorldSurfacePosition(
            latitude,
            longitude,
            groundRadius + GroundVisualClearanceMetres);
        // localDown points away from the body centre, so highOrigin lies 500 m above the surface
        // point. The 1000 m cast toward the centre covers 500 m above to 500 m below.
        Vector3 localDown = ((Vector3)(terrainPosition - body.position)).normalized;
        Vector3 highOrigin = (Vector3)terrainPosition + localDown * 500f;
        // The ray hits every layer but ignores triggers. RaycastAll returns hits in no set order,
        // so the loop below keeps the nearest one, which is the highest surface along the ray.
        RaycastHit[] hits = Physics.RaycastAll(
            highOrigin,
            -localDown,
            1000f,
            ~0,
            QueryTriggerInteraction.Ignore);
        RaycastHit terrainHit = new RaycastHit();
        bool found = false;
        float closestDistance = float.MaxValue;
        foreach (RaycastHit candidate in hits)
        {
            if (candidate.collider == null || candidate.distance >= closestDistance)
                continue;

            terrainHit = candidate;
            closestDistance = candidate.distance;
            found = true;
        }

        if (found)
        {
            // The clearance is applied along the radial direction from the body centre, not along
            // the hit surface normal.
            Vector3 terrainNormal = (terrainHit.point
                - (Vector3)body.position).normalized;
            return terrainHit.point + terrainNormal
                * GroundVisualClearanceMetres;
        }

        // With no collider hit, the terrain-model point is used.
        return terrainPosition;
    }

    /// <summary>
    /// Makes up to 32 random attempts. Each attempt picks a heading in the vessel's forward/right
    /// plane and a distance between the minimum and the maximum, then projects that point to the
    /// ground. A candidate is accepted if it lies on land and is still at least minimumDistance
    /// away after projection. It returns false, with a zero output, when all attempts fail.
    /// </summary>
    static bool TryFindLandSpawnPosition(
        Vessel vessel,
        CelestialBody body,
        float minimumDistance,
        float maximumDistance,
        out Vector3d groundPosition)
    {
        groundPosition = Vector3d.zero;
        if (vessel == null || body == null)
            return false;

        for (int attempt = 0; attempt < 32; attempt++)
        {
            // Randomize the heading within the plane of the vessel's forward and right axes.
            Vector3 forward = vessel.transform.forward;
            Vector3 right = vessel.transform.right;
            Vector3 spawnDirection = (forward * UnityEngine.Random.Range(-1f, 1f)
                + right * UnityEngine.Random.Range(-1f, 1f)).normalized;
            // Both random weights can come out near zero; the vessel's forward axis is used then.
            if (spawnDirection.sqrMagnitude < 0.01f)
                spawnDirection = forward.normalized;

            Vector3d candidate = vessel.GetWorldPos3D()
                + (Vector3d)(spawnDirection
                * UnityEngine.Random.Range(minimumDistance, maximumDistance));
            Vector3d candidateGround = ProjectToGround(candidate, body);
            if (IsLandAt(candidateGround, body)
                && (candidateGround - vessel.GetWorldPos3D()).magnitude
                >= minimumDistance)
            {
                groundPosition = candidateGround;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// On a body with no ocean, every point counts as land. Otherwise the terrain altitude must
    /// exceed 0.01 m, so a seabed at -20 m returns false.
    /// </summary>
    static bool IsLandAt(Vector3d worldPosition, CelestialBody body )
    {
        if (body == null || !body.ocean)
            return true;

        double latitude = body.GetLatitude(worldPosition);
        double longitude = body.GetLongitude(worldPosition);
        return body.TerrainAltitude(latitude, longitude) > 0.01;
    }

    /// <summary>
    /// Samples the segment from 35 m above the entity to 6 m above the vessel, skipping both
    /// endpoints. The sample count is ceil(distance / 350) clamped to 12..72: at 16 km that gives
    /// 46 samples about 350 m apart, and at 1 km it is raised to 12. A sample within 0.5 m above
    /// terrain radius blocks the view. A null body also reports no sight.
    /// </summary>
    static bool HasGroundLineOfSight(
        Vector3d entityPosition,
        Vector3d vesselPosition,
        CelestialBody body)
    {
        if (body == null)
            return false;

        Vector3d entityUp = (entityPosition - body.position).normalized;
        Vector3d vesselUp = (vesselPosition - body.position).normalized;
        Vector3d rayStart = entityPosition + entityUp * 35.0;
        Vector3d rayEnd = vesselPosition + vesselUp * 6.0;
        double rayDistance = (rayEnd - rayStart).magnitude;
        int samples = Mathf.Clamp(Mathf.CeilToInt(
            (float)(rayDistance / 350.0)), 12, 72);
        for (int i = 1; i < samples; i++)
        {
            double fraction = (double)i / samples;
            Vector3d rayPoint = Vector3d.Lerp(rayStart, rayEnd, fraction);
            double sampleLatitude = body.GetLatitude(rayPoint);
            double sampleLongitude = body.GetLongitude(rayPoint);
            double sampleRadius = body.TerrainAltitude(
                sampleLatitude, sampleLongitude);
            Vector3d terrainPoint = body.GetWorldSurfacePosition(
                sampleLatitude, sampleLongitude, sampleRadius);
            if ((rayPoint - body.position).magnitude
                <= (terrainPoint - body.position).magnitude + 0.5)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Picks a random direction tangent to the surface by removing the up component of a random
    /// unit vector. A vector nearly parallel to up falls back to the cross product with world up.
    /// The direction is then held for 8 to 22 seconds.
    /// </summary>
    void ChooseGroundRoamDirection(Vector3d entityPosition)
    {
        if (groundEntityBody == null)
            return;

        Vector3d up = (entityPosition - groundEntityBody.position).normalized;
        Vector3d random = UnityEngine.Random.onUnitSphere;
        Vector3d tangent = random - up * Vector3d.Dot(random, up);
        groundRoamDirection = tangent.sqrMagnitude > 0.001
            ? tangent.normalized
            : Vector3d.Cross(up, Vector3d.up).normalized;
        groundRoamDirectionTimer = UnityEngine.Random.Range(8f, 22f);
    }

    /// <summary>
    /// Builds a passive Kerbal lookalike from whatever model is loaded. It activates the clone and
    /// enables its renderers, scales it by variant, adds the glitch rig, strips physics and stock
    /// behaviours, then randomizes its animations. It returns null when no model is found or the
    /// clone has no renderer.
    /// </summary>
    static GameObject CreateGroundEntityVisual(bool tourist)
    {
        // Prefer a stock Kerbal model that is already present in the current game.
        Component prefab = FindLoadedKerbalModel();
        if (prefab == null)
        {
            UnityEngine.Debug.Log("[EntityTracker] No stock Kerbal model is currently loaded.");
            return null;
        }

        GameObject model = UnityEngine.Object.Instantiate(prefab.gameObject);
        model.name = "EntityTracker_StretchedKerbal";
        model.SetActive(true);

        // Clone-prefab instances start inactive. Activate the root and its child mesh objects.
        foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
        {
            child.gameObject.SetActive(true);
            // Layer 0 is Unity's Default layer; every child is moved onto it.
            child.gameObject.layer = 0;
        }

        // The part-prefab fallback is not checked for renderers before cloning, so the check
        // happens here and the clone is destroyed on failure.
        if (model.GetComponentsInChildren<Renderer>(true).Length == 0)
        {
            UnityEngine.Object.Destroy(model);
            UnityEngine.Debug.Log("[EntityTracker] The selected EVA prefab contained no visible Kerbal mesh.");
            return null;
        }

        // Make mesh renderers eligible regardless of a camera's capture state.
        foreach (Renderer child in model.GetComponentsInChildren<Renderer>(true))
        {
            child.enabled = true;
            SkinnedMeshRenderer skinned = child as SkinnedMeshRenderer;
            if (skinned != null)
                skinned.updateWhenOffscreen = true;
        }

        // The tourist is smaller; the pilot is distinctly taller.
        model.transform.localScale = Vector3.one
            * (tourist ? 0.72f : 1.25f);

        // The rig is added before components are stripped; its type is not in the removal list
        // below.
        ConfigureGlitchRig(model);

        // Keep the clone physically passive.
        foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.Destroy(collider);
        foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.Destroy(body);

        // Strip stock Kerbal and part behaviours from the clone.
        foreach (Component component in model.GetComponentsInChildren<Component>(true))
        {
            // Matching uses the exact runtime type name, so only components whose own class has
            // one of these names are removed.
            string typeName = component.GetType().Name;
            if (typeName == "KerbalEVA" || typeName == "Kerbal3DModel"
                || typeName == "Kerbal" || typeName == "Part"
                || typeName == "PartModule")
                UnityEngine.Object.Destroy(component);
        }

        // Run any animators and legacy clips at random speeds.
        foreach (Animator animator in model.GetComponentsInChildren<Animator>(true))
            animator.speed = UnityEngine.Random.Range(-2.5f, GroundRoamSpeedMetresPerSecond);

        foreach (Animation legacyAnimation in model.GetComponentsInChildren<Animation>(true))
        {
            foreach (AnimationState clipState in legacyAnimation)
            {
                // Each legacy clip loops at a random speed, starts from a random point within its
                // length, and is then played.
                clipState.wrapMode = WrapMode.Loop;
                clipState.speed = UnityEngine.Random.Range(-2.5f, GroundRoamSpeedMetresPerSecond);
                clipState.time = UnityEngine.Random.value * clipState.length;
                legacyAnimation.Play(clipState.name);
            }
        }

        return model;
    }

    /// <summary>
    /// Gathers every skinned bone once, because a HashSet drops bones shared by several renderers.
    /// The root and null entries are left out, so the rig never moves the whole model, and the list
    /// is handed to GroundEntityGlitchAnimation.
    /// </summary>
    static void ConfigureGlitchRig(GameObject root)
    {
        // Collect every skinned bone except the model root.
        HashSet<Transform> glitchBones = new HashSet<Transform>();
        foreach (SkinnedMeshRenderer renderer
            in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            foreach (Transform bone in renderer.bones)
            {
                if (bone != null && bone != root.transform)
                    glitchBones.Add(bone);
            }
        }

        GroundEntityGlitchAnimation rig
            = root.AddComponent<GroundEntityGlitchAnimation>();
        rig.Configure(new List<Transform>(glitchBones));
    }

    /// <summary>
    /// First scans every loaded component, including inactive objects and assets, for one whose
    /// type is named Kerbal3DModel or Kerbal and has a renderer. Failing that, it returns the
    /// kerbalEVA part prefab, or null.
    /// </summary>
    static Component FindLoadedKerbalModel()
    {
        foreach (UnityEngine.Object loaded in Resources.FindObjectsOfTypeAll(typeof(Component)))
        {
            Component component = loaded as Component;
            if (component != null
                && (component.GetType().Name == "Kerbal3DModel"
                    || component.GetType().Name == "Kerbal")
                && component.GetComponentsInChildren<Renderer>(true).Length > 0)
                return component;
        }

        if (PartLoader.LoadedPartsList != null)
        {
            foreach (AvailablePart part in PartLoader.LoadedPartsList)
            {
                if (part != null && part.name == "kerbalEVA"
                    && part.partPrefab != null)
                    return part.partPrefab;
            }
        }

        return null;
    }

    /// <summary>
    /// Destroys the ground entity model and resets its fields. The variant goes back to Pilot, and
    /// the active flag is cleared.
    /// </summary>
    void DespawnGroundEntity()
    {
        if (groundEntityObject != null)
            Destroy(groundEntityObject);

        groundEntityObject = null;
        groundEntityAnimation = null;
        groundFootstepsAudio = null;
        groundScreamAudio = null;
        groundFootstepsLoaded = false;
        groundScreamLoaded = false;
        groundEntityBody = null;
        groundEntityRelativePosition = Vector3d.zero;
        groundEntityActive = false;
        groundEntityChasing = false;
        groundEntityFleeing = false;
        groundEntityFleeTimer = 0f;
        groundEntityStandingDown = false;
        groundEntityRetreating = false;
        groundEntityWithdrawalTimer = 0f;
        groundEntityChaseSurvivalTimer = 0f;
        groundVariant = GroundVariant.Pilot;
        groundRoamDirection = Vector3d.zero;
        groundRoamDirectionTimer = 0f;
        groundEntityStatus = "NONE";
    }


    /// <summary>
    /// Appends four contacts, so each call adds four more. Radius is 75 to 125% of a planet's
    /// orbit, and inclination scales the vertical component. angularRate is in degrees per second,
    /// and visibleStart offsets each contact within a 210 second cycle.
    /// </summary>
    void CreateUnknownMapContacts()
    {
        for (int i = 0; i < 4; i++)
        {
            mapContacts.Add(new UnknownMapContact
            {
                phase = UnityEngine.Random.Range(0f, 360f),
                radius = SelectSolarOrbitRadius() * UnityEngine.Random.Range(
                    0.75f, 1.25f),
                inclination = UnityEngine.Random.Range(-0.12f, 0.12f),
                angularRate = UnityEngine.Random.Range(0.002f, 0.012f),
                visibleStart = UnityEngine.Random.Range(0f, 210f)
            });
        }
    }

    /// <summary>
    /// Returns the semi-major axis of a random body that orbits the Sun directly. It falls back to
    /// 1.5e10 m when there is no Sun or no such body.
    /// </summary>
    static double SelectSolarOrbitRadius()
    {
        CelestialBody sun = Planetarium.fetch != null
            ? Planetarium.fetch.Sun : null;
        if (sun != null)
        {
            List<CelestialBody> planets = new List<CelestialBody>();
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (body != sun && body.orbit != null
                    && body.orbit.referenceBody == sun)
                    planets.Add(body);
            }
            if (planets.Count > 0)
                return planets[UnityEngine.Random.Range(
                    0, planets.Count)].orbit.semiMajorAxis;
        }
        return 1.5e10;
    }

    /// <summary>
    /// Draws each contact as a red "?" on the map view. Real time is used, so contacts keep moving
    /// during pause and warp.
    /// </summary>
    void DrawUnknownMapContacts()
    {
        if (Planetarium.fetch == null || Planetarium.fetch.Sun == null
            || PlanetariumCamera.Camera == null)
            return;
        float visibleSeconds = UnityEngine.Time.realtimeSinceStartup;
        GUIStyle style = new GUIStyle(GUI.skin.label);
        style.fontSize = 18;
        style.fontStyle = FontStyle.Bold;
        style.normal.textColor = new Color(1f, 0.15f, 0.15f, 0.9f);
        style.alignment = TextAnchor.MiddleCenter;
        foreach (UnknownMapContact contact in mapContacts)
        {
            // A contact shows for 30 seconds out of every 210. For example, with visibleStart 200
            // it is hidden at t = 5 (205) and reappears at t = 40 (240 wraps to 30).
            if (UnityEngine.Mathf.Repeat(
                    visibleSeconds + contact.visibleStart,
                    210f)
                > 30f)
                continue;
            // The angle is in degrees until it is converted here. The orbit lies in the XZ plane
            // around the Sun, with Y tilted by the inclination factor.
            double angle = (contact.phase + visibleSeconds
                * contact.angularRate) * Math.PI / 180.0;
            double radius = contact.radius;
            Vector3d position = Planetarium.fetch.Sun.position
                + new Vector3d(
                    Math.Cos(angle) * radius,
                    Math.Sin(angle) * radius * contact.inclination,
                    Math.Sin(angle) * radius);
            // The world position is converted to scaled space for the map camera. Contacts behind
            // the camera (z ≤ 0) or off screen are skipped.
            Vector3 local = (Vector3)ScaledSpace.LocalToScaledSpace(position);
            Vector3 screen = PlanetariumCamera.Camera.WorldToScreenPoint(local);
            if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width
                || screen.y < 0f || screen.y > Screen.height)
                continue;
            // GUI coordinates run top-down, so y is flipped, and the 20×20 box is centred on the
            // point.
            GUI.Label(new Rect(screen.x - 10f, Screen.height - screen.y - 10f,
                20f, 20f), "?", style);
        }
    }

    /// <summary>
    /// The tracker window contents. Distance is the straight-line gap to entityPosition, and the
    /// bearing is zero-padded to three digits. DragWindow comes last so the whole window can be
    /// dragged.
    /// </summary>
    void DrawTracker(int id)
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null)
        {
            GUILayout.Label("NO ACTIVE VESSEL");
            GUI.DragWindow();
            return;
        }

        double distance = (entityPosition - vessel.GetWorldPos3D()).magnitude;
        GUILayout.Label(arrived ? "STATUS: SIGNAL COINCIDENT" : "STATUS: APPROACHING");
        GUILayout.Label("DISTANCE: " + FormatDistance(distance));
        GUILayout.Label("BEARING: " + BearingTo(vessel).ToString("000") + "°");
        GUILayout.Space(5f);
        GUILayout.Label("[P]  hide tracker");
        GUI.DragWindow();
    }

    /// <summary>
    /// Once tracking has started, the toggle only shows or hides the window; otherwise it begins
    /// tracking the active vessel.
    /// </summary>
    void ToggleTracking()
    {
        if (tracking)
        {
            trackerVisible = !trackerVisible;
            return;
        }

        StartTracking(FlightGlobals.ActiveVessel);
    }

    /// <summary>
    /// Places the signal at a fixed distance on a random heading in the vessel's forward/right
    /// plane. The distance depends on IsInterplanetaryOrbit. It then resets every encounter field
    /// and starts the sounds.
    /// </summary>
    void StartTracking(Vessel vessel)
    {
        if (vessel == null)
            return;

        // Randomize within the plane of the vessel's forward and right axes.
        Vector3 forward = vessel.transform.forward;
        Vector3 right = vessel.transform.right;
        Vector3 spawnDirection = (forward * UnityEngine.Random.Range(-1f, 1f)
            + right * UnityEngine.Random.Range(-1f, 1f)).normalized;
        if (spawnDirection.sqrMagnitude < 0.01f)
            spawnDirection = forward.normalized;

        currentSpawnDistanceMetres = IsInterplanetaryOrbit(vessel)
            ? InterplanetarySpawnDistanceMetres
            : SpawnDistanceMetres;
        entityPosition = vessel.GetWorldPos3D()
            + (Vector3d)(spawnDirection * currentSpawnDistanceMetres);

        entityReferenceBody = vessel.mainBody;
        SaveEntityWorldPosition();
        lastTrackingVesselPosition = vessel.GetWorldPos3D();
        hasLastTrackingVesselPosition = true;

        // The offset is recorded from the vessel, and it is only used as a tether when the vessel
        // is orbital.
        orbitalTetherOffset = entityPosition - vessel.GetWorldPos3D();
        orbitalTetherActive = IsOrbital(vessel);

        // The closest approach starts at the spawn distance and can only shrink from there.
        closestEncounterDistance = currentSpawnDistanceMetres;
        blackboxScienceAwarded = false;
        survivalTimerStarted = false;
        survivalTimer = 0f;
        lastCountdownSecond = -1;
        countdownTextShakeTimer = 0f;
        safeMessageTimer = 0f;
        arrived = false;
        arrivalHandled = false;
        tufxGlitchStarted = false;
        glitchFramesRemaining = 0;
        // tracking must be true before ResetBoxEncounterTimeWarp runs, because that method returns
        // early otherwise.
        tracking = true;
        trackerVisible = true;
        ResetBoxEncounterTimeWarp();
        ApplyDistantSoundForEncounter();
        ApplyNearbySoundForEncounter();

        // Both audio ranges are set to the spawn distance after the two Apply calls, and only when
        // the sources exist.
        if (distantAudio != null)
            distantAudio.maxDistance = currentSpawnDistanceMetres;
        if (nearbyAudio != null)
            nearbyAudio.maxDistance = currentSpawnDistanceMetres;

        UpdateSound();
    }

    /// <summary>
    /// Drops time warp to rate index 0 (normal speed), but only in flight while tracking, and only
    /// when warp is not already at that rate.
    /// </summary>
    void ResetBoxEncounterTimeWarp()
    {
        if (!tracking || !HighLogic.LoadedSceneIsFlight)
            return;

        if (TimeWarp.CurrentRateIndex != 0)
            TimeWarp.SetRate(0, true, true);
    }

}
