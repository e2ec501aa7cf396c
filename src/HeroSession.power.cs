/*
 * Runs the per-frame and per-physics-step cycle of one local player's hero session. Update finds
 * the player's character, resolves and claims an XInput pad, checks CanPlay, and turns button
 * presses into power toggles, hero changes and ability calls. PhysicsTick then applies queued
 * jumps and rescues and the flight, speed, glide, climb, web and pull forces to the ragdoll
 * bodies, while LateUpdate draws the web and refreshes hero sense targets. FilterInput removes the
 * game's own jump, grab, ragdoll and, during travel, stick input while powers are active.
 * Exceptions in these paths reach Fail, which logs, marks the session faulted and releases the
 * character.
 */
using System;
using System.Collections.Generic;
using Rewired.Platforms.Windows.XInput;
using UnityEngine;

namespace HeroWobbly
{
    internal sealed partial class HeroSession
    {
        /// <summary>
        /// XInput user index 0 to 3 read by this session, or -1 when none is assigned.
        /// </summary>
        public int AssignedPad { get; private set; }
        Hero Hero { get { return Heroes.All[state.Index]; } }

        /// <summary>
        /// True only while the session is healthy with powers enabled, a connected pad, and a live,
        /// local, server-side character.
        /// </summary>
        internal bool KnockoutProtection { get { return !faulted && state.Enabled && pad.Connected && Character && controller && controller.IsLocal() && Character.IsServer() && !Character.IsDead(); } }
        internal bool AquaticProtection { get { return !faulted && state.Enabled && pad.Connected && Hero.Secondary == Ability.Swim; } }

        /// <summary>
        /// The configured limit caps each hero's own speed: a limit of 20 with a hero speed of 30
        /// gives 20.
        /// </summary>
        float Speed { get { return Mathf.Min(owner.SpeedLimit.Value, Hero.Speed); } }
        Color Energy { get { return ColorOf(Hero.EnergyColor); } }
        internal static Color ColorOf(uint rgb)
        {
            // Unpacks 0xRRGGBB into channels from 0 to 1 with full alpha; 0xFF8000 gives (1,
            // 0.502, 0).
            return new Color(((rgb >> 16) & 255u) / 255f, ((rgb >> 8) & 255u) / 255f, (rgb & 255u) / 255f);
        }
        readonly List<Effect> effects = new List<Effect>();
        /// <summary>
        /// Instance IDs of rigidbodies already pushed by the current shot, shockwave or guard pass;
        /// each of those clears it first.
        /// </summary>
        readonly HashSet<int> affected = new HashSet<int>();
        readonly Controls pad = new Controls();
        /// <summary>
        /// One token used for both disabling and enabling interactor input, so the enable call
        /// matches the earlier disable.
        /// </summary>
        readonly object interactionHandle = new object();
        float queuedJumpScale = 1f;
        string message = "Tap LB to activate your hero.";
        /// <summary>
        /// bodies and collisionModes are parallel lists: collisionModes[i] holds the mode to
        /// restore on bodies[i]. They are filled together in FindCharacter and cleared together in
        /// ReleaseCharacter.
        /// </summary>
        readonly List<Rigidbody> bodies = new List<Rigidbody>();
        readonly List<CollisionDetectionMode> collisionModes = new List<CollisionDetectionMode>();
        /// <summary>
        /// Shared by the shot chain, shockwave, guard and sense scans; each query uses at most 128
        /// colliders.
        /// </summary>
        readonly Collider[] senseBuffer = new Collider[128];
        readonly List<Transform> senseTargets = new List<Transform>();
        /// <summary>
        /// Keeps one sense marker per transform even when a body has several colliders.
        /// </summary>
        readonly HashSet<int> sensedIds = new HashSet<int>();

        public HeroSession(Plugin plugin, int localId, int controllerIndex, int initialHero)
        {
            owner = plugin;
            LocalId = localId;
            forcedPad = controllerIndex;
            // No pad until the first Update resolves one; the suit preference starts from
            // configuration.
            AssignedPad = -1;
            state = new HeroState(initialHero);
            suitWanted = owner.Suits.Value;
        }

