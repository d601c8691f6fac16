/*
 * Draws the flight-scene IMGUI for the entity tracker and handles a few game events.
 * DrawToolbarPanel is a window function that shows status lines and, with debug tools on, spawn
 * buttons gated by the active vessel's body, plus debug toggles. Six radar methods plot one entity
 * each relative to the vessel, and DrawSpawnDebugPanel shows the ground-spawn conditions. The
 * application-launcher button only flips toolbarVisible, so other code must read that flag to
 * decide when to draw. EndEncounter resets the shared black-box encounter state; OnGameStateLoaded
 * calls it and then despawns seven entity kinds, and OnScienceReceived turns EVA reports and
 * seismic scans into encounter science.
 */
using System;
using System.Linq;
using UnityEngine;
using KSP.UI.Screens;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Window callback, so its layout calls run inside the window rect; the id parameter is unused
    /// here. BeginScrollView's (false, true) arguments hide the horizontal bar and always show the
    /// vertical one, and it must stay paired with the EndScrollView near the end of the method.
    /// </summary>
    private void DrawToolbarPanel(int id)
    {
        toolbarScrollPosition = GUILayout.BeginScrollView(toolbarScrollPosition, false, true);
        GUILayout.Label(tracking ? "SIGNAL ACTIVE" : "NO ACTIVE SIGNAL");
        if (debugTools)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            // One button with three labels: with no active signal it calls ToggleTracking to force
            // an encounter; with a signal it calls the same method under a show/hide label that
            // depends on trackerVisible.
            if (GUILayout.Button(tracking ? (trackerVisible ? "Hide tracker" : "Show tracker") : "Force encounter")) ToggleTracking();
            // "Surface" here means not splashed and under 10 m above terrain. Each flag
            // null-checks the vessel and its main body first, so with no active vessel none of the
            // body-gated spawn buttons appear.
            bool onMainKerbinSurface = v != null && v.mainBody != null && string.Equals(v.mainBody.bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase) && !v.Splashed && v.heightFromTerrain < 10f;
            // The body test is left to IsBulkEntityBody, while the ground and height limits match
            // the Kerbin check above.
            bool onMinmusBiomeSurface = v != null && v.mainBody != null && IsBulkEntityBody(v.mainBody) && !v.Splashed && v.heightFromTerrain < 10f;
            // CanSeaEntityTarget gets the vessel unchecked, so its own handling of a null vessel
            // decides this flag.
            bool onEveOcean = CanSeaEntityTarget(v);
            bool onLaythe = v != null && v.mainBody != null && string.Equals(v.mainBody.bodyName, "Laythe", StringComparison.OrdinalIgnoreCase);
            bool onJoolOrBop = v != null && v.mainBody != null && (string.Equals(v.mainBody.bodyName, "Jool", StringComparison.OrdinalIgnoreCase) || string.Equals(v.mainBody.bodyName, "Bop", StringComparison.OrdinalIgnoreCase));
            // The flag is tested before GUILayout.Button, so the && short-circuits and the button
            // is not laid out at all when the condition is false. Each spawn kind has a plain
            // button and a "200 m ahead" test button that passes the vessel.
            if (onMainKerbinSurface && GUILayout.Button("Spawn ground entity")) SpawnGroundEntity();
            if (onMainKerbinSurface && GUILayout.Button("Spawn ground entity 200 m ahead")) SpawnGroundEntityForTesting(v);
            if (onMinmusBiomeSurface && GUILayout.Button("Spawn Moho/Eve entity")) SpawnBulkEntity();
            if (onMinmusBiomeSurface && GUILayout.Button("Spawn Moho/Eve entity 200 m ahead")) SpawnBulkEntityForTesting(v);
            if (onEveOcean && GUILayout.Button("Spawn Eve sea entity")) SpawnSeaEntity();
            if (onEveOcean && GUILayout.Button("Spawn Eve sea entity 200 m ahead")) SpawnSeaEntityForTesting(v);
            if (onLaythe && GUILayout.Button("Spawn Laythe Bloop")) SpawnBloopEntity(true);
            if (onLaythe && GUILayout.Button("Spawn Laythe Bloop 200 m ahead")) SpawnBloopEntityForTesting(v);
            if (onJoolOrBop && GUILayout.Button("Spawn Jool Eye")) ForceSpawnEyeEntity();
            if (onJoolOrBop && GUILayout.Button("Spawn Jool Eye 200 m ahead")) SpawnEyeEntityForTesting(v);
            groundEntityDebugRadar = GUILayout.Toggle(groundEntityDebugRadar, "Debug: entity radar / locator");
            // Toggle returns the new state on every OnGUI event. Comparing it with the stored flag
            // lets SetDebugWaterFogDisabled run only when the user actually changes it, not on
            // every repaint.
            bool waterFog = GUILayout.Toggle(debugDisableWaterFog, "Debug: disable water fog");
            if (waterFog != debugDisableWaterFog) SetDebugWaterFogDisabled(waterFog);
            debugImmortality = GUILayout.Toggle(debugImmortality, "Debug: immortality");
            if (GUILayout.Button("Debug: teleport to active monster")) TeleportToActiveMonster();
        }

        GUILayout.Label("GROUND: " + groundEntityStatus);
        GUILayout.Label("MOHO/EVE: " + bulkEntityStatus);
        GUILayout.Label("EVE OCEAN: " + seaEntityStatus);
        GUILayout.Label("LAYTHE BLOOP: " + bloopEntityStatus);
        GUILayout.Label("RAKE: " + rakeEntityStatus);
        // The eye has no status string, so one is built from two flags; eyeEntityChasing is
        // ignored while eyeEntityActive is false.
        GUILayout.Label("JOOL EYE: " + (eyeEntityActive ? (eyeEntityChasing ? "CHASING" : "WATCHING") : "NONE"));
        // The credit buttons open an external page through Application.OpenURL in the system
        // browser.
        if (GUILayout.Button("Sea monster model credit: model_artist_one")) Application.OpenURL("https://sketchfab.com/model_artist_one");
        if (GUILayout.Button("Bloop model credit: model_artist_two")) Application.OpenURL("https://sketchfab.com/model_artist_two");
        GUILayout.Space(4);
        GUILayout.Label("Return to Space Center to evade.");
        GUILayout.EndScrollView();
        // DragWindow with no rect makes the whole window a drag handle. It is called last so the
        // buttons and toggles above get their mouse events first.
        GUI.DragWindow();
    }

    /// <summary>
    /// The entity is stored as an offset from its body, so adding the body's current position keeps
    /// the marker attached to the moving body. The offset to the vessel goes into vessel-local
    /// axes, and only local x and z are plotted, making a top-down view around the vessel.
    /// </summary>
    private void DrawGroundEntityRadar()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        // Nothing is drawn while there is no active vessel or no ground entity body, which is also
        // the only check for an active entity here.
        if (v == null || groundEntityBody == null) return;
        Vector3d target = groundEntityBody.position + groundEntityRelativePosition;
        Vector3 local = v.transform.InverseTransformDirection(target - v.GetWorldPos3D());
        // The RANGE label uses the full 3D distance, while the dot uses only the horizontal x/z
        // part, so height differences change the label but not the dot.
        double distance = (target - v.GetWorldPos3D()).magnitude;

        // A 190 px square, 18 px in from the bottom-right corner of the screen. Every radar in
        // this file uses this same rect.
        Rect r = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(r, "GROUND ENTITY DEBUG RADAR");
        Vector2 center = new Vector2(r.x + 95f, r.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        // Linear scale: 18000 m of horizontal offset maps to the 72 px edge radius and is clamped
        // there. For example, 9000 m plots 36 px from centre, and 30000 m sits at 72 px, just like
        // 18000 m.
        float distanceRadius = Mathf.Min(72f, new Vector2(local.x, local.z).magnitude * 72f / 18000f);
        // Below 0.01 the direction is zero, so the dot sits on the centre cross instead of
        // normalizing a near-zero vector.
        Vector2 direction = new Vector2(local.x, local.z).magnitude > 0.01f ? new Vector2(local.x, local.z).normalized : Vector2.zero;
        // Local z is negated because GUI y grows downward; an entity ahead along the vessel's +z
        // appears above the centre.
        Vector2 point = center + new Vector2(direction.x * distanceRadius, -direction.y * distanceRadius);
        // A new GUIStyle is built on every call, and OnGUI can run several times per frame.
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22; dotStyle.fontStyle = FontStyle.Bold; dotStyle.normal.textColor = Color.magenta; dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(point.x - 12f, point.y - 12f, 24f, 24f), "●", dotStyle);
        GUIStyle info = new GUIStyle(GUI.skin.label); info.fontSize = 11; info.normal.textColor = Color.white; info.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(r.x + 8f, r.y + 145f, 174f, 18f), "RANGE " + FormatDistance(distance), info);
        GUI.Label(new Rect(r.x + 8f, r.y + 163f, 174f, 18f), groundEntityChasing ? "STATE: CHASING" : "STATE: DORMANT", info);
    }
    /// <summary>
    /// Same layout and 18000 m scale as the ground radar, but it reads the bulk-entity fields and
    /// draws a red dot.
    /// </summary>
    private void DrawBulkEntityRadar()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null || bulkEntityBody == null) return;
        Vector3d target = bulkEntityBody.position + bulkEntityRelativePosition;
        Vector3 local = v.transform.InverseTransformDirection(target - v.GetWorldPos3D());
        double distance = (target - v.GetWorldPos3D()).magnitude;

        Rect r = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(r, "MOHO/EVE ENTITY DEBUG RADAR");
        Vector2 center = new Vector2(r.x + 95f, r.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        float distanceRadius = Mathf.Min(72f, new Vector2(local.x, local.z).magnitude * 72f / 18000f);
        Vector2 direction = new Vector2(local.x, local.z).magnitude > 0.01f ? new Vector2(local.x, local.z).normalized : Vector2.zero;
        Vector2 point = center + new Vector2(direction.x * distanceRadius, -direction.y * distanceRadius);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label); dotStyle.fontSize = 22; dotStyle.fontStyle = FontStyle.Bold; dotStyle.normal.textColor = Color.red; dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(point.x - 12f, point.y - 12f, 24f, 24f), "●", dotStyle);
        GUIStyle info = new GUIStyle(GUI.skin.label); info.fontSize = 11; info.normal.textColor = Color.white; info.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(r.x + 8f, r.y + 145f, 174f, 18f), "RANGE " + FormatDistance(distance), info);
        GUI.Label(new Rect(r.x + 8f, r.y + 163f, 174f, 18f), bulkEntityChasing ? "STATE: CHASING" : "STATE: DORMANT", info);
    }

    /// <summary>
    /// Same layout and 18000 m scale, reading the Laythe creature fields and drawing a yellow "*"
    /// instead of a dot.
    /// </summary>
    private void DrawLaytheCreatureRadar()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null || laytheCreatureBody == null) return;
        Vector3d target = laytheCreatureBody.position + laytheCreatureRelativePosition;
        Vector3 local = v.transform.InverseTransformDirection(target - v.GetWorldPos3D());
        double distance = (target - v.GetWorldPos3D()).magnitude;

        Rect r = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(r, "LAYTHE LAND CREATURE RADAR");
        Vector2 center = new Vector2(r.x + 95f, r.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        float distanceRadius = Mathf.Min(72f, new Vector2(local.x, local.z).magnitude * 72f / 18000f);
        Vector2 direction = new Vector2(local.x, local.z).magnitude > 0.01f ? new Vector2(local.x, local.z).normalized : Vector2.zero;
        Vector2 point = center + new Vector2(direction.x * distanceRadius, -direction.y * distanceRadius);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22; dotStyle.fontStyle = FontStyle.Bold; dotStyle.normal.textColor = Color.yellow; dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(point.x - 12f, point.y - 12f, 24f, 24f), "*", dotStyle);
        GUIStyle info = new GUIStyle(GUI.skin.label); info.fontSize = 11; info.normal.textColor = Color.white; info.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(r.x + 8f, r.y + 145f, 174f, 18f), "RANGE " + FormatDistance(distance), info);
        GUI.Label(new Rect(r.x + 8f, r.y + 163f, 174f, 18f), laytheCreatureChasing ? "STATE: CHASING" : "STATE: DORMANT", info);
    }

    private void DrawSeaEntityRadar()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null || seaEntityBody == null) return;
        Vector3d target = seaEntityBody.position + seaEntityRelativePosition;
        Vector3 local = v.transform.InverseTransformDirection(target - v.GetWorldPos3D());
        double distance = (target - v.GetWorldPos3D()).magnitude;

        Rect r = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(r, "EVE OCEAN ENTITY RADAR");
        Vector2 center = new Vector2(r.x + 95f, r.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        // The sea radar uses a much tighter 2200 m full-scale radius: 1100 m plots at 36 px, and
        // anything past 2200 m is pinned to the edge.
        float distanceRadius = Mathf.Min(72f, new Vector2(local.x, local.z).magnitude * 72f / 2200f);
        Vector2 direction = new Vector2(local.x, local.z).magnitude > 0.01f ? new Vector2(local.x, local.z).normalized : Vector2.zero;
        Vector2 point = center + new Vector2(direction.x * distanceRadius, -direction.y * distanceRadius);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22; dotStyle.fontStyle = FontStyle.Bold; dotStyle.normal.textColor = new Color(0.15f, 0.8f, 0.9f); dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(point.x - 12f, point.y - 12f, 24f, 24f), "●", dotStyle);
        GUIStyle info = new GUIStyle(GUI.skin.label); info.fontSize = 11; info.normal.textColor = Color.white; info.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(r.x + 8f, r.y + 145f, 174f, 18f), "RANGE " + FormatDistance(distance), info);
        GUI.Label(new Rect(r.x + 8f, r.y + 163f, 174f, 18f), seaEntityChasing ? "STATE: CHASING" : "STATE: DORMANT", info);
    }

    private void DrawBloopEntityRadar()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null || bloopEntityBody == null) return;
        Vector3d target = bloopEntityBody.position + bloopEntityRelativePosition;
        Vector3 local = v.transform.InverseTransformDirection(target - v.GetWorldPos3D());
        double distance = (target - v.GetWorldPos3D()).magnitude;

        Rect r = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(r, "LAYTHE BLOOP RADAR");
        Vector2 center = new Vector2(r.x + 95f, r.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        // Bloop full scale is 10000 m, so 5000 m plots halfway to the edge.
        float distanceRadius = Mathf.Min(72f, new Vector2(local.x, local.z).magnitude * 72f / 10000f);
        Vector2 direction = new Vector2(local.x, local.z).magnitude > 0.01f ? new Vector2(local.x, local.z).normalized : Vector2.zero;
        Vector2 point = center + new Vector2(direction.x * distanceRadius, -direction.y * distanceRadius);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22; dotStyle.fontStyle = FontStyle.Bold; dotStyle.normal.textColor = new Color(0.1f, 0.45f, 1f); dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(point.x - 12f, point.y - 12f, 24f, 24f), "●", dotStyle);
        GUIStyle info = new GUIStyle(GUI.skin.label); info.fontSize = 11; info.normal.textColor = Color.white; info.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(r.x + 8f, r.y + 145f, 174f, 18f), "RANGE " + FormatDistance(distance), info);
        GUI.Label(new Rect(r.x + 8f, r.y + 163f, 174f, 18f), bloopEntityChasing ? "STATE: CHASING" : "STATE: DORMANT", info);
    }

    private void DrawRakeEntityRadar()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null || rakeEntityBody == null) return;
        Vector3d target = rakeEntityBody.position + rakeEntityRelativePosition;
        Vector3 local = v.transform.InverseTransformDirection(target - v.GetWorldPos3D());
        double distance = (target - v.GetWorldPos3D()).magnitude;

        Rect r = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(r, "RAKE DEBUG RADAR");
        Vector2 center = new Vector2(r.x + 95f, r.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        float distanceRadius = Mathf.Min(72f, new Vector2(local.x, local.z).magnitude * 72f / 18000f);
        Vector2 direction = new Vector2(local.x, local.z).magnitude > 0.01f ? new Vector2(local.x, local.z).normalized : Vector2.zero;
        Vector2 point = center + new Vector2(direction.x * distanceRadius, -direction.y * distanceRadius);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22; dotStyle.fontStyle = FontStyle.Bold; dotStyle.normal.textColor = new Color(0.8f, 0.8f, 0.8f); dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(point.x - 12f, point.y - 12f, 24f, 24f), "●", dotStyle);
        GUIStyle info = new GUIStyle(GUI.skin.label); info.fontSize = 11; info.normal.textColor = Color.white; info.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(r.x + 8f, r.y + 145f, 174f, 18f), "RANGE " + FormatDistance(distance), info);
        // Unlike the other radars, the rake's non-chasing state reads WATCHING rather than
        // DORMANT.
        GUI.Label(new Rect(r.x + 8f, r.y + 163f, 174f, 18f), rakeEntityChasing ? "STATE: CHASING" : "STATE: WATCHING", info);
    }

    /// <summary>
    /// A 260 x 180 px panel anchored 18 px from the bottom-left. The timers are drawn first, so
    /// they still show when there is no vessel.
    /// </summary>
    private void DrawSpawnDebugPanel()
    {
        Rect r = new Rect(18f, Screen.height - 198f, 260f, 180f);
        GUI.Box(r, "ENTITY SPAWN DEBUG");
        Vessel v = FlightGlobals.ActiveVessel;

        // Time left on the shared check is the interval minus elapsed time, clamped at zero and
        // rounded up. With a 60 s interval and 57.3 s elapsed, 2.7 s shows as "3 s".
        float nextCheck = Mathf.Max(0f, randomCheckSeconds - encounterCheckTimer);
        GUI.Label(new Rect(r.x + 10f, r.y + 25f, 240f, 18f), "NEXT SHARED CHECK: " + Mathf.CeilToInt(nextCheck) + " s");
        // The cooldown timers are shown through CeilToInt without clamping. The label reads 0 for
        // values between -1 and 0 and goes negative below that.
        GUI.Label(new Rect(r.x + 10f, r.y + 43f, 240f, 18f), "BLACK BOX COOLDOWN: " + Mathf.CeilToInt(encounterCooldownTimer) + " s");
        GUI.Label(new Rect(r.x + 10f, r.y + 61f, 240f, 18f), "GROUND COOLDOWN: " + Mathf.CeilToInt(groundEncounterCooldownTimer) + " s");

        // The early return skips the body, biome and night rows, which would otherwise read fields
        // of the vessel and its main body.
        if (v == null || v.mainBody == null)
        {
            GUI.Label(new Rect(r.x + 10f, r.y + 87f, 240f, 18f), "NO ACTIVE VESSEL");
            return;
        }

        bool kerbin = string.Equals(v.mainBody.bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase);
        bool ground = !v.Splashed && v.heightFromTerrain < 10f;
        string biome = GetCurrentBiomeName(v);
        bool biomeOk = !IsBlockedGroundBiome(biome);
        bool night = IsNightAtVessel(v);
        GUI.Label(new Rect(r.x + 10f, r.y + 87f, 240f, 18f), "KERBIN: " + DebugState(kerbin) + "   GROUND: " + DebugState(ground));
        GUI.Label(new Rect(r.x + 10f, r.y + 105f, 240f, 18f), "BIOME (" + biome + "): " + DebugState(biomeOk));
        GUI.Label(new Rect(r.x + 10f, r.y + 123f, 240f, 18f), "NIGHT: " + DebugState(night));
        // Computed in the panel from the four conditions shown above, plus no black-box tracking
        // in progress, no active ground entity and an expired ground cooldown. Any one false
        // condition turns the line to BLOCKED.
        bool groundReady = kerbin && ground && biomeOk && night && !tracking && !groundEntityActive && groundEncounterCooldownTimer <= 0f;
        GUI.Label(new Rect(r.x + 10f, r.y + 149f, 240f, 18f), "GROUND SPAWN: " + (groundReady ? "ELIGIBLE" : "BLOCKED"));
    }

    private static string DebugState(bool state)
    {
        return state ? "OK" : "BLOCKED";
    }

    /// <summary>
    /// Returns early if a button already exists, so it is never added twice, or if the launcher
    /// instance is not ready yet.
    /// </summary>
    private void AddToolbarButton()
    {
        if (toolbarButton != null || ApplicationLauncher.Instance == null) return;

        // The icon is a 38x38 all-black texture made in code. Apply uploads the pixels set by
        // SetPixels; without it the texture would not show them.
        toolbarIcon = new Texture2D(38, 38, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[38 * 38];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.black;
        toolbarIcon.SetPixels(pixels);
        toolbarIcon.Apply();

        // The on-true and on-false callbacks only set toolbarVisible, the four hover, enable and
        // disable callbacks are null, and the button is registered for the flight scene only.
        toolbarButton = ApplicationLauncher.Instance.AddModApplication(
            () => { toolbarVisible = true; },
            () => { toolbarVisible = false; },
            null, null, null, null,
            ApplicationLauncher.AppScenes.FLIGHT,
            toolbarIcon);
    }

    /// <summary>
    /// Clearing the reference after removal lets a later AddToolbarButton call pass its guard and
    /// add the button again.
    /// </summary>
    private void RemoveToolbarButton()
    {
        if (toolbarButton == null) return;
        ApplicationLauncher.Instance.RemoveModApplication(toolbarButton);
        toolbarButton = null;
    }
    /// <summary>
    /// Evading runs exactly the same reset as any other end of an encounter.
    /// </summary>
    private void EvadeEncounter()
    {
        EndEncounter();
    }

    // Centralized so every funciton that ends X event work all the same.
    private void EndEncounter()
    {
        tracking = false;
        arrived = false;
        arrivalHandled = false;
        tufxGlitchStarted = false;
        glitchFramesRemaining = 0;
        entityPosition = Vector3d.zero;
        entityReferenceBody = null;
        entityBodyRelativePosition = Vector3d.zero;
        lastTrackingVesselPosition = Vector3d.zero;
        hasLastTrackingVesselPosition = false;
        orbitalTetherOffset = Vector3d.zero;
        orbitalTetherActive = false;
        // The spawn distance goes back to SpawnDistanceMetres, so a changed distance does not
        // carry into the next encounter.
        currentSpawnDistanceMetres = SpawnDistanceMetres;
        closestEncounterDistance = 0.0;
        survivalTimerStarted = false;
        survivalTimer = 0f;
        // -1 makes the stored second differ from any countdown second read after the reset.
        lastCountdownSecond = -1;
        blackboxScienceAwarded = false;
        // RestoreWindowPosition and UpdateSound run after the flags are cleared, so they see the
        // reset state.
        RestoreWindowPosition();
        // Max never shortens a running cooldown. With 300 s remaining and a 120 s random cooldown
        // it stays 300; with 10 s remaining it becomes 120.
        encounterCooldownTimer = Mathf.Max(encounterCooldownTimer, randomCooldownSeconds);
        UpdateSound();
    }

    /// <summary>
    /// Runs when a game state loads. EndEncounter and the seven despawn calls clear live entities
    /// so none carry over from the previous state.
    /// </summary>
    private void OnGameStateLoaded(ConfigNode gameState)
    {
        EndEncounter();
        DespawnGroundEntity();
        DespawnBulkEntity();
        DespawnLaytheCreature();
        DespawnSeaEntity();
        DespawnBloopEntity();
        DespawnRakeEntity();
        DespawnEyeEntity();
        // The eye's last observed body is not part of DespawnEyeEntity's reset shown here, so it
        // is cleared separately, together with the message and shake timers.
        eyeLastObservedBody = null;
        safeMessageTimer = 0f;
        countdownTextShakeTimer = 0f;
        trackerVisible = false;
    }

    /// <summary>
    /// Science-received handler. Only the subject id is checked; the science amount, vessel and
    /// transmitted flag are unused.
    /// </summary>
    private void OnScienceReceived(float science, ScienceSubject subject, ProtoVessel vessel, bool transmitted)
    {
        // A null subject or an empty id returns here, before the prefix checks would dereference
        // it.
        if (subject == null || string.IsNullOrEmpty(subject.id)) return;

        // Subject ids are matched by experiment prefix before "@", ignoring case; ids with any
        // other prefix award nothing.
        bool isEvaReport = subject.id.StartsWith("evaReport@", StringComparison.OrdinalIgnoreCase);
        bool isSeismic = subject.id.StartsWith("seismicScan@", StringComparison.OrdinalIgnoreCase);

        if (isEvaReport)
        {
            // The else-if chain sets a priority: a chasing ground entity, then a nearby tourist
            // mimic, the bulk entity, the sea entity, and finally black-box tracking. Only the
            // first matching case awards. Each case passes its own flag by ref to
            // AwardEncounterScience, followed by its message and amount.
            if (groundEntityActive && groundEntityChasing) AwardEncounterScience(ref groundScienceAwarded, "EVA REPORT\nGET OUT OF THERE NOW!", 8f);
            else if (IsTouristMimicNearby()) AwardEncounterScience(ref touristScienceAwarded, "EVA REPORT\nThe Tourist waves at you. Its visor is completely empty.", 4f);
            else if (bulkEntityActive) AwardEncounterScience(ref bulkEvaScienceAwarded, bulkEntityChasing ? "EVA REPORT\nRUN!" : "EVA REPORT\nThere's something nearby.", 8f);
            else if (seaEntityActive) AwardEncounterScience(ref seaScienceAwarded, "EVA REPORT\nNothing seems out of the ordinary...", 6f);
            else if (tracking) AwardEncounterScience(ref blackboxScienceAwarded, "EVA REPORT\nTo mission control, I see something. It's like a... black box?\n\nMission Control: I'm looking at your suit's camera. I don't see anything. You might just be going crazy.", 8f);
        }
        else if (isSeismic && bulkEntityActive)
        {
            // Seismic scans only count while the bulk entity is active. The message depends on
            // whether it is chasing, and the award is 10 versus 8 for its EVA report.
            AwardEncounterScience(ref bulkSeismometerScienceAwarded, bulkEntityChasing ? "SEISMOMETER REPORT\nYou should really be running instead of doing science scans." : "SEISMOMETER REPORT\nThe seismometer detects rhythmic pulses of seismic activity, definitely not natural.", 10f);
        }
    }
}
