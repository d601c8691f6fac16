/*
 * Turns the tracker's entity encounters into gameplay effects: bonus science on EVA reports and
 * seismic scans, terrified crew, faster EVA movement, test spawns and the ground entity's spawn
 * and per-frame behaviour. Each effect keeps its own state on the shared partial class: one-shot
 * award flags, plus two dictionaries (courageBeforeTerror and evaSpeedBeforePanic) that hold the
 * original values until a restore method writes them back and clears them. Crew terror is applied
 * in UpdateCrewTerror, and LateUpdate applies the expressions again every frame while it lasts.
 * Ground entities come in four variants: Pilot and Engineer roam and chase, Scientist follows and
 * then flees, Tourist only wanders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Sorts a deployed experiment by the prefix of its subject ID. Only the first matching
    /// encounter in the chain below gets a result, and if nothing matches the data is left
    /// untouched.
    /// </summary>
    private void OnExperimentDeployed(ScienceData data)
    {
        if (data == null || string.IsNullOrEmpty(data.subjectID)) return;

        // The match ignores case, so a subject ID such as "EVAREPORT@..." still counts as an EVA
        // report.
        bool evaReport = data.subjectID.StartsWith("evaReport@", StringComparison.OrdinalIgnoreCase);
        bool seismicScan = data.subjectID.StartsWith("seismicScan@", StringComparison.OrdinalIgnoreCase);

        // The order is the priority: a ground chase comes first, then a nearby Tourist, then the
        // bulk, sea and tracked encounters. An EVA report during both a ground chase and a bulk
        // encounter only takes the ground result.
        if (evaReport)
        {
            if (groundEntityActive && groundEntityChasing)
            {
                // The title suffix is added on every matching report, even after the bonus has
                // been paid, because the flag only gates science.
                data.title += " (While getting chased by mimic)";
                ApplyEncounterExperimentResult(
                    data,
                    ref groundScienceAwarded,
                    "GET OUT OF THERE NOW!",
                    8f);
            }
            else if (IsTouristMimicNearby())
            {
                data.title += " (Near Tourist mimic)";
                ApplyEncounterExperimentResult(
                    data,
                    ref touristScienceAwarded,
                    "The Tourist waves at you. Its visor is completely empty.",
                    4f);
            }
            else if (bulkEntityActive)
            {
                ApplyEncounterExperimentResult(
                    data,
                    ref bulkEvaScienceAwarded,
                    bulkEntityChasing ? "RUN!" : "There's something nearby.",
                    8f);
            }
            else if (seaEntityActive)
            {
                ApplyEncounterExperimentResult(
                    data,
                    ref seaScienceAwarded,
                    "Nothing seems out of the ordinary...",
                    6f);
            }
            else if (tracking)
            {
                ApplyEncounterExperimentResult(
                    data,
                    ref blackboxScienceAwarded,
                    "To mission control, I see something. It's like a... black box?\n\n" +
                    "I'm looking at your suit's camera. I don't see anything. You might just be going crazy.",
                    8f);
            }
        }
        else if (seismicScan && bulkEntityActive)
        {
            // Seismic scans only react to the bulk entity. The chasing state picks which report
            // text is shown.
            ApplyEncounterExperimentResult(
                data,
                ref bulkSeismometerScienceAwarded,
                bulkEntityChasing ?
                    "You should really be running instead of doing science scans." :
                    "The seismometer detects rhythmic pulses of seismic activity, definitely not natural.",
                10f);
        }
    }

    /// <summary>
    /// The report text is always written onto the data, so repeat experiments still show it.
    /// Whether the bonus is paid is left to AwardEncounterScience.
    /// </summary>
    private static void ApplyEncounterExperimentResult(
        ScienceData data,
        ref bool awarded,
        string report,
        float bonusScience)
    {
        data.extraResultString = report;
        AwardEncounterScience(ref awarded, report, bonusScience);
    }

    /// <summary>
    /// The flag is passed by ref from a class field and set before any science is granted, so a
    /// second call with the same field returns at once. Example: the first EVA report near the bulk
    /// entity pays +8 and posts a message; the next one only carries the report text.
    /// </summary>
    private static void AwardEncounterScience(ref bool awarded, string report, float bonusScience)
    {
        if (awarded) return;

        awarded = true;
        // With no R&D instance the flag is still set and the message still posted, but no science
        // is added.
        if (ResearchAndDevelopment.Instance != null)
            ResearchAndDevelopment.Instance.AddScience(bonusScience, TransactionReasons.ScienceTransmission);

        // "F0" drops the decimals, so 8f shows as "+8 science". The message stays up for 8 seconds
        // in the upper left.
        ScreenMessages.PostScreenMessage(
            report + "\n+" + bonusScience.ToString("F0") + " science",
            8f,
            ScreenMessageStyle.UPPER_LEFT);
    }

    /// <summary>
    /// True only for an active Tourist variant on the same body as the active vessel, and within
    /// 100 m inclusive.
    /// </summary>
    private bool IsTouristMimicNearby()
    {
        if (!groundEntityActive ||
            groundVariant != GroundVariant.Tourist ||
            groundEntityBody == null)
        {
            return false;
        }

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody != groundEntityBody)
            return false;

        // The stored offset is relative to the body, so adding the body's current position gives
        // today's world point even though the body moves.
        Vector3d entityPosition = groundEntityBody.position + groundEntityRelativePosition;
        double distance = (vessel.GetWorldPos3D() - entityPosition).magnitude;
        return distance <= 100d;
    }

    /// <summary>
    /// An entity counts as encountering while it is tracked and hasn't arrived, or while it chases
    /// without standing down or retreating. A chasing sea entity counts with no such exceptions.
    /// With no encounter, courage is restored and the saved values are dropped.
    /// </summary>
    private void UpdateCrewTerror()
    {
        bool entityEncountering = (tracking && !arrived) ||
                                  (groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating) ||
                                  (bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating) ||
                                  seaEntityChasing ||
                                  (rakeEntityChasing && !rakeEntityStandingDown && !rakeEntityRetreating);

        if (!entityEncountering)
        {
            crewTerrorActive = false;
            RestoreCrewCourage();
            return;
        }

        Vessel vessel = FlightGlobals.ActiveVessel;
        // With no active vessel, crewTerrorActive keeps its previous value.
        if (vessel == null) return;

        foreach (ProtoCrewMember crewMember in vessel.GetVesselCrew())
        {
            if (crewMember == null) continue;
            // Only the first sighting of each crew member is saved. Later frames see a courage of
            // 0 and must not overwrite the original with it.
            if (!courageBeforeTerror.ContainsKey(crewMember))
                courageBeforeTerror.Add(crewMember, crewMember.courage);

            crewMember.courage = 0f;
        }

        crewTerrorActive = true;
        ForceTerrifiedExpressions(vessel);
    }

    /// <summary>
    /// Runs after every Update in the frame, so expression values written in between are replaced
    /// again on each frame while terror is active.
    /// </summary>
    public void LateUpdate()
    {
        if (crewTerrorActive && FlightGlobals.ActiveVessel != null)
            ForceTerrifiedExpressions(FlightGlobals.ActiveVessel);
    }

    /// <summary>
    /// Covers each part's external model and its internal model. Passing true to
    /// GetComponentsInChildren includes inactive children.
    /// </summary>
    private static void ForceTerrifiedExpressions(Vessel vessel)
    {
        if (vessel == null || vessel.parts == null) return;

        foreach (Part part in vessel.parts)
        {
            if (part == null) continue;

            ForceTerrifiedExpressions(
                part.gameObject.GetComponentsInChildren<kerbalExpressionSystem>(true));

            if (part.internalModel != null)
            {
                ForceTerrifiedExpressions(
                    part.internalModel.gameObject.GetComponentsInChildren<kerbalExpressionSystem>(true));
            }
        }
    }

    /// <summary>
    /// Writes through cached reflection fields and skips any field that could not be found: panic
    /// and fear go to 1, the whee level to 0, and the target and current fields to -1.
    /// </summary>
    private static void ForceTerrifiedExpressions(kerbalExpressionSystem[] systems)
    {
        foreach (kerbalExpressionSystem expressionSystem in systems)
        {
            if (expressionSystem == null) continue;

            if (ExpressionPanicLevelField != null)
                ExpressionPanicLevelField.SetValue(expressionSystem, 1f);
            if (ExpressionFearFactorField != null)
                ExpressionFearFactorField.SetValue(expressionSystem, 1f);
            if (ExpressionWheeLevelField != null)
                ExpressionWheeLevelField.SetValue(expressionSystem, 0f);
            if (ExpressionTargetField != null)
                ExpressionTargetField.SetValue(expressionSystem, -1f);
            if (ExpressionCurrentField != null)
                ExpressionCurrentField.SetValue(expressionSystem, -1f);
        }
    }

    /// <summary>
    /// Clearing after the restore means the next encounter saves fresh values instead of stale
    /// ones.
    /// </summary>
    private void RestoreCrewCourage()
    {
        foreach (KeyValuePair<ProtoCrewMember, float> entry in courageBeforeTerror)
        {
            if (entry.Key != null)
                entry.Key.courage = entry.Value;
        }

        courageBeforeTerror.Clear();
    }

    /// <summary>
    /// Runs at most once every 2 seconds of unscaled time, so the check keeps its pace during time
    /// warp. Any active entity triggers it, not only a chasing one.
    /// </summary>
    private void UpdateEvaPanicSpeed()
    {
        evaPanicSpeedCheckTimer -= Time.unscaledDeltaTime;
        if (evaPanicSpeedCheckTimer > 0f) return;

        evaPanicSpeedCheckTimer = 2f;
        bool mimicEncountering = tracking || groundEntityActive || bulkEntityActive || seaEntityActive || rakeEntityActive;
        if (!mimicEncountering)
        {
            RestoreEvaPanicSpeed();
            return;
        }

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.parts == null) return;

        foreach (Part part in vessel.parts)
        {
            if (part == null) continue;
            KerbalEVA eva = part.FindModuleImplementing<KerbalEVA>();
            // Without both reflection fields nothing is saved or changed for that kerbal.
            if (eva == null || EvaRunSpeedField == null || EvaBoundSpeedField == null) continue;
            EvaSpeedState state;
            // The original speeds are saved once per KerbalEVA.
            if (!evaSpeedBeforePanic.TryGetValue(eva, out state))
            {
                state = new EvaSpeedState
                {
                    runSpeed = (float)EvaRunSpeedField.GetValue(eva),
                    boundSpeed = (float)EvaBoundSpeedField.GetValue(eva)
                };
                evaSpeedBeforePanic.Add(eva, state);
            }
            // The boost is computed from the saved speed, not the current one, so repeated checks
            // don't compound. Example: a run speed of 2.7 becomes 4.05 on every pass, never 6.075.
            EvaRunSpeedField.SetValue(eva, state.runSpeed * 1.5f);
            EvaBoundSpeedField.SetValue(eva, state.boundSpeed * 1.5f);
        }
    }

    /// <summary>
    /// KerbalEVA is a Unity object, so destroyed kerbals compare equal to null and are skipped.
    /// Their entries are still dropped by the Clear.
    /// </summary>
    private void RestoreEvaPanicSpeed()
    {
        foreach (KeyValuePair<KerbalEVA, EvaSpeedState> entry in evaSpeedBeforePanic)
        {
            if (entry.Key == null) continue;
            if (EvaRunSpeedField != null)
                EvaRunSpeedField.SetValue(entry.Key, entry.Value.runSpeed);
            if (EvaBoundSpeedField != null)
                EvaBoundSpeedField.SetValue(entry.Key, entry.Value.boundSpeed);
        }
        evaSpeedBeforePanic.Clear();
    }

    private void SpawnGroundEntity()
    {
        SpawnGroundEntity(PickGroundVariant(), false);
    }

    /// <summary>
    /// Returns a point 200 m ahead of the vessel along the local horizontal, or zero when the
    /// vessel or body is null. The result isn't ground-projected; callers do that.
    /// </summary>
    private static Vector3d GetTestSpawnAhead(Vessel vessel, CelestialBody body)
    {
        if (vessel == null || body == null) return Vector3d.zero;

        Vector3d radial = (vessel.GetWorldPos3D() - body.position).normalized;
        Vector3d forward = vessel.transform.forward;
        // Removes the radial (up) part of forward. For a rocket standing on the pad, forward
        // points almost straight up and the remainder is near zero, so the vessel's right axis,
        // flattened the same way, is used instead.
        forward -= radial * Vector3d.Dot(forward, radial);
        if (forward.sqrMagnitude < 0.01)
            forward = vessel.transform.right - radial * Vector3d.Dot(vessel.transform.right, radial);

        return vessel.GetWorldPos3D() + forward.normalized * 200d;
    }

    /// <summary>
    /// Runs the normal spawn, then moves the entity in front of the vessel. The body-relative
    /// offset is rewritten too, otherwise the next update would put it back. If the spawn failed,
    /// nothing is moved and its status string stays.
    /// </summary>
    private void SpawnGroundEntityForTesting(Vessel vessel)
    {
        SpawnGroundEntity();
        if (!groundEntityActive || groundEntityBody == null) return;

        Vector3d spawnPosition = ProjectToGround(GetTestSpawnAhead(vessel, groundEntityBody), groundEntityBody);
        groundEntityRelativePosition = spawnPosition - groundEntityBody.position;
        if (groundEntityObject != null)
            groundEntityObject.transform.position = spawnPosition;
    }

    private void SpawnBulkEntityForTesting(Vessel vessel)
    {
        SpawnBulkEntity();
        if (!bulkEntityActive || bulkEntityBody == null) return;

        Vector3d spawnPosition = ProjectToGround(GetTestSpawnAhead(vessel, bulkEntityBody), bulkEntityBody);
        bulkEntityRelativePosition = spawnPosition - bulkEntityBody.position;
        if (bulkEntityObject != null)
            bulkEntityObject.transform.position = spawnPosition;
    }

    private void SpawnLaytheCreatureForTesting(Vessel vessel)
    {
        SpawnLaytheCreature();
        if (!laytheCreatureActive || laytheCreatureBody == null) return;

        Vector3d spawnPosition = ProjectToGround(GetTestSpawnAhead(vessel, laytheCreatureBody), laytheCreatureBody);
        laytheCreatureRelativePosition = spawnPosition - laytheCreatureBody.position;
        if (laytheCreatureObject != null)
            laytheCreatureObject.transform.position = spawnPosition;
    }

    private void SpawnSeaEntityForTesting(Vessel vessel)
    {
        SpawnSeaEntity();
        if (!seaEntityActive || seaEntityBody == null) return;

        // Sea entities are placed with the sea projection rather than the ground one.
        Vector3d spawnPosition = ProjectToEveSea(GetTestSpawnAhead(vessel, seaEntityBody), seaEntityBody);
        seaEntityRelativePosition = spawnPosition - seaEntityBody.position;
        if (seaEntityObject != null)
            seaEntityObject.transform.position = spawnPosition;
    }

    private void SpawnBloopEntityForTesting(Vessel vessel)
    {
        // The Bloop is spawned with true, then placed on its own sea surface.
        SpawnBloopEntity(true);
        if (!bloopEntityActive || bloopEntityBody == null) return;

        Vector3d spawnPosition = ProjectToBloopSea(GetTestSpawnAhead(vessel, bloopEntityBody), bloopEntityBody);
        bloopEntityRelativePosition = spawnPosition - bloopEntityBody.position;
        if (bloopEntityObject != null)
            bloopEntityObject.transform.position = spawnPosition;
    }

    /// <summary>
    /// The eye entity keeps an absolute world position rather than a body-relative offset, and it
    /// is not projected onto any surface.
    /// </summary>
    private void SpawnEyeEntityForTesting(Vessel vessel)
    {
        ForceSpawnEyeEntity();
        if (eyeEntityActive && vessel != null && vessel.mainBody != null)
            eyeEntityPosition = GetTestSpawnAhead(vessel, vessel.mainBody);
    }

    /// <summary>
    /// Gives Pilot 45%, Engineer 45%, Scientist 5% and Tourist 5%. Random.value can return exactly
    /// 1, which falls through to Tourist.
    /// </summary>
    private static GroundVariant PickGroundVariant()
    {
        float roll = UnityEngine.Random.value;
        if (roll < 0.45f) return GroundVariant.Pilot;
        if (roll < 0.9f) return GroundVariant.Engineer;
        if (roll < 0.95f) return GroundVariant.Scientist;
        return GroundVariant.Tourist;
    }

    /// <summary>
    /// The gates are: an active vessel within 10 m of terrain, on Kerbin (case-insensitive), and,
    /// for natural spawns other than Engineer, the encounter eligibility check. A failed gate only
    /// sets a status string and returns.
    /// </summary>
    private void SpawnGroundEntity(GroundVariant variant, bool naturalSpawn)
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null ||
            vessel.heightFromTerrain >= 10f)
        {
            groundEntityStatus = "REQUIRES GROUND";
            return;
        }

        if (!string.Equals(vessel.mainBody.bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase))
        {
            groundEntityStatus = "KERBIN ONLY";
            return;
        }

        if (naturalSpawn &&
            variant != GroundVariant.Engineer &&
            !IsEligibleForGroundEncounter(vessel))
        {
            groundEntityStatus = "CONDITIONS BLOCKED";
            return;
        }

        // The old entity is despawned only after all gates pass, so a blocked attempt leaves the
        // current one in place.
        DespawnGroundEntity();
        groundVariant = variant;
        groundEntityBody = vessel.mainBody;

        // The direction is a random mix of the vessel's forward and right axes. When that mix is
        // too short to normalize, the vessel's forward axis is used instead.
        Vector3d targetForward = (vessel.transform.forward * UnityEngine.Random.Range(-1f, 1f) +
                                  vessel.transform.right * UnityEngine.Random.Range(-1f, 1f)).normalized;
        if (targetForward.sqrMagnitude < 0.01f) targetForward = vessel.transform.forward.normalized;

        Vector3d position = Vector3d.zero;
        bool found = false;
        // Makes up to 24 attempts. The first uses targetForward and each later one rolls a new
        // direction, with a distance of 6 to 18 km. A candidate is kept when it lands on land and
        // the projected point is still at least 6000 m away, since projection can pull it closer.
        for (int i = 0; i < 24; i++)
        {
            Vector3d spawnDirection = i == 0 ?
                targetForward :
                (vessel.transform.forward * UnityEngine.Random.Range(-1f, 1f) +
                 vessel.transform.right * UnityEngine.Random.Range(-1f, 1f)).normalized;
            if (spawnDirection.sqrMagnitude < 0.01f) spawnDirection = vessel.transform.forward.normalized;
            double distance = UnityEngine.Random.Range(6000f, 18000f);
            Vector3d candidate = vessel.GetWorldPos3D() + spawnDirection * distance;
            position = ProjectToGround(candidate, groundEntityBody);

            if (IsLandAt(position, groundEntityBody) && (position - vessel.GetWorldPos3D()).magnitude >= 6000d)
            {
                found = true;
                break;
            }
        }

        // Clearing the body makes UpdateGroundEntity's guard return, so nothing runs for a failed
        // spawn.
        if (!found)
        {
            groundEntityBody = null;
            groundEntityStatus = "NO VALID SPAWN POSITION";
            return;
        }

        groundEntityRelativePosition = position - groundEntityBody.position;
        // The visual takes the Tourist flag. If no model is made, the body and offset are reset so
        // no half-built entity stays behind.
        groundEntityObject = CreateGroundEntityVisual(groundVariant == GroundVariant.Tourist);
        if (groundEntityObject == null)
        {
            groundEntityBody = null;
            groundEntityRelativePosition = Vector3d.zero;
            groundEntityStatus = "KERBAL MODEL UNAVAILABLE";
            return;
        }
        groundEntityObject.transform.position = position;
        groundEntityAnimation = groundEntityObject.GetComponent<GroundEntityGlitchAnimation>();
        // Only Pilot and Engineer get sounds: looping footsteps, a scream and a one-shot spawn
        // sound, each on its own AudioSource. The clips load in coroutines and arrive after this
        // method returns.
        if (groundVariant == GroundVariant.Pilot || groundVariant == GroundVariant.Engineer)
        {
            groundFootstepsAudio = ConfigureGroundAudioSource(
                groundEntityObject.AddComponent<AudioSource>(), 150f, 0.85f);
            groundScreamAudio = ConfigureGroundAudioSource(
                groundEntityObject.AddComponent<AudioSource>(), SeaSpawnMaximumMetres, 1f);
            AudioSource spawnSound = ConfigureGroundAudioSource(
                groundEntityObject.AddComponent<AudioSource>(), 5000f, 1f);
            spawnSound.loop = false;
            StartCoroutine(LoadGroundSound(
                "seek-footsteps-made-with-Voicemod.mp3",
                groundFootstepsAudio,
                true));
            StartCoroutine(LoadGroundSound(
                "entity-loud-scream-chase-made-with-Voicemod.mp3",
                groundScreamAudio,
                false));
            StartCoroutine(LoadGroundSpawnSound(
                "horror-thump-made-with-Voicemod.mp3",
                spawnSound));
        }
        // Resets all per-encounter state, so a new entity starts out roaming and both science
        // rewards can be earned again.
        groundEntityActive = true;
        groundScienceAwarded = false;
        touristScienceAwarded = false;
        groundEntityChasing = false;
        groundEntityFleeing = false;
        groundEntityFleeTimer = 0f;
        groundEntityStandingDown = false;
        groundEntityRetreating = false;
        groundEntityWithdrawalTimer = 0f;
        groundEntityChaseSurvivalTimer = 0f;
        ChooseGroundRoamDirection(position);
        // Variants without a fixed text use the enum name, for example "Pilot: ROAMING".
        groundEntityStatus = groundVariant == GroundVariant.Scientist ? "SCIENTIST: WATCHING" :
                             groundVariant == GroundVariant.Tourist ? "TOURIST: WANDERING" :
                             groundVariant + ": ROAMING";
    }

    /// <summary>
    /// Scientist and Tourist are handed off to their own methods. Pilot and Engineer run a state
    /// machine: roaming, chasing, catching at 2 m, standing still, retreating for 30 s, then
    /// despawning. Movement scales with TimeWarp.deltaTime and is skipped while timeScale is 0.
    /// </summary>
    private void UpdateGroundEntity()
    {
        if (!groundEntityActive || groundEntityObject == null || groundEntityBody == null)
            return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) return;

        Vector3d entityPosition = groundEntityBody.position + groundEntityRelativePosition;
        double distance = (vessel.GetWorldPos3D() - entityPosition).magnitude;
        bool vesselOnGround = vessel.heightFromTerrain < 10f;

        if (groundVariant == GroundVariant.Scientist)
        {
            UpdateScientistEntity(vessel, entityPosition, distance, vesselOnGround);
            return;
        }

        if (groundVariant == GroundVariant.Tourist)
        {
            UpdateTouristEntity(vessel, entityPosition, vesselOnGround);
            return;
        }

        // A chase needs the vessel on the ground, within 16 km and in line of sight. Nothing in
        // this method clears groundEntityChasing, so the chase continues without line of sight.
        if (!groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating && vesselOnGround && distance <= 16000d &&
            HasGroundLineOfSight(entityPosition, vessel.GetWorldPos3D(), groundEntityBody))
        {
            groundEntityChasing = true;
        }

        if (groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating && vesselOnGround && distance <= 2d)
        {
            // The entity is despawned before the catch is handled.
            DespawnGroundEntity();
            HandleEntityCatch(vessel);
            return;
        }

        // A standing entity doesn't move. When its timer runs out it starts retreating with a
        // fresh 30 s timer.
        if (groundEntityStandingDown)
        {
            groundEntityWithdrawalTimer -= TimeWarp.deltaTime;
            groundEntityStatus = groundVariant + ": STANDING STILL";
            if (groundEntityWithdrawalTimer <= 0f)
            {
                groundEntityStandingDown = false;
                groundEntityRetreating = true;
                groundEntityWithdrawalTimer = 30f;
            }
        }
        else if (groundEntityRetreating)
        {
            groundEntityWithdrawalTimer -= TimeWarp.deltaTime;
            Vector3d radial = (entityPosition - groundEntityBody.position).normalized;
            Vector3d towardVessel = vessel.GetWorldPos3D() - entityPosition;

            if (vesselOnGround && Time.timeScale > 0f)
            {
                Vector3d away = -towardVessel;
                // Moving only along the surface tangent, and only with more than 1 m of horizontal
                // separation, keeps the entity from normalizing a tiny vector.
                Vector3d tangentialAway = away - radial * Vector3d.Dot(away, radial);
                if (tangentialAway.sqrMagnitude > 1d)
                {
                    entityPosition += tangentialAway.normalized * GetGroundEntitySpeed(30f) * TimeWarp.deltaTime;
                    entityPosition = ProjectToGround(entityPosition, groundEntityBody);
                    groundEntityRelativePosition = entityPosition - groundEntityBody.position;
                }
            }

            groundEntityStatus = groundVariant + ": RETREATING";
            // The retreat ends in a despawn when the timer reaches zero, whether or not the entity
            // could move.
            if (groundEntityWithdrawalTimer <= 0f)
            {
                DespawnGroundEntity();
                return;
            }
        }
        else if (groundEntityChasing && vesselOnGround && Time.timeScale > 0f)
        {
            Vector3d radial = (entityPosition - groundEntityBody.position).normalized;
            Vector3d towardVessel = vessel.GetWorldPos3D() - entityPosition;
            // The vertical part is removed so the chase follows the surface, and the result is
            // reprojected onto the ground.
            Vector3d tangentialChase = towardVessel - radial * Vector3d.Dot(towardVessel, radial);
            if (tangentialChase.sqrMagnitude > 1d)
            {
                entityPosition += tangentialChase.normalized * GetGroundEntitySpeed(30f) * TimeWarp.deltaTime;
                entityPosition = ProjectToGround(entityPosition, groundEntityBody);
            }
            if (towardVessel.sqrMagnitude > 0.01)
                groundEntityRelativePosition = entityPosition - groundEntityBody.position;
            groundEntityStatus = "CHASING";
        }
        else if (!groundEntityChasing && Time.timeScale > 0f)
        {
            groundRoamDirectionTimer -= TimeWarp.deltaTime;
            if (groundRoamDirectionTimer <= 0f) ChooseGroundRoamDirection(entityPosition);

            entityPosition += groundRoamDirection * 2.5 * TimeWarp.deltaTime;
            entityPosition = ProjectToGround(entityPosition, groundEntityBody);
            groundEntityRelativePosition = entityPosition - groundEntityBody.position;
            groundEntityStatus = "ROAMING";
        }
        else if (groundEntityChasing)
        {
            // This is reached when the entity is chasing but the vessel is airborne or the game is
            // paused, so it doesn't move.
            groundEntityStatus = "CANNOT REACH";
        }

        groundEntityObject.transform.position = entityPosition;

        if (vesselOnGround)
        {
            // The entity faces the vessel, or away from it while retreating, flattened to the
            // horizontal. Near-zero vectors skip LookAt.
            Vector3d facingTarget = groundEntityRetreating ? entityPosition - vessel.GetWorldPos3D() :
                                   vessel.GetWorldPos3D() - entityPosition;
            Vector3d up = (entityPosition - groundEntityBody.position).normalized;
            facingTarget -= up * Vector3d.Dot(facingTarget, up);
            if (facingTarget.sqrMagnitude > 0.01f)
                groundEntityObject.transform.LookAt(entityPosition + facingTarget, up);
        }

        if (groundEntityAnimation != null)
        {
            // Standing still gets neither animation, and retreating uses the roaming one.
            bool animateAsChasing = groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating;
            groundEntityAnimation.SetChasing(animateAsChasing);
            groundEntityAnimation.SetRoaming(!animateAsChasing && !groundEntityStandingDown);
        }
        UpdateGroundEntitySound();
    }

    private void UpdateScientistEntity(Vessel vessel, Vector3d entityPosition, double distance, bool vesselOnGround)
    {
        Vector3d toVessel = vessel.GetWorldPos3D() - entityPosition;
        Vector3d up = (entityPosition - groundEntityBody.position).normalized;

        // Coming within 100 m inclusive latches fleeing. Before that the scientist follows at 9
        // m/s while the vessel is on the ground.
        if (!groundEntityFleeing && distance <= 100d)
        {
            groundEntityFleeing = true;
            groundEntityFleeTimer = 5f;
        }

        if (Time.timeScale > 0f && vesselOnGround)
        {
            Vector3d direction = toVessel - up * Vector3d.Dot(toVessel, up);
            if (direction.sqrMagnitude > 1d)
            {
                float speed = groundEntityFleeing ?
                    ScientistFleeSpeedMetresPerSecond :
                    9f;
                // When fleeing, the chase direction is reversed.
                if (groundEntityFleeing) direction = -direction;
                entityPosition += direction.normalized * speed * TimeWarp.deltaTime;
                entityPosition = ProjectToGround(entityPosition, groundEntityBody);
                groundEntityRelativePosition = entityPosition - groundEntityBody.position;
            }
        }

        if (groundEntityFleeing)
        {
            // The flee timer runs even when the scientist can't move. After 5 s it despawns.
            groundEntityFleeTimer -= TimeWarp.deltaTime;
            groundEntityStatus = "SCIENTIST: FLEEING";
            if (groundEntityFleeTimer <= 0f)
            {
                DespawnGroundEntity();
                return;
            }
        }
        else
        {
            groundEntityStatus = vesselOnGround ? "SCIENTIST: FOLLOWING" : "SCIENTIST: WATCHING";
        }

        groundEntityObject.transform.position = entityPosition;
        if (toVessel.sqrMagnitude > 0.01f)
        {
            // The scientist faces away from the vessel while fleeing and toward it otherwise.
            Vector3d facingTarget = groundEntityFleeing ? -toVessel : toVessel;
            facingTarget -= up * Vector3d.Dot(facingTarget, up);
            if (facingTarget.sqrMagnitude > 0.01f)
                groundEntityObject.transform.LookAt(groundEntityObject.transform.position + facingTarget, up);
        }

        if (groundEntityAnimation != null)
        {
            // Fleeing reuses the chasing animation.
            groundEntityAnimation.SetChasing(groundEntityFleeing);
            groundEntityAnimation.SetRoaming(!groundEntityFleeing);
        }
    }

    private void UpdateTouristEntity(Vessel vessel, Vector3d entityPosition, bool vesselOnGround)
    {
        // The Tourist wanders at 2.5 m/s whatever the vessel does, changing direction on the roam
        // timer.
        if (Time.timeScale > 0f)
        {
            groundRoamDirectionTimer -= TimeWarp.deltaTime;
            if (groundRoamDirectionTimer <= 0f) ChooseGroundRoamDirection(entityPosition);

            entityPosition += groundRoamDirection * 2.5 * TimeWarp.deltaTime;
            entityPosition = ProjectToGround(entityPosition, groundEntityBody);
            groundEntityRelativePosition = entityPosition - groundEntityBody.position;
        }

        groundEntityStatus = "TOURIST: IGNORING YOU";
        groundEntityObject.transform.position = entityPosition;
        Vector3d up = (entityPosition - groundEntityBody.position).normalized;
        // With a roam direction near zero the entity keeps its previous facing.
        if (groundRoamDirection.sqrMagnitude > 0.001)
            groundEntityObject.transform.LookAt(entityPosition + groundRoamDirection, up);

        if (groundEntityAnimation != null)
        {
            groundEntityAnimation.SetChasing(false);
            groundEntityAnimation.SetRoaming(true);
        }
    }
}
