// The wolf's presentation: visual, audio, dirt bursts, debug lines and the scan node.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using S = BurrowWolf.WolfEnemy.WolfState;

namespace BurrowWolf.Tests
{
    public class PresentationTests
    {
        // A wolf spawned by the host, then this process turned client so the wolf holds the states given.
        static WolfEnemy Wolf(params string[] settings)
        {
            // NewMoon takes "Section.Key=value" strings, so each test can set config before
            // anything spawns.
            World.NewMoon(settings);
            var w = World.Spawn(new Vector3(40f, 0f, 20f));
            // The host does the spawn before this process becomes client 1, so later OnState calls
            // are what drive the wolf's presentation.
            new GameObject().AddComponent<NetworkManager>().StartClient(1);
            return w;
        }

        /// <summary>
        /// Pushes a state through OnState, passing -1 and 0 for the other arguments and keeping the
        /// current position, then runs `run` seconds (3 by default) so the blends can settle.
        /// </summary>
        static void To(WolfEnemy w, S s, float run = 3f)
        {
            w.OnState((int)s, -1, w.transform.position, 0f);
            World.Run(run);
        }

        /// <summary>
        /// Reads only private instance fields. A wrong or public name makes GetField return null,
        /// and the test fails with a NullReferenceException.
        /// </summary>
        static T F<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        static string Clip(WolfVisual v) => F<WolfAssets.Clip>(v, "clip").Name;

        /// <summary>
        /// Blend shapes are looked up by name on the rig's SkinnedMeshRenderer, so a renamed shape
        /// makes the index -1.
        /// </summary>
        static float Shape(WolfVisual v, string name)
        {
            var skin = v.Rig.GetComponent<SkinnedMeshRenderer>();
            return skin.GetBlendShapeWeight(skin.sharedMesh.GetBlendShapeIndex(name));
        }

        /// <summary>
        /// FindObjectsOfType returns only active objects, so an inactive burst or debug line counts
        /// as gone.
        /// </summary>
        static List<Transform> Named(string name) =>
            Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToList();

        [Fact]
        public void VisualFollowsTheWolfsState()
        {
            var w = Wolf();
            var v = w.Visual;
            // Rig offsets are checked against Size clamped to at least 0.2. For example, a Size of
            // 0.1 is checked as 0.2.
            float scale = Mathf.Max(0.2f, Plugin.Size.Value);
            World.Run(3f);
            Assert.Equal(0.68f, v.Bury, 3);
            Assert.Equal("idle", Clip(v));
            // The rig sinks by the bury depth times the scale, so at rest it sits 0.68 × scale
            // below the root.
            Assert.Equal(-0.68f * scale, v.Rig.localPosition.y, 3);
            Assert.Equal(100f, Shape(v, "bristle"), 0);
            Assert.Equal(20f, Shape(v, "motion"), 0);
            // Stress is given on a 0–100 scale and ends up as the "stress" blend weight once the 3
            // seconds have run.
            w.OnStress(80f);
            World.Run(3f);
            Assert.Equal(80f, Shape(v, "stress"), 0);

            To(w, S.Underground);
            // Underground deepens bury to 1.9, pitches the rig 18° and moves it 0.5 × scale
            // forward.
            Assert.Equal(1.9f, v.Bury, 3);
            Assert.Equal("burrow", Clip(v));
            Assert.Equal(-1.9f * scale, v.Rig.localPosition.y, 3);
            Assert.Equal(18f, v.Rig.localEulerAngles.x, 1);
            Assert.Equal(0.5f * scale, v.Rig.localPosition.z, 3);
            Assert.Equal(30f, Shape(v, "bristle"), 0);
            Assert.Equal(60f, Shape(v, "motion"), 0);

            To(w, S.Leap);
            // The leap clears the bury and zeroes bristle, hidetail and stress, including the
            // stress set earlier.
            Assert.Equal(0f, v.Bury, 3);
            Assert.Equal("jump", Clip(v));
            Assert.Equal(0f, Shape(v, "bristle"), 0);
            Assert.Equal(0f, Shape(v, "hidetail"), 0);
            Assert.Equal(0f, Shape(v, "stress"), 0);

            w.KillEnemy();
            World.Run(1f);
            Assert.Equal("die", Clip(v));
            // Bone finds a child by name: RigHead hangs directly under the rig, and an unknown
            // name gives null.
            Assert.Equal(v.Rig, v.Bone("RigHead").parent);
            Assert.Null(v.Bone("nope"));
        }

