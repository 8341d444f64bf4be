/*
 * Wraps XNA audio: each sound effect id gets a loaded buffer plus up to fifty playable instances
 * so the effect can overlap itself, while songs go one at a time through the shared MediaPlayer.
 * Loading, playing, stopping and freeing all index the same arrays by id. Music starts silent and
 * rises toward a target volume only as UpdateVolumeMusic is called repeatedly.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace AmazingPrincessSarah
{
    class MSound
    {
        public const int MAX_SOUNDS_FX = 90;
        public const int MAX_INSTANCES_PER_SOUND_FX = 50;
        const int MAX_MUSICS = 10;

        MainPRG main_prg;

        /// <summary>
        /// Slots beyond the count passed to LoadSoundFX stay null, and the playing and freeing
        /// loops skip null slots.
        /// </summary>
        SoundEffect[] buffer = new SoundEffect[MAX_SOUNDS_FX];
        SoundEffectInstance[,] player = new SoundEffectInstance[MAX_SOUNDS_FX, MAX_INSTANCES_PER_SOUND_FX];

        Song[] musics = new Song[MAX_MUSICS];

        public bool isPlayMusicAllowed;
        public bool isPlaySoundFXAllowed;

        /// <summary>
        /// Volume that UpdateVolumeMusic moves MediaPlayer.Volume toward; SetVolumeMusicTarget
        /// changes it without touching the current volume.
        /// </summary>
        float volume_music_target;

        // constructor
        public MSound(MainPRG _main_prg)
        {
            // reference to the main class
            main_prg = _main_prg;

            // by default
            volume_music_target = 1.0f;
            isPlayMusicAllowed = true;
            isPlaySoundFXAllowed = true;
        }

        public void LoadSoundFX(int id, string filename, int num_instances)
        {
            // An effect freed by FreeSoundFX stays disposed in the content manager's cache until
            // it is unloaded there, so the file is read again.
            if (main_prg.Content.Load<SoundEffect>(filename).IsDisposed) main_prg.Content.UnloadAsset(filename);
            buffer[id] = main_prg.Content.Load<SoundEffect>(filename);

            for (int i = 0; i < MAX_INSTANCES_PER_SOUND_FX; i++)
            {
                // Only the first num_instances slots get an instance; a value above fifty is
                // capped by the loop.
                player[id, i] = (i<num_instances) ? buffer[id].CreateInstance() : null;
            }
        }

        public void LoadMusic(int id, string filename)
        {
            // Likewise for a song freed by FreeMusic.
            if (main_prg.Content.Load<Song>(filename).IsDisposed) main_prg.Content.UnloadAsset(filename);
            musics[id] = main_prg.Content.Load<Song>(filename);
        }

        public void StopSoundFX(int id, int n_instance)
        {
            SoundEffectInstance sound = player[id, n_instance];

            if (sound != null && sound.IsDisposed == false && sound.State != SoundState.Stopped)
            {
                player[id, n_instance].Stop();
            }
        }

        public void StopSoundFX(int id)
        {
            for (int i = 0; i < MAX_INSTANCES_PER_SOUND_FX; i++)
            {
                StopSoundFX(id, i);
            }
        }

        /// <summary>
        /// Exceptions from MediaPlayer are swallowed here and in PauseMusic, ResumeMusic and
        /// PlayMusic, so a failed call is ignored.
        /// </summary>
        public void StopMusic()
        {
            try
            {
                MediaPlayer.Stop();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pause and resume do nothing while music is disabled, whereas StopMusic always runs.
        /// </summary>
        public void PauseMusic()
        {
            if (!isPlayMusicAllowed)
                return;

            try
            {
                MediaPlayer.Pause();
            }
            catch (Exception)
            {
            }
        }

        public void ResumeMusic()
        {
            if (!isPlayMusicAllowed)
                return;

            try
            {
                MediaPlayer.Resume();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops every instance first, then disposes instances and buffer and nulls their slots, so
        /// later plays on this id find nothing; LoadSoundFX can fill the id again.
        /// </summary>
        public void FreeSoundFX(int id)
        {
            StopSoundFX(id);

            for (int i = 0; i < MAX_INSTANCES_PER_SOUND_FX; i++)
            {
                if (player[id, i] != null)
                {
                    player[id, i].Dispose();
                    player[id, i] = null;
                }
            }

            if (buffer[id] != null)
            {
                buffer[id].Dispose();
                buffer[id] = null;
            }
        }

        public void FreeMusic(int id)
        {
            // The player is stopped before the song is disposed, whatever song is currently
            // playing.
            MediaPlayer.Stop();

            if (musics[id] != null)
            {
                musics[id].Dispose();
                musics[id] = null;
            }
        }

        public void PlaySoundFX(int id, bool isLooping = false)
        {
            if (!isPlaySoundFXAllowed)
            {
                return;
            }

            // if possible, find a free instance
            int i = 0;
            // Scans slots in order until one is idle or null. Example with three instances loaded:
            // an idle slot 1 is used; if all three play, the scan stops at null slot 3 and the
            // null check below returns without playing. Slot 0 is restarted only when all fifty
            // slots exist and are busy.
            for (; i < MAX_INSTANCES_PER_SOUND_FX && player[id, i]!=null; i++)
            {
                if (!isSoundPlaying(id, i)) break;
            }

            // if not found a free instance, use the first one
            if (i==MAX_INSTANCES_PER_SOUND_FX)
            {
                i = 0;
                StopSoundFX(id, i);
            }

            // safe check: if the instance doesn't exist,
            // quit!
            if (player[id, i] == null) return;

            // update the loop state, if needed
            if (player[id, i].IsLooped != isLooping)
                player[id, i].IsLooped = isLooping;

            // play the sound
            player[id, i].Play();
        }

        public void PlayMusic(int id, bool isLooping)
        {
            if (!isPlayMusicAllowed)
            {
                return;
            }

            try
            {
                MediaPlayer.Play(musics[id]);
                MediaPlayer.IsRepeating = isLooping;

                // Starting at zero lets UpdateVolumeMusic fade the song in toward
                // volume_music_target.
                MediaPlayer.Volume = 0;
            }
            catch (Exception)
            {
            }
        }

        public bool isSoundPlaying(int id, int instance)
        {
            if (player[id, instance] == null) return false;
            // Paused or stopped instances count as not playing, so PlaySoundFX may reuse them.
            return (player[id, instance].State == SoundState.Playing);
        }

        public void SetVolumeFX(int id, float volume)
        {
            for (int i = 0; i < MAX_INSTANCES_PER_SOUND_FX; i++)
            {
                if (player[id, i] != null)
                    player[id, i].Volume = volume;
            }
        }

        /// <summary>
        /// Sets the volume at once and also makes it the target, so a pending fade ends here.
        /// </summary>
        public void SetVolumeMusic(float volume)
        {
            MediaPlayer.Volume = volume;
            volume_music_target = volume;
        }

        public void SetVolumeMusicTarget(float volume)
        {
            volume_music_target = volume;
        }

        /// <summary>
        /// Moves the volume by at most 0.01 per call and never past the target; fading from 0 to 1
        /// after PlayMusic takes 100 calls.
        /// </summary>
        public void UpdateVolumeMusic()
        {
            float current = MediaPlayer.Volume;
            if (current < volume_music_target)
            {
                MediaPlayer.Volume = Math.Min(current + 0.01f, volume_music_target);
            }
            if (current > volume_music_target)
            {
                MediaPlayer.Volume = Math.Max(current - 0.01f, volume_music_target);
            }
        }
    }
}
