using System;
using RoR2;
using UnityEngine;

namespace TheEndMod.Dragon
{
    // Layered procedural animation. Two clocks run it - the flap phase and the
    // body clock. Attack code drives the attack pose, its charge, the jaw and
    // the dying flag directly.
    internal class DragonAnimator : MonoBehaviour
    {
        // Posture slots: 0 neck base, 1 neck tip, 2 head, 3 torso, 4 torso
        // back, 5 wing spread, 6 wing sweep, 7 tail base, 8 jaw.
        private const int PostureCount = 9;

        // Attack flavour provides the target pose per slot; the layers spring
        // each slot toward it, with a faster spring for the snap. None leaves
        // the targets at zero so the locomotion layers stay in charge.
        public enum AttackPose : byte
        {
            None,
            SpitWindup,
            SpitRelease,
            BreathWindup,
            Breathing
        }

        public Transform torso;
        public Transform head;
        public Transform jaw;
        public Transform[] neck;
        public Transform[] tail;
        public Transform wingL;
        public Transform wingR;
        public Transform wingTipL;
        public Transform wingTipR;
        public Transform[] legs;
        public Transform[] legLower;
        public Transform[] feet;
        public Transform[] throat;

        public Transform mouthOrb;
        public Light mouthLight;
        public Light throatLight;
        // Attack code sets this to open the jaw (spit / charging)
        public float jawOpenTarget;
        public bool dying;

        // Attack layer: current pose, charge 0..1 (drives the windup lean and
        // the orb swell) and a global strength knob.
        public AttackPose attackPose;
        public float attackCharge;
        public float attackPoseScale = 1f;

        DragonController controller;
        float t;              // body clock - flutters and sways whenever the dragon is in play
        float flapPhase;      // wing flap clock
        float jawOpen;
        float perchBlend;     // 0 = airborne wing pose, 1 = perched wing pose
        float bank;           // torso roll into turns, degrees
        Quaternion lastRot;
        Vector3 torsoRestPos;

        // Sprung postures: a critically-damped spring chases attack-driven
        // targets, so windups ease in and a release or breath commit pops with
        // a fast stiff spring and a glow flash.
        readonly float[] pos = new float[PostureCount];
        readonly float[] vel = new float[PostureCount];
        readonly float[] tgt = new float[PostureCount];
        const int NB = 0, NT = 1, HP = 2, TP = 3, TD = 4, WS = 5, WR = 6, TL = 7, JW = 8;

        float orb, mouthGlow, throatGlow, shake;
        AttackPose lastPose;
        float snapTimer;

        void Start()
        {
            controller = GetComponentInParent<DragonController>();
            torsoRestPos = torso.localPosition;
            lastRot = transform.rotation;
        }

