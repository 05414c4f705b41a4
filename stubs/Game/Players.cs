// Stand-in for the game's players (Assembly-CSharp): avatar, health, death head, controller, camera, and the
// physics grabber with the grabbable objects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour {
    public static PlayerAvatar instance;
    public static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();
    public string playerName;
    public bool deadSet, isDisabled, spawned, isTumbling, isCrouching, isCrawling;
    public PlayerDeathHead playerDeathHead;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerLocalCamera localCamera;
    public FlashlightController flashlightController;
    public PlayerHealth playerHealth;
    public MapToolController mapToolController;
    public PhysGrabber physGrabber;
    private void Awake() { all.Add(this); }
    private void Start() { spawned = true; }
    private void OnDestroy() {
        all.Remove(this);
        if (instance == this) instance = null;
        if (playerDeathHead) Destroy(playerDeathHead.gameObject);
    }
    // Builds a player the way the game's player prefab is made: a body with health and a grabber, eyes at
    // 1.6, a hand for the flashlight, a map tool and a death head that waits inactive. The local player
    // also gets the camera and the controller and becomes PlayerAvatar.instance.
    public static PlayerAvatar Spawn(string name, Vector3 position, bool local) {
        var body = new GameObject("Player " + name);
        body.transform.position = position;
        body.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        var player = body.AddComponent<PlayerAvatar>();
        if (local) instance = player;
        player.playerName = name;
        player.playerHealth = body.AddComponent<PlayerHealth>();
        body.AddComponent<SphereCollider>();
        player.PlayerVisionTarget = Child(body, "Vision", new Vector3(0, 1.6f, 0)).AddComponent<PlayerVisionTarget>();
        var hand = Child(body, "Flashlight", new Vector3(0.3f, 1.2f, 0.3f));
        player.flashlightController = hand.AddComponent<FlashlightController>();
        player.flashlightController.FollowTransformClient = Child(hand, "Hand", Vector3.zero).transform;
        player.mapToolController = Child(body, "Map Tool", new Vector3(-0.3f, 1.1f, 0.2f)).AddComponent<MapToolController>();
        var head = new GameObject("Death Head " + name, typeof(Rigidbody), typeof(SphereCollider), typeof(PhysGrabObject));
        player.playerDeathHead = head.AddComponent<PlayerDeathHead>();
        player.playerDeathHead.playerAvatar = player; player.playerDeathHead.setup = true;
        head.SetActive(false);
        player.physGrabber = body.AddComponent<PhysGrabber>();
        player.physGrabber.playerAvatar = player;
        if (local) {
            var eyes = Child(body, "Local Camera", new Vector3(0, 1.6f, 0));
            player.localCamera = eyes.AddComponent<PlayerLocalCamera>();
            player.physGrabber.playerCamera = eyes.AddComponent<Camera>();
            player.physGrabber.isLocal = true; PhysGrabber.instance = player.physGrabber;
            body.AddComponent<PlayerController>();
        }
        return player;
    }
    private static GameObject Child(GameObject parent, string name, Vector3 localPosition) {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }
    // Death leaves the head where the player fell; a revive brings the player back to the head with 1 health.
    public void PlayerDeath() {
        if (deadSet) return;
        deadSet = isDisabled = true; isTumbling = false;
        if (physGrabber) physGrabber.Release();
        if (playerDeathHead) {
            var head = playerDeathHead;
            head.GetComponent<PhysGrabObject>().SetPositionLogic(transform.position + Vector3.up, head.transform.rotation);
            head.gameObject.SetActive(true); head.triggered = true;
        }
        Debug.Log(playerName + " died.");
    }
    public void Revive(bool revivedByTruck) {
        if (!deadSet) return;
        if (playerDeathHead) { transform.position = playerDeathHead.transform.position; playerDeathHead.triggered = false; playerDeathHead.gameObject.SetActive(false); }
        deadSet = isDisabled = false;
        playerHealth.health = 1;
        Debug.Log(playerName + " revived" + (revivedByTruck ? " by the truck." : "."));
    }
}

public class PlayerHealth : MonoBehaviour {
    public int health = 100, maxHealth = 100;
    private PlayerAvatar player;
    private void Awake() { player = GetComponent<PlayerAvatar>(); }
    public void Hurt(int damage, bool savingGrace) {
        if (!player || player.deadSet || damage <= 0) return;
        // Saving grace leaves a player who was above 5 health alive with 1.
        health = savingGrace && health > 5 && damage >= health ? 1 : Mathf.Max(0, health - damage);
        if (health == 0) player.PlayerDeath();
    }
    public void HealOther(int amount, bool effect) { if (player && !player.deadSet && amount > 0) health = Mathf.Min(maxHealth, health + amount); }
}

public class PlayerDeathHead : MonoBehaviour {
    public PlayerAvatar playerAvatar;
    public bool setup, triggered;
}

public class PlayerVisionTarget : MonoBehaviour {
    public Transform VisionTransform;
    private void Awake() { VisionTransform = transform; }
}

public class PlayerLocalCamera : MonoBehaviour {
    public Transform GetOverrideTransform() { return transform; }
}

public class FlashlightController : MonoBehaviour {
    public Transform FollowTransformClient;
}

public class MapToolController : MonoBehaviour {
    public bool Active;
    private void Update() {
        if (PlayerAvatar.instance && transform.IsChildOf(PlayerAvatar.instance.transform) && InputManager.instance && InputManager.instance.KeyDown(InputKey.Map)) Active = !Active;
    }
}

