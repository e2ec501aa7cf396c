/*
 * Gives one local player's hero session its abilities and on-screen feedback. Activate picks a
 * cooldown for an Ability, asks HeroState.Consume for the slot, then dispatches to web, pull,
 * shot, shockwave, dash, blink, leap or flight routines. Those routines query physics through Cast
 * and IsProp and push loose props with velocity-change forces. They also spawn short-lived
 * LineRenderer lines through NewEffect, which UpdateEffects and ClearEffects later destroy. Flags
 * and timers set here (flying, zipping, jumpQueued, dashUntil, travelUntil) are acted on by
 * TickPowers in the physics step. DrawHud draws the player's panel, messages, crosshair and sense
 * markers inside that player's camera viewport.
 */
using System;
using UnityEngine;

namespace HeroWobbly
{
    internal sealed partial class HeroSession : IDisposable
    {
        // Physics layer 2 (Ignore Raycast) is left out of every query.
        const int QueryMask = ~(1 << 2);

        // Events reported by HeroState.ReadButtons.
        const int ToggleEvent = 1;
        /// <summary>
        /// Both values are single bits and UpdatePowers tests them with a bitwise AND, so one
        /// ReadButtons result can report a toggle and a hero change together.
        /// </summary>
        const int NextHeroEvent = 2;

        /// <summary>
        /// Created on first use by NewEffect and shared by every effect line of this session;
        /// Dispose destroys it.
        /// </summary>
        Material effectMaterial;
        readonly Plugin owner;
        public readonly int LocalId;
        /// <summary>
        /// A value of zero or more overrides the joystick lookup in ResolveController; a negative
        /// value means the pad is resolved from the player's Rewired joysticks.
        /// </summary>
        readonly int forcedPad;
        internal PlayerCharacter Character;
        internal PlayerCharacterMovement Movement;
        PlayerBody Body;
        Rigidbody Hip;
        PlayerController controller;
        PlayerControllerInputManager inputManager;
        Camera view;
        readonly HeroState state;
        /// <summary>
        /// Remembers the last state sent to the input manager, so BlockInteraction only calls
        /// Enable or Disable when the wanted state changes.
        /// </summary>
        bool interactionBlocked;
        bool suitWanted;
        /// <summary>
        /// Flipped by D-pad Left or, for the first local player, F8; enlarges the HUD panel from 92
        /// to 252 units to list bindings.
        /// </summary>
        bool help;
        /// <summary>
        /// Result of CanPlay from the latest Update; FilterInput, PhysicsTick, LateUpdate and the
        /// HUD crosshair all require it.
        /// </summary>
        bool ready;
        /// <summary>
        /// Set by Fail; while true, Update, PhysicsTick and FilterInput do nothing, and LateUpdate
        /// only hides the web and clears effects.
        /// </summary>
        bool faulted;
        /// <summary>
        /// True only in a ready frame with powers enabled and a connected pad; drives input
        /// filtering, interaction blocking and the crosshair.
        /// </summary>
        bool PowerLayer;
        bool flying;
        bool pullHeld;
        /// <summary>
        /// While Time.time is before this, TickPowers keeps driving the ragdoll toward dashVelocity
        /// and FilterInput zeroes the movement stick.
        /// </summary>
        float dashUntil;
        Vector3 dashVelocity;
        /// <summary>
        /// Unscaled time of the next FindCharacter attempt, so a missing character is searched for
        /// at most once per second.
        /// </summary>
        float nextScan;
        float nextSuitCheck;
        float nextSenseScan;
        float messageUntil;
        /// <summary>
        /// Earliest time another jump may be queued; Climb also waits for it, so a jump is not
        /// braked by the wall grip.
        /// </summary>
        float jumpAfter;
        float senseUntil;
        /// <summary>
        /// Hero sense cooldown end; it is set 10 s after activation, while the sense itself lasts 6
        /// s.
        /// </summary>
        float senseReady;
        float nextTrail;
        float nextGuard;
        Costume costume;
        LineRenderer web;
        Material webMaterial;
        Transform anchorTransform;
        /// <summary>
        /// Hit point in the anchor transform's local space, so the web end follows the anchor if
        /// that object moves or rotates.
        /// </summary>
        Vector3 anchorLocal;
        Vector3 anchorWorld;
        /// <summary>
        /// Anchor world point from the previous physics step; WebPhysics derives the anchor's
        /// velocity from the change.
        /// </summary>
        Vector3 lastAnchor;
        Collider anchorCollider;
        /// <summary>
        /// Prop being pulled; TickPowers clears it when the pull button is released, the prop is
        /// out of range or within 1.1 m, or the flash window ends.
        /// </summary>
        Rigidbody pullBody;
        /// <summary>
        /// Longest rope length allowed while swinging; it starts at 94% of the hit distance, is at
        /// least 3 m, and LT shortens it.
        /// </summary>
        float ropeLength;
        float zipUntil;
        /// <summary>
        /// The web is drawn until this time; FirePull also uses it as the pull's 3 s limit.
        /// </summary>
        float webFlashUntil;
        /// <summary>
        /// While in the future, UpdateCollisionProtection keeps the ragdoll on continuous collision
        /// and TickPowers caps its speed at Speed.
        /// </summary>
        float travelUntil;
        Vector3 flashEnd;
        bool swinging;
        bool zipping;
        bool climbing;
        /// <summary>
        /// Set by button handling in Update and consumed in the next TickPowers, so the velocity
        /// change happens in the physics step.
        /// </summary>
        bool jumpQueued;
        bool rescueQueued;
        /// <summary>
        /// Last recorded standing spot on a level, static surface, restored by the rescue button.
        /// </summary>
        Vector3 safePosition;
        Quaternion safeRotation;
        bool hasSafePosition;
        GUIStyle titleStyle;
        GUIStyle textStyle;
        GUIStyle smallStyle;
        /// <summary>
        /// True while the ragdoll bodies use ContinuousDynamic and collisionModes holds the modes
        /// to restore.
        /// </summary>
        bool collisionProtected;

