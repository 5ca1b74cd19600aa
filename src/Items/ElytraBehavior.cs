/*
 * Runs on each character holding the glide item. On the machine with authority over the body,
 * FixedUpdate takes over the motor's velocity while Jump is held during a fall. On every machine,
 * LateUpdate places and opens the pair of wings built at Start. The wing root is a separate,
 * unparented object moved each frame, so OnDestroy removes it, stops the loop sound, and undoes
 * the fall-damage flag and air-control override this code set. For remote players, whose glide
 * state is not known here, the wings follow a guess made from their motion.
 */
using RoR2;
using RoR2.HudOverlay;

using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Items
{
    /// <summary>Attached to a character that has the Elytra. Does the flying while that character is the one being played, and builds its own wings on it.</summary>
    internal class ElytraBehavior : CharacterBody.ItemBehavior
    {
        // Flying
        private bool gliding;
        /// <summary>
        /// True while this behavior holds disableAirControlUntilCollision on, so it is only cleared
        /// where this code set it.
        /// </summary>
        private bool airControlTaken;

        // Whether the wings should be open; on a watching client it is guessed from movement when this is a remote player.
        private float visualGlide;
        /// <summary>
        /// Seconds the remote body has looked like it is gliding; it rises with time and decays
        /// three times as fast.
        /// </summary>
        private float remoteGlideTimer;

        // Wings
        private float open;
        /// <summary>
        /// Last frame's position, used to work out a remote body's velocity.
        /// </summary>
        private Vector3 lastPos;
        private Vector3 smoothedVel;
        private Transform wings, wingL, wingR;
        private uint loopId;
        private bool soundOn;
        private bool addedFallFlag;
        private Transform chestCache;

        private void Start()
        {
            if (!body) { Destroy(this); return; }
            lastPos = body.transform.position;
            BuildWings();
            // The flag is added only if absent, and addedFallFlag records that, so OnDestroy does
            // not strip an immunity the body already had.
            if ((body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0)
            {
                body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                addedFallFlag = true;
            }
        }

        private void OnDestroy()
        {
            if (addedFallFlag && body) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            if (wings) Destroy(wings.gameObject);
            StopSound();
            if (airControlTaken && body && body.characterMotor) body.characterMotor.disableAirControlUntilCollision = false;
        }

        // -------- Flying, on the player, on the owner's machine --------

        private void FixedUpdate()
        {
            if (!body || !body.hasEffectiveAuthority) return;
            var motor = body.characterMotor;
            var input = body.inputBank;
            if (!motor || !input || !body.healthComponent || !body.healthComponent.alive) { gliding = false; return; }

            // forceGlideUntil starts at -1, so by default only a held Jump counts.
            bool want = (input.jump.down || Time.time < Elytra.forceGlideUntil) && !motor.isGrounded && !motor.isFlying;
            // Only start after falling a little, so Elytra does not hijack early jump arcs.
            if (want && !gliding && motor.velocity.y > -1f) want = false;
            // The whoosh sound and the return of air control happen only on a change of state, not
            // on every tick.
            if (want != gliding)
            {
                gliding = want;
                if (gliding) Util.PlaySound("Play_moonBrother_phaseJump_land_preWhoosh", body.gameObject);
                else if (airControlTaken) { motor.disableAirControlUntilCollision = false; airControlTaken = false; }
            }
            if (!gliding) return;

            float dt = Time.fixedDeltaTime;
            // stack is floored at 1 so the per-stack terms never go negative.
            int stack = Mathf.Max(1, this.stack);

            // The view is what steers, and lowering your head gives a real dive.
            var aim = input.aimDirection;
            var fwd = new Vector3(aim.x, 0f, aim.z);
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : body.transform.forward;
            var right = Vector3.Cross(Vector3.up, fwd);
            float pitch = Mathf.Clamp01((-aim.y - 0.15f) / 0.6f); // 0 level, 1 hard down
            // At aim.y -0.45, pitch is 0.5. Movement speed is floored at 7, so one stack glides at
            // least at 11.2, and a full dive multiplies that by 1.9.
            float speed = Mathf.Max(body.moveSpeed, 7f) * (Elytra.BaseSpeedMult + Elytra.StackSpeedMult * (stack - 1));
            speed *= 1f + 0.9f * pitch;
            var move = input.moveVector;
            move.y = 0f;
            float sideways = Vector3.Dot(move, right);
            float forward = Vector3.Dot(move, fwd);
            var dir = (fwd + right * sideways * 0.4f).normalized; // WASD is a little use
            // With no forward input the factor is Lerp(0.65, 1, 0.6) = 0.86; holding back gives
            // 0.65, holding forward gives 1.
            speed *= Mathf.Lerp(0.65f, 1f, Mathf.Clamp01(forward + 0.6f));

            var v = motor.velocity;
            // Horizontal velocity moves at most 24 per second toward the target, so turns and
            // speed changes take time.
            var horizontal = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), dir * speed, 24f * dt);
            float sink = Mathf.Lerp(Elytra.BaseSink / (1f + 0.2f * (stack - 1)), 18f, pitch);
            // When falling faster than the sink rate, as on entering a glide from a long drop,
            // vertical speed brakes at 45 per second; otherwise it eases at 15. A full dive raises
            // the sink rate to 18.
            float vy = Mathf.MoveTowards(v.y, -sink, (v.y < -sink ? 45f : 15f) * dt);
            motor.velocity = new Vector3(horizontal.x, vy, horizontal.z);
            // Set every tick so the motor's own air control does not override the velocity written
            // here.
            motor.disableAirControlUntilCollision = true;
            airControlTaken = true;
        }

        // -------- The wings, built from nothing --------

        private void BuildWings()
        {
            wings = new GameObject("ElytraWings").transform;
            wingR = MakeWing(1f);
            wingL = MakeWing(-1f);
        }

        private Transform MakeWing(float side)
        {
            var part = new GameObject(side > 0 ? "WingR" : "WingL").transform;
            part.SetParent(wings, false);
            part.localPosition = new Vector3(0.12f * side, 0f, 0f); // to either side of the spine
            var art = new GameObject("Art").transform;
            art.SetParent(part, false);
            // At 0.05, a wing about 21 box units long comes to about 1 unit, before the body-size
            // scale.
            art.localScale = Vector3.one * 0.05f;
            // The membrane first, then the bone that holds it: the bone is a hair
            // thicker, so where the two surfaces meet, the bone's colour is seen.
            EndItems.Mesh(art, "Membrane", Elytra.membrane, b => Elytra.WingBoxes(b, side));
            EndItems.Mesh(art, "Rib", Elytra.frame, b => Elytra.RibBoxes(b, side));
            return part;
        }

        private void LateUpdate()
        {
            if (!body || !wings) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            // On the authority machine the real glide state is used.
            bool want = gliding;
            if (!body.hasEffectiveAuthority)
            {
                // Remote players: guess the glide from how the body moves.
                var vel = (body.transform.position - lastPos) / dt;
                smoothedVel = Vector3.Lerp(smoothedVel, vel, dt * 8f);
                var m = body.characterMotor;
                bool airborne = m ? !m.isGrounded : true;
                float planar = new Vector2(smoothedVel.x, smoothedVel.z).magnitude;
                // Looks like gliding when airborne, falling between 0.5 and 4.5 per second, and
                // moving faster than 6 horizontally. The wings open after 0.35 s of this, and a
                // short break only slowly runs the timer back down.
                bool looks = airborne && smoothedVel.y < -0.5f && smoothedVel.y > -4.5f && planar > 6f;
                remoteGlideTimer = looks ? remoteGlideTimer + dt : Mathf.Max(0f, remoteGlideTimer - dt * 3f);
                want = remoteGlideTimer > 0.35f;
            }
            lastPos = body.transform.position;
            visualGlide = want ? 1f : 0f;
            // open moves at 4 per second, so fully opening or closing takes 0.25 s.
            open = Mathf.MoveTowards(open, visualGlide, dt * 4f);

            if (want && !soundOn) StartSound();
            else if (!want && soundOn) StopSound();

            // Scaled to the body's size.
            float scale = Mathf.Clamp(body.radius / 0.6f, 0.7f, 1.8f);
            var fwd = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            var chest = FindChest();
            var anchor = chest ? chest.position : body.corePosition + Vector3.up * 0.4f * scale;
            // Placed above and behind the Chest bone, or near the core when the model has no Chest
            // child.
            wings.position = anchor + Vector3.up * 0.2f * scale - fwd * 0.22f * scale;
            wings.rotation = Quaternion.LookRotation(fwd);
            wings.localScale = Vector3.one * scale;
            // Hidden while the body's model is hidden.
            var mdl = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform : null;
            bool absent = body.modelLocator && mdl && !mdl.gameObject.activeInHierarchy;
            // SetActive is called only when visibility actually has to change.
            if (wings.gameObject.activeSelf == absent) wings.gameObject.SetActive(!absent);

            float smooth = Mathf.SmoothStep(0f, 1f, open);
            // Once nearly open, the wings sway by up to 3 degrees, and the left wing mirrors the
            // right's roll.
            float fold = open > 0.9f ? Mathf.Sin(Time.time * 3f) * 3f : 0f;
            wingR.localRotation = Quaternion.Euler(Mathf.Lerp(12f, 18f, smooth), 0f, Mathf.Lerp(6f, 78f, smooth) + fold);
            wingL.localRotation = Quaternion.Euler(Mathf.Lerp(12f, 18f, smooth), 0f, -Mathf.Lerp(6f, 78f, smooth) - fold);
        }

        private Transform FindChest()
        {
            // A found chest is cached; while none is found, the lookup runs again every frame.
            if (chestCache) return chestCache;
            var mdl = body.modelLocator ? body.modelLocator.modelTransform : null;
            var locator = mdl ? mdl.GetComponent<ChildLocator>() : null;
            chestCache = locator ? locator.FindChild("Chest") : null;
            return chestCache;
        }

        private void StartSound()
        {
            soundOn = true;
            loopId = Util.PlaySound("Play_UI_podSteamLoop", body.gameObject);
        }

        private void StopSound()
        {
            if (!soundOn) return;
            soundOn = false;
            // With the body gone, the stop event has no object to target, so the playing ID saved
            // in StartSound is stopped directly.
            if (body) Util.PlaySound("Stop_UI_podSteamLoop", body.gameObject);
            else if (loopId != 0) AkSoundEngine.StopPlayingID(loopId);
        }
    }
}
