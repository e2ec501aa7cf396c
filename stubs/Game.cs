// Stand-in for the game's own classes (global namespace, as in the game's assembly): the local
// player's controller, camera and input manager, and its character with ragdoll body, movement and
// knockout. Only what the plugin calls and patches, and what a host needs to spawn a player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rewired.Platforms.Windows.XInput;
using UnityEngine;

public struct PlayerInput
{
    public bool bJump;
    public bool bLeftArmGrab;
    public bool bRightArmGrab;
    public bool bRagdoll;
    public float horizontal;
    public float vertical;
}

public class PlayerController : MonoBehaviour
{
    private int localId;
    private PlayerCharacter character;
    private GameplayCamera gameplayCamera;
    private PlayerControllerInputManager inputManager;

    public bool IsLocal() { return true; }
    public int GetLocalPlayerid() { return localId; }
    public bool IsInFreeCam() { return false; }
    public PlayerCharacter GetPlayerCharacter() { return character; }
    public GameplayCamera GetGameplayCamera() { return gameplayCamera; }
    public PlayerControllerInputManager GetPlayerControllerInputManager() { return inputManager; }

    // Builds a local player as the game does: controller with camera and input manager, and a
    // character whose ragdoll hangs under the hip, feet at feetPosition, facing +z.
    public static PlayerController SpawnLocal(int localId, Vector3 feetPosition, bool isServer = true)
    {
        var controller = new GameObject("PlayerController " + localId).AddComponent<PlayerController>();
        controller.localId = localId;
        controller.inputManager = controller.gameObject.AddComponent<PlayerControllerInputManager>();

        var characterObject = new GameObject("PlayerCharacter " + localId);
        characterObject.transform.position = feetPosition;
        PlayerCharacter character = characterObject.AddComponent<PlayerCharacter>();
        character.controller = controller;
        character.isServer = isServer;
        character.movement = characterObject.AddComponent<PlayerCharacterMovement>();
        character.movement.character = character;
        // Added after the character, so its Awake finds it.
        character.ragdoll = characterObject.AddComponent<RagdollController>();
        character.body = PlayerBody.Build(characterObject.transform);

        // The pad of this local player sits in the XInput slot of the same number.
        var joystick = new Rewired.Joystick { extension = new XInputControllerExtension { userIndex = localId } };
        character.rewiredPlayer = new Rewired.Player();
        character.rewiredPlayer.controllers.Joysticks.Add(joystick);
        controller.character = character;

        var cameraObject = new GameObject("GameplayCamera");
        cameraObject.transform.SetParent(controller.transform, false);
        Camera camera = cameraObject.AddComponent<Camera>();
        // Split screen: even ids take the left half, odd ids the right half.
        camera.rect = new Rect(localId % 2 == 0 ? 0f : 0.5f, 0f, 0.5f, 1f);
        controller.gameplayCamera = cameraObject.AddComponent<GameplayCamera>();
        controller.gameplayCamera.controller = controller;
        controller.gameplayCamera.Follow();
        return controller;
    }
}

public class GameplayCamera : MonoBehaviour
{
    // Unity Euler angles in degrees; positive pitch looks down.
    public float Yaw;
    public float Pitch;
    internal PlayerController controller;

    public Camera GetCamera() { return GetComponent<Camera>(); }

    private void LateUpdate() { Follow(); }

    // Sits behind and above the hip, looking along (Pitch, Yaw).
    internal void Follow()
    {
        PlayerCharacter character = controller ? controller.GetPlayerCharacter() : null;
        Rigidbody hip = character ? character.GetHipRigidbody() : null;
        if (!hip)
            return;
        Quaternion look = Quaternion.Euler(Pitch, Yaw, 0f);
        transform.position = hip.transform.position + Vector3.up * 1.2f - look * Vector3.forward * 4f;
        transform.rotation = look;
    }
}

public class PlayerControllerInputManager : MonoBehaviour
{
    // Each handle that asked to block interaction; interaction is on while none is left.
    private readonly HashSet<object> interactionBlockers = new HashSet<object>();

    public bool IsGameplayInputEnabled() { return true; }
    public bool IsCursorVisible() { return false; }
    public void DisableInteratorInput(object handle) { interactionBlockers.Add(handle); }
    public void EnableInteratorInput(object handle) { interactionBlockers.Remove(handle); }
    public bool IsInteratorInputEnabled() { return interactionBlockers.Count == 0; }
}

public class PlayerCharacter : MonoBehaviour
{
    // The feet are this far below the hip when standing.
    internal const float HipHeight = 1.0f;
    internal PlayerController controller;
    internal PlayerBody body;
    internal PlayerCharacterMovement movement;
    internal RagdollController ragdoll;
    internal Rewired.Player rewiredPlayer;
    internal bool isServer;

