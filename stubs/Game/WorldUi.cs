// Stand-in for the game's user interface and input (Terminal and its console commands, Console, Chat, Hud,
// MessageHud, Menu, Minimap, InventoryGui, Localization, Tutorial, TextInput, UnifiedPopup, YesNoPopup, ZCursor,
// ZInput, and the Hoverable/Interactable/TextReceiver interfaces). What is shown to the player is printed to
// standard output ("[message] text", "[console] text") and drawn with IMGUI, so the host can read it.
// Only what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Each screen keeps a static instance that its Awake sets and its OnDestroy clears only while it
/// still points at that object, plus a visibility flag that its Update flips on key presses. Other
/// screens read these flags: Menu ignores Escape while the inventory, text input or a popup is up.
/// Localization turns $KEY_ tokens into key names through ZInput's button table.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

// The console: commands by name, run from a typed line; what they answer is printed.
public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    internal readonly List<string> m_lines = new List<string>();

    protected virtual void Awake() => InitTerminal();

    // Registers the game's own commands, once per process.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "- lists the commands", args =>
        {
            List<string> names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names) args.Context.AddString(name + " " + commands[name].Description);
        });
        new ConsoleCommand("setkey", "[name] - sets a world key", args =>
        {
            if (args.Length < 2 || ZoneSystem.instance == null) return;
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context.AddString("Setting global key " + args[1]);
        }, true);
    }

    /// <summary>
    /// This stub ignores skipAllowedCheck and never looks at IsCheat, so a command registered as a
    /// cheat runs without the game's check on whether cheats are allowed.
    /// </summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = (text ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + words[0]);
            return false;
        }
        command.RunAction(new ConsoleEventArgs(text.Trim(), this));
        return true;
    }

    protected virtual string Prefix => "[console] ";

    public void AddString(string text)
    {
        m_lines.Add(text);
        System.Console.WriteLine(Prefix + text);
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        // Registers itself under its (lower case) name.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool onlyAdmin = false, Func<List<string>> optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyInDevBuild = false)
        {
            // Every argument after isCheat, the options fetcher included, is dropped by this stub,
            // so the server-only, secret and tab-completion settings the game keeps for a command
            // have no effect here.
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }

    private bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // F5 opens and closes the console.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// The chat window. Nothing types into it in this world, so it never has the focus.
public class Chat : Terminal
{
    public static Chat instance { get; private set; }

    private bool m_focused;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    protected override string Prefix => "[message] ";

    public bool HasFocus() => m_focused;
}

// The HUD: hidden and shown again by F3; shows the hover text of what the player looks at.
public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public RectTransform m_staminaBar2Root;

    private bool m_userHidden;
    private float m_staminaBarBorderBuffer = 16f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F3)) m_userHidden = !m_userHidden;
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    // The hover text of the nearest Hoverable up from the player's hover object.
    internal static string HoverText()
    {
        Player p = Player.m_localPlayer;
        GameObject hover = p != null ? p.GetHoverObject() : null;
        Hoverable h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        return h != null ? h.GetHoverText() : "";
    }

    private void OnGUI()
    {
        if (m_userHidden) return;
        string text = HoverText();
        if (text.Length > 0)
            GUI.Label(new Rect(Screen.width * 0.5f + 40f, Screen.height * 0.5f - 20f, 500f, 200f), text, GUI.skin.label);
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance { get; private set; }

    private string m_centerText = "";
    private float m_centerUntil;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        System.Console.WriteLine("[message] " + shown);
        // Only Center messages reach the screen in this stub; TopLeft ones are just printed and
        // the icon is ignored, while the game lists them in the top-left corner.
        if (type == MessageType.Center)
        {
            m_centerText = shown;
            m_centerUntil = Time.time + 4f;
        }
    }

    private void OnGUI()
    {
        if (Time.time < m_centerUntil && !Hud.IsUserHidden())
            GUI.Label(new Rect(0f, Screen.height * 0.3f, Screen.width, 40f), m_centerText, GUI.skin.label);
    }

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

