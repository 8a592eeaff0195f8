/*
 * Gives a wolf its look and motion from the model data in WolfAssets. Create builds a Rig
 * transform with one flat child per bone at rest pose, a skinned mesh bound to those bones and the
 * blend shape indices, or returns null when the model isn't loaded. Other code sets the public
 * targets and calls Play, PlayThen, Locomotion and SetBury. Each Update then eases sink depth and
 * posture toward the targets, steps test mode and starts any queued follow-up clip. It then
 * samples and crossfades the clip into the per-bone arrays, writes them to the bones with the head
 * turn, and eases the mane blend shapes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BurrowWolf
{
    // Apariencia del lobo: rig con huesos, malla con skin, clips, postura y poses de melena.
    internal class WolfVisual : MonoBehaviour
    {
        /// <summary>
        /// Picks the material set passed to WolfAssets.Materials when the mesh is built.
        /// </summary>
        internal string Variant;
        internal Transform Rig;
        /// <summary>
        /// Current sink depth in model units; Update lowers the rig by Bury times scale.
        /// </summary>
        internal float Bury;

        // Postura: grados y grados/s; metros y metros/s.
        internal float PitchTarget, PitchSpeed = 60f, ForwardTarget, ForwardSpeed = 1f;
        internal float RollTarget, LookYawTarget, LookSpeed = 160f;

        // Poses de melena, de 0 a 1.
        internal float BristleTarget, ContractTarget, MotionTarget, HideTailTarget, Stress01;

        // Same order as the targets above; "stress" shows Stress01 on the mane.
        private static readonly string[] shapeNames = { "bristle", "contract", "motion", "hidetail", "stress" };
        private const float TestStep = 3f;

        private Transform[] bones;
        private SkinnedMeshRenderer skin;
        private float scale;
        /// <summary>
        /// Stay -1 when the model lacks the bone, which skips the head turn, or only the mouth part
        /// of it.
        /// </summary>
        private int head = -1, mouth = -1;
        private float buryTarget, burySpeed, buryDelay;
        private float pitch, forward, roll, lookYaw;
        /// <summary>
        /// Blend shape slots in shapeNames order; shapeIndex is -1 for a shape the mesh lacks,
        /// whose weight is still eased but never applied, and weights run 0 to 100.
        /// </summary>
        private readonly int[] shapeIndex = new int[5];
        private readonly float[] shapeWeight = new float[5];
        private readonly float[] shapeTarget = new float[5];

        // Animation: the playing clip, its time in seconds and rate, and the pose it fades from.
        private WolfAssets.Clip clip, wanted;
        private float clipTime, clipSpeed = 1f, wantedSpeed = 1f, fadeTime, fadeLength;
        /// <summary>
        /// Pose from the clip for each bone before the head turn; the from arrays hold the pose a
        /// fade starts at.
        /// </summary>
        private Vector3[] pos, fromPos, scl, fromScl;
        private Quaternion[] rot, fromRot;
        /// <summary>
        /// Clip queued by PlayThen to follow a non-looping clip once it has run its length; any
        /// later Play that finds its clip clears it.
        /// </summary>
        private string thenName;
        private float thenFade, thenSpeed;

        // Test mode: the step shown, -1 while off.
        private int testStep = -1;
        private float testTime;

        internal static WolfVisual Create(Transform parent, string variant)
        {
            if (!WolfAssets.Loaded)
            {
                Plugin.Log.LogError("[BurrowWolf] Modelo no cargado: el lobo no tiene apariencia");
                return null;
            }
            var v = parent.gameObject.AddComponent<WolfVisual>();
            v.Variant = variant;
            // A Size below 0.2 is raised to it, so 0.1 builds a wolf at scale 0.2.
            v.scale = Mathf.Max(0.2f, Plugin.Size.Value);

            v.Rig = new GameObject("Rig").transform;
            v.Rig.SetParent(parent, false);
            v.Rig.localScale = Vector3.one * v.scale;

            // Bones sit flat under the rig at their rest pose, matching the bind poses.
            int nb = WolfAssets.BoneNames.Length;
            v.bones = new Transform[nb];
            v.pos = new Vector3[nb]; v.fromPos = new Vector3[nb];
            v.rot = new Quaternion[nb]; v.fromRot = new Quaternion[nb];
            v.scl = new Vector3[nb]; v.fromScl = new Vector3[nb];
            for (int b = 0; b < nb; b++)
            {
                var t = new GameObject(WolfAssets.BoneNames[b]).transform;
                t.SetParent(v.Rig, false);
                // Rest values also fill pos and rot, and scl is one, so the first fade starts from
                // the bind pose instead of zeros.
                t.localPosition = v.pos[b] = WolfAssets.RestPos[b];
                t.localRotation = v.rot[b] = WolfAssets.RestRot[b];
                v.scl[b] = Vector3.one;
                v.bones[b] = t;
            }
            v.head = WolfAssets.BoneIndex("RigHead");
            v.mouth = WolfAssets.BoneIndex("DummyLowMouth");

            v.skin = v.Rig.gameObject.AddComponent<SkinnedMeshRenderer>();
            v.skin.sharedMesh = WolfAssets.Mesh;
            v.skin.bones = v.bones;
            // A model without bones roots the skin at the rig itself.
            v.skin.rootBone = nb > 0 ? v.bones[0] : v.Rig;
            v.skin.sharedMaterials = WolfAssets.Materials(variant);
            v.skin.updateWhenOffscreen = true;
            for (int i = 0; i < shapeNames.Length; i++) v.shapeIndex[i] = WolfAssets.Mesh.GetBlendShapeIndex(shapeNames[i]);
            return v;
        }

        internal Transform Bone(string name)
        {
            int i = WolfAssets.BoneIndex(name);
            return i >= 0 ? bones[i] : null;
        }

        internal void SetBury(float depth, float speed, float delay)
        {
            buryTarget = depth;
            burySpeed = speed;
            buryDelay = delay;
        }

        internal void SnapBury()
        {
            Bury = buryTarget;
            buryDelay = 0f;
        }

        // An unknown name leaves the current clip; restart false keeps one already playing.
        internal void Play(string name, float fade, float speed, bool restart)
        {
            // Returning here also keeps a follow-up queued by PlayThen.
            if (!WolfAssets.Clips.TryGetValue(name, out var c)) return;
            thenName = null;
            wanted = c;
            wantedSpeed = speed;
            // Test mode owns the clip; the request is replayed when it ends.
            if (testStep >= 0) return;
            // The rate is set even when the clip keeps playing, so Locomotion can retime the run
            // each frame without restarting it.
            if (restart || clip != c) FadeTo(c, fade);
            clipSpeed = speed;
        }

        internal void PlayThen(string a, float fadeA, float speedA, string b, float fadeB, float speedB)
        {
            Play(a, fadeA, speedA, true);
            // Play clears thenName, so b is queued only after a has started; when a is unknown, b
            // plays at once instead.
            if (wanted != null && wanted.Name == a)
            {
                thenName = b;
                thenFade = fadeB;
                thenSpeed = speedB;
            }
            else Play(b, fadeB, speedB, true);
        }

        // The run clip plays at rate 1 at 6 m/s per unit of scale.
        internal void Locomotion(float speed)
        {
            // Example at scale 1: 3 m/s gives rate 0.5, 20 m/s clamps to 2.5 and standing still to
            // 0.4.
            Play("run", 0.2f, Mathf.Clamp(speed / (6f * scale), 0.4f, 2.5f), false);
        }

        private void FadeTo(WolfAssets.Clip c, float fade)
        {
            // The fade starts from the pose shown now.
            System.Array.Copy(pos, fromPos, pos.Length);
            System.Array.Copy(rot, fromRot, rot.Length);
            System.Array.Copy(scl, fromScl, scl.Length);
            // Both clocks restart, so every clip plays from its first frame and its weight fades
            // in from zero.
            clip = c;
            clipTime = 0f;
            fadeTime = 0f;
            fadeLength = fade;
        }

        private void Update()
        {
            // Only Create fills bones, so a WolfVisual added any other way does nothing.
            if (bones == null) return;
            float dt = Time.deltaTime;

            // The sink waits out its delay first; the frame on which the delay runs out still
            // doesn't move.
            if (buryDelay > 0f) buryDelay -= dt;
            else Bury = Mathf.MoveTowards(Bury, buryTarget, burySpeed * dt);
            pitch = Mathf.MoveTowards(pitch, PitchTarget, PitchSpeed * dt);
            forward = Mathf.MoveTowards(forward, ForwardTarget, ForwardSpeed * dt);
            roll = Mathf.MoveTowards(roll, RollTarget, LookSpeed * dt);
            lookYaw = Mathf.MoveTowards(lookYaw, LookYawTarget, LookSpeed * dt);
            // Depth and forward shift are in model units, so Bury 0.5 at scale 2 sinks the rig 1
            // m.
            Rig.localPosition = new Vector3(0f, -Bury * scale, forward * scale);
            Rig.localRotation = Quaternion.Euler(pitch, 0f, roll);

            Cycle(dt);
            // Checked against the time reached last frame, so the follow-up starts the frame after
            // the clip reaches its length; in test mode it stays queued until the test ends.
            if (testStep < 0 && thenName != null && clip != null && !clip.Loop && clipTime >= clip.Length)
                Play(thenName, thenFade, thenSpeed, true);
            Animate(dt);
            Mane(dt);
        }

        // Steps through every clip and every mane pose, TestStep seconds each.
        private void Cycle(float dt)
        {
            // Leaving test mode fades back to the last requested clip at its requested rate, so
            // requests made during the test aren't lost.
            if (!Plugin.TestMode.Value)
            {
                if (testStep < 0) return;
                testStep = -1;
                testTime = 0f;
                if (wanted != null) FadeTo(wanted, 0.25f);
                clipSpeed = wantedSpeed;
                return;
            }
            testTime += dt;
            // Example: at 7 s the step is 2, showing the third clip in the dictionary's order and,
            // in Mane, the motion pose; the clip list wraps when clips run out.
            int step = (int)(testTime / TestStep);
            if (step == testStep) return;
            testStep = step;
            // The list is built only when the step changes, not every frame.
            var names = new List<string>(WolfAssets.Clips.Keys);
            if (names.Count > 0) FadeTo(WolfAssets.Clips[names[step % names.Count]], 0.25f);
            clipSpeed = 1f;
        }

        private void Animate(float dt)
        {
            if (clip != null && clip.Frames > 0)
            {
                clipTime += dt * clipSpeed;
                fadeTime += dt;
                int n = clip.Frames, nb = bones.Length;
                // Looping clips wrap; others hold their last frame.
                float f = clipTime * clip.Fps;
                // Example: Fps 30, 20 frames and clipTime 1 s give frame 30; a looping clip shows
                // frame 10, a non-looping one holds frame 19.
                f = clip.Loop ? f % n : Mathf.Min(f, n - 1);
                int f0 = (int)f;
                int f1 = clip.Loop ? (f0 + 1) % n : Mathf.Min(f0 + 1, n - 1);
                float k = f - f0;
                // A zero fade snaps; a 0.25 s fade at 0.1 s blends 40% of the clip over the from
                // pose.
                float w = fadeLength > 0f ? Mathf.Clamp01(fadeTime / fadeLength) : 1f;
                for (int b = 0; b < nb; b++)
                {
                    // Clip data is frame-major: frame f of bone b sits at f times the bone count
                    // plus b.
                    int i0 = f0 * nb + b, i1 = f1 * nb + b;
                    pos[b] = Vector3.Lerp(fromPos[b], Vector3.Lerp(clip.Pos[i0], clip.Pos[i1], k), w);
                    rot[b] = Quaternion.Slerp(fromRot[b], Quaternion.Slerp(clip.Rot[i0], clip.Rot[i1], k), w);
                    scl[b] = Vector3.Lerp(fromScl[b], Vector3.Lerp(clip.Scales[i0], clip.Scales[i1], k), w);
                }
            }
            // The stored pose is written even without a clip, so the bones hold the last pose.
            for (int b = 0; b < bones.Length; b++)
            {
                bones[b].localPosition = pos[b];
                bones[b].localRotation = rot[b];
                bones[b].localScale = scl[b];
            }

            // The head turns about its own pivot, and the mouth with it.
            if (head < 0) return;
            // The turn goes only onto the bones, never into rot or pos, so a fade starting later
            // begins from the unturned pose.
            var yaw = Quaternion.AngleAxis(lookYaw, Vector3.up);
            bones[head].localRotation = yaw * rot[head];
            if (mouth < 0) return;
            // The mouth's offset from the head pivot is rotated, so with lookYaw 90 a mouth 0.2
            // ahead of the head ends 0.2 to its side.
            bones[mouth].localPosition = pos[head] + yaw * (pos[mouth] - pos[head]);
            bones[mouth].localRotation = yaw * rot[mouth];
        }

        private void Mane(float dt)
        {
            if (testStep >= 0)
            {
                // Test mode shows one pose at full weight at a time, the step modulo five, in
                // shapeNames order.
                for (int i = 0; i < shapeTarget.Length; i++) shapeTarget[i] = i == testStep % shapeTarget.Length ? 1f : 0f;
            }
            else
            {
                shapeTarget[0] = BristleTarget; shapeTarget[1] = ContractTarget; shapeTarget[2] = MotionTarget;
                shapeTarget[3] = HideTailTarget; shapeTarget[4] = Stress01;
            }
            // Eased so that weights reach about 95% of their target in 0.5 s.
            float k = 1f - Mathf.Exp(-dt * 6f);
            // The exponential keeps the easing the same per second at any frame rate; at 50 frames
            // per second each frame closes about 11% of the gap.
            for (int i = 0; i < shapeWeight.Length; i++)
            {
                // Targets are clamped to 0..1 before scaling, so 1.5 gives weight 100.
                shapeWeight[i] = Mathf.Lerp(shapeWeight[i], Mathf.Clamp01(shapeTarget[i]) * 100f, k);
                if (shapeIndex[i] >= 0) skin.SetBlendShapeWeight(shapeIndex[i], shapeWeight[i]);
            }
        }
    }
}