        void Activate(Ability ability, int slot)
        {
            // Cooldowns in seconds, passed with the current time to HeroState.Consume; Ricochet
            // and Lightning share 0.8 s, and abilities not listed, such as Zip, Pull, Leap or
            // Flight, use 0.3 s.
            float cooldown;
            switch (ability)
            {
                case Ability.Shockwave:
                    cooldown = 2f;
                    break;
                case Ability.Blink:
                    cooldown = 1.8f;
                    break;
                case Ability.Dash:
                    cooldown = 0.85f;
                    break;
                case Ability.Ricochet:
                case Ability.Lightning:
                    cooldown = 0.8f;
                    break;
                default:
                    cooldown = 0.3f;
                    break;
            }

            // The check runs before dispatch, so an ability that then refuses, such as Swim out of
            // water, has still gone through Consume for its slot.
            if (!state.Consume(slot, Time.time, cooldown))
            {
                return; // Recharging. Signature abilities should not spam per frame.
            }

            switch (ability)
            {
                // A second use while zipping cancels the zip instead of firing a new web.
                case Ability.Zip:
                    if (zipping)
                    {
                        StopTravel();
                    }
                    else
                    {
                        StartWeb(zip: true);
                    }
                    break;
                case Ability.Pull:
                    FirePull();
                    break;
                case Ability.Blast:
                    Shoot(0);
                    break;
                case Ability.Ricochet:
                    Shoot(2);
                    break;
                case Ability.Lightning:
                    Shoot(3);
                    break;
                case Ability.Shockwave:
                    Shockwave();
                    break;
                case Ability.Dash:
                    Dash();
                    break;
                case Ability.Blink:
                    Blink();
                    break;
                case Ability.Leap:
                    // Queues a 1.3x jump for TickPowers; a scale above 1 also selects the larger
                    // 12 m/s forward boost there.
                    if (Movement.IsGrounded() || climbing)
                    {
                        jumpQueued = true;
                        queuedJumpScale = 1.3f;
                        jumpAfter = Time.time + 0.6f;
                    }
                    break;
                case Ability.Flight:
                case Ability.Swim:
                    if (ability == Ability.Swim && !Movement.IsInWater())
                    {
                        Notify("Water flight works in water. Use A to leap on land.");
                        break;
                    }
                    // Read before StopTravel, which clears flying; reading it afterwards would
                    // always yield true and flight could never be switched off.
                    bool enable = !flying;
                    StopTravel();
                    flying = enable;
                    if (enable)
                    {
                        // Releasing grabs and, on the ground, adding 5 m/s upward lifts the
                        // ragdoll clear of the floor before Drive takes over.
                        Body.ForceLetGoEverything();
                        if (Movement.IsGrounded())
                        {
                            Body.SetRagdollVelocity(Vector3.up * 5f);
                        }
                    }
                    Notify(flying ? "FLIGHT ON: stick moves, A rises, B descends. Y to stop." : "Flight off.");
                    break;
            }
        }
        bool IsProp(Collider c)
        {
            // A prop is a live collider outside this character whose non-kinematic rigidbody
            // weighs at most 1200 and belongs to no PlayerCharacter and no RagdollPart.
            return c
                && !IsOwn(c.transform)
                && c.attachedRigidbody
                && !c.attachedRigidbody.isKinematic
                && !c.GetComponentInParent<PlayerCharacter>()
                && !c.attachedRigidbody.GetComponent<RagdollPart>()
                && c.attachedRigidbody.mass <= 1200f;
        }