// The game menu: Escape opens and closes it.
public class Menu : MonoBehaviour
{
    public static Menu instance { get; private set; }

    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !UnifiedPopup.IsVisible())
            m_visible = !m_visible;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void OnGUI()
    {
        if (!m_visible) return;
        GUILayout.BeginArea(new Rect(Screen.width * 0.5f - 100f, Screen.height * 0.3f, 200f, 200f));
        GUILayout.Label("Menu", GUI.skin.label);
        if (GUILayout.Button("Continue", GUI.skin.button)) m_visible = false;
        GUILayout.EndArea();
    }
}

// The map: the Map button (M) opens and closes the large map.
public class Minimap : MonoBehaviour
{
    public static Minimap instance { get; private set; }

    private bool m_open;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetButtonDown("Map")) m_open = !m_open;
    }

    public static bool IsOpen() => instance != null && instance.m_open;

    private void OnGUI()
    {
        if (m_open) GUI.Label(new Rect(10f, 10f, 200f, 30f), "Map", GUI.skin.label);
    }
}

// The inventory screen: Tab shows the player's bag, a container's Interact shows that container too;
// Tab or Escape closes it. It lists what is inside.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    private bool m_visible;
    private Container m_currentContainer;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Stand-in helper (not the game's API): the container shown beside the bag, where the host's player drags items.</summary>
    public Container CurrentContainer => m_currentContainer;

    public void Show(Container container)
    {
        Hide();
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.m_inUse = true;
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.m_inUse = false;
        m_currentContainer = null;
        m_visible = false;
    }

    private void Update()
    {
        if (m_visible && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))) Hide();
        else if (!m_visible && Input.GetKeyDown(KeyCode.Tab)) Show(null);
    }

    private static string List(Inventory inv)
    {
        StringBuilder sb = new StringBuilder();
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
            sb.Append(sb.Length > 0 ? ", " : "").Append(Localization.instance.Localize(item.m_shared.m_name)).Append(" x").Append(item.m_stack);
        return sb.Length > 0 ? sb.ToString() : "empty";
    }

    private void OnGUI()
    {
        if (!m_visible) return;
        GUILayout.BeginArea(new Rect(20f, Screen.height * 0.5f, Screen.width - 40f, 200f));
        Player p = Player.m_localPlayer;
        if (p != null) GUILayout.Label("Inventory: " + List(p.GetInventory()), GUI.skin.label);
        if (m_currentContainer != null && m_currentContainer.GetInventory() != null)
            GUILayout.Label(Localization.instance.Localize(m_currentContainer.m_name) + ": " + List(m_currentContainer.GetInventory()), GUI.skin.label);
        GUILayout.EndArea();
    }
}

// Words for $tokens. $KEY_<button> reads the key the button is on.
public class Localization
{
    private static Localization m_instance;

    public static Localization instance => m_instance ??= new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    // The game's language, as its settings menu chooses it.
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string key, string value) => m_translations[key] = value;

    // Unknown tokens are left as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, m =>
        {
            string word = m.Groups[1].Value;
            if (word.StartsWith("KEY_", StringComparison.Ordinal)) return ZInput.GetBoundKeyString(word.Substring(4));
            return m_translations.TryGetValue(word, out string value) ? value : m.Value;
        });
    }
}

public class Tutorial : MonoBehaviour
{
    public static Tutorial instance { get; private set; }

    public List<TutorialText> m_texts = new List<TutorialText>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [Serializable]
    public class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
        public string m_globalKeyTrigger = "";
        public string m_tutorialTrigger = "";
    }
}

// A text box asking for a line of text: OK hands it to the receiver, Cancel drops it.
public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }

    private TextReceiver m_queuedSign;
    private string m_topic = "";
    private string m_text = "";
    private int m_charLimit;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sender.GetText() ?? "";
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
    }

    private void OnGUI()
    {
        if (!m_visible) return;
        GUILayout.BeginArea(new Rect(Screen.width * 0.5f - 160f, Screen.height * 0.4f, 320f, 120f));
        GUILayout.Label(Localization.instance.Localize(m_topic), GUI.skin.label);
        m_text = GUILayout.TextField(m_text, m_charLimit, GUI.skin.textField, GUILayout.Width(300f), GUILayout.Height(24f));
        if (GUILayout.Button("OK", GUI.skin.button))
        {
            TextReceiver to = m_queuedSign;
            Hide();
            to?.SetText(m_text);
        }
        else if (GUILayout.Button("Cancel", GUI.skin.button)) Hide();
        GUILayout.EndArea();
    }
}