// Counts down the input lock; Tumble toggles tumbling and Interact uses a cosmetic machine within reach.
public class PlayerController : MonoBehaviour {
    public static PlayerController instance;
    public float InputDisableTimer;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() {
        if (InputDisableTimer > 0) InputDisableTimer = Mathf.Max(0, InputDisableTimer - Time.deltaTime);
        var player = PlayerAvatar.instance; var input = InputManager.instance;
        if (!player || !input || player.deadSet || InputDisableTimer > 0) return;
        if (input.KeyDown(InputKey.Tumble)) player.isTumbling = !player.isTumbling;
        if (!input.KeyDown(InputKey.Interact)) return;
        foreach (var machine in FindObjectsOfType<CosmeticShopMachine>())
            if (Vector3.Distance(machine.transform.position, player.transform.position) <= 2.5f) machine.Interact();
    }
}

public class PhysGrabber : MonoBehaviour {
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool isLocal, grabbed, climbing;
    public PhysGrabObject grabbedPhysGrabObject;
    public Camera playerCamera;
    public int grabRevision;
    private void OnDestroy() { if (instance == this) instance = null; }
    private int ViewID { get { var view = GetComponent<PhotonView>(); return view ? view.ViewID : 0; } }
    public static PhysGrabber FindByViewID(int viewID) { return PlayerAvatar.all.Find(p => p && p.physGrabber && p.physGrabber.ViewID == viewID)?.physGrabber; }
    public void GrabRevisionNext() { grabRevision = grabRevision >= int.MaxValue - 1 ? 1 : grabRevision + 1; }
    private Vector3 HandPoint { get { return playerCamera ? playerCamera.transform.position + playerCamera.transform.forward : transform.position + Vector3.up; } }
    // Grabs a physics object; the object may refuse, so the result says whether the hand holds it.
    public bool Grab(PhysGrabObject target) {
        Release();
        if (!target) return false;
        target.GrabLink(ViewID, HandPoint);
        grabbed = target.playerGrabbing.Contains(this);
        grabbedPhysGrabObject = grabbed ? target : null;
        return grabbed;
    }
    // A climbing grab holds on to a point of the level and tells every client where the hand is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabLinkClimb(Vector3 point) {
        Release();
        GrabRevisionNext(); grabbed = true;
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view) view.RPC("GrabLinkClimbRPC", RpcTarget.All, point, grabRevision); else GrabLinkClimbRPC(point, grabRevision, default);
    }
    public void GrabLinkClimbRPC(Vector3 point, int revision, PhotonMessageInfo info) { climbing = true; }
    public void GrabClimbEndedRPC(PhotonMessageInfo info) { climbing = false; }
    public void Release() {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.GrabEnded(this);
        var view = GetComponent<PhotonView>();
        if (climbing) { if (SemiFunc.IsMultiplayer() && view) view.RPC("GrabClimbEndedRPC", RpcTarget.All); else GrabClimbEndedRPC(default); }
        grabbed = false; grabbedPhysGrabObject = null;
    }
    private void Update() {
        if (grabbed && !climbing && !grabbedPhysGrabObject) Release();
        // A held object follows the hand.
        if (isLocal && grabbedPhysGrabObject) grabbedPhysGrabObject.SetPositionLogic(HandPoint, grabbedPhysGrabObject.transform.rotation);
    }
}

public class PhysGrabObject : MonoBehaviour {
    public bool grabbed, grabbedLocal, isKinematic;
    public readonly List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PlayerAvatar lastPlayerGrabbing;
    public Vector3 centerPoint;
    private Rigidbody body;
    private void Awake() { body = GetComponent<Rigidbody>(); centerPoint = transform.position; }
    // Network spawns may pass a scale as three floats of instantiation data.
    private void Start() {
        var view = GetComponent<PhotonView>(); var data = view ? view.InstantiationData : null;
        if (data != null && data.Length == 3 && data[0] is float x && data[1] is float y && data[2] is float z) transform.localScale = new Vector3(x, y, z);
    }
    private void Update() { centerPoint = transform.position; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabLink(int playerPhotonID, Vector3 point) {
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view) view.RPC("GrabStartedRPC", RpcTarget.All, playerPhotonID);
        else GrabStartedRPC(playerPhotonID, default);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStartedRPC(int playerPhotonID, PhotonMessageInfo info) {
        var grabber = PhysGrabber.FindByViewID(playerPhotonID);
        if (!grabber) return;
        GrabPlayerAddRPC(playerPhotonID, info);
        lastPlayerGrabbing = grabber.playerAvatar;
        if (grabber.isLocal) grabbedLocal = true;
    }
    public void GrabEnded(PhysGrabber grabber) {
        playerGrabbing.Remove(grabber); grabbed = playerGrabbing.Count > 0;
        if (grabber.isLocal) grabbedLocal = false;
    }
    public void GrabPlayerAddRPC(int photonViewID, PhotonMessageInfo info) {
        var grabber = PhysGrabber.FindByViewID(photonViewID);
        if (grabber && !playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        if (grabber) grabbed = true;
    }
    public void GrabPlayerRemoveRPC(int photonViewID, PhotonMessageInfo info) { var grabber = PhysGrabber.FindByViewID(photonViewID); if (grabber) GrabEnded(grabber); }
    public void SetPositionLogic(Vector3 position, Quaternion rotation) {
        transform.position = position; transform.rotation = rotation; centerPoint = position;
        if (body) { body.position = position; body.rotation = rotation; }
    }
    public void SetPositionRPC(Vector3 position, Quaternion rotation, PhotonMessageInfo info) { SetPositionLogic(position, rotation); }
}

public class StaticGrabObject : MonoBehaviour {
    public readonly List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabLink(int playerPhotonID, Vector3 point) {
        var grabber = PhysGrabber.FindByViewID(playerPhotonID);
        if (grabber && !playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
    }
}