        // Target posture per attack pose, plus the orb, mouth glow, throat glow
        // and shake targets.
        void PoseTargets(out float orbT, out float glowT, out float throatT, out float shakeT)
        {
            for (int i = 0; i < PostureCount; i++) tgt[i] = 0f;
            orbT = glowT = throatT = shakeT = 0f;

            float c = Mathf.Clamp01(attackCharge);
            switch (attackPose)
            {
                case AttackPose.SpitWindup:
                {
                    // reared back, orb swelling
                    float a = Mathf.SmoothStep(0f, 1f, c / 0.8f);
                    // The swell reaches full strength at charge 0.8 (c/0.8), and SmoothStep clamps
                    // above that. Charge 0.4 gives a = 0.5, so the neck base sits at -9 degrees.
                    tgt[NB] = -18f * a;
                    tgt[NT] = -6f * a;
                    tgt[HP] = -26f * a;
                    tgt[TP] = -12f * a;
                    tgt[TD] = -3f * a;
                    tgt[WS] = 0.3f * a;
                    tgt[WR] = 40f * a;
                    tgt[TL] = 6f * a;
                    tgt[JW] = 0.6f * a;
                    orbT = c;
                    // Mouth glow never drops below 0.25 during a spit windup. At full charge it
                    // reaches 1.0, and at c = 0.5 it is 0.44.
                    glowT = 0.25f + 0.75f * c * c;
                    shakeT = c > 0.78f ? 1.6f : 0f;
                    break;
                }
                case AttackPose.SpitRelease:
                {
                    // the pop: a quick snap forward, jaw driven wide
                    tgt[NB] = -7f;
                    tgt[NT] = -5f;
                    tgt[HP] = 30f;
                    tgt[TP] = 7f;
                    tgt[TD] = 1f;
                    tgt[WS] = 0.15f;
                    tgt[WR] = -20f;
                    tgt[TL] = -3f;
                    tgt[JW] = 1f;
                    break;
                }
                case AttackPose.BreathWindup:
                {
                    // drop the body, then lean the neck and head back while the
                    // throat lights up - the biggest tell in the set
                    float wUnder = Mathf.SmoothStep(0f, 1f, c / 0.3f);
                    // wBack only starts once charge passes 0.15, so the body drop (done by c =
                    // 0.3) leads the lean back. At c = 0.5, wBack is SmoothStep of 0.41.
                    float wBack = Mathf.SmoothStep(0f, 1f, (c - 0.15f) / 0.85f);
                    tgt[TD] = 11f * wUnder;
                    tgt[TP] = -3f * wUnder;
                    tgt[NB] = -14f * wUnder - 8f * wBack;
                    tgt[NT] = 12f * wUnder + 8f * wBack;
                    tgt[HP] = -12f * wUnder - 10f * wBack;
                    tgt[WS] = wUnder;
                    tgt[WR] = 10f * wUnder;
                    tgt[TL] = 8f * wUnder;
                    tgt[JW] = c > 0.8f ? 0.12f : 0f;
                    throatT = wBack;
                    glowT = 0.9f * wBack * wBack;
                    shakeT = c > 0.75f ? 0.9f : 0f;
                    break;
                }
                case AttackPose.Breathing:
                {
                    // mouth agape, splayed wings, throat alight
                    tgt[TD] = 7f;
                    tgt[TP] = 8f;
                    tgt[NB] = -5f;
                    tgt[NT] = -6f;
                    tgt[HP] = 22f;
                    tgt[WS] = 0.85f;
                    tgt[WR] = 0f;
                    tgt[TL] = 5f;
                    tgt[JW] = 1f;
                    throatT = 1f;
                    glowT = 1f;
                    shakeT = 0.5f;
                    break;
                }
            }

            float s = attackPoseScale;
            for (int i = 0; i < PostureCount; i++)
            {
                tgt[i] *= s;
            }
            // the torso, wing and tail channels only take the attack pose while
            // perched
            tgt[TP] *= perchBlend;
            tgt[TD] *= perchBlend;
            tgt[WS] *= perchBlend;
            tgt[WR] *= perchBlend;
            tgt[TL] *= perchBlend;
            // The orb and mouth glow keep at least 60% strength, so a small attackPoseScale still
            // leaves a visible tell.
            orbT *= Mathf.Max(0.6f, s);
            glowT *= Mathf.Max(0.6f, s);
            throatT *= s;
            shakeT *= s;
        }

        // Critically-damped spring per posture: windups chase the target with a
        // steady ease, releases/commits snap on a stiff spring with a small
        // overshoot and a glow flash.
        void UpdatePose(float dt)
        {
            if (attackPose != lastPose)
            {
                // Only entering a release or breath commit starts a snap. It gives 0.3 s of stiff
                // spring, drops the orb at once and kicks the mouth glow to 2.2, which then decays
                // toward its target.
                if (attackPose == AttackPose.SpitRelease || attackPose == AttackPose.Breathing)
                {
                    snapTimer = 0.3f;
                    orb = 0f;
                    mouthGlow = 2.2f;
                }

                // lastPose only changes here, so the snap fires once per transition and not on
                // every frame the pose is held.
                lastPose = attackPose;
            }

            PoseTargets(out float orbT, out float glowT, out float throatT, out float shakeT);
            snapTimer -= dt;
            // soft spring back to neutral, firmer while posing, stiff and
            // under-damped during a snap
            float stiff = snapTimer > 0f ? 420f : attackPose == AttackPose.None ? 30f : 70f;
            // Damping is 2*sqrt(k), critical for a unit mass. During a snap it is scaled by 0.42,
            // so the spring is under-damped and overshoots a little. Stiffness 420 gives damping
            // of about 17.2.
            float damp = 2f * Mathf.Sqrt(stiff) * (snapTimer > 0f ? 0.42f : 1f);
            // substep so the stiff spring stays stable when a frame hitches -
            // every spring step runs at <= ~8 ms
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.008f), 1, 12);
            float h = dt / steps;
            for (int s = 0; s < steps; s++)
            {
                for (int i = 0; i < PostureCount; i++)
                {
                    // This is semi-implicit Euler: velocity is updated first and the new velocity
                    // moves the position. That order keeps the stiff spring stable at these step
                    // sizes.
                    vel[i] += (stiff * (tgt[i] - pos[i]) - damp * vel[i]) * h;
                    pos[i] += vel[i] * h;
                }
            }

            // The jaw and wing-spread channels may overshoot during a snap, so they are clamped
            // here. Downstream the jaw stays in 0..1 and the spread in -0.1..1.1.
            pos[JW] = Mathf.Clamp01(pos[JW]);
            pos[WS] = Mathf.Clamp(pos[WS], -0.1f, 1.1f);
            orb = Mathf.MoveTowards(orb, orbT, dt * (orbT > orb ? 3f : 8f));
            mouthGlow = Mathf.MoveTowards(mouthGlow, glowT, dt * (glowT > mouthGlow ? 2.5f : 5f));
            throatGlow = Mathf.MoveTowards(throatGlow, throatT, dt * (throatT > throatGlow ? 1.6f : 2.5f));
            shake = Mathf.MoveTowards(shake, shakeT, dt * 6f);
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // With zero dt (paused game) the frame is skipped. That avoids the divide by dt in the
            // yaw rate and a zero substep length.
            if (dt <= 0f) return;
            t += dt;

