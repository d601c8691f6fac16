/*
 * Loads the mod's textures and MP3 clips from its Visuals and Sounds folders under the game's
 * GameData directory, and restores music volumes after a delay. Each loader builds a path and
 * stops quietly if the file or its target AudioSource is missing. Otherwise it waits on a WWW
 * request and, if there is no error, stores the result in a field of this partial class. Several
 * loaders then call a refresh method, so a clip that arrives after its state is already active is
 * applied at once. The Loaded flags record whether a clip actually exists, for other code to test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    private enum GroundVariant { Pilot, Scientist, Engineer, Tourist }
    private struct WindowRect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// The blink flag picks which field receives the image; on a missing file, an error or a null
    /// texture, both fields keep their earlier values.
    /// </summary>
    IEnumerator LoadEyeTextureCoroutine(string filename, bool blink)
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Visuals", filename);

        if (File.Exists(path))
        {
            WWW www = new WWW(new Uri(path).AbsoluteUri);
            // Yielding the WWW object suspends the coroutine until the request finishes; Unity
            // resumes it on a later frame.
            yield return www;

            if (string.IsNullOrEmpty(www.error) && www.texture != null)
            {
                Texture2D tex = www.texture;
                // The texture is altered before it is stored, so the eye fields never hold the
                // unprocessed image.
                MakeNearWhiteTransparent(tex);

                if (blink)
                    eyeBlinkTexture = tex;
                else
                    eyeTexture = tex;
            }
        }
    }

    /// <summary>
    /// Unlike the eye loader, no transparency pass or null-texture check is done; an error leaves
    /// visualTexture unchanged.
    /// </summary>
    IEnumerator LoadVisualTextureCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Visuals", "black-box.png");

        if (File.Exists(path))
        {
            WWW www = new WWW(new Uri(path).AbsoluteUri);
            yield return www;

            if (string.IsNullOrEmpty(www.error))
                visualTexture = www.texture;
        }
    }

    IEnumerator LoadInterplanetaryVisualTextureCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Visuals", "red-box.png");

        if (File.Exists(path))
        {
            WWW www = new WWW(new Uri(path).AbsoluteUri);
            yield return www;

            if (string.IsNullOrEmpty(www.error))
                interplanetaryVisualTexture = www.texture;
        }
    }

    /// <summary>
    /// The two flags route the clip into one of four fields, for example isDistantTrack true and
    /// interplanetaryTrack false stores it in normalDistantClip and refreshes the distant track.
    /// </summary>
    IEnumerator LoadSoundCoroutine(bool isDistantTrack, bool interplanetaryTrack, string filename)
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", filename);

        if (File.Exists(path))
        {
            WWW www = new WWW(new Uri(path).AbsoluteUri);
            yield return www;

            // The source is chosen after the yield, so it reflects the field as it stands once
            // loading ends; if that source is null the clip is discarded.
            AudioSource source = isDistantTrack ? distantAudio : nearbyAudio;

            if (string.IsNullOrEmpty(www.error) && source != null)
            {
                // The arguments ask for a 3D clip that is fully decoded rather than streamed.
                AudioClip clip = www.GetAudioClip(true, false, AudioType.MPEG);

                if (isDistantTrack)
                {
                    if (interplanetaryTrack)
                        interplanetaryDistantClip = clip;
                    else
                        normalDistantClip = clip;

                    ApplyDistantSoundForEncounter();
                }
                else
                {
                    if (interplanetaryTrack)
                        interplanetaryNearbyClip = clip;
                    else
                        normalNearbyClip = clip;

                    ApplyNearbySoundForEncounter();
                }

                // Runs after the matching Apply call, so the sound update sees the newly assigned
                // clip.
                UpdateSound();
            }
        }
    }

    IEnumerator LoadEyeWarningSoundCoroutine(bool isChaseSound, string filename)
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", filename);

        // The source is captured before the request starts; the second null test after the yield
        // still matters because Unity's overloaded equality treats a destroyed object as null.
        AudioSource source = isChaseSound ? eyeChaseAudio : eyeWarningAudio;

        if (File.Exists(path) && source != null)
        {
            WWW www = new WWW(new Uri(path).AbsoluteUri);
            yield return www;

            if (string.IsNullOrEmpty(www.error) && source != null)
            {
                source.clip = www.GetAudioClip(true, false, AudioType.MPEG);

                // The flag is true only when a clip was actually produced, not merely when the
                // request succeeded.
                if (isChaseSound)
                    eyeChaseSoundLoaded = source.clip != null;
                else
                    eyeWarningSoundLoaded = source.clip != null;
            }
        }
    }

    IEnumerator LoadRandomHorrorSoundCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "williams-horror-made-with-Voicemod.mp3");

        if (File.Exists(path) && randomHorrorAudio != null)
        {
            WWW www = new WWW("file:///" + path.Replace("\\", "/"));
            yield return www;

            if (string.IsNullOrEmpty(www.error))
            {
                // False for the first argument yields a 2D clip, unlike the 3D clips made for the
                // tracked sounds.
                randomHorrorAudio.clip = www.GetAudioClip(false, false, AudioType.MPEG);
                randomHorrorLoaded = randomHorrorAudio.clip != null;
            }
        }
    }

    IEnumerator LoadKerbinAmbientSoundCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "sounduser1-scream-horror-sfx-490916.mp3");

        if (File.Exists(path) && kerbinAmbientAudio != null)
        {
            WWW www = new WWW("file:///" + path.Replace("\\", "/"));
            yield return www;

            if (string.IsNullOrEmpty(www.error))
            {
                kerbinAmbientAudio.clip = www.GetAudioClip(false, false, AudioType.MPEG);
                kerbinAmbientLoaded = kerbinAmbientAudio.clip != null;
            }
        }
    }

    IEnumerator LoadLaytheAmbientSoundCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "sounduser2-horror-sound-lurking-horror-monster-189948.mp3");

        if (File.Exists(path) && laytheAmbientAudio != null)
        {
            WWW www = new WWW("file:///" + path.Replace("\\", "/"));
            yield return www;

            if (string.IsNullOrEmpty(www.error))
            {
                laytheAmbientAudio.clip = www.GetAudioClip(false, false, AudioType.MPEG);
                laytheAmbientLoaded = laytheAmbientAudio.clip != null;
            }
        }
    }

    IEnumerator LoadEveAmbientSoundCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "sounduser3-cemetery-wind-467488.mp3");

        if (File.Exists(path) && eveAmbientAudio != null)
        {
            WWW www = new WWW("file:///" + path.Replace("\\", "/"));
            yield return www;

            if (string.IsNullOrEmpty(www.error))
            {
                eveAmbientAudio.clip = www.GetAudioClip(false, false, AudioType.MPEG);
                eveAmbientLoaded = eveAmbientAudio.clip != null;
            }
        }
    }

    IEnumerator LoadSeaGrowlCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "freesound_community-underwater-creature-growl-100438.mp3");

        if (File.Exists(path) && seaGrowlAudio != null)
        {
            // The audio field is tested again after the yield because the source may have been
            // destroyed while loading.
            WWW www = new WWW(new Uri(path).AbsoluteUri);
            yield return www;

            if (string.IsNullOrEmpty(www.error) && seaGrowlAudio != null)
            {
                seaGrowlAudio.clip = www.GetAudioClip(false, false, AudioType.MPEG);
                seaGrowlLoaded = seaGrowlAudio.clip != null;
                // Lets the growl start at once if its conditions already hold when the clip
                // arrives.
                UpdateSeaGrowl();
            }
        }
    }

    IEnumerator LoadRakeChaseSoundCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "entity-chase-sound-1-(loud-ver)-made-with-Voicemod.mp3");

        if (File.Exists(path) && rakeChaseAudio != null)
        {
            WWW www = new WWW(new Uri(path).AbsoluteUri);
            yield return www;

            if (string.IsNullOrEmpty(www.error) && rakeChaseAudio != null)
            {
                rakeChaseAudio.clip = www.GetAudioClip(false, false, AudioType.MPEG);
                rakeChaseSoundLoaded = rakeChaseAudio.clip != null;
                UpdateRakeChaseSound();
            }
        }
    }

    IEnumerator LoadBulkFootstepsCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "big-heavy-robot-footsteps-sound-effect-made-with-Voicemod.mp3");

        if (File.Exists(path) && bulkFootstepsAudio != null)
        {
            WWW www = new WWW(new Uri(path).AbsoluteUri);
            yield return www;

            if (string.IsNullOrEmpty(www.error) && bulkFootstepsAudio != null)
            {
                bulkFootstepsAudio.clip = www.GetAudioClip(false, false, AudioType.MPEG);
                bulkFootstepsLoaded = bulkFootstepsAudio.clip != null;
                // The argument is true only while the bulk entity is chasing and is neither
                // standing down nor retreating.
                UpdateBulkFootsteps(bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating);
            }
        }
    }

    IEnumerator LoadBloopBurrowSoundCoroutine()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "earth-leviathan-burrow-1-made-with-Voicemod.mp3");

        if (File.Exists(path) && bloopBurrowAudio != null)
        {
            WWW www = new WWW(new Uri(path).AbsoluteUri);
            yield return www;

            if (string.IsNullOrEmpty(www.error) && bloopBurrowAudio != null)
            {
                bloopBurrowAudio.clip = www.GetAudioClip(false, false, AudioType.MPEG);
                bloopBurrowLoaded = bloopBurrowAudio.clip != null;
            }
        }
    }

    /// <summary>
    /// Real time is used, so pausing or scaling game time does not stretch the wait; with seconds
    /// at 2.5 the volumes return after 2.6 seconds.
    /// </summary>
    IEnumerator RestoreMutedMusicAfterKentSound(float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds + 0.1f);

        foreach (KeyValuePair<AudioSource, float> item in mutedMusicSources)
        {
            // Sources destroyed during the wait compare equal to null and are skipped.
            if (item.Key != null)
                item.Key.volume = item.Value;
        }

        // Clearing the dictionary drops the saved volumes, so a later mute pass starts from an
        // empty set.
        mutedMusicSources.Clear();
    }
}
