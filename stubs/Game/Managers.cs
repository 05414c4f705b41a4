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
    public LevelType levelType = LevelType.Menu;
    public int levelsLoaded;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    // Replaces the level generator, so the new level generates on its first frame and the director
    // goes back to loading until it has.
    public void ChangeLevel(string name, LevelType type) {
        levelType = type; levelsLoaded++;
        if (LevelGenerator.Instance) Destroy(LevelGenerator.Instance.gameObject);
        new GameObject("Level Generator " + name).AddComponent<LevelGenerator>();
        if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Load;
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

// Menu toggles the escape menu; Chat toggles the chat box.
public class MenuManager : MonoBehaviour {
    public enum MenuState { Open, Closed }
    public static MenuManager instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public MenuState currentMenuState = MenuState.Closed;
    private void Update() {
        if (InputManager.instance && InputManager.instance.KeyDown(InputKey.Menu)) currentMenuState = currentMenuState == MenuState.Open ? MenuState.Closed : MenuState.Open;
    }
}

public class ChatManager : MonoBehaviour {
    public static ChatManager instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool chatActive;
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
    private readonly Dictionary<InputKey, InputAction> inputActions = new Dictionary<InputKey, InputAction>();
    private void Awake() {
        instance = this;
        foreach (var (key, keyboard, pad) in new[] { (InputKey.Jump, "<Keyboard>/space", "buttonSouth"), (InputKey.Interact, "<Keyboard>/e", "buttonWest"),
            (InputKey.Grab, "<Mouse>/leftButton", "rightTrigger"), (InputKey.Crouch, "<Keyboard>/leftCtrl", "buttonEast"), (InputKey.Sprint, "<Keyboard>/leftShift", "leftStickButton"),
            (InputKey.Tumble, "<Keyboard>/q", "leftShoulder"), (InputKey.Rotate, "<Mouse>/middleButton", "leftShoulder"), (InputKey.Map, "<Keyboard>/tab", "selectButton"),
            (InputKey.Chat, "<Keyboard>/t", "rightStickButton"), (InputKey.Menu, "<Keyboard>/escape", "startButton") }) {
            var action = inputActions[key] = new InputAction();
            action.AddBinding(keyboard); action.AddBinding("<Gamepad>/" + pad);
        }
    }
    private void OnDestroy() { if (instance == this) instance = null; }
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
        string path = GetAction(key)?.bindings.Select(b => b.effectivePath).FirstOrDefault(p => p.StartsWith("<Keyboard>/"));
        return path != null ? path.Substring(11).ToUpperInvariant() : key.ToString();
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
    // Tells the shop that this player fired a weapon.
    public static void PlayerShopKeeperShotGunHost(PlayerAvatar player) {
        if (player && RunManager.instance && RunManager.instance.levelType == LevelType.Shop) Debug.Log("Shopkeeper saw " + player.playerName + " fire a weapon.");
    }
}