            // Without a controller the dragon animates as if circling, so it stays airborne.
            DragonController.Mode mode = controller ? controller.mode : DragonController.Mode.Circling;
            bool perched = mode == DragonController.Mode.Perched || mode == DragonController.Mode.Spawning;
            perchBlend = Mathf.MoveTowards(perchBlend, perched ? 1f : 0f, dt * 0.8f);
            jawOpen = Mathf.MoveTowards(jawOpen, jawOpenTarget, dt * 3f);

            UpdatePose(dt);

            // bank from yaw rate
            Quaternion rot = transform.rotation;
            // DeltaAngle wraps across 0/360, so turning from 359 to 1 degrees counts as +2, not
            // -358.
            float yawRate = Mathf.DeltaAngle(lastRot.eulerAngles.y, rot.eulerAngles.y) / dt;
            lastRot = rot;
            // A yaw rate of 60 deg/s banks by -36, which the clamp limits to -35. Banking fades
            // out completely when perched.
            bank = Mathf.Lerp(bank, Mathf.Clamp(-yawRate * 0.6f, -35f, 35f) * (1f - perchBlend), dt * 2f);

            // wings: flap speed by mode, frantic while dying
            float spreadK = pos[WS], sweep = pos[WR];
            float flapSpeed = dying ? 9f : controller && (controller.mode == DragonController.Mode.Strafing || controller.mode == DragonController.Mode.Entrance)
                ? 2.2f : 1.6f;
            // Perching slows the flap to 35% of its speed.
            flapPhase += dt * flapSpeed * Mathf.PI * 2f * Mathf.Lerp(1f, 0.35f, perchBlend);
            float wing = Mathf.Sin(flapPhase);
            float tipWing = Mathf.Sin(flapPhase - 0.9f); // tips trail the base
            // Wider spread damps the flap. At spreadK 1, only 15% of the amplitude remains.
            float amp = Mathf.Lerp(38f, 12f, perchBlend) * (1f - 0.85f * Mathf.Clamp01(spreadK));
            // LerpUnclamped lets the -0.1..1.1 spread overshoot push the wings past their end
            // poses.
            float spread = Mathf.LerpUnclamped(Mathf.Lerp(0f, 55f, perchBlend), -12f, spreadK);
            float fold = perchBlend * 50f * (1f - Mathf.Clamp01(spreadK));
            wingL.localRotation = Quaternion.Euler(0f, spread, wing * amp + 5f - sweep);
            wingR.localRotation = Quaternion.Euler(0f, -spread, -wing * amp - 5f + sweep);
            wingTipL.localRotation = Quaternion.Euler(0f, spread * 0.8f, tipWing * amp * 0.7f + fold - sweep * 0.4f);
            wingTipR.localRotation = Quaternion.Euler(0f, -spread * 0.8f, -tipWing * amp * 0.7f - fold + sweep * 0.4f);

            // posture, sway, shake; the jaw keeps its procedural attack drive.
            float pitch = pos[HP], torsoPitch = pos[TP],
                tailSweep = pos[TL], back = pos[TD], jawPose = pos[JW];

            // Wing flaps bob the torso only in flight. The back-dip channel lowers it directly.
            torso.localPosition = torsoRestPos + new Vector3(0f, -wing * 3f * (1f - perchBlend) - back, 0f);
            torso.localRotation = Quaternion.Euler(torsoPitch, 0f, bank);

            for (int i = 0; i < neck.Length; i++)
            {
                float breath = Mathf.Sin(t * 1.3f - i * 0.6f) * 3f;
                float air = Mathf.Lerp(-3f + breath, 9f + breath * 0.5f, perchBlend);
                float sway = Mathf.Sin(t * 0.7f - i * 0.4f) * 4f;
                // lower segments follow the neck base, upper ones the tip, the
                // middle one blends both
                float curlHere = i < 2 ? pos[NB] : i == 2 ? (pos[NB] + pos[NT]) * 0.5f : pos[NT];
                neck[i].localRotation = Quaternion.Euler(air + curlHere, sway, 0f);
            }