        public void Update()
        {
            if (faulted)
            {
                return;
            }
            try
            {
                // Any exception is sent to Fail, which stops this session and keeps the error out
                // of the caller's update loop.
                UpdatePowers();
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        int ResolveController()
        {
            // Without an attached controller there is no pad to read.
            if (!controller)
            {
                return -1;
            }
            if (forcedPad >= 0)
            {
                return forcedPad; // Explicitly assigned pad for simultaneous split-screen players.
            }
            Rewired.Player rewired = Character.GetRewiredPlayer();
            if (rewired != null)
            {
                // Uses the first joystick of the player's Rewired profile whose XInput extension
                // reports a user index from 0 to 3.
                foreach (Rewired.Joystick joystick in rewired.controllers.Joysticks)
                {
                    XInputControllerExtension xinput = joystick.GetExtension<XInputControllerExtension>();
                    if (xinput != null && xinput.userIndex >= 0 && xinput.userIndex < 4)
                    {
                        return xinput.userIndex;
                    }
                }
            }
            return -1;
        }

        void UpdatePowers()
        {
            // When the character is missing or the controller now owns a different one, everything
            // is released, and a new search runs at most once per second of unscaled time.
            if (!Character || !controller || controller.GetPlayerCharacter() != Character)
            {
                ReleaseCharacter();
                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + 1f;
                    FindCharacter();
                }
            }
            int desiredPad = ResolveController();
            if (desiredPad >= 0 && owner.ControllerClaimed(desiredPad, this))
            {
                desiredPad = -1; // Never let two split-screen players use the same controller.
            }
            // A pad change drops held buttons and turns powers off, so a handed-over pad cannot
            // fire abilities or keep powers on by itself.
            if (desiredPad != AssignedPad)
            {
                AssignedPad = desiredPad;
                pad.Feed(false, 0, 0, 0, 0, 0); // Ignore buttons still held across handover.
                if (state.Enabled)
                {
                    state.Disconnect();
                    ResetAbilities();
                    RefreshCostume();
                }
            }
            bool wasConnected = pad.Connected;
            pad.Poll(AssignedPad);
            // Only the transition from connected to disconnected notifies and resets.
            if (wasConnected && !pad.Connected)
            {
                state.Disconnect();
                ResetAbilities();
                RefreshCostume();
                Notify("Controller disconnected. Reconnect, then tap LB.");
            }
            // While CanPlay fails, the power layer, interaction block and abilities are cleared
            // each frame until it passes again.
            ready = CanPlay();
            if (!ready)
            {
                PowerLayer = false;
                BlockInteraction(false);
                ResetAbilities();
                return;
            }

            int events = state.ReadButtons(pad);
            if ((events & ToggleEvent) != 0)
            {
                ResetAbilities();
                RefreshCostume();
                // KnockoutProtection requires powers enabled, so the wake-up only runs when powers
                // are switched on.
                if (KnockoutProtection)
                {
                    RagdollController ragdoll = Character.GetRagdollController();
                    if (ragdoll && ragdoll.IsKnockedout())
                    {
                        ragdoll.Wakeup(true);
                    }
                }
                Notify(state.Enabled ? Hero.Name + " powers ON!" : "Powers OFF - normal game controls.");
            }
            if ((events & NextHeroEvent) != 0)
            {
                ResetAbilities();
                RefreshCostume();
                // Recolors the web to the new hero; effect lines take their color when they are
                // created.
                if (webMaterial)
                {
                    webMaterial.color = Energy;
                }
                Notify(Hero.Name + " selected. " + (state.Enabled ? "Powers ready!" : "Tap LB to activate."));
            }
            if (pad.DownNow(Controls.Left))
            {
                help = !help;
            }
            // Keyboard toggle for the first local player.
            if (LocalId == 0 && Input.GetKeyDown(KeyCode.F8))
            {
                help = !help;
            }
            // Interaction is blocked exactly while the power layer is on, so the face buttons
            // serve abilities instead of game interactions.
            PowerLayer = state.Enabled && pad.Connected;
            BlockInteraction(PowerLayer);
            if (!PowerLayer)
            {
                StopTravel();
                return;
            }

            if (pad.DownNow(Controls.Right))
            {
                suitWanted = !suitWanted;
                RefreshCostume();
            }
            // Hidden renderers of the costume are refreshed every 2 s of unscaled time.
            if (Time.unscaledTime >= nextSuitCheck)
            {
                nextSuitCheck = Time.unscaledTime + 2f;
                costume?.RefreshHiddenRenderers();
            }

            // Recomputed every frame; TickPowers drops the pulled prop once this goes false.
            pullHeld = (Hero.Primary == Ability.Pull && pad.Trigger) || (Hero.Utility == Ability.Pull && pad.Held(Controls.X));
            // For a Swing primary the trigger swings: a new press attaches and release ends the
            // swing.
            if (Hero.Primary == Ability.Swing)
            {
                if (pad.Trigger && !pad.PreviousTrigger)
                {
                    StartWeb(zip: false);
                }
                if (!pad.Trigger)
                {
                    swinging = false;
                }
            }
            else if (pad.Trigger && Hero.Primary != Ability.Speed && ((Hero.Primary != Ability.Pull && Hero.Primary != Ability.Dash) || !pad.PreviousTrigger))
            {
                Activate(Hero.Primary, 0);
            }
            if (pad.DownNow(Controls.Y))
            {
                Activate(Hero.Secondary, 1);
            }
            if (pad.DownNow(Controls.X))
            {
                Activate(Hero.Utility, 2);
            }
            // Jumps, and the wall grip that would brake one, are refused for 0.6 s after one. While
            // flying, A rises instead.
            if (pad.DownNow(Controls.A) && !flying && Time.time >= jumpAfter && (Movement.IsGrounded() || climbing || swinging || zipping))
            {
                jumpQueued = true;
                queuedJumpScale = 1f;
                jumpAfter = Time.time + 0.6f;
            }
            if (pad.DownNow(Controls.Up))
            {
                StartSense();
            }
            if (pad.DownNow(Controls.Down))
            {
                // Handled in the next TickPowers so the teleport happens in the physics step.
                rescueQueued = true;
            }
        }

        bool CanPlay()
        {
            // Also fails while in water unless the hero's secondary is Swim, when the window is
            // not focused, and while time is paused (timeScale at 0.01 or below).
            return Character && controller && Hip && Movement && Body && view && Character.isActiveAndEnabled && controller.IsLocal() && Character.IsServer()
                && !Character.IsDead() && !Character.IsSleeping() && !Character.IsInBed() && !Character.IsInCutscene() && !Character.HasEnteredAction()
                && !controller.IsInFreeCam() && inputManager && inputManager.IsGameplayInputEnabled() && !inputManager.IsCursorVisible()
                && !Movement.IsNoClipEnabled() && (!Movement.IsInWater() || Hero.Secondary == Ability.Swim) && !Hip.isKinematic && Application.isFocused
                && Time.timeScale > 0.01f;
        }

        void FindCharacter()
        {
            foreach (PlayerController candidate in UnityEngine.Object.FindObjectsOfType<PlayerController>())
            {
                // Takes the first local controller whose local player id equals this session's id.
                if (candidate.IsLocal() && candidate.GetLocalPlayerid() == LocalId)
                {
                    PlayerCharacter character = candidate.GetPlayerCharacter();
                    if (!character)
                    {
                        continue;
                    }
                    // Powers only run on the host side, so the search stops with a notice for a
                    // client character.
                    if (!character.IsServer())
                    {
                        Notify("Load your own world: single-player or local co-op host.");
                        break;
                    }
                    PlayerBody playerBody = character.GetPlayerBody();
                    Rigidbody hipRigidbody = character.GetHipRigidbody();
                    PlayerCharacterMovement movement = character.GetPlayerCharacterMovement();
                    GameplayCamera gameplayCamera = candidate.GetGameplayCamera();
                    if (playerBody && hipRigidbody && movement && gameplayCamera && gameplayCamera.GetCamera())
                    {
                        controller = candidate;
                        Character = character;
                        Body = playerBody;
                        Hip = hipRigidbody;
                        Movement = movement;
                        inputManager = candidate.GetPlayerControllerInputManager();
                        view = gameplayCamera.GetCamera();
                        // Records every ragdoll body and its current collision mode so later
                        // protection can be undone.
                        foreach (RagdollPart part in playerBody.GetRagdollParts())
                        {
                            Rigidbody body = part ? part.GetRigidbody() : null;
                            if (body && !bodies.Contains(body))
                            {
                                bodies.Add(body);
                                collisionModes.Add(body.collisionDetectionMode);
                            }
                        }
                        // The hip is added separately if it is not one of the ragdoll parts, so
                        // AccelerateBody and collision protection still reach it.
                        if (!bodies.Contains(hipRigidbody))
                        {
                            bodies.Add(hipRigidbody);
                            collisionModes.Add(hipRigidbody.collisionDetectionMode);
                        }
                        RefreshCostume();
                        Notify("Player " + (LocalId + 1) + ": tap LB for powers, RB for next hero.");
                        owner.LogInfo("HeroWobbly attached to local player " + LocalId + "; " + bodies.Count + " ragdoll bodies.");
                        break;
                    }
                }
            }
        }

        void BlockInteraction(bool block)
        {
            // Calls the input manager only when the wanted state changes; without an input manager
            // only the flag is updated.
            if (interactionBlocked == block)
            {
                return;
            }
            if (inputManager)
            {
                if (block)
                {
                    inputManager.DisableInteratorInput(interactionHandle);
                }
                else
                {
                    inputManager.EnableInteratorInput(interactionHandle);
                }
            }
            interactionBlocked = block;
        }

        void ResetAbilities()
        {
            PowerLayer = false;
            BlockInteraction(false);
            // RestoreCollision also clears travelUntil, so the speed cap and protection end with
            // the reset.
            StopTravel();
            RestoreCollision();
            jumpQueued = rescueQueued = false;
            pullHeld = false;
            queuedJumpScale = 1f;
            senseUntil = 0f;
            senseTargets.Clear();
            ClearEffects();
        }

        public void FilterInput(ref PlayerInput input)
        {
            // Leaves the game's input untouched unless powers are active in a playable frame.
            if (!ready || !PowerLayer || faulted)
            {
                return;
            }
            input.bJump = false;
            input.bLeftArmGrab = false;
            input.bRightArmGrab = false;
            input.bRagdoll = false;
            // The stick is zeroed during any travel mode, the dash window, a held Speed trigger, a
            // held glide, or while airborne inside the travel window, so the game's own movement
            // does not fight the power forces.
            if (swinging || zipping || climbing || flying || Time.time < dashUntil
                || Hero.Primary == Ability.Speed && pad.Trigger
                || Hero.Defense == Ability.Glide && pad.Held(Controls.B)
                || Time.time < travelUntil && !Movement.IsGrounded())
            {
                input.horizontal = input.vertical = 0f;
            }
        }

        public void PhysicsTick()
        {
            if (faulted || !ready || !PowerLayer)
            {
                return;
            }
            try
            {
                TickPowers();
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        void TickPowers()
        {
            // Rechecked here because the state can change between Update and the physics step.
            if (!CanPlay())
            {
                ResetAbilities();
                return;
            }
            // A rescue point is recorded only when standing still-ish (under 4 m/s) with no travel
            // mode active; this also ends the travel window.
            if (Movement.IsGrounded() && !swinging && !zipping && !climbing && !flying && Hip.velocity.sqrMagnitude < 16f)
            {
                travelUntil = 0f;
                // A ray from 0.2 m above the feet, 0.8 m down, must hit a static surface with
                // normal y above 0.7.
                if (Cast(Character.GetCenterFeetPosition() + Vector3.up * 0.2f, Vector3.down, 0.8f, out RaycastHit safeHit))
                {
                    if (!safeHit.rigidbody && safeHit.normal.y > 0.7f)
                    {
                        safePosition = Character.GetPlayerPosition();
                        safeRotation = Character.GetPlayerRotation();
                        hasSafePosition = true;
                    }
                }
            }
            if (rescueQueued)
            {
                rescueQueued = false;
                if (hasSafePosition)
                {
                    StopTravel();
                    // Lifted 0.15 m so the body does not land inside the recorded floor.
                    Character.SetPlayerPositionAndRotation(safePosition + Vector3.up * 0.15f, safeRotation, true);
                    Body.SetRagdollVelocity(Vector3.zero);
                    Notify("Back on safe ground.");
                }
                else
                {
                    Notify("Stand on solid ground first to record a rescue point.");
                }
            }
            if (jumpQueued)
            {
                jumpQueued = false;
                Vector3 previous = Hip.velocity;
                StopTravel();
                Vector3 forward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up).normalized;
                // Keeps the horizontal velocity, adds 12 m/s forward for a leap or 4 m/s
                // otherwise, caps the horizontal part at Speed, then adds Jump times the scale
                // upward; 18 + 4 with Speed 20 is capped to 20.
                Body.SetRagdollVelocity(Vector3.ClampMagnitude(Vector3.ProjectOnPlane(previous, Vector3.up) + forward * (queuedJumpScale > 1f ? 12f : 4f), Speed)
                    + Vector3.up * Hero.Jump * queuedJumpScale);
                queuedJumpScale = 1f;
                // A 6 s window keeps continuous collision and the speed cap through the jump.
                travelUntil = Time.time + 6f;
            }
            // Cleared every step and set again only by Climb, so releasing B or losing the wall
            // ends climbing on the next step.
            climbing = false;

            // Only one movement mode runs per step, in order: dash, flight, speed, glide, climb.
            if (Time.time < dashUntil)
            {
                Drive(dashVelocity, false);
            }
            else if (flying)
            {
                if (Hero.Secondary == Ability.Swim && !Movement.IsInWater())
                {
                    flying = false;
                    Notify("Aquaman water flight works while in water.");
                }
                else
                {
                    // Uses the camera's unflattened forward, so looking up while pushing forward
                    // climbs.
                    Vector3 desired = view.transform.forward * pad.Vertical + view.transform.right * pad.Horizontal;
                    if (pad.Held(Controls.A))
                    {
                        desired += Vector3.up;
                    }
                    if (pad.Held(Controls.B))
                    {
                        desired += Vector3.down;
                    }
                    // At Speed 20 the top flight speed is 16 m/s, or 9 m/s with LT held; gravity
                    // is cancelled so an idle stick hovers.
                    Drive(Vector3.ClampMagnitude(desired, 1f) * Speed * (pad.LeftTrigger ? 0.45f : 0.8f), true);
                }
            }
            else if (Hero.Primary == Ability.Speed && pad.Trigger)
            {
                Vector3 forward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up).normalized;
                Vector3 right = Vector3.ProjectOnPlane(view.transform.right, Vector3.up).normalized;
                Vector3 intended = forward * pad.Vertical + right * pad.Horizontal;
                Vector3 desired = Vector3.ClampMagnitude(intended, 1f) * Speed;
                // Keeps the current vertical velocity so running neither lifts the hero nor stops
                // falls.
                desired.y = Hip.velocity.y;
                Drive(desired, false);
                if (Time.time > nextTrail)
                {
                    nextTrail = Time.time + 0.07f;
                    // A trail segment every 0.07 s, pointing back along 0.1 s of motion.
                    EffectLine(Hip.position, Hip.position - Hip.velocity * 0.1f + Vector3.up * 0.1f, 0.18f, 0.06f);
                }
            }
            else if (Hero.Defense == Ability.Glide && pad.Held(Controls.B) && !Movement.IsGrounded())
            {
                Vector3 forward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up).normalized;
                // Glides at 17 m/s forward and 2.7 m/s down with gravity cancelled, so the descent
                // rate stays steady.
                Drive(forward * 17f + Vector3.down * 2.7f, true);
            }
            else if (pad.Held(Controls.B) && Hero.Defense == Ability.Climb && !swinging && !zipping && Time.time >= jumpAfter)
            {
                Climb();
            }

            if (swinging || zipping)
            {
                WebPhysics();
            }
            if (pullBody)
            {
                // The prop is drawn to a point 2.7 m ahead of the hip along the camera's forward
                // and 0.4 m up.
                Vector3 destination = Hip.position + view.transform.forward * 2.7f + Vector3.up * 0.4f;
                Vector3 toward = destination - pullBody.worldCenterOfMass;
                if (!pullHeld || toward.magnitude > owner.WebRange.Value || Time.time > webFlashUntil || toward.magnitude < 1.1f)
                {
                    pullBody = null;
                    // The rest of the window would draw the web to where the prop was first hit.
                    webFlashUntil = 0f;
                }
                else
                {
                    // Target speed toward that point is three times the distance, up to 15 m/s (9
                    // m/s at 3 m); the velocity error is scaled by 7 and capped at 65.
                    Vector3 acceleration = (toward.normalized * Mathf.Min(15f, toward.magnitude * 3f) - pullBody.velocity) * 7f;
                    pullBody.AddForce(Vector3.ClampMagnitude(acceleration, 65f), ForceMode.Acceleration);
                }
            }
            if (Hero.Defense == Ability.Guard && pad.Held(Controls.B) && !flying && Time.time >= nextGuard)
            {
                nextGuard = Time.time + 0.15f;
                Guard();
            }

            // Runs after every force of this step; the cap below then rescales any speed above
            // Speed, so 25 m/s with Speed 20 becomes 20 in the same direction.
            UpdateCollisionProtection();
            if (Time.time < travelUntil)
            {
                if (Hip.velocity.magnitude > Speed)
                {
                    Body.SetRagdollVelocity(Hip.velocity.normalized * Speed);
                }
            }
        }