        [Fact]
        public void PlayKeepsRestartsOrIgnoresAndPlayThenChains()
        {
            var v = Wolf().Visual;
            World.Run(0.5f);
            // The current clip time is sampled so the next step can show that replaying the same
            // clip without restart leaves the time running.
            float t = F<float>(v, "clipTime");
            v.Play("idle", 0.2f, 1f, false);
            World.Run(0.1f);
            Assert.Equal("idle", Clip(v));
            Assert.True(F<float>(v, "clipTime") > t);
            // With restart true, the same clip snaps back to time 0 at once, without waiting for a
            // frame.
            v.Play("idle", 0.2f, 1f, true);
            Assert.Equal(0f, F<float>(v, "clipTime"));
            // An unknown clip name is ignored, even with restart, so idle keeps playing.
            v.Play("nope", 0.2f, 1f, true);
            World.Run(0.1f);
            Assert.Equal("idle", Clip(v));

            v.PlayThen("emerge", 0.05f, 1f, "peek", 0.1f, 1f);
            World.Run(0.02f);
            Assert.Equal("emerge", Clip(v));
            // The wait is bounded by the emerge clip's length plus half a second, so the chain
            // must switch to "peek" when emerge ends.
            Assert.True(World.RunUntil(() => Clip(v) == "peek", WolfAssets.Clips["emerge"].Length + 0.5f));
            // An unknown first clip plays the second at once.
            v.PlayThen("nope", 0.05f, 1f, "bite", 0.1f, 1f);
            Assert.Equal("bite", Clip(v));
        }

        [Fact]
        public void AudioPlaysOneShotsLoopsGrowlAndHowl()
        {
            var w = Wolf();
            var a = w.Audio;
            // The four sources are the one-shot, ambient loop, stress growl and howl channels,
            // read from private fields.
            AudioSource sfx = F<AudioSource>(a, "sfx"), amb = F<AudioSource>(a, "ambient"),
                growl = F<AudioSource>(a, "stressSrc"), howl = F<AudioSource>(a, "howl");
            World.Run(1f);
            Assert.True(amb.isPlaying);
            Assert.Equal("respiracion", amb.clip.name);
            // At rest the ambient loop is "respiracion" at volume 0.5.
            Assert.Equal(0.5f, amb.volume, 3);

            To(w, S.Underground, 0.5f);
            Assert.Equal("raspado", sfx.OneShots.Last().clip.name);
            Assert.Equal("subterraneo", amb.clip.name);
            To(w, S.Burrowed, 0.5f);
            // Burrowed plays "raspado" again, giving two of them counting the one from
            // Underground.
            Assert.Equal(2, sfx.OneShots.Count(s => s.clip.name == "raspado"));
            To(w, S.Leap, 0.5f);
            Assert.Equal("salto", sfx.OneShots.Last().clip.name);

            a.Stress(0.9f, true);
            World.Run(1.5f);
            Assert.True(growl.isPlaying);
            Assert.Equal("estres", growl.clip.name);
            // A stress of 0.9 gives a growl volume of 0.9 × 0.6 / 0.7 ≈ 0.771, checked to two
            // decimals after 1.5 s of fading.
            Assert.Equal(0.9f * 0.6f / 0.7f, growl.volume, 2);
            // Passing false releases the growl, which reaches exactly 0 within half a second.
            a.Stress(0.9f, false);
            World.Run(0.5f);
            Assert.Equal(0f, growl.volume);

            a.Howl();
            Assert.Equal("aullido", howl.OneShots.Single().clip.name);

            // StopAll leaves the loops stopped and the ambient volume at 0 after a second.
            a.StopAll();
            World.Run(1f);
            Assert.False(amb.isPlaying);
            Assert.False(growl.isPlaying);
            Assert.Equal(0f, amb.volume);
        }

