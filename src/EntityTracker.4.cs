/*
 * Spawns, moves and removes three creatures that track the active vessel: a land entity on Moho or
 * Eve, a Laythe ground creature and an Eve ocean creature. Each one keeps its position as an
 * offset from its body's centre. Each frame its update rebuilds the world position from that
 * offset, measures the gap to the vessel, advances a small state machine held in boolean fields
 * and a status string, and moves the creature along the surface tangent. It then sets the model's
 * transform and lifts its lowest rendered point onto the ground. A catch first calls the matching
 * despawn, which resets every field for that creature, and then calls HandleEntityCatch. An update
 * does nothing until its spawn method has set the active flag, object and body.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Sound folder prefix built from ModFolderName; in this file it only appears in the Laythe
    /// audio log message.
    /// </summary>
    const string ContractsSoundPrefix = ModFolderName + "/Sounds/";

    /// <summary>
    /// Static holder for one shared clip; the Laythe sound loader polls this field until it is
    /// non-null.
    /// </summary>
    static class AudioResourceLoader
    {
        public static AudioClip ResourceAudioClip;
    }

    /// <summary>
    /// Spawns the Moho/Eve bulk entity 6-18 km from the active vessel.
    /// Requires the vessel to be within 10 m of terrain.
    /// </summary>
    private void SpawnBulkEntity()
    {
        // Each early return only writes a status string. Fields are committed only after a land
        // position and a model are both found, so a failed spawn leaves no partly configured
        // entity.
        Vessel vessel = FlightGlobals.ActiveVessel;
        // The 10 m terrain height is the same test UpdateBulkEntity uses for "grounded".
        if (vessel == null || vessel.mainBody == null || vessel.heightFromTerrain >= 10f)
        {
            bulkEntityStatus = "REQUIRES GROUND";
            return;
        }

        CelestialBody b = vessel.mainBody;
        if (!IsBulkEntityBody(b))
        {
            bulkEntityStatus = "MOHO / EVE ONLY";
            return;
        }

        // Clears any existing entity first, so at most one exists. This runs before the position
        // search, so a failed search below still leaves no entity.
        DespawnBulkEntity();
        // The body is set before the search because the search reads it; each later failure path
        // sets it back to null.
        bulkEntityBody = b;
        Vector3d spawn = Vector3d.zero;
        if (!TryFindLandSpawnPosition(vessel, bulkEntityBody, 6000f,
                                    18000f, out spawn))
        {
            bulkEntityBody = null;
            bulkEntityStatus = "NO LAND SPAWN POSITION";
            return;
        }

        bulkEntityObject = CreateBulkEntityVisual();
        if (bulkEntityObject == null)
        {
            bulkEntityBody = null;
            bulkEntityStatus = "MODEL UNAVAILABLE";
            return;
        }

        // Stored relative to the body centre so each update rebuilds the world position as
        // body.position plus this offset, even after the body's world position changes.
        bulkEntityRelativePosition = spawn - bulkEntityBody.position;
        bulkEntityObject.transform.position = spawn;
        // Initial facing is kept as the fallback rotation for frames that have no usable
        // ground-plane direction.
        bulkEntityFacing = bulkEntityObject.transform.rotation;
        bulkEntityBoneAnimation = bulkEntityObject.AddComponent<BulkEntityBoneAnimation>();
        bulkEntityBoneAnimation.Configure(bulkEntityObject);
        bulkFootstepsAudio = ConfigureGroundAudioSource(bulkEntityObject.AddComponent<AudioSource>(),
                                                     SeaSpawnMaximumMetres, 0.85f);
        // Footstep audio loads in a coroutine, so the entity becomes active before the clip is
        // ready.
        StartCoroutine(LoadBulkFootstepsCoroutine());
        bulkEntityActive         = true;
        // The science flags are reset here rather than in DespawnBulkEntity, so each new spawn can
        // award them again.
        bulkEvaScienceAwarded    = false;
        bulkSeismometerScienceAwarded = false;
        bulkEntityChasing        = false;
        bulkEntityStandingDown   = false;
        bulkEntityRetreating     = false;
        bulkWithdrawalTimer      = 0f;
        // A random starting phase means the running bob does not always begin from the same pose.
        bulkChaseAnimationPhase  = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        bulkEntityStatus         = "DORMANT";
    }

    private static bool IsBulkEntityBody(CelestialBody body)
    {
        if (body == null) return false;
        // An ordinal, case-insensitive comparison, so "eve" and "EVE" both match.
        return string.Equals(body.bodyName, "Moho", StringComparison.OrdinalIgnoreCase)
            || string.Equals(body.bodyName, "Eve",  StringComparison.OrdinalIgnoreCase);
    }

    private static GameObject CreateBulkEntityVisual()
    {
        // Yields null either when GameDatabase has no instance or when the model path does not
        // resolve; both cases end with "MODEL UNAVAILABLE".
        GameObject root = GameDatabase.Instance != null
            ? GameDatabase.Instance.GetModel(BulkModelPath) : null;
        if (root == null)
        {
            Debug.Log("[EntityTracker] Could not load Kraken's Quavitro/Models/nightmare_creature_1.mu");
            return null;
        }

        root.name = "EntityTracker_MohoEveEntity";
        root.SetActive(true);
        root.transform.localScale = Vector3.one * BulkVisualScale;
        // includeInactive is true so disabled children are also switched on. Layer 0 is Unity's
        // Default layer.
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.SetActive(true);
            transform.gameObject.layer = 0;
        }
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = true;

        ConfigureLitEntityMaterials(root);

        // Keep the original asset intact, but remove its colliders and rigidbodies.
        // The chase uses vessel position rather than a trigger, and colliders
        // would otherwise make the entity a physical obstruction in flight.
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.Destroy(collider);
        // Object.Destroy takes effect at the end of the frame, so these components are gone before
        // the entity is used in a later frame.
        foreach (Rigidbody rigidbody in root.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.Destroy(rigidbody);

        return root;
    }

    /// <summary>Gives imported entity shells a diffuse material so scene
    /// lighting reaches them, keeping their texture and colour.</summary>
    private static void ConfigureLitEntityMaterials(GameObject root)
    {
        if (root == null) return;
        // Tries the game's diffuse shader first, then Unity's legacy diffuse. If neither exists,
        // every material is left unchanged.
        Shader lit = Shader.Find("KSP/Diffuse");
        if (lit == null) lit = Shader.Find("Legacy Shaders/Diffuse");
        if (lit == null)
        {
            Debug.Log("[EntityTracker] Could not find a lit shader for imported entity materials.");
            return;
        }

        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            // Renderer.materials returns this renderer's own material instances, so the edits
            // below apply without assigning the array back.
            Material[] materials = renderer.materials;
            for (int index = 0; index < materials.Length; index++)
            {
                Material material = materials[index];
                if (material == null) continue;
                // Texture and colour are read before the shader swap and written back after it, so
                // the new shader shows the same look.
                Texture texture = material.mainTexture;
                // Materials without a _Color property fall back to white and skip the write-back
                // below.
                Color originalColor = material.HasProperty("_Color") ? material.color : Color.white;
                material.shader = lit;
                material.mainTexture = texture;
                if (material.HasProperty("_Color")) material.color = originalColor;
                // Clear any emission so the entity shows no self-glow.
                if (material.HasProperty("_EmissionColor"))
                    material.SetColor("_EmissionColor", Color.black);
                if (material.HasProperty("_EmissiveColor"))
                    material.SetColor("_EmissiveColor", Color.black);
                // The emission keyword is disabled as well as the colours zeroed, so shaders that
                // branch on the keyword also drop emission.
                material.DisableKeyword("_EMISSION");
            }
        }
    }

    // -----------------------------------------------------------------------
    // Update
    // -----------------------------------------------------------------------

    private void UpdateBulkEntity()
    {
        // Runs once per frame and does nothing until SpawnBulkEntity has fully succeeded.
        if (!bulkEntityActive || bulkEntityObject == null || bulkEntityBody == null)
            return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) return;

        // Rebuilds the world position from the body-relative offset, as stored at spawn.
        Vector3d entityWorld = bulkEntityBody.position + bulkEntityRelativePosition;
        Vector3d toVessel    = vessel.GetWorldPos3D() - entityWorld;
        double   distance    = toVessel.magnitude;
        // Uses the same 10 m threshold as the spawn check. Movement and facing changes happen only
        // while this is true.
        bool     grounded    = vessel.heightFromTerrain < 10f;

        // Start the chase once the entity is close and in line of sight.
        if (!bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating &&
            grounded && distance <= 16000.0 &&
            HasGroundLineOfSight(entityWorld, vessel.GetWorldPos3D(), bulkEntityBody))
            bulkEntityChasing = true;

        // Once the chase is committed, stop pursuing at the tenth kilometre and
        // stand still for three seconds.
        if (bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating &&
            distance >= 10000.0)
        {
            // This test runs after the start test in the same frame, so a chase that begins
            // between 10 and 16 km reaches this branch at once.
            bulkEntityStandingDown = true;
            bulkWithdrawalTimer = 3f;
        }

        // Catch at 8 metres.
        if (bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating && distance <= 8.0)
        {
            // Despawning first clears every field. The return then skips the visual code below,
            // which would read the destroyed object.
            DespawnBulkEntity();
            HandleEntityCatch(vessel);
            return;
        }

        if (bulkEntityStandingDown)
        {
            // Count-down of the three-second stand-still, decremented by TimeWarp.deltaTime.
            bulkWithdrawalTimer -= TimeWarp.deltaTime;
            bulkEntityStatus = "STANDING STILL";
            if (bulkWithdrawalTimer <= 0f)
            {
                bulkEntityStandingDown = false;
                bulkEntityRetreating   = true;
                // After standing still, the entity retreats for 30 s and then despawns.
                bulkWithdrawalTimer    = 30f;
            }
        }
        else if (bulkEntityRetreating)
        {
            bulkWithdrawalTimer -= TimeWarp.deltaTime;

            // The entity moves only when the vessel is grounded and the game is not paused; the
            // timer and status still advance otherwise.
            if (grounded && Time.timeScale > 0f)
            {
                Vector3d up = (entityWorld - bulkEntityBody.position).normalized;
                Vector3d awayFromVessel = -toVessel;
                // Removes the radial part to leave a surface tangent: up (0,1,0) and away (3,4,0)
                // give (3,0,0).
                Vector3d retreatTangent = awayFromVessel - up * Vector3d.Dot(awayFromVessel, up);
                // A squared length above 1 means more than 1 m of horizontal offset. With the
                // vessel almost straight overhead, the entity holds still rather than normalising
                // a tiny vector.
                if (retreatTangent.sqrMagnitude > 1.0)
                {
                    entityWorld += retreatTangent.normalized
                                 * GetGroundEntitySpeed(BulkChaseSpeedMetresPerSecond)
                                 * TimeWarp.deltaTime;
                    entityWorld = ProjectToGround(entityWorld, bulkEntityBody);
                    bulkEntityRelativePosition = entityWorld - bulkEntityBody.position;
                }
            }

            bulkEntityStatus = "RETREATING";
            if (bulkWithdrawalTimer <= 0f)
            {
                DespawnBulkEntity();
                return;
            }
        }
        else if (bulkEntityChasing && grounded && Time.timeScale > 0f)
        {
            Vector3d entityNormal = (entityWorld - bulkEntityBody.position).normalized;

            // Inside 20 m it moves straight at the vessel with no ground projection, so the
            // vertical gap also closes and the 8 m catch can be reached.
            if (distance <= 20.0)
            {
                // Close in, head straight for the vessel so the catch distance is reached.
                entityWorld += toVessel.normalized * GetGroundEntitySpeed(BulkChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
            }
            else
            {
                Vector3d chaseTangent = toVessel - entityNormal * Vector3d.Dot(toVessel, entityNormal);
                if (chaseTangent.sqrMagnitude > 1.0)
                {
                    entityWorld += chaseTangent.normalized * GetGroundEntitySpeed(BulkChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
                    entityWorld = ProjectToGround(entityWorld, bulkEntityBody);
                }
            }

            // Stored after either branch so the next frame starts from the moved position.
            bulkEntityRelativePosition = entityWorld - bulkEntityBody.position;
            bulkEntityStatus = "CHASING";
        }
        else if (bulkEntityChasing)
        {
            // Still chasing but the vessel is airborne or the game is paused: the entity stays
            // put.
            bulkEntityStatus = "CANNOT REACH";
        }

        // Keep the entity outward along the body's radius and facing the vessel.
        Vector3d bulkEntityUp = (entityWorld - bulkEntityBody.position).normalized;
        // Stays 0 unless the running animation below raises it.
        float chaseToeHeight = 0f;
        // Keeps the previous facing, without its sway, when no valid ground-plane direction exists
        // this frame.
        Quaternion faceTarget = bulkEntityFacing;
        // Facing updates only while the vessel is grounded; otherwise the last stored facing is
        // reused.
        if (grounded && toVessel.sqrMagnitude > 0.01)
        {
            // A retreating entity turns its back on the vessel.
            Vector3d entityForward = bulkEntityRetreating ? -toVessel : toVessel;
            Vector3d tangentForward = entityForward - bulkEntityUp
                                    * Vector3d.Dot(entityForward, bulkEntityUp);
            if (tangentForward.sqrMagnitude > 0.01)
                faceTarget = Quaternion.LookRotation((Vector3)tangentForward.normalized,
                                                     (Vector3)bulkEntityUp) *
                    // The model faces opposite the forward axis.
                    Quaternion.Euler(0f, 180f, 0f);
        }
        // Stored before the running sway is multiplied in, so sway never builds up from one frame
        // to the next.
        bulkEntityFacing = faceTarget;

        bool bulkChaseMotion = bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating;
        if (bulkChaseMotion)
        {
            // 12 rad/s gives a body cycle of about 0.52 s (2π/12); the limb pulse runs at twice
            // that rate.
            bulkChaseAnimationPhase += TimeWarp.deltaTime * 12f;
            float bulkBodyPulse = Mathf.Sin(bulkChaseAnimationPhase);
            float bulkLimbPulse = Mathf.Sin(bulkChaseAnimationPhase * 2f);
            // Bob, sway and pulse the body while it runs.
            chaseToeHeight = Mathf.Abs(bulkBodyPulse) * 0.38f;
            faceTarget *= Quaternion.Euler(
                GroundRoamSpeedMetresPerSecond * bulkLimbPulse,
                0f,
                4f * bulkBodyPulse);
            bulkEntityObject.transform.localScale = Vector3.one * BulkVisualScale
                                                  * (1f + 0.02f * Mathf.Abs(bulkBodyPulse));
        }
        else
        {
            bulkEntityObject.transform.localScale = Vector3.one * BulkVisualScale;
        }

        // The position is set first. The foot alignment then shifts it along the radius so its
        // lowest point sits just above the raised point, which keeps the bob height.
        bulkEntityObject.transform.position = (Vector3)(entityWorld + bulkEntityUp * (double)chaseToeHeight);
        bulkEntityObject.transform.rotation = faceTarget;
        AlignBulkEntityFeetToGround(entityWorld + bulkEntityUp * (double)chaseToeHeight,
                                    (Vector3)bulkEntityUp);
        if (bulkEntityBoneAnimation != null)
            bulkEntityBoneAnimation.SetChasing(bulkChaseMotion);
        // Footsteps play only while the entity is actively running.
        UpdateBulkFootsteps(bulkChaseMotion);
    }

    /// <summary>
    /// Moves the entity along radialUp so its lowest rendered point sits 0.03 m above
    /// groundPosition. Each world-space bounds box is projected onto the axis: the lowest corner is
    /// dot(center, up) − Σ|up_i|·extent_i. With up (0,1,0), center y 5 and extent y 2, the lowest
    /// corner is 3. Ground at 1 gives a target of 1.03, so the entity moves by −1.97.
    /// </summary>
    private void AlignBulkEntityFeetToGround(Vector3d groundPosition, Vector3 radialUp)
    {
        if (bulkEntityObject == null) return;

        Renderer[] renderers = bulkEntityObject.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) return;

        // float.MaxValue marks "no enabled renderer"; if it survives the loop, the position is
        // left alone.
        float lowestAlongRadius = float.MaxValue;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || !renderer.enabled) continue;
            Bounds bounds = renderer.bounds;
            float lowestCorner = Vector3.Dot(bounds.center, radialUp)
                               - Mathf.Abs(radialUp.x) * bounds.extents.x
                               - Mathf.Abs(radialUp.y) * bounds.extents.y
                               - Mathf.Abs(radialUp.z) * bounds.extents.z;
            lowestAlongRadius = Mathf.Min(lowestAlongRadius, lowestCorner);
        }

        if (lowestAlongRadius == float.MaxValue) return;
        const float footClearance = 0.03f;
        float targetHeight = Vector3.Dot((Vector3)groundPosition, radialUp) + footClearance;
        bulkEntityObject.transform.position += radialUp * (targetHeight - lowestAlongRadius);
    }

    /// <summary>
    /// Resets every field for the land entity, including when nothing is spawned. It is called on
    /// respawn, on a catch and when the retreat timer ends.
    /// </summary>
    private void DespawnBulkEntity()
    {
        // Destroying the root also removes the bone animation and AudioSource added to it, which
        // is why their references are nulled below.
        if (bulkEntityObject != null) UnityEngine.Object.Destroy(bulkEntityObject);
        bulkEntityObject        = null;
        bulkEntityBoneAnimation = null;
        bulkFootstepsAudio      = null;
        bulkFootstepsLoaded     = false;
        bulkEntityBody        = null;
        bulkEntityRelativePosition = Vector3d.zero;
        bulkEntityActive      = false;
        bulkEntityChasing     = false;
        bulkEntityStandingDown = false;
        bulkEntityRetreating = false;
        bulkWithdrawalTimer  = 0f;
        bulkChaseAnimationPhase = 0f;
        bulkEntityStatus      = "NONE";
    }

    // -----------------------------------------------------------------------
    // Laythe dark-water creature
    // -----------------------------------------------------------------------

    private void SpawnLaytheCreature()
    {
    }

    /// <summary>
    /// Per-frame update for the Laythe creature. It roams toward the vessel until a chase starts,
    /// then chases at the configured speed until it catches the vessel or is despawned.
    /// </summary>
    private void UpdateLaytheCreature()
    {
        if (!laytheCreatureActive || laytheCreatureObject == null || laytheCreatureBody == null)
            return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        // The creature despawns when there is no vessel, when the vessel is on another body, or
        // when the vessel is splashed.
        if (vessel == null || vessel.mainBody != laytheCreatureBody || vessel.Splashed)
        {
            DespawnLaytheCreature();
            return;
        }

        Vector3d entityWorld = laytheCreatureBody.position + laytheCreatureRelativePosition;
        Vector3d toVessel = vessel.GetWorldPos3D() - entityWorld;
        double distance = toVessel.magnitude;
        bool grounded = vessel.heightFromTerrain < 10f;

        // Begin the approach once the grounded vessel is within 2.5 km and in
        // line of sight.
        if (!laytheCreatureChasing && grounded && distance <= 2500.0 &&
            HasGroundLineOfSight(entityWorld, vessel.GetWorldPos3D(), laytheCreatureBody))
            laytheCreatureChasing = true;

        // The 3 m catch needs neither grounding nor line of sight once the chase has started.
        if (laytheCreatureChasing && distance <= 3.0)
        {
            DespawnLaytheCreature();
            HandleEntityCatch(vessel);
            return;
        }

        // Radial up is recomputed after every move because the surface normal changes as the
        // creature travels.
        Vector3d up = (entityWorld - laytheCreatureBody.position).normalized;
        if (laytheCreatureChasing && grounded && Time.timeScale > 0f)
        {
            Vector3d chaseTangent = toVessel - up * Vector3d.Dot(toVessel, up);
            if (chaseTangent.sqrMagnitude > 1.0)
            {
                entityWorld += chaseTangent.normalized
                             * GetGroundEntitySpeed(LaytheCreatureChaseSpeedMetresPerSecond)
                             * TimeWarp.deltaTime;
                // The moved point is passed through ProjectToGround before the offset is stored.
                entityWorld = ProjectToGround(entityWorld, laytheCreatureBody);
                laytheCreatureRelativePosition = entityWorld - laytheCreatureBody.position;
                up = (entityWorld - laytheCreatureBody.position).normalized;
            }

            laytheCreatureStatus = "CHASING";
            // The phase advances at 9 rad/s while chasing, and at the rate below while roaming.
            laytheCreatureAnimationPhase += TimeWarp.deltaTime * 9f;
        }
        else if (laytheCreatureChasing)
        {
            // The chase flag is never cleared here, so an airborne or paused vessel leaves the
            // creature waiting in place.
            laytheCreatureStatus = "CANNOT REACH";
        }
        else if (grounded && Time.timeScale > 0f)
        {
            Vector3d circleTangent = toVessel - up * Vector3d.Dot(toVessel, up);
            // Beyond 400 m the creature closes in while roaming; inside 400 m it stops and only
            // turns to face the vessel.
            if (distance > 400.0 && circleTangent.sqrMagnitude > 1.0)
            {
                Vector3d chordDirection = circleTangent.normalized;
                Vector3d sideDirection = Vector3d.Cross(up, chordDirection).normalized;
                // A bounded sideways bias makes the roaming approach weave.
                float strafeBlend = Mathf.Sin(laytheCreatureAnimationPhase * 0.55f) * 0.30f;
                Vector3d strafeDirection = (chordDirection + sideDirection * strafeBlend).normalized;
                // The roaming speed is a fixed 2.4 m/s and does not go through
                // GetGroundEntitySpeed.
                entityWorld += strafeDirection * 2.4f
                             * TimeWarp.deltaTime;
                entityWorld = ProjectToGround(entityWorld, laytheCreatureBody);
                laytheCreatureRelativePosition = entityWorld - laytheCreatureBody.position;
                up = (entityWorld - laytheCreatureBody.position).normalized;
                // Recompute the offset to the vessel after moving.
                toVessel = vessel.GetWorldPos3D() - entityWorld;
            }
            laytheCreatureAnimationPhase += TimeWarp.deltaTime * BulkVisualScale;
            laytheCreatureStatus = "ROAMING NEARBY";
        }

        Vector3d tangent = toVessel - up * Vector3d.Dot(toVessel, up);
        // With no usable tangent, the creature keeps its current forward direction.
        Vector3 forward = tangent.sqrMagnitude > 0.01 ? (Vector3)tangent.normalized
                                                    : laytheCreatureObject.transform.forward;
        Quaternion laytheRotation = Quaternion.LookRotation(forward, (Vector3)up)
                                  * LaytheCreatureModelAxisCorrection;
        laytheCreatureObject.transform.rotation = laytheRotation;
        laytheCreatureObject.transform.localScale = Vector3.one * LaytheCreatureVisualScale;
        // Lifted 0.02 m, then feet-aligned with the same 0.02 m clearance.
        laytheCreatureObject.transform.position = (Vector3)(entityWorld + up * 0.02f);
        AlignVisualFeetToGround(laytheCreatureObject, entityWorld,
                               (Vector3)up, 0.02f);
        if (laytheCreatureBoneAnimation != null)
            laytheCreatureBoneAnimation.SetState(laytheCreatureChasing, !laytheCreatureChasing);
        PlayLaytheCreatureAnimation(laytheCreatureChasing ? "Walk_Object_5"
                                                        : "Idle_Object_5");
        // Footsteps and scream play only while chasing and while the game is not paused.
        UpdateGroundAudioSource(laytheCreatureFootstepsAudio, laytheCreatureFootstepsLoaded,
                                laytheCreatureChasing && Time.timeScale > 0f);
        UpdateGroundAudioSource(laytheCreatureScreamAudio, laytheCreatureScreamLoaded,
                                laytheCreatureChasing && Time.timeScale > 0f);
    }

    /// <summary>
    /// Same lowest-bounds projection as AlignBulkEntityFeetToGround, for any object and with a
    /// caller-supplied clearance. An empty or fully disabled renderer set leaves the sentinel in
    /// place, so no move happens.
    /// </summary>
    private static void AlignVisualFeetToGround(GameObject visual, Vector3d groundPosition,
                                                Vector3 radialUp, float clearance)
    {
        if (visual == null) return;
        float lowestAlongRadius = float.MaxValue;
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || !renderer.enabled) continue;
            Bounds bounds = renderer.bounds;
            float lowestCorner = Vector3.Dot(bounds.center, radialUp)
                               - Mathf.Abs(radialUp.x) * bounds.extents.x
                               - Mathf.Abs(radialUp.y) * bounds.extents.y
                               - Mathf.Abs(radialUp.z) * bounds.extents.z;
            lowestAlongRadius = Mathf.Min(lowestAlongRadius, lowestCorner);
        }
        if (lowestAlongRadius != float.MaxValue)
            visual.transform.position += radialUp * (Vector3.Dot((Vector3)groundPosition, radialUp)
                                                     + clearance - lowestAlongRadius);
    }

    /// <summary>
    /// Resets every Laythe creature field, whether or not a creature exists.
    /// </summary>
    private void DespawnLaytheCreature()
    {
        if (laytheCreatureObject != null) UnityEngine.Object.Destroy(laytheCreatureObject);
        laytheCreatureObject = null;
        laytheCreatureBoneAnimation = null;
        laytheCreatureAnimation = null;
        laytheCreatureFootstepsAudio = null;
        laytheCreatureScreamAudio = null;
        laytheCreatureFootstepsLoaded = false;
        laytheCreatureScreamLoaded = false;
        laytheCreatureBody = null;
        laytheCreatureRelativePosition = Vector3d.zero;
        laytheCreatureActive = false;
        laytheCreatureChasing = false;
        laytheCreatureAnimationPhase = 0f;
        laytheCreatureStatus = "NONE";
    }

    /// <summary>
    /// Called every frame, so the early return stops the cross-fade from restarting on a clip that
    /// is already playing; a missing Animation or clip is skipped the same way.
    /// </summary>
    private void PlayLaytheCreatureAnimation(string clipName)
    {
        if (laytheCreatureAnimation == null || laytheCreatureAnimation[clipName] == null ||
            laytheCreatureAnimation.IsPlaying(clipName)) return;
        laytheCreatureAnimation.CrossFade(clipName, GroundVisualClearanceMetres);
    }

    // -----------------------------------------------------------------------
    // Laythe creature audio
    // -----------------------------------------------------------------------

    private IEnumerator LoadLaytheCreatureSound(string filename, AudioSource target, bool footsteps)
    {
        // The footsteps flag only selects the word in the log messages.
        UnityEngine.Debug.Log("[EntityTracker] Attempting to load Laythe " + (footsteps ? "footsteps" : "drone") + " from " + ContractsSoundPrefix + filename);
        float resourceTimer = 0f;
        // Polls every 0.25 s for up to 15 s, at most 60 waits, until both the target source and
        // the shared clip exist.
        while ((target == null || AudioResourceLoader.ResourceAudioClip == null) && resourceTimer < 15f)
        {
            resourceTimer += 0.25f;
            yield return new WaitForSeconds(0.25f);
        }
        // If either is still missing after the wait, the coroutine logs a warning and stops.
        if (target == null || AudioResourceLoader.ResourceAudioClip == null)
        {
            UnityEngine.Debug.LogWarning("[EntityTracker] Native Laythe resource streaming was unavailable; Laythe creature audio remains silent.");
            yield break;
        }
        UnityEngine.Debug.Log("[EntityTracker] Laythe native audio remains silent; EncounterSound manager slots 21/60/196/199/255/132 were null in the exercised live encounter.");
        yield break;

    }

    // -----------------------------------------------------------------------
    // Eve sea creature
    // -----------------------------------------------------------------------

    /// <summary>Spawns the Eve ocean creature on Eve's sea along the active
    /// vessel's heading, while the vessel is in Eve's ocean.</summary>
    private void SpawnSeaEntity()
    {
        // CanSeaEntityTarget both gates the spawn and decides each frame whether the creature may
        // chase.
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (!CanSeaEntityTarget(vessel))
        {
            seaEntityStatus = "EVE OCEAN REQUIRED";
            return;
        }

        DespawnSeaEntity();
        seaEntityBody = vessel.mainBody;
        // Radial up through the vessel, in single precision.
        Vector3 up = ((Vector3)(vessel.GetWorldPos3D() - seaEntityBody.position)).normalized;
        // Removes the radial part of the vessel's forward direction to get a heading along the sea
        // surface.
        Vector3 heading = vessel.transform.forward - up * Vector3.Dot(vessel.transform.forward, up);
        // If the vessel points almost straight up or down, a direction perpendicular to up is used
        // instead.
        if (heading.sqrMagnitude < 0.01f) heading = Vector3.Cross(up, Vector3.right);
        heading.Normalize();
        // The offset is a random distance between the sea spawn minimum and maximum along that
        // heading.
        Vector3d offshore = vessel.GetWorldPos3D()
                          + (Vector3d)(heading * UnityEngine.Random.Range(SeaSpawnMinimumMetres,
                                                                          SeaSpawnMaximumMetres));
        // The offshore point is passed through ProjectToEveSea before use.
        Vector3d spawn = ProjectToEveSea(offshore, seaEntityBody);

        // Same visual setup as CreateBulkEntityVisual, done inline for the sea model.
        seaEntityObject = GameDatabase.Instance != null
            ? GameDatabase.Instance.GetModel(SeaModelPath) : null;
        if (seaEntityObject == null)
        {
            seaEntityBody = null;
            seaEntityStatus = "MODEL UNAVAILABLE";
            return;
        }

        seaEntityObject.name = "EntityTracker_EveSeaMonster";
        seaEntityObject.SetActive(true);
        seaEntityObject.transform.localScale = Vector3.one * SeaVisualScale;
        foreach (Transform transform in seaEntityObject.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.SetActive(true);
            transform.gameObject.layer = 0;
        }
        foreach (Renderer renderer in seaEntityObject.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = true;
        ConfigureLitEntityMaterials(seaEntityObject);
        foreach (Collider collider in seaEntityObject.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.Destroy(collider);
        foreach (Rigidbody rigidbody in seaEntityObject.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.Destroy(rigidbody);

        // Body-relative offset, rebuilt into world space each update, as for the land entity.
        seaEntityRelativePosition = spawn - seaEntityBody.position;
        seaEntityObject.transform.position = (Vector3)spawn;
        seaGrowlAudio = ConfigureGroundAudioSource(seaEntityObject.AddComponent<AudioSource>(),
                                                  LaytheCreatureActivationMetres, 0.8f);
        StartCoroutine(LoadSeaGrowlCoroutine());
        seaEntityActive = true;
        seaScienceAwarded = false;
        seaEntityChasing = false;
        // A random phase start for the wobble.
        seaAnimationPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        seaEntityStatus = "DORMANT";
    }

    /// <summary>
    /// Per-frame update for the Eve sea creature. It waits while the vessel is in range but out of
    /// the ocean, chases inside 1.5 km and catches at 18 m.
    /// </summary>
    private void UpdateSeaEntity()
    {
        if (!seaEntityActive || seaEntityObject == null || seaEntityBody == null)
            return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) return;

        // Leaving the active range removes the creature; merely leaving the ocean only pauses it.
        if (!IsSeaEntityActiveRange(vessel))
        {
            DespawnSeaEntity();
            return;
        }

        bool eveOcean = CanSeaEntityTarget(vessel);
        Vector3d entityWorld = seaEntityBody.position + seaEntityRelativePosition;
        Vector3d toVessel = vessel.GetWorldPos3D() - entityWorld;
        double distance = toVessel.magnitude;

        if (!eveOcean)
        {
            // The chase is cancelled whenever the vessel is not in the Eve ocean, so it must come
            // back within 1.5 km to start a new one.
            seaEntityChasing = false;
            seaEntityStatus = "WAITING BELOW SURFACE";
        }
        else if (!seaEntityChasing && distance <= 1500.0)
        {
            seaEntityChasing = true;
        }

        // The 18 m catch also requires the vessel to be in the ocean.
        if (eveOcean && seaEntityChasing && distance <= 18.0)
        {
            DespawnSeaEntity();
            HandleEntityCatch(vessel);
            return;
        }

        Vector3d up = (entityWorld - seaEntityBody.position).normalized;
        if (eveOcean && seaEntityChasing && Time.timeScale > 0f)
        {
            Vector3d chaseTangent = toVessel - up * Vector3d.Dot(toVessel, up);
            if (chaseTangent.sqrMagnitude > 1.0)
            {
                entityWorld += chaseTangent.normalized
                             * GetSeaEntitySpeed(SeaChaseSpeedMetresPerSecond)
                             * TimeWarp.deltaTime;
                // The moved point is passed through ProjectToEveSea before the offset is stored.
                entityWorld = ProjectToEveSea(entityWorld, seaEntityBody);
                seaEntityRelativePosition = entityWorld - seaEntityBody.position;
            }
            seaEntityStatus = "CHASING";
            // 3 rad/s gives a wobble period of about 2.1 s.
            seaAnimationPhase += TimeWarp.deltaTime * 3f;
        }

        // Up is taken again from the moved position, while toVessel still holds the offset from
        // before the move.
        up = (entityWorld - seaEntityBody.position).normalized;
        if (toVessel.sqrMagnitude > 0.01)
        {
            Vector3 facing = (Vector3)toVessel;
            facing -= (Vector3)up * Vector3.Dot(facing, (Vector3)up);
            if (facing.sqrMagnitude > 0.01f)
                seaEntityObject.transform.rotation = Quaternion.LookRotation(facing.normalized, (Vector3)up)
                                                   * Quaternion.Euler(0f, 180f, 0f)
                                                   * SeaModelAxisCorrection;
        }

        // The wobble is ±0.14 m while chasing and zero otherwise; the phase advances only while
        // chasing.
        float seaWobble = seaEntityChasing ? Mathf.Sin(seaAnimationPhase) * 0.14f : 0f;
        // The model sits SeaVisualElevationMetres plus the wobble above the sea-projected point.
        seaEntityObject.transform.position = (Vector3)(entityWorld + up * (double)(SeaVisualElevationMetres + seaWobble));
        UpdateSeaGrowl();
    }


    /// <summary>
    /// Resets every sea creature field; destroying the root also removes its growl AudioSource.
    /// </summary>
    private void DespawnSeaEntity()
    {
        if (seaEntityObject != null) UnityEngine.Object.Destroy(seaEntityObject);
        seaEntityObject = null;
        seaGrowlAudio = null;
        seaGrowlLoaded = false;
        seaEntityBody = null;
        seaEntityRelativePosition = Vector3d.zero;
        seaEntityActive = false;
        seaEntityChasing = false;
        seaAnimationPhase = 0f;
        seaEntityStatus = "NONE";
    }

    /// <summary>
    /// The parameterless overload calls SpawnBloopEntity with false.
    /// </summary>
    private void SpawnBloopEntity()
    {
        SpawnBloopEntity(false);
    }
}