    public PlayerBody GetPlayerBody() { return body; }
    public PlayerCharacterMovement GetPlayerCharacterMovement() { return movement; }
    public RagdollController GetRagdollController() { return ragdoll; }
    public Rewired.Player GetRewiredPlayer() { return rewiredPlayer; }
    public Rigidbody GetHipRigidbody() { return body ? body.GetHip().GetRigidbody() : null; }

    public bool IsServer() { return isServer; }
    public bool IsDead() { return false; }
    public bool IsSleeping() { return false; }
    public bool IsInBed() { return false; }
    public bool IsInCutscene() { return false; }
    public bool HasEnteredAction() { return false; }

    // The player's position and facing are the hip's.
    public Transform GetPlayerTransform() { return GetHipRigidbody().transform; }
    public Vector3 GetPlayerPosition() { return GetPlayerTransform().position; }
    public Quaternion GetPlayerRotation() { return GetPlayerTransform().rotation; }
    public Vector3 GetPlayerForward() { return GetPlayerTransform().forward; }
    public Vector3 GetCenterFeetPosition() { return GetPlayerPosition() + Vector3.down * HipHeight; }

    // Moves the hip, the root of the ragdoll; every other part follows as its child. The flag is
    // the game's and changes nothing here.
    public void SetPlayerPositionAndRotation(Vector3 position, Quaternion rotation, bool teleport)
    {
        Transform hip = GetPlayerTransform();
        hip.position = position;
        hip.rotation = rotation;
    }
}

public class RagdollPart : MonoBehaviour
{
    public Rigidbody GetRigidbody() { return GetComponent<Rigidbody>(); }
}

public class PlayerBody : MonoBehaviour
{
    private RagdollPart[] parts;
    private RagdollPart hip, head, leftHand, rightHand;
    // Set by ForceLetGoEverything: nothing is held any more.
    public bool LetGoRequested;

    public RagdollPart[] GetRagdollParts() { return parts; }
    public RagdollPart GetHip() { return hip; }
    public RagdollPart GetHead() { return head; }
    public RagdollPart GetLeftHand() { return leftHand; }
    public RagdollPart GetRightHand() { return rightHand; }
    // The body object itself carries no rigidbody, so this is null, as callers allow.
    public Rigidbody GetRigidbody() { return GetComponent<Rigidbody>(); }

    public void ForceLetGoEverything() { LetGoRequested = true; }

    public void SetRagdollVelocity(Vector3 velocity)
    {
        foreach (RagdollPart part in parts)
            if (part && part.GetRigidbody())
                part.GetRigidbody().velocity = velocity;
    }

    // The ragdoll: the hip 1 m above the feet, every other part its child; the legs reach down
    // to the feet so the body stands on them. Plus the skinned body mesh the costume hides.
    internal static PlayerBody Build(Transform character)
    {
        var bodyObject = new GameObject("PlayerBody");
        bodyObject.transform.SetParent(character, false);
        PlayerBody body = bodyObject.AddComponent<PlayerBody>();

        // The body sits at the feet, so the hip is HipHeight above them.
        body.hip = Part("Hip", bodyObject.transform, Vector3.up * PlayerCharacter.HipHeight, 10f);
        Sphere(body.hip, 0.2f);
        Transform hip = body.hip.transform;

        body.head = Part("Head", hip, new Vector3(0f, 0.75f, 0f), 3f);
        Sphere(body.head, 0.25f);
        RagdollPart chest = Part("Chest", hip, new Vector3(0f, 0.35f, 0f), 5f);
        Capsule(chest, 0.2f, 0.5f, 1);
        RagdollPart leftArm = Part("UpperArm_L", hip, new Vector3(-0.35f, 0.45f, 0f), 2f);
        Capsule(leftArm, 0.08f, 0.35f, 0);
        RagdollPart rightArm = Part("UpperArm_R", hip, new Vector3(0.35f, 0.45f, 0f), 2f);
        Capsule(rightArm, 0.08f, 0.35f, 0);
        // Centred 0.5 below the hip and 1.0 tall: the bottom is at the feet.
        RagdollPart leftLeg = Part("Leg_L", hip, new Vector3(-0.15f, -0.5f, 0f), 4f);
        Capsule(leftLeg, 0.1f, PlayerCharacter.HipHeight, 1);
        RagdollPart rightLeg = Part("Leg_R", hip, new Vector3(0.15f, -0.5f, 0f), 4f);
        Capsule(rightLeg, 0.1f, PlayerCharacter.HipHeight, 1);
        body.leftHand = Part("Hand_L", hip, new Vector3(-0.6f, 0.45f, 0f), 2f);
        Sphere(body.leftHand, 0.07f);
        body.rightHand = Part("Hand_R", hip, new Vector3(0.6f, 0.45f, 0f), 2f);
        Sphere(body.rightHand, 0.07f);
        body.parts = new[] { body.head, chest, body.hip, leftArm, rightArm, leftLeg, rightLeg, body.leftHand, body.rightHand };

        var mesh = new GameObject("Body Mesh");
        mesh.transform.SetParent(bodyObject.transform, false);
        mesh.AddComponent<SkinnedMeshRenderer>();
        return body;
    }