        [Fact]
        public void AmbientRestartsOnlyOnANewKeyAndFadesOut()
        {
            var a = Wolf().Audio;
            var amb = F<AudioSource>(a, "ambient");
            World.Run(1f);
            // Asking again for the key already playing keeps both its clip and its volume.
            a.Ambient("respiracion", 0.5f);
            Assert.Equal(0.5f, amb.volume, 3);
            Assert.Equal("respiracion", amb.clip.name);
            // A new key swaps the clip at once and restarts the volume from 0, so it fades in.
            a.Ambient("subterraneo", 0.5f);
            Assert.Equal(0f, amb.volume);
            Assert.Equal("subterraneo", amb.clip.name);
            World.Run(1f);
            // A null key fades the loop out: it is still playing at 0.2 s and stopped by 0.5 s.
            a.Ambient(null);
            World.Run(0.2f);
            Assert.True(amb.isPlaying);
            World.Run(0.3f);
            Assert.False(amb.isPlaying);

            // A key with no sound silences the loop instead of leaving the last one playing.
            a.Ambient("huida", 0.8f);
            World.Run(1f);
            a.Ambient("sin-sonido", 0.8f);
            World.Run(1f);
            Assert.False(amb.isPlaying);
        }

        [Fact]
        public void DirtBurstInSoilColoursRemovedAfter3_5s()
        {
            // The host's leap lands: one burst of strength 0.7 at the landing point.
            var moon = World.NewMoon("Testing.ForceVariant=nieve");
            moon.Landed();
            var w = World.Spawn(new Vector3(40f, 0f, 5f));
            moon.MissLeap(w);
            var dirt = Named("WolfDirt").Last();
            // The burst sits 0.05 above the wolf's private leapTo point.
            Assert.Equal(F<Vector3>(w, "leapTo") + Vector3.up * 0.05f, dirt.position);
            var parts = Enumerable.Range(0, dirt.childCount).Select(i => dirt.GetChild(i)).ToList();
            Assert.Equal(new[] { "Terrones", "Terrones", "Polvo" }, parts.Select(p => p.name));
            var ps = parts.Select(p => p.GetComponent<ParticleSystem>()).ToList();
            Assert.All(ps, p => Assert.True(p.isPlaying));
            // Strength 0.7 yields bursts of 21 and 15 clods and 5 dust particles.
            Assert.Equal(new[] { 21f, 15f, 5f }, ps.Select(p => p.emission.GetBurst(0).count.constant));
            Color Col(int i, string prop) => parts[i].GetComponent<ParticleSystemRenderer>().sharedMaterial.GetColor(prop);
            // The two clod materials take the "nieve" colours.
            Assert.Equal(new Color(0.55f, 0.56f, 0.60f), Col(0, "_BaseColor"));
            Assert.Equal(new Color(0.92f, 0.94f, 0.97f), Col(1, "_BaseColor"));
            // The dust red channel is the second clod colour's 0.92 times 0.9.
            Assert.Equal(0.92f * 0.9f, Col(2, "_UnlitColor").r, 4);
            // Removal happens between 3.4 s and 3.6 s after the burst.
            World.Run(3.4f);
            Assert.Contains(dirt, Named("WolfDirt"));
            World.Run(0.2f);
            Assert.DoesNotContain(dirt, Named("WolfDirt"));
        }

