/*
 * Plays named sound effects so that each name has at most one instance sounding at a time. Load
 * must run first to fill the effect table. Play starts an instance only when none is tracked for
 * that name, and Update, called each frame, drops stopped instances so the name can play again.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace PaperAeroplane
{
    static class SoundWrapper
    {
        // Sound effects
        static Dictionary<string, SoundEffect> soundEffects = new Dictionary<string, SoundEffect>();

        // Playable instances
        static Dictionary<string, SoundEffectInstance> soundEffectInstances = new Dictionary<string, SoundEffectInstance>();

        public static void Load(ContentManager Content)
        {
            soundEffects.Add("crash", Content.Load<SoundEffect>("crash"));
            soundEffects.Add("danger", Content.Load<SoundEffect>("danger"));
            soundEffects.Add("hiscore", Content.Load<SoundEffect>("hiscore"));
        }

        public static void Update()
        {
            // Removing from the instance table while enumerating the effect table's keys is
            // allowed because they are separate dictionaries.
            foreach (string s in soundEffects.Keys)
                if (soundEffectInstances.ContainsKey(s))
                    if (soundEffectInstances[s].State == SoundState.Stopped)
                        soundEffectInstances.Remove(s);
        }

        public static void Play(string name)
        {
            try
            {
                if (soundEffects.ContainsKey(name) && !soundEffectInstances.ContainsKey(name))
                {
                    soundEffectInstances.Add(name, soundEffects[name].CreateInstance());
                    soundEffectInstances[name].Play();
                    soundEffectInstances[name].IsLooped = false;
                }
            }
            catch { }
        }
    }
}