        void FirePull()
        {
            // Aim also requires a clear line from the body to the point, so a target seen by the
            // camera but hidden from the hero is refused.
            if (!Aim(out RaycastHit hit))
            {
                Notify("Aim at a loose physics object to pull it.");
                return;
            }
            // The flash is set before the prop test, so a miss on scenery still shows the web for
            // 0.25 s; a valid prop extends it to 3 s, which TickPowers treats as the pull's time
            // limit.
            flashEnd = hit.point;
            webFlashUntil = Time.time + 0.25f;
            if (!IsProp(hit.collider))
            {
                Notify("Pull works on loose props, not scenery or other players.");
                return;
            }
            pullBody = hit.rigidbody;
            webFlashUntil = Time.time + 3f;
            Notify("Keep holding the pull button. Release to let go.");
        }

        void Shoot(int mode)
        {
            // Aims from the screen center up to 65 m, but the shot leaves from 0.55 m above the
            // hip toward that point, so it starts at the body while matching the crosshair.
            Ray ray = view.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            Vector3 target = Cast(ray.origin, ray.direction, 65f, out RaycastHit aimed) ? aimed.point : ray.origin + ray.direction * 65f;
            Vector3 origin = Hip.position + Vector3.up * 0.55f;
            Vector3 direction = (target - origin).normalized;
            // Ricochet (mode 2) splits the 65 m into three legs of about 21.7 m each; other modes
            // use one 65 m leg.
            int segments = mode == 2 ? 3 : 1;
            // Cleared once per shot so each rigidbody is pushed at most once across all legs and
            // the lightning chain.
            affected.Clear();
            for (int segment = 0; segment < segments; segment++)
            {
                bool struck = Cast(origin, direction, 65f / segments, out RaycastHit hit);
                Vector3 end = struck ? hit.point : origin + direction * (65f / segments);
                // Lightning lines last 0.30 s and others 0.20 s; ricochet lines are 0.10 wide and
                // others 0.065.
                EffectLine(origin, end, mode == 3 ? 0.30f : 0.20f, mode == 2 ? 0.10f : 0.065f);
                if (!struck)
                {
                    break;
                }
                if (IsProp(hit.collider) && affected.Add(hit.rigidbody.GetInstanceID()))
                {
                    // Lightning gives 15 m/s along the shot, other modes 11 m/s, each plus 3 m/s
                    // upward.
                    hit.rigidbody.AddForce(direction * (mode == 3 ? 15f : 11f) + Vector3.up * 3f, ForceMode.VelocityChange);
                }
                if (mode == 3)
                {
                    ChainLightning(end);
                }
                // The next leg reflects off the surface and starts 0.12 m out along the normal, so
                // its cast does not hit the same face at zero distance.
                direction = Vector3.Reflect(direction, hit.normal);
                origin = hit.point + hit.normal * 0.12f;
            }
        }