public class YesNoPopup
{
    public readonly string m_header;
    public readonly string m_text;
    public readonly Action m_yesCallback;
    public readonly Action m_noCallback;
    public readonly bool m_localizeText;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true, bool pauseGame = false)
    {
        m_header = header;
        m_text = text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
        m_localizeText = localizeText;
    }
}

// The popup stack: the top popup is drawn with its Yes and No buttons.
public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance { get; private set; }

    private readonly List<YesNoPopup> m_popups = new List<YesNoPopup>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static void Push(YesNoPopup popup)
    {
        if (instance != null) instance.m_popups.Add(popup);
    }

    public static void Pop()
    {
        if (instance != null && instance.m_popups.Count > 0) instance.m_popups.RemoveAt(instance.m_popups.Count - 1);
    }

    public static bool IsVisible() => instance != null && instance.m_popups.Count > 0;

    private void OnGUI()
    {
        if (m_popups.Count == 0) return;
        YesNoPopup top = m_popups[m_popups.Count - 1];
        Func<string, string> loc = s => top.m_localizeText ? Localization.instance.Localize(s) : s;
        GUILayout.BeginArea(new Rect(Screen.width * 0.5f - 200f, Screen.height * 0.4f, 400f, 160f));
        GUILayout.Label(loc(top.m_header), GUI.skin.label);
        GUILayout.Label(loc(top.m_text), GUI.skin.label);
        if (GUILayout.Button("Yes", GUI.skin.button)) top.m_yesCallback?.Invoke();
        else if (GUILayout.Button("No", GUI.skin.button)) top.m_noCallback?.Invoke();
        GUILayout.EndArea();
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}

// Named buttons on fixed keys (no gamepad here): Forward W, Backward S, Left A, Right D, Use E, Attack LMB,
// SecondaryAttack and Block RMB, Remove MMB, Jump Space, Run and AltPlace Left Shift, Crouch Left Ctrl, Hide R, Sit X,
// Map M, Inventory Tab, Hotbar1-8 on 1-8. Joy* buttons are on no key.
public class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Use", KeyCode.E }, { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse1 }, { "Remove", KeyCode.Mouse2 },
        { "Block", KeyCode.Mouse1 }, { "Jump", KeyCode.Space }, { "Run", KeyCode.LeftShift },
        { "AltPlace", KeyCode.LeftShift }, { "Crouch", KeyCode.LeftControl }, { "Hide", KeyCode.R },
        { "Sit", KeyCode.X }, { "Map", KeyCode.M }, { "Inventory", KeyCode.Tab },
        { "Hotbar1", KeyCode.Alpha1 }, { "Hotbar2", KeyCode.Alpha2 }, { "Hotbar3", KeyCode.Alpha3 },
        { "Hotbar4", KeyCode.Alpha4 }, { "Hotbar5", KeyCode.Alpha5 }, { "Hotbar6", KeyCode.Alpha6 },
        { "Hotbar7", KeyCode.Alpha7 }, { "Hotbar8", KeyCode.Alpha8 },
    };

    public static bool GetButton(string name) => Buttons.TryGetValue(name, out KeyCode k) && Input.GetKey(k);
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k);
    public static bool GetButtonUp(string name) => Buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyUp(k);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    // The stand-in engine's input has no mouse wheel, so the wheel never turns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float Internal_GetMouseScrollWheel() => 0f;

    /// <summary>
    /// Fixed at false in this stub, while the game reports whether a gamepad is the input in use.
    /// </summary>
    public static bool IsGamepadActive() => false;

    // The key a button is on, as the hover texts show it.
    public static string GetBoundKeyString(string name)
    {
        if (!Buttons.TryGetValue(name, out KeyCode k)) return name;
        switch (k)
        {
            case KeyCode.Mouse0: return "LMB";
            case KeyCode.Mouse1: return "RMB";
            case KeyCode.LeftShift: return "Shift";
            case KeyCode.LeftControl: return "Ctrl";
            case KeyCode.Space: return "Space";
            default: return k.ToString();
        }
    }
}