    private static RagdollPart Part(string name, Transform parent, Vector3 localPosition, float mass)
    {
        var partObject = new GameObject(name);
        partObject.transform.SetParent(parent, false);
        partObject.transform.localPosition = localPosition;
        partObject.AddComponent<Rigidbody>().mass = mass;
        return partObject.AddComponent<RagdollPart>();
    }

    private static void Sphere(RagdollPart part, float radius)
    {
        part.gameObject.AddComponent<SphereCollider>().radius = radius;
    }

    // direction: 0 along x (arms), 1 along y (chest, legs), as Unity's CapsuleCollider counts.
    private static void Capsule(RagdollPart part, float radius, float height, int direction)
    {
        CapsuleCollider capsule = part.gameObject.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.direction = direction;
    }
}

public class RagdollController : MonoBehaviour
{
    // Read by the plugin's knockout patch through Harmony (___playerCharacter).
    private PlayerCharacter playerCharacter;
    private bool knockedOut;

    private void Awake() { playerCharacter = GetComponent<PlayerCharacter>(); }

    // Kept out of line so Harmony's patch runs on every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Knockout()
    {
        knockedOut = true;
        // A knocked-out player drops whatever it held.
        if (playerCharacter && playerCharacter.GetPlayerBody())
            playerCharacter.GetPlayerBody().ForceLetGoEverything();
    }

    public bool IsKnockedout() { return knockedOut; }
    public void Wakeup(bool force) { knockedOut = false; }
}

public class PlayerCharacterMovement : MonoBehaviour
{
    private const float WalkSpeed = 4f, WalkAcceleration = 20f, JumpSpeed = 5f, DrownAfter = 3f;
    // Set by the host every step, as the game's input reading would.
    public PlayerInput Input;
    public bool InWater;
    // What SimulateInput last received, after any Harmony prefix changed it.
    public PlayerInput LastInput;
    internal PlayerCharacter character;
    // When drowning began: the time the player entered the water. Harmony reaches it by name.
    private float timeDrowning;
    private bool wasInWater;

    public bool IsInWater() { return InWater; }
    public bool IsNoClipEnabled() { return false; }

    // Static ground (no body, or a kinematic one, and not this player) just below the feet.
    public bool IsGrounded()
    {
        Vector3 origin = character.GetCenterFeetPosition() + Vector3.up * 0.1f;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, 0.25f, ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            Rigidbody body = hit.collider.attachedRigidbody;
            if ((!body || body.isKinematic) && hit.collider.GetComponentInParent<PlayerCharacter>() != character)
                return true;
        }
        return false;
    }

    // Harmony patches these three, so none of them may be inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!character)
            return;
        SimulateInput(Input);
        if (InWater && !wasInWater)
            timeDrowning = Time.time;
        wasInWater = InWater;
        if (InWater)
            SimulateWater();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SimulateInput(PlayerInput input)
    {
        LastInput = input;
        Rigidbody hip = character.GetHipRigidbody();
        if (!hip || character.GetRagdollController().IsKnockedout())
            return;
        var stick = new Vector3(input.horizontal, 0f, input.vertical);
        // A centred stick leaves the velocity alone, so it never brakes the plugin's own moves.
        if (stick.sqrMagnitude > 0.0001f)
        {
            float yaw = character.controller.GetGameplayCamera().Yaw;
            Vector3 desired = Quaternion.Euler(0f, yaw, 0f) * Vector3.ClampMagnitude(stick, 1f) * WalkSpeed;
            Vector3 velocity = hip.velocity;
            Vector3 change = desired - new Vector3(velocity.x, 0f, velocity.z);
            hip.AddForce(Vector3.ClampMagnitude(change, WalkAcceleration * Time.fixedDeltaTime), ForceMode.VelocityChange);
        }
        if (input.bJump && IsGrounded())
        {
            Vector3 velocity = hip.velocity;
            character.GetPlayerBody().SetRagdollVelocity(new Vector3(velocity.x, JumpSpeed, velocity.z));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SimulateWater()
    {
        RagdollController ragdoll = character.GetRagdollController();
        if (Time.time - timeDrowning > DrownAfter && !ragdoll.IsKnockedout())
            ragdoll.Knockout();
    }
}