        // Applies the same acceleration to every ragdoll body of the character.
        void AccelerateBody(Vector3 acceleration)
        {
            foreach (Rigidbody body in bodies)
            {
                if (body && !body.isKinematic)
                {
                    // ForceMode.Acceleration ignores mass, so every body gets the same change in
                    // velocity and the ragdoll moves as one.
                    body.AddForce(acceleration, ForceMode.Acceleration);
                }
            }
        }

        void RefreshCostume()
        {
            // The old costume is disposed every time; a new one is made only for a present
            // character with powers on and the suit wanted.
            if (costume != null)
            {
                costume.Dispose();
                costume = null;
            }
            if (Character && state.Enabled && suitWanted)
            {
                try
                {
                    costume = new Costume(Character, Hero);
                }
                catch (Exception exception)
                {
                    // A failed costume is logged and leaves no costume, and powers keep working.
                    owner.Error("P" + (LocalId + 1) + " costume: " + exception.Message);
                }
            }
        }

        public void ReleaseCharacter()
        {
            // Runs before the references are cleared because it uses the input manager and bodies
            // to undo blocking and collision changes.
            ResetAbilities();
            if (costume != null)
            {
                costume.Dispose();
                costume = null;
            }
            Character = null;
            controller = null;
            Movement = null;
            Body = null;
            Hip = null;
            inputManager = null;
            view = null;
            bodies.Clear();
            collisionModes.Clear();
            hasSafePosition = false;
            ready = false;
            AssignedPad = -1;
        }