        void ChainLightning(Vector3 origin)
        {
            // Results past the 128-entry senseBuffer are dropped by the non-allocating query.
            int count = Physics.OverlapSphereNonAlloc(origin, 9f, senseBuffer, QueryMask, QueryTriggerInteraction.Ignore);
            int jumps = 0;
            // Arcs to at most 4 props within 9 m of the strike point, skipping any body this shot
            // already pushed.
            for (int i = 0; i < count && jumps < 4; i++)
            {
                Collider c = senseBuffer[i];
                if (!IsProp(c) || !affected.Add(c.attachedRigidbody.GetInstanceID()))
                {
                    continue;
                }
                Vector3 target = c.attachedRigidbody.worldCenterOfMass;
                // The check ray stops 0.2 m short of the target's center of mass; a hit on the
                // target's own body still counts as clear.
                if (!Cast(origin + Vector3.up * 0.15f, (target - origin).normalized, (target - origin).magnitude - 0.2f, out RaycastHit blocked) || blocked.rigidbody == c.attachedRigidbody)
                {
                    EffectLine(origin, target, 0.30f, 0.045f);
                    c.attachedRigidbody.AddForce(Vector3.up * 9f + (target - origin).normalized * 7f, ForceMode.VelocityChange);
                    jumps++;
                }
            }
        }

        void Shockwave()
        {
            // Range is 10 m when the hero's name matches the one string tested here, otherwise 7
            // m; peak strength is 25 or 16 on the same test.
            float range = Hero.Name == "Hulk" ? 10f : 7f;
            int count = Physics.OverlapSphereNonAlloc(Hip.position, range, senseBuffer, QueryMask, QueryTriggerInteraction.Ignore);
            affected.Clear();
            for (int i = 0; i < count; i++)
            {
                Collider c = senseBuffer[i];
                if (!IsProp(c) || !affected.Add(c.attachedRigidbody.GetInstanceID()))
                {
                    continue;
                }
                Vector3 delta = c.attachedRigidbody.worldCenterOfMass - Hip.position;
                // Props behind other geometry are skipped; the check ray stops 0.3 m short of the
                // prop's center of mass.
                if (Cast(Hip.position, delta.normalized, Mathf.Max(0f, delta.magnitude - 0.3f), out RaycastHit blocked) && blocked.rigidbody != c.attachedRigidbody)
                {
                    continue;
                }
                // Strength falls off linearly with distance: at 3.5 m of a 7 m range, 16 * 0.5
                // gives 8 m/s outward plus 2.8 m/s upward.
                float strength = (Hero.Name == "Hulk" ? 25f : 16f) * Mathf.Clamp01(1f - delta.magnitude / range);
                c.attachedRigidbody.AddForce(delta.normalized * strength + Vector3.up * strength * 0.35f, ForceMode.VelocityChange);
            }
            Ring(Hip.position, Vector3.up, range * 0.65f, 0.40f);
            Notify(Hero.Name + " shockwave!");
        }

        void Guard()
        {
            Vector3 origin = Hip.position + Vector3.up * 0.35f;
            Vector3 forward = view.transform.forward;
            // Searches a 2.5 m sphere centered 1 m ahead of the chest along the camera's forward.
            int count = Physics.OverlapSphereNonAlloc(origin + forward, 2.5f, senseBuffer, QueryMask, QueryTriggerInteraction.Ignore);
            affected.Clear();
            for (int i = 0; i < count; i++)
            {
                Collider c = senseBuffer[i];
                if (!IsProp(c) || !affected.Add(c.attachedRigidbody.GetInstanceID()))
                {
                    continue;
                }
                Vector3 delta = c.attachedRigidbody.worldCenterOfMass - origin;
                // Only props in front of the camera direction are deflected.
                if (Vector3.Dot(delta.normalized, forward) < 0.1f)
                {
                    continue;
                }
                // Relative speed along the line to the prop; a negative value means it is closing
                // on the hero.
                float closing = Vector3.Dot(c.attachedRigidbody.velocity - Hip.velocity, delta.normalized);
                if (closing < -1f)
                {
                    // Pushes back at the closing speed plus 8, up to 35; a prop closing at 5 m/s
                    // is sent away at 13 m/s.
                    c.attachedRigidbody.AddForce(delta.normalized * Mathf.Min(35f, -closing + 8f), ForceMode.VelocityChange);
                }
            }
            Ring(origin + forward * 1.15f, forward, 0.9f, 0.16f);
        }