        [Fact]
        public void BurstSizeClampedAndUnknownVariantUsesTierra()
        {
            World.NewMoon();
            float[] Counts(float s)
            {
                // Object.Destroy takes effect at the end of the frame, so a short run is needed
                // before the new burst becomes the Single one found.
                Named("WolfDirt").ForEach(t => Object.Destroy(t.gameObject));
                World.Run(0.02f);
                WolfFX.Burst(Vector3.zero, "pasto", s);
                var d = Named("WolfDirt").Single();
                return Enumerable.Range(0, 3).Select(i => d.GetChild(i).GetComponent<ParticleSystem>().emission.GetBurst(0).count.constant).ToArray();
            }
            // A strength of 5 is capped, giving 60, 44 and 16.
            Assert.Equal(new[] { 60f, 44f, 16f }, Counts(5f));
            // A negative strength still yields small positive counts (3, 2, 3), never zero.
            Assert.Equal(new[] { 3f, 2f, 3f }, Counts(-1f));

            Color Base(string variant)
            {
                Named("WolfDirt").ForEach(t => Object.Destroy(t.gameObject));
                World.Run(0.02f);
                WolfFX.Burst(Vector3.zero, variant, 1f);
                // Child 1 is the second clod system, whose base colour shows the soil variant.
                return Named("WolfDirt").Single().GetChild(1).GetComponent<ParticleSystemRenderer>().sharedMaterial.GetColor("_BaseColor");
            }
            Assert.NotEqual(Base("nieve"), Base("pasto"));
            // An unrecognised variant falls back to the "tierra" palette.
            Assert.Equal(Base("tierra"), Base("desconocido"));
        }

        [Fact]
        public void DebugLinesDrawRingsAndPlanAndClearWhenOff()
        {
            World.NewMoon("Debug.Lines=true");
            var w = World.Spawn(new Vector3(40f, 0f, 20f));
            World.Run(0.04f);
            // With debug lines on, three renderers exist: two 49-point rings and one 2-point plan
            // line.
            var lines = Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "WolfDebug").ToList();
            Assert.Equal(3, lines.Count);
            var c = w.TerritoryCenter;
            float Flat(Vector3 p) => new Vector2(p.x - c.x, p.z - c.z).magnitude;
            // Sorting by flat distance from the territory centre puts the territory ring first and
            // the periphery ring second.
            var rings = lines.Where(l => l.positionCount == 49).OrderBy(l => Flat(l.GetPosition(0))).ToList();
            Assert.Equal(2, rings.Count);
            for (int i = 0; i < 49; i++)
            {
                Assert.Equal(Plugin.TerritoryRadius.Value, Flat(rings[0].GetPosition(i)), 2);
                // Rings are drawn 0.3 above the ground.
                Assert.Equal(0.3f, rings[0].GetPosition(i).y, 2);
                Assert.Equal(Plugin.PeripheryRadius.Value, Flat(rings[1].GetPosition(i)), 2);
            }
            var plan = lines.Single(l => l.positionCount == 2);
            // The plan line starts 0.5 above the wolf.
            Assert.Equal(w.transform.position + Vector3.up * 0.5f, plan.GetPosition(0));

            // Turning the setting off clears the lines within a frame, turning it back on redraws
            // all three, and destroying the wolf removes them.
            Plugin.DebugLines.Value = false;
            World.Run(0.04f);
            Assert.Empty(Named("WolfDebug"));
            Plugin.DebugLines.Value = true;
            World.Run(0.1f);
            Assert.Equal(3, Named("WolfDebug").Count);
            Object.Destroy(w.gameObject);
            World.Run(0.04f);
            Assert.Empty(Named("WolfDebug"));
        }

        [Fact]
        public void ScanNodeOffUnderGroundAndWhileBuriedUnlessConfigured()
        {
            var w = Wolf();
            var scan = w.transform.Find("ScanNode").gameObject;
            Assert.False(scan.activeSelf);
            // The scan node is hidden while underground, shown at Commit and hidden again when
            // burrowed.
            foreach (var (s, on) in new[] { (S.Underground, false), (S.Commit, true), (S.Burrowed, false) })
            {
                To(w, s, 0.02f);
                Assert.Equal(on, scan.activeSelf);
            }

            // With ScanWhileBuried set, the node starts active, but going Underground still hides
            // it.
            w = Wolf("Hunting.ScanWhileBuried=true");
            scan = w.transform.Find("ScanNode").gameObject;
            Assert.True(scan.activeSelf);
            To(w, S.Underground, 0.02f);
            Assert.False(scan.activeSelf);
        }
    }
}