        void Notify(string text)
        {
            message = text;
            // Unscaled time so messages still expire while the game is paused.
            messageUntil = Time.unscaledTime + 4f;
        }

        void Fail(Exception ex)
        {
            owner.Error("HeroWobbly P" + (LocalId + 1) + ": " + ex);
            // Marked faulted before cleanup, and a cleanup failure is logged separately instead of
            // escaping from Fail.
            faulted = true;
            try
            {
                ReleaseCharacter();
            }
            catch (Exception cleanupException)
            {
                owner.Error(cleanupException);
            }
        }

        public void Dispose()
        {
            ReleaseCharacter();
            // The web and materials are not destroyed by ReleaseCharacter, so they are destroyed
            // here.
            if (web)
            {
                UnityEngine.Object.Destroy(web.gameObject);
            }
            if (webMaterial)
            {
                UnityEngine.Object.Destroy(webMaterial);
            }
            if (effectMaterial)
            {
                UnityEngine.Object.Destroy(effectMaterial);
            }
        }

        // ---------------- Aiming and shared abilities ----------------
        bool Cast(Vector3 origin, Vector3 direction, float distance, out RaycastHit nearest)
        {
            // RaycastAll returns hits in no set order, so the nearest hit not on this character is
            // kept by hand.
            nearest = default(RaycastHit);
            float closest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, distance, QueryMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider && !IsOwn(hit.collider.transform) && hit.distance < closest)
                {
                    closest = hit.distance;
                    nearest = hit;
                }
            }
            return closest < float.MaxValue;
        }

        bool IsOwn(Transform t)
        {
            // Counts the character's own transform tree and the body's tree as its own.
            return Character && (t == Character.transform || t.IsChildOf(Character.transform) || (Body && t.IsChildOf(Body.transform)));
        }

        bool Aim(out RaycastHit hit)
        {
            Ray ray = view.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // The hit must lie within web range of both the camera and the hip.
            if (!Cast(ray.origin, ray.direction, owner.WebRange.Value, out hit) || Vector3.Distance(Hip.position, hit.point) > owner.WebRange.Value)
            {
                return false;
            }
            Vector3 toTarget = hit.point - (Hip.position + Vector3.up * 0.3f);
            // The line from 0.3 m above the hip to the point must be clear until 0.4 m short of
            // it.
            return !Cast(Hip.position + Vector3.up * 0.3f, toTarget.normalized, Mathf.Max(0f, toTarget.magnitude - 0.4f), out _);
        }

        void StartWeb(bool zip)
        {
            if (!Aim(out RaycastHit hit))
            {
                Notify("Aim at a building or solid surface within web range.");
                return;
            }
            // Refuses players, dynamic props and anything within 3 m, leaving static or kinematic
            // scenery as anchors.
            if (hit.collider.GetComponentInParent<PlayerCharacter>())
            {
                Notify("Choose a building, not a Wobbly.");
                return;
            }
            if (hit.rigidbody && !hit.rigidbody.isKinematic)
            {
                Notify("Swing from solid scenery, or use your pull ability on props.");
                return;
            }
            float distance = Vector3.Distance(Hip.position, hit.point);
            if (distance < 3f)
            {
                Notify("That surface is too close for a web.");
                return;
            }
            Body.ForceLetGoEverything();
            anchorCollider = hit.collider;
            anchorTransform = hit.collider.transform;
            // Stored in the anchor's local space so the web stays attached to a moving object.
            anchorLocal = anchorTransform.InverseTransformPoint(hit.point);
            anchorWorld = lastAnchor = hit.point;
            // A 20 m hit gives an 18.8 m rope, slightly shorter than the gap, so the rope is taut
            // from the start.
            ropeLength = Mathf.Max(3f, distance * 0.94f);
            swinging = !zip;
            zipping = zip;
            climbing = false;
            pullBody = null;
            zipUntil = Time.time + 3.5f;
            travelUntil = Time.time + 5f;
            if (Movement.IsGrounded())
            {
                // On the ground, an extra 6 m/s upward lifts the hero off the floor before the
                // swing or zip begins.
                Body.SetRagdollVelocity(Hip.velocity + Vector3.up * 6f);
            }
            Notify(zip ? "ZIP! Tap Y again to cancel." : "ATTACHED! Left stick steers; LT reels in.");
        }

        void WebPhysics()
        {
            // Ends the web if the anchor object was destroyed, disabled or deactivated.
            if (!anchorTransform || !anchorCollider || !anchorCollider.enabled || !anchorCollider.gameObject.activeInHierarchy)
            {
                StopTravel();
                return;
            }
            anchorWorld = anchorTransform.TransformPoint(anchorLocal);
            // Finite-difference anchor velocity over one fixed step, floored at 0.001 s to avoid
            // dividing by zero.
            Vector3 anchorVelocity = (anchorWorld - lastAnchor) / Mathf.Max(0.001f, Time.fixedDeltaTime);
            lastAnchor = anchorWorld;
            Vector3 toward = anchorWorld - Hip.position;
            float distance = toward.magnitude;
            // Releases beyond 1.3 times web range, at the anchor itself, or when something other
            // than the anchor blocks the line.
            if (distance > owner.WebRange.Value * 1.3f || distance < 0.01f || (Cast(Hip.position, toward.normalized, Mathf.Max(0f, distance - 0.6f), out RaycastHit blocked) && blocked.collider != anchorCollider))
            {
                StopTravel();
                Notify("Web released: path blocked or out of range.");
                return;
            }
            travelUntil = Time.time + 3f;
            if (zipping)
            {
                // A zip ends within 2.2 m of the anchor or after 3.5 s, leaving at most 6 m/s.
                if (distance < 2.2f || Time.time > zipUntil)
                {
                    StopTravel();
                    Body.SetRagdollVelocity(Vector3.ClampMagnitude(Hip.velocity, 6f));
                    return;
                }
                // Target speed slows on approach: at 5.7 m it is min(Speed, 20); at 2.7 m it is 5
                // m/s.
                Vector3 zipVelocity = toward.normalized * Mathf.Min(Speed, (distance - 1.7f) * 5f);
                AccelerateBody(Vector3.ClampMagnitude((zipVelocity - Hip.velocity) * 9f - Physics.gravity, 135f));
                return;
            }
            if (pad.LeftTrigger)
            {
                // LT reels the rope in at 10 m/s, down to 3 m.
                ropeLength = Mathf.Max(3f, ropeLength - Time.fixedDeltaTime * 10f);
            }
            Vector3 inward = -toward.normalized;
            // Velocity relative to the anchor, so a moving anchor does not count as stretching the
            // rope.
            float outward = Vector3.Dot(Hip.velocity - anchorVelocity, inward);
            float pull = PowerMath.RopeAcceleration(distance, ropeLength, outward);
            Vector3 forward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up).normalized;
            Vector3 drive = forward * pad.Vertical + view.transform.right * pad.Horizontal;
            // Steering keeps only the part of the stick input across the rope, so it swings the
            // hero without changing rope length.
            AccelerateBody(toward.normalized * pull + Vector3.ProjectOnPlane(drive, toward.normalized) * 20f);
        }

        void Climb()
        {
            Vector3 forward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up).normalized;
            // Needs a wall within 1.6 m ahead that is near vertical (normal y within 0.35), static
            // or kinematic, and not a player.
            if (!Cast(Hip.position + Vector3.up * 0.4f, forward, 1.6f, out RaycastHit wall))
            {
                return;
            }
            if (Mathf.Abs(wall.normal.y) > 0.35f || wall.collider.GetComponentInParent<PlayerCharacter>() || (wall.rigidbody && !wall.rigidbody.isKinematic))
            {
                return;
            }
            climbing = true;
            travelUntil = Time.time + 2f;
            // Horizontal direction along the wall face used for sideways stick input.
            Vector3 right = Vector3.Cross(Vector3.up, wall.normal).normalized;
            Vector3 desired = Vector3.up * (pad.Vertical * owner.ClimbSpeed.Value) - right * (pad.Horizontal * owner.ClimbSpeed.Value);
            // Holds the hip 0.6 m from the wall: at 1.0 m it pulls in at 2 m/s, within limits of 2
            // m/s out and 3 m/s in.
            desired += -wall.normal * Mathf.Clamp((wall.distance - 0.6f) * 5f, -2f, 3f);
            AccelerateBody(Vector3.ClampMagnitude((desired - Hip.velocity) * 12f - Physics.gravity, 120f));
        }

        void StartSense()
        {
            if (Time.time < senseReady)
            {
                Notify("Hero sense recharging...");
                return;
            }
            // Sense lasts 6 s and the cooldown runs 10 s from activation, leaving 4 s between
            // uses; a zero nextSenseScan makes the first scan immediate.
            senseUntil = Time.time + 6f;
            senseReady = Time.time + 10f;
            nextSenseScan = 0f;
            Notify("HERO SENSE! Nearby moving objects and Wobblies highlighted.");
        }

        public void LateUpdate()
        {
            // Checks powers enabled rather than the power layer; in either off case the web is
            // hidden and effects are cleared.
            if (faulted || !ready || !state.Enabled)
            {
                if (web)
                {
                    web.enabled = false;
                }
                ClearEffects();
                return;
            }
            try
            {
                bool active = swinging || zipping || pullBody || Time.time < webFlashUntil;
                UpdateEffects();
                if (active)
                {
                    EnsureWeb();
                    web.enabled = true;
                    // Starts at the right hand when the body has one, otherwise at the hip.
                    Vector3 start = Body.GetRightHand() ? Body.GetRightHand().transform.position : Hip.position;
                    Vector3 end = swinging || zipping ? anchorWorld : pullBody ? pullBody.worldCenterOfMass : flashEnd;
                    for (int i = 0; i < 20; i++)
                    {
                        float t = i / 19f;
                        // Only a swinging web sags, by a quarter of the slack in a sine arch: 2 m
                        // of slack gives 0.5 m at the middle.
                        Vector3 sag = swinging ? Vector3.down * Mathf.Max(0f, ropeLength - Vector3.Distance(start, end)) * Mathf.Sin(t * Mathf.PI) * 0.25f : Vector3.zero;
                        web.SetPosition(i, Vector3.Lerp(start, end, t) + sag);
                    }
                }
                else if (web)
                {
                    web.enabled = false;
                }
                if (Time.time < senseUntil && Time.time >= nextSenseScan)
                {
                    // Rescans every 0.35 s within 35 m and keeps at most 16 targets.
                    nextSenseScan = Time.time + 0.35f;
                    senseTargets.Clear();
                    sensedIds.Clear();
                    int count = Physics.OverlapSphereNonAlloc(Hip.position, 35f, senseBuffer, QueryMask, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < count && senseTargets.Count < 16; i++)
                    {
                        Collider c = senseBuffer[i];
                        if (!c || IsOwn(c.transform))
                        {
                            continue;
                        }
                        PlayerCharacter player = c.GetComponentInParent<PlayerCharacter>();
                        Rigidbody body = c.attachedRigidbody;
                        // Players are always marked; other bodies only when non-kinematic and
                        // moving faster than 2 m/s.
                        if (!player && (!body || body.isKinematic || body.velocity.sqrMagnitude < 4f))
                        {
                            continue;
                        }
                        Transform marked = player ? player.GetPlayerTransform() : body.transform;
                        if (marked && sensedIds.Add(marked.GetInstanceID()))
                        {
                            senseTargets.Add(marked);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        void EnsureWeb()
        {
            if (web)
            {
                return;
            }
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (!shader)
            {
                // The exception reaches LateUpdate's catch, which sends it to Fail.
                throw new InvalidOperationException("No built-in web shader available.");
            }
            webMaterial = new Material(shader);
            webMaterial.color = Energy;
            GameObject obj = new GameObject("SpiderWobbly Web");
            obj.transform.SetParent(owner.transform);
            web = obj.AddComponent<LineRenderer>();
            web.sharedMaterial = webMaterial;
            web.positionCount = 20;
            web.useWorldSpace = true;
            web.startWidth = 0.035f;
            web.endWidth = 0.018f;
            web.numCapVertices = 3;
            web.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void UpdateCollisionProtection()
        {
            // Protection lasts exactly as long as the travel window.
            bool shouldProtect = Time.time < travelUntil;
            if (!shouldProtect)
            {
                RestoreCollision();
                return;
            }
            if (collisionProtected)
            {
                return;
            }
            // Continuous collision avoids tunnelling at ability speeds;
            // the original modes are restored afterwards.
            for (int i = 0; i < bodies.Count; i++)
            {
                if (bodies[i] && !bodies[i].isKinematic)
                {
                    // Modes are re-read at switch time, so any change made since FindCharacter is
                    // what gets restored.
                    collisionModes[i] = bodies[i].collisionDetectionMode;
                    bodies[i].collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                }
            }
            collisionProtected = true;
        }

        void RestoreCollision()
        {
            // Clears the travel window even when nothing is protected, which also ends the speed
            // cap.
            travelUntil = 0f;
            if (!collisionProtected)
            {
                return;
            }
            for (int i = 0; i < bodies.Count; i++)
            {
                if (bodies[i])
                {
                    bodies[i].collisionDetectionMode = collisionModes[i];
                }
            }
            collisionProtected = false;
        }

        void StopTravel()
        {
            // Ends every travel mode and the web but leaves travelUntil alone, so protection and
            // the speed cap run out on their own timer.
            swinging = zipping = climbing = flying = false;
            dashUntil = 0f;
            pullBody = null;
            anchorTransform = null;
            anchorCollider = null;
            webFlashUntil = 0f;
            if (web)
            {
                web.enabled = false;
            }
        }
    }
}
