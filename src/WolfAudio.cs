/*
 * Creates four child 3D AudioSources in Awake: sfx and howl for one-shots, plus looping ambient
 * and stress sources. Ambient and Stress only record keys and target levels. Update moves the loop
 * volumes toward those targets every frame and starts or stops the loops. Every volume is scaled
 * by the plugin's Volume setting, clamped to the range 0 to 1.
 */
using UnityEngine;

namespace BurrowWolf
{
    /// <summary>
    /// Audio 3D del lobo: efectos cortos, sonido ambiental,
    /// gruñidos de estres cuando esta expuesto, y el aullido.
    /// </summary>
    public class WolfAudio : MonoBehaviour
    {
        private AudioSource sfx, ambient, stressSrc, howl;
        private float ambientTarget, stressLevel;
        /// <summary>
        /// Starts true, so the stress growl is audible until Stress reports otherwise.
        /// </summary>
        private bool stressExposed = true;
        /// <summary>
        /// The last requested key; calling again with the same key does not restart the loop.
        /// </summary>
        private string ambientKey;

        private AudioSource NewSource(float min, float max, bool loop)
        {
            var go = new GameObject("WolfAudio");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 0.4f;
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = loop;
            s.spatialBlend = 1f;
            s.dopplerLevel = 0f;
            s.spatialize = false;
            s.spatializePostEffects = false;
            // With linear rolloff, volume is full up to minDistance and silent at maxDistance.
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = min;
            s.maxDistance = max;
            return s;
        }

        private void Awake()
        {
            sfx = NewSource(2f, 35f, false);          // pasos, movimientos, llamadas
            ambient = NewSource(1f, 9f, true);        // sonido ambiental
            stressSrc = NewSource(1.5f, 18f, true);   // gruñido mientras esta expuesto
            howl = NewSource(25f, 260f, false);       // aullido
            howl.spread = 60f;
        }

        private static float Vol => Mathf.Clamp01(Plugin.Volume.Value);

        internal void OneShot(string key, float volume = 1f, float maxDist = 35f)
        {
            var c = Plugin.Sound(key);
            if (c == null) return;
            // All calls share the sfx source, so the new distance and pitch also apply to
            // one-shots already playing on it.
            sfx.maxDistance = maxDist;
            sfx.pitch = Random.Range(0.94f, 1.06f);
            sfx.PlayOneShot(c, volume * Vol);
        }

        internal void Ambient(string key, float volume = 0.6f, float maxDist = 9f)
        {
            if (key != ambientKey)
            {
                ambientKey = key;
                var c = key != null ? Plugin.Sound(key) : null;
                if (c != null)
                {
                    ambient.clip = c;
                    // Starts at a random point in the first 90% of the clip and fades in from
                    // silence through Update.
                    ambient.time = Random.Range(0, c.length * 0.9f);
                    ambient.volume = 0f;
                    ambient.Play();
                }
                else ambientTarget = 0f;
            }
            // An unknown key leaves the target unchanged; a known key refreshes the volume and
            // distance even when the key is the same as before.
            if (key != null && Plugin.Sounds.ContainsKey(key)) { ambientTarget = volume; ambient.maxDistance = maxDist; }
        }

        internal void Stress(float s01, bool exposed)
        {
            stressLevel = s01;
            stressExposed = exposed;
        }

        internal void Howl()
        {
            var c = Plugin.Sound("aullido");
            if (c == null) return;
            howl.pitch = Random.Range(0.95f, 1.03f);
            howl.PlayOneShot(c, Vol);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Fades at 1.5 per second; for example, going from 0 to a target of 0.6 takes 0.4 s.
            ambient.volume = Mathf.MoveTowards(ambient.volume, ambientTarget * Vol, dt * 1.5f);
            if (ambient.isPlaying && ambient.volume <= 0.001f && ambientTarget <= 0) ambient.Stop();

            // gruñido proporcional al estres
            float want = Mathf.Clamp01((stressLevel - 0.3f) / 0.7f);
            if (want > 0.01f && !stressSrc.isPlaying)
            {
                var c = Plugin.Sound("estres");
                if (c != null) { stressSrc.clip = c; stressSrc.Play(); }
            }
            // While hidden the target is 0, and the volume falls at 3 per second but rises at only
            // 0.8 per second.
            float target = (stressExposed ? want * 0.9f : 0f) * Vol;
            stressSrc.volume = Mathf.MoveTowards(stressSrc.volume, target, dt * (stressExposed ? 0.8f : 3f));
            // Pitch rises from 0.95 to 1.07 as want goes from 0 to 1.
            stressSrc.pitch = 0.95f + 0.12f * want;
            // The loop stops only once it is silent and want is near zero; while stressed but
            // hidden, it keeps playing at zero volume.
            if (stressSrc.isPlaying && stressSrc.volume <= 0.001f && want <= 0.01f) stressSrc.Stop();
        }

        /// <summary>
        /// Only zeroes targets and forgets the ambient key, so the next Ambient call restarts its
        /// loop; Update fades and stops the loops, while sfx and howl one-shots play on.
        /// </summary>
        internal void StopAll()
        {
            ambientTarget = 0f;
            ambientKey = null;
            stressLevel = 0f;
        }
    }
}