            // The jaw opens to whichever is larger: the jaw opening set by attack code, or the
            // sprung pose.
            float snapOpen = Mathf.Max(jawOpen, jawPose);
            float shakeK = shake * Mathf.Sin(t * 47f);
            head.localRotation = Quaternion.Euler(
                Mathf.Lerp(8f, 15f, perchBlend) - snapOpen * 10f + pitch + shakeK,
                shake * 0.6f * Mathf.Sin(t * 39f), 0f);
            jaw.localRotation = Quaternion.Euler(snapOpen * 32f + Mathf.Sin(t * 0.8f) * 1.5f, 0f, 0f);

            for (int i = 0; i < tail.Length; i++)
            {
                float yaw = Mathf.Sin(t * 1.6f - i * 0.5f) * (3f + Mathf.Abs(bank) * 0.08f) - bank * 0.05f;
                float pitchT = Mathf.Sin(t * 1.1f - i * 0.45f) * 2.5f + perchBlend * (i < 3 ? 6f : -1f)
                               - tailSweep * Mathf.Max(0f, 1f - i / 7f);
                tail[i].localRotation = Quaternion.Euler(pitchT, yaw, 0f);
            }

            // legs: folded up in flight; when perched, a two-bone bend when the
            // lower limbs are wired, sized by how far the torso dips
            float folded = Mathf.Lerp(55f, 0f, perchBlend);
            for (int i = 0; i < legs.Length; i++)
            {
                float shin = 0f;
                if (legLower != null && i < legLower.Length && legLower[i])
                {
                    // front legs are shorter than back legs; the torso pitch
                    // raises one pair and lowers the other
                    float upperLen = i < 2 ? 24f : 32f;
                    float alongBody = i < 2 ? 22f : -22f;
                    // A foot depth of 0 gives acos(1) = 0, so the legs stay straight. Depth equal
                    // to twice the upper length gives 90 degrees. The clamp keeps Acos defined for
                    // any dip.
                    float footDepth = Mathf.Max(0f, back + alongBody * Mathf.Sin(torsoPitch * Mathf.Deg2Rad)) * perchBlend;
                    shin = Mathf.Acos(Mathf.Clamp((2f * upperLen - footDepth) / (2f * upperLen), -1f, 1f))
                           * Mathf.Rad2Deg * (i < 2 ? -1f : 1f);
                    // The lower limb bends by twice the shin angle, and the foot turns back by one
                    // shin angle, so the foot stays level.
                    legLower[i].localRotation = Quaternion.Euler(-2f * shin, 0f, 0f);
                    if (feet != null && i < feet.Length && feet[i])
                    {
                        feet[i].localRotation = Quaternion.Euler(shin, 0f, 0f);
                    }
                }

                legs[i].localRotation = Quaternion.Euler(folded - torsoPitch * perchBlend + shin, 0f, 0f);
            }

            UpdateGlow();

            // Jitter is applied after all posing, so it stacks on the final torso rotation each
            // frame.
            if (dying)
            {
                torso.localRotation *= Quaternion.Euler(UnityEngine.Random.Range(-4f, 4f),
                    UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(-4f, 4f));
            }
        }

        void UpdateGlow()
        {
            if (mouthOrb)
            {
                // Below 0.01 the orb's scale snaps to zero, leaving no tiny sliver.
                float s = orb > 0.01f ? orb * (1.2f + 0.12f * Mathf.Sin(t * 22f)) : 0f;
                mouthOrb.localScale = Vector3.one * s;
                mouthOrb.localRotation = Quaternion.Euler(t * 110f, t * 160f, 0f);
            }

            if (mouthLight)
            {
                float flick = 1f + 0.12f * Mathf.Sin(t * 31f);
                mouthLight.intensity = mouthGlow * 9f * flick;
                mouthLight.enabled = mouthGlow > 0.01f;
            }

            if (throat != null)
            {
                for (int i = 0; i < throat.Length; i++)
                {
                    if (!throat[i]) continue;
                    // Throat segments light up in order. With 4 segments and throatGlow 0.5,
                    // segments 0 and 1 are full and segment 2 is off.
                    float lit = Mathf.Clamp01(throatGlow * throat.Length - i);
                    throat[i].localScale = lit > 0.01f
                        ? new Vector3(lit, 1f, lit) * (1f + 0.08f * Mathf.Sin(t * 18f - i))
                        : Vector3.zero;
                }
            }

            if (throatLight)
            {
                throatLight.intensity = throatGlow * 7f;
                throatLight.enabled = throatGlow > 0.01f;
            }
        }

        // diagnostics: the resolved attack-layer state, for the per-second info line
        public string PoseInfo()
            => $"pose={attackPose} charge={attackCharge:F2} neck={pos[NB]:F0}/{pos[NT]:F0} head={pos[HP]:F0} torso={pos[TP]:F0}/{pos[TD]:F1}"
               + $" wings={pos[WS]:F2}/{pos[WR]:F0} jaw={Mathf.Max(jawOpen, pos[JW]):F2} orb={orb:F2} glow={mouthGlow:F2} throat={throatGlow:F2}";

    }
}