        void Drive(Vector3 desired, bool gravityCompensation)
        {
            // Looks ahead as far as one fixed step travels plus 0.55 m; at 20 m/s and a 0.02 s
            // step that is 0.95 m.
            float stoppingSpace = desired.magnitude * Time.fixedDeltaTime + 0.55f;
            if (desired.sqrMagnitude > 0.01f)
            {
                RaycastHit[] hits = Physics.SphereCastAll(Hip.position + Vector3.up * 0.15f, 0.30f, desired.normalized, stoppingSpace, QueryMask, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider && !IsOwn(hit.collider.transform) && Vector3.Dot(desired, hit.normal) < -0.1f)
                    {
                        // Each surface met head-on turns the motion along that surface and keeps
                        // 65% of it, so the hero slides along walls instead of driving into them.
                        desired = Vector3.ProjectOnPlane(desired, hit.normal) * 0.65f;
                    }
                }
            }
            // A proportional controller with gain 12 toward the desired velocity; gravity is
            // cancelled when requested so hovering holds height.
            Vector3 acceleration = (desired - Hip.velocity) * 12f - (gravityCompensation ? Physics.gravity : Vector3.zero);
            AccelerateBody(Vector3.ClampMagnitude(acceleration, 150f));
            // Refreshing the window keeps collision protection and the speed cap active while
            // Drive is in use.
            travelUntil = Time.time + 1f;
        }
        void Dash()
        {
            // Dashes along the camera's heading flattened onto the horizontal plane and refuses
            // when anything lies within 2.5 m ahead.
            Vector3 forward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up).normalized;
            if (Cast(Hip.position + Vector3.up * 0.2f, forward, 2.5f, out _))
            {
                Notify("Dash path blocked.");
                return;
            }
            StopTravel();
            // The launch keeps a faster upward motion, with at least 3 m/s upward; TickPowers then
            // drives toward dashVelocity for 0.24 s.
            Body.SetRagdollVelocity(forward * Speed + Vector3.up * Mathf.Max(3f, Hip.velocity.y));
            dashVelocity = forward * Speed + Vector3.up * 3f;
            dashUntil = Time.time + 0.24f;
            travelUntil = Time.time + 1.2f;
            // A 3 m trail is drawn behind the hero.
            EffectLine(Hip.position, Hip.position - forward * 3f, 0.25f, 0.13f);
        }
        void Blink()
        {
            // The target must pass Aim's range and line-of-sight test and also lie within 35 m of
            // the hip.
            if (!Aim(out RaycastHit hit) || Vector3.Distance(Hip.position, hit.point) > 35f)
            {
                Notify("Aim at nearby clear ground (within 35 m).");
                return;
            }
            // A ray from 1.5 m above the hit, 3 m down, must find a static surface whose normal
            // has y of at least 0.7, which is no steeper than about 45 degrees.
            if (!Cast(hit.point + Vector3.up * 1.5f, Vector3.down, 3f, out RaycastHit ground) || ground.normal.y < 0.7f || ground.rigidbody)
            {
                Notify("Blink needs solid, level ground.");
                return;
            }
            Vector3 destination = ground.point + Vector3.up * 0.12f;
            // Needs an empty 0.35 m capsule from 0.4 to 1.4 m above the landing point so the body
            // does not appear inside geometry.
            if (Physics.CheckCapsule(destination + Vector3.up * 0.4f, destination + Vector3.up * 1.4f, 0.35f, QueryMask, QueryTriggerInteraction.Ignore))
            {
                Notify("Blink destination is too cramped.");
                return;
            }
            Vector3 old = Hip.position;
            // The move sets the player position, so the landing point for the feet is converted by
            // subtracting the feet-to-position offset.
            Vector3 feetOffset = Character.GetCenterFeetPosition() - Character.GetPlayerPosition();
            Vector3 adjustedPosition = destination - feetOffset;
            StopTravel();
            Character.SetPlayerPositionAndRotation(adjustedPosition, Character.GetPlayerRotation(), true);
            Body.SetRagdollVelocity(Vector3.zero);
            Ring(old, Vector3.up, 1f, 0.5f);
            Ring(adjustedPosition, Vector3.up, 1f, 0.5f);
            Notify("BLINK!");
        }

        LineRenderer NewEffect(float duration, float width)
        {
            // At most 60 lines exist; entries are appended in creation order, so the oldest is
            // destroyed first.
            if (effects.Count >= 60)
            {
                UnityEngine.Object.Destroy(effects[0].Line.gameObject);
                effects.RemoveAt(0);
            }
            // Returns null when no shader is found; EffectLine and Ring check for that and draw
            // nothing.
            if (!effectMaterial)
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (!shader)
                {
                    return null;
                }
                effectMaterial = new Material(shader);
            }
            GameObject obj = new GameObject("HeroWobbly P" + LocalId + " effect");
            obj.transform.SetParent(owner.transform);
            obj.layer = 2; // Ignore Raycast: never used as game geometry or pointed at.
            LineRenderer line = obj.AddComponent<LineRenderer>();
            line.sharedMaterial = effectMaterial;
            line.startColor = line.endColor = Energy;
            line.startWidth = line.endWidth = width;
            line.numCapVertices = 3;
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Expiry uses scaled time, so effects stay in place while the game's time is stopped.
            effects.Add(new Effect { Line = line, Until = Time.time + duration });
            return line;
        }

        void EffectLine(Vector3 from, Vector3 to, float duration, float width)
        {
            LineRenderer line = NewEffect(duration, width);
            if (!line)
            {
                return;
            }
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
        }

        void Ring(Vector3 center, Vector3 normal, float radius, float duration)
        {
            LineRenderer line = NewEffect(duration, 0.045f);
            if (!line)
            {
                return;
            }
            // 33 points at steps of pi/16 make 32 segments, and the last point repeats the first
            // to close the circle.
            line.positionCount = 33;
            // Rotates the circle, built in the XY plane, to lie perpendicular to the given normal.
            Quaternion rotation = Quaternion.FromToRotation(Vector3.forward, normal);
            for (int i = 0; i <= 32; i++)
            {
                float angle = i * Mathf.PI / 16f;
                line.SetPosition(i, center + rotation * new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius);
            }
        }
        void UpdateEffects()
        {
            // Walks backward so RemoveAt does not skip the next entry; entries whose line was
            // already destroyed are dropped too.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                if (!effects[i].Line || Time.time > effects[i].Until)
                {
                    if (effects[i].Line)
                    {
                        UnityEngine.Object.Destroy(effects[i].Line.gameObject);
                    }
                    effects.RemoveAt(i);
                }
            }
        }

        void ClearEffects()
        {
            foreach (Effect effect in effects)
            {
                if (effect.Line)
                {
                    UnityEngine.Object.Destroy(effect.Line.gameObject);
                }
            }
            effects.Clear();
        }

        public void DrawHud()
        {
            // Drawn per player; nothing is shown until a character and camera are attached.
            if (!Character || !view)
            {
                return;
            }
            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold };
                textStyle = new GUIStyle(GUI.skin.label) { fontSize = 14 };
                textStyle.normal.textColor = Color.white;
                smallStyle = new GUIStyle(textStyle) { fontSize = 12, wordWrap = true };
            }
            Rect viewport = view.rect;
            // GUI y runs downward, so the viewport's top edge maps to (1 - yMax) * height; a
            // bottom-half viewport on a 1080-pixel screen starts at 540.
            Rect screen = new Rect(viewport.x * Screen.width, (1f - viewport.yMax) * Screen.height, viewport.width * Screen.width, viewport.height * Screen.height);
            if (screen.width < 10f || screen.height < 10f)
            {
                return;
            }
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            GUI.BeginGroup(screen);
            try
            {
                // Scale the panel to the split-screen viewport, never above 1.15x.
                float scale = Mathf.Min(screen.width / 560f, screen.height / 390f, 1.15f);
                GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
                float width = Mathf.Min(418f, screen.width / scale - 24f);
                float panelHeight = help ? 252f : 92f;
                GUI.color = new Color(0.025f, 0.04f, 0.08f, 0.88f);
                GUI.DrawTexture(new Rect(12f, 12f, width, panelHeight), Texture2D.whiteTexture);
                GUI.color = Color.white;
                titleStyle.normal.textColor = Energy;
                GUI.Label(new Rect(24f, 20f, width - 20f, 28f), "P" + (LocalId + 1) + "  " + Hero.Name.ToUpperInvariant(), titleStyle);
                // Status priority: not ready, then no pad, then the current travel mode, then
                // powers on or off.
                string status = !ready
                    ? "Paused / menu / vehicle"
                    : !pad.Connected
                        ? "No assigned Xbox pad - see README"
                        : state.Enabled
                            ? flying ? "FLYING" : swinging ? "SWINGING" : climbing ? "CLIMBING" : "POWERS ON"
                            : "POWERS OFF";
                GUI.Label(new Rect(24f, 48f, width - 20f, 23f), status + "   |   LB: toggle   RB: hero", smallStyle);
                GUI.Label(new Rect(24f, 73f, width - 20f, 22f), "D-pad Left: " + (help ? "hide controls" : "show controls"), smallStyle);
                if (help)
                {
                    string bindings = "RT: " + Heroes.Label(Hero.Primary) + "\nY: " + Heroes.Label(Hero.Secondary) + "\nX: " + Heroes.Label(Hero.Utility) + "\nB: " + Heroes.Label(Hero.Defense)
                        + "\nA: super jump (flight: rise; B: descend)\nLT: reel web / slow flight\nD-pad Up: sense | Down: rescue | Right: suit";
                    GUI.Label(new Rect(24f, 107f, width - 22f, 145f), bindings, textStyle);
                }
                // Messages from Notify stay for 4 s of unscaled time, shown in a box under the
                // panel.
                if (Time.unscaledTime < messageUntil)
                {
                    GUI.color = new Color(0.025f, 0.04f, 0.08f, 0.90f);
                    GUI.DrawTexture(new Rect(12f, panelHeight + 20f, width, 49f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(24f, panelHeight + 26f, width - 24f, 40f), message, smallStyle);
                }
                // The matrix is reset before the crosshair and sense labels so they sit at true
                // viewport pixels, unscaled.
                GUI.matrix = oldMatrix;
                if (ready && PowerLayer)
                {
                    GUI.color = Energy;
                    float cx = screen.width * 0.5f, cy = screen.height * 0.5f;
                    GUI.DrawTexture(new Rect(cx - 6f, cy - 1f, 12f, 2f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(cx - 1f, cy - 6f, 2f, 12f), Texture2D.whiteTexture);
                    if (Time.time < senseUntil)
                    {
                        foreach (Transform target in senseTargets)
                        {
                            if (!target)
                            {
                                continue;
                            }
                            Vector3 point = view.WorldToViewportPoint(target.position);
                            // Labels only targets in front of the camera and inside the viewport;
                            // y is flipped for GUI coordinates.
                            if (point.z > 0f && point.x > 0f && point.x < 1f && point.y > 0f && point.y < 1f)
                            {
                                GUI.Label(new Rect(point.x * screen.width - 24f, (1f - point.y) * screen.height - 16f, 80f, 26f), "[" + Vector3.Distance(Hip.position, target.position).ToString("0") + "m]", smallStyle);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Restores GUI state and closes the group even if drawing throws, so other
                // players' HUDs are unaffected.
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// One effect line and its expiry in Time.time.
        /// </summary>
        sealed class Effect
        {
            public LineRenderer Line;
            public float Until;
        }
    }
}
