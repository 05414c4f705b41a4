// Stand-in for the game's managers (Assembly-CSharp): run, level, director, menu, chat, audio, items, input and
// the SemiFunc helpers, each a singleton set in Awake and cleared in OnDestroy.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameManager : MonoBehaviour {
    public static GameManager instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public enum LevelType { Menu, Lobby, Shop, Level }

public class RunManager : MonoBehaviour {
    public static RunManager instance;
    public string levelName = "Main Menu";
    public LevelType levelType = LevelType.Menu;
    public int levelsLoaded;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    // Replaces the level generator, so the new level generates on its first frame and the director
    // goes back to loading until it has.
    public LevelGenerator ChangeLevel(string name, LevelType type) {
        levelName = name; levelType = type; levelsLoaded++;
        if (LevelGenerator.Instance) Destroy(LevelGenerator.Instance.gameObject);
        var generator = new GameObject("Level Generator " + name).AddComponent<LevelGenerator>();
        if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Load;
        return generator;
    }
}

public class LevelGenerator : MonoBehaviour {
    public static LevelGenerator Instance;
    public bool Generated;
    private void Awake() { Instance = this; }
    private void Start() { Generated = true; }
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class GameDirector : MonoBehaviour {
    public enum gameState { Load, Start, Main, Outro, End }
    public static GameDirector instance;
    public bool DisableInput;
    public gameState currentState = gameState.Load;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() {
        if (currentState == gameState.Load && LevelGenerator.Instance && LevelGenerator.Instance.Generated) currentState = gameState.Start;
        else if (currentState == gameState.Start) currentState = gameState.Main;
    }
}

public class MenuManager : MonoBehaviour {
    public enum MenuState { Open, Closed }
    public static MenuManager instance;
    public MenuState currentMenuState = MenuState.Closed;
    public string currentPage;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void PageOpen(string page) { currentPage = page; currentMenuState = MenuState.Open; }
    public void PageCloseAll() { currentPage = null; currentMenuState = MenuState.Closed; }
    private void Update() {
        if (!InputManager.instance || !InputManager.instance.KeyDown(InputKey.Menu)) return;
        if (currentMenuState == MenuState.Open) PageCloseAll(); else PageOpen("Escape");
    }
}

public class ChatManager : MonoBehaviour {
    public static ChatManager instance;
    public bool chatActive;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { if (InputManager.instance && InputManager.instance.KeyDown(InputKey.Chat)) chatActive = !chatActive; }
}

public class AudioManager : MonoBehaviour {
    public static AudioManager instance;
    public GameObject AudioDefault;
    private void Awake() {
        instance = this;
        AudioDefault = new GameObject("Audio Default");
        AudioDefault.transform.SetParent(transform, false);
        AudioDefault.AddComponent<AudioSource>().playOnAwake = false;
    }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ItemManager : MonoBehaviour {
    public static ItemManager instance;
    public List<Item> itemList = new List<Item>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public enum InputKey { Jump, Interact, Grab, Crouch, Sprint, Tumble, Rotate, Map, Chat, Menu }

public class InputManager : MonoBehaviour {
    public static InputManager instance;
    public Dictionary<InputKey, InputAction> inputActions = new Dictionary<InputKey, InputAction>();
    private void Awake() {
        instance = this;
        Bind(InputKey.Jump, "<Keyboard>/space", "<Gamepad>/buttonSouth");
        Bind(InputKey.Interact, "<Keyboard>/e", "<Gamepad>/buttonWest");
        Bind(InputKey.Grab, "<Mouse>/leftButton", "<Gamepad>/rightTrigger");
        Bind(InputKey.Crouch, "<Keyboard>/leftCtrl", "<Gamepad>/buttonEast");
        Bind(InputKey.Sprint, "<Keyboard>/leftShift", "<Gamepad>/leftStickButton");
        Bind(InputKey.Tumble, "<Keyboard>/q", "<Gamepad>/leftShoulder");
        Bind(InputKey.Rotate, "<Mouse>/middleButton", "<Gamepad>/leftShoulder");
        Bind(InputKey.Map, "<Keyboard>/tab", "<Gamepad>/selectButton");
        Bind(InputKey.Chat, "<Keyboard>/t", "<Gamepad>/rightStickButton");
        Bind(InputKey.Menu, "<Keyboard>/escape", "<Gamepad>/startButton");
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Bind(InputKey key, params string[] paths) {
        var action = new InputAction(key.ToString());
        foreach (string path in paths) action.AddBinding(path);
        inputActions[key] = action;
    }
    public InputAction GetAction(InputKey key) { return inputActions.TryGetValue(key, out var action) ? action : null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyDown(InputKey key) { var action = GetAction(key); return action != null && action.WasPressedThisFrame(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyHold(InputKey key, bool ignoreDisable = false) {
        if (!ignoreDisable && PlayerController.instance && PlayerController.instance.InputDisableTimer > 0) return false;
        var action = GetAction(key); return action != null && action.IsPressed();
    }
    // The key's first keyboard binding as shown in prompts, e.g. "E" for "<Keyboard>/e".
    public string KeyName(InputKey key) {
        var action = GetAction(key);
        if (action != null) foreach (var binding in action.bindings) {
            string path = binding.effectivePath ?? binding.path;
            if (path != null && path.StartsWith("<Keyboard>/")) return path.Substring(path.LastIndexOf('/') + 1).ToUpperInvariant();
        }
        return key.ToString();
    }
}

public static class SemiFunc {
    public static bool IsMultiplayer() { return PhotonNetwork.InRoom; }
    public static bool IsMasterClientOrSingleplayer() { return !IsMultiplayer() || PhotonNetwork.IsMasterClient; }
    public static bool MenuLevel() { return RunManager.instance && RunManager.instance.levelType == LevelType.Menu; }
    public static bool RunIsLevel() {
        return RunManager.instance && RunManager.instance.levelType == LevelType.Level && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    }
    public static List<PlayerAvatar> PlayerGetList() { return PlayerAvatar.all.Where(p => p).ToList(); }
    // Spawned, living players whose eyes are within range of the position.
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position) {
        return PlayerGetList().Where(p => p.spawned && !p.deadSet && !p.isDisabled && Vector3.Distance(p.PlayerVisionTarget && p.PlayerVisionTarget.VisionTransform ? p.PlayerVisionTarget.VisionTransform.position : p.transform.position, position) <= range).ToList();
    }
    public static LayerMask LayerMaskGetVisionObstruct() { return LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject"); }
    // Tells the shop that this player fired a weapon; outside the shop it is only counted.
    public static void PlayerShopKeeperShotGunHost(PlayerAvatar player) {
        if (!player) return;
        player.shotsReported++;
        if (RunManager.instance && RunManager.instance.levelType == LevelType.Shop) Debug.Log("Shopkeeper saw " + player.playerName + " fire a weapon.");
    }
}
