// Stand-in for the game's screens and what the player reads and types: the HUD, centre and corner
// messages (kept), the console and chat (lines kept, commands run), Localization ($tokens), the
// input the game reads (ZInput, over the engine's Input), the inventory window and its drag state,
// the map, the camera, the enemy HUD, the weather (EnvMan, EnvSetup), portals, and the few other
// screens the plug-in asks about. StandInWorld starts all of it in one scene.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;

// ---------------------------------------------------------------------------------------------
// Text: Localization, messages, console, chat
// ---------------------------------------------------------------------------------------------

/// <summary>Translates $tokens from the words added to it; "$KEY_x" gives the key bound to button x.</summary>
public partial class Localization
{
    private static Localization m_instance;
    private static readonly char[] m_endChars = " (){}[]+-!?/\\&%,.:;=\"'<>|*\n\r\t".ToCharArray();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;
    public List<string> GetLanguages() => new List<string> { "English" };

    /// <summary>Adds or replaces a translation; the key is given without its "$".</summary>
    public void AddWord(string key, string value)
    {
        if (!string.IsNullOrEmpty(key))
        {
            m_translations[key.TrimStart('$')] = value;
        }
    }

    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word.TrimStart('$'), out translated);

    public string Localize(string text, params string[] words) => InsertWords(Localize(text), words);

    /// <summary>Every $token replaced by its translation ("[token]" when there is none).</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        var sb = new StringBuilder();
        int pos = 0;
        while (FindNextWord(text, pos, out string word, out int start, out int end))
        {
            sb.Append(text, pos, start - pos);
            sb.Append(Translate(word));
            pos = end;
        }
        sb.Append(text, pos, text.Length - pos);
        return sb.ToString();
    }

    private static string InsertWords(string text, string[] words)
    {
        if (words == null)
        {
            return text;
        }
        for (int i = 0; i < words.Length; i++)
        {
            text = text.Replace("$" + (i + 1), (words[i] ?? "").Replace("\u00a0", " ").Trim());
        }
        return text;
    }

    private static bool FindNextWord(string text, int from, out string word, out int start, out int end)
    {
        word = null;
        start = end = -1;
        while (from < text.Length)
        {
            start = text.IndexOf('$', from);
            if (start < 0)
            {
                return false;
            }
            int stop = text.IndexOfAny(m_endChars, start + 1);
            end = stop < 0 ? text.Length : stop;
            word = text.Substring(start + 1, end - start - 1);
            // "$1" and the like are the places Localize(text, words) fills in, not words.
            if (word.Length > 0 && !char.IsDigit(word[0]))
            {
                return true;
            }
            from = start + 1;
        }
        return false;
    }

    private string Translate(string word)
    {
        if (word.StartsWith("KEY_"))
        {
            return ZInput.instance.GetBoundKeyString(word.Substring(4));
        }
        return m_translations.TryGetValue(word, out var value) ? value : "[" + word + "]";
    }
}

/// <summary>The centre and top-left messages; everything shown is kept in <see cref="m_shown"/>.</summary>
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public float m_messageCenterDuration = 2f;

    /// <summary>Stand-in: every message shown, translated, in order.</summary>
    public readonly List<(MessageType type, string text)> m_shown = new List<(MessageType, string)>();

    private float m_centerUntil;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (m_messageCenterText != null && Time.time > m_centerUntil && !string.IsNullOrEmpty(m_messageCenterText.text))
        {
            m_messageCenterText.text = "";
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFirst = false)
    {
        if (Hud.IsUserHidden())
        {
            return;
        }
        text = Localization.instance.Localize(text);
        if (amount > 1)
        {
            text = text + " x" + amount;
        }
        m_shown.Add((type, text));
        if (type == MessageType.Center)
        {
            if (m_messageCenterText != null)
            {
                m_messageCenterText.text = text;
            }
            m_centerUntil = Time.time + m_messageCenterDuration;
        }
        else if (m_messageText != null)
        {
            m_messageText.text = text;
        }
    }

    /// <summary>Stand-in: the last centre message, or "".</summary>
    public string LastCenterMessage()
    {
        for (int i = m_shown.Count - 1; i >= 0; i--)
        {
            if (m_shown[i].type == MessageType.Center)
            {
                return m_shown[i].text;
            }
        }
        return "";
    }

    public void ClearShown() => m_shown.Clear();
}

/// <summary>The console and the chat: lines kept, commands registered by name and run.</summary>
public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Dev commands (cheats) on.</summary>
    public static bool m_cheat;
    private static bool m_terminalInitialized;

    /// <summary>The lines shown, oldest first.</summary>
    public List<string> m_chatBuffer = new List<string>();
    public int m_maxVisibleBufferLength = 300;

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
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;

        private readonly ConsoleEvent m_action;
        private readonly ConsoleEventFailable m_actionFailable;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, remoteCommand, onlyAdmin)
        {
            m_action = action;
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, remoteCommand, onlyAdmin)
        {
            m_actionFailable = action;
        }

        private ConsoleCommand(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret,
            bool allowInDevBuild, ConsoleOptionsFetcher optionsFetcher, bool remoteCommand, bool onlyAdmin)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLowerInvariant()] = this;
        }

        public object RunAction(ConsoleEventArgs args)
        {
            if (m_action != null)
            {
                m_action(args);
                return true;
            }
            return m_actionFailable?.Invoke(args) ?? true;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (IsCheat && !context.IsCheatsEnabled())
            {
                return false;
            }
            if (OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer()))
            {
                return false;
            }
            return true;
        }

    }

    protected virtual void Awake() => InitTerminal();

    /// <summary>Registers the built-in commands once.</summary>
    public static void InitTerminal()
    {
        if (m_terminalInitialized)
        {
            return;
        }
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (var name in names)
            {
                var c = commands[name];
                if (!c.IsSecret && (!c.IsCheat || args.Context.IsCheatsEnabled()))
                {
                    args.Context.AddString(c.Command + " - " + c.Description);
                }
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public bool IsCheatsEnabled() => m_cheat && ZNet.instance != null && ZNet.instance.IsServer();

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxVisibleBufferLength)
        {
            m_chatBuffer.RemoveAt(0);
        }
    }

    /// <summary>Runs a typed line: the first word names the command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0)
        {
            return;
        }
        var args = new ConsoleEventArgs(text, this);
        string name = args.Args[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out var command))
        {
            if (!silentFail)
            {
                AddString("'" + args.Args[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            }
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail)
            {
                AddString("'" + args.Args[0] + "' is not valid in the current context.");
            }
            return;
        }
        try
        {
            var result = command.RunAction(args);
            if (result is string error && !silentFail)
            {
                AddString(error);
            }
        }
        catch (Exception e)
        {
            AddString("Command '" + args.Args[0] + "' failed: " + e.Message);
            ZLog.LogError(e);
        }
    }
}

/// <summary>The game console (F5). What it prints is kept and also written to standard output.</summary>
public partial class Console : Terminal
{
    public static Console instance;
    /// <summary>Stand-in: whether printed lines also go to standard output.</summary>
    public static bool m_echo = true;
    /// <summary>Stand-in: whether the console window is open.</summary>
    public bool m_visible;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Print(string text) => AddString(text);

    public override void AddString(string text)
    {
        base.AddString(text);
        if (m_echo)
        {
            System.Console.WriteLine(text);
        }
    }

}

/// <summary>The chat window.</summary>
public partial class Chat : Terminal
{
    public static Chat instance;
    /// <summary>Stand-in: whether the chat input has the keyboard.</summary>
    public bool m_focused;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus() => m_focused;
}

// ---------------------------------------------------------------------------------------------
// Input
// ---------------------------------------------------------------------------------------------

/// <summary>
/// The game's input, read from the engine's Input: named buttons are bound to keys (Attack is the
/// left mouse button, Block the right one, SecondaryAttack the middle one, ...). A caller sets the
/// state through Input (SetKey, Press, Scroll, mousePosition) or the Set/Press helpers here.
/// </summary>
public partial class ZInput
{
    private static ZInput m_instance;
    public static ZInput instance => m_instance ??= new ZInput();

    private static readonly Dictionary<string, KeyCode> s_bindings = new Dictionary<string, KeyCode>(StringComparer.Ordinal)
    {
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1,
        ["Use"] = KeyCode.E, ["Hide"] = KeyCode.R, ["Jump"] = KeyCode.Space, ["Crouch"] = KeyCode.LeftControl,
        ["Run"] = KeyCode.LeftShift, ["Walk"] = KeyCode.C, ["Dodge"] = KeyCode.LeftAlt, ["AutoRun"] = KeyCode.Q,
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Inventory"] = KeyCode.Tab, ["Map"] = KeyCode.M, ["Sit"] = KeyCode.X, ["GPower"] = KeyCode.F,
        ["Hotbar1"] = KeyCode.Alpha1, ["Hotbar2"] = KeyCode.Alpha2, ["Hotbar3"] = KeyCode.Alpha3, ["Hotbar4"] = KeyCode.Alpha4,
        ["Hotbar5"] = KeyCode.Alpha5, ["Hotbar6"] = KeyCode.Alpha6, ["Hotbar7"] = KeyCode.Alpha7, ["Hotbar8"] = KeyCode.Alpha8,
        ["Console"] = KeyCode.F5, ["Chat"] = KeyCode.Return, ["Menu"] = KeyCode.Escape,
    };

    public static bool GetButton(string name) => Bound(name, out var k) && Input.GetKey(k);
    public static bool GetButtonDown(string name) => Bound(name, out var k) && Input.GetKeyDown(k);
    public static bool GetButtonUp(string name) => Bound(name, out var k) && Input.GetKeyUp(k);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");

    /// <summary>The pointer in screen pixels (the engine's mouse position).</summary>
    public static Vector3 mousePosition
    {
        get => Input.mousePosition;
        set => Input.mousePosition = value;
    }

    // ---- what a caller sets (stand-in only) ----
    /// <summary>Holds (true) or releases (false) a named button's key.</summary>
    public static void SetButton(string name, bool held)
    {
        if (Bound(name, out var k))
        {
            Input.SetKey(k, held);
        }
    }
    /// <summary>A tap of a named button: down, held and up in the next frame.</summary>
    public static void PressButton(string name)
    {
        if (Bound(name, out var k))
        {
            Input.Press(k);
        }
    }
    public static void Scroll(float y) => Input.Scroll(y);
    public static void Bind(string name, KeyCode key) => s_bindings[name] = key;

    /// <summary>What the key bound to a button is called on screen.</summary>
    public string GetBoundKeyString(string name, bool emptyNoKeyCode = false)
    {
        if (!Bound(name, out var k))
        {
            return emptyNoKeyCode ? "" : name;
        }
        switch (k)
        {
            case KeyCode.Mouse0: return "LMB";
            case KeyCode.Mouse1: return "RMB";
            case KeyCode.Mouse2: return "MMB";
            default:
                string s = k.ToString();
                return s.StartsWith("Alpha") ? s.Substring(5) : s;
        }
    }

    private static bool Bound(string name, out KeyCode key) =>
        s_bindings.TryGetValue(name ?? "", out key) && key != KeyCode.None;
}

// ---------------------------------------------------------------------------------------------
// Screens
// ---------------------------------------------------------------------------------------------

/// <summary>The HUD root: hidden by the user or not, the build menu, the radial menu.</summary>
public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TMP_Text m_pieceDescription;
    /// <summary>Stand-in: the user hid the HUD.</summary>
    public bool m_userHidden;
    /// <summary>Stand-in: the build-piece window is open.</summary>
    public bool m_pieceSelectionVisible;
    /// <summary>Stand-in: the radial menu is open.</summary>
    public bool m_radialOpen;
    /// <summary>Stand-in: when the eitr and stamina bars last flashed empty (-1 never).</summary>
    public float m_eitrFlashTime = -1f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance != null && instance.m_radialOpen;
    public void EitrBarEmptyFlash() => m_eitrFlashTime = Time.time;
}

/// <summary>The inventory window, with the item on the cursor while one is dragged.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private bool m_visible;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // Stand-in: the window has no grid here, so a left click with an item on the cursor lands outside it.
    private void Update()
    {
        if (m_visible && m_dragItem != null && ZInput.GetMouseButtonDown(0))
        {
            OnDropOutside();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        if (!m_visible)
        {
            return;
        }
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    /// <summary>Puts an item on the cursor (null clears it).</summary>
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null)
        {
            if (m_dragGo != null)
            {
                Destroy(m_dragGo);
            }
            m_dragGo = null;
        }
        else if (m_dragGo == null)
        {
            m_dragGo = new GameObject("drag_item");
            m_dragGo.transform.SetParent(transform, false);
        }
    }

    /// <summary>Releasing the dragged item outside the window: the local player drops it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDropOutside()
    {
        if (m_dragItem == null)
        {
            return;
        }
        if (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem))
        {
            SetupDragItem(null, null, 1);
            return;
        }
        var player = Player.m_localPlayer;
        if (player != null && player.DropItem(m_dragInventory, m_dragItem, m_dragAmount))
        {
            SetupDragItem(null, null, 1);
        }
    }
}

/// <summary>The map: small (corner) or large, and the large map's screen-to-world mapping.</summary>
public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    /// <summary>Stand-in: the world point at the large map's centre (the player's when it opens).</summary>
    public Vector3 m_mapCenter;
    /// <summary>Stand-in: world metres per screen pixel on the large map.</summary>
    public float m_largeZoom = 2f;
    /// <summary>Stand-in: the screen size the large map fills.</summary>
    public Vector2 m_screenSize = new Vector2(1920f, 1080f);
    /// <summary>Stand-in: the world points of the left clicks on the large map.</summary>
    public readonly List<Vector3> m_clicks = new List<Vector3>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode)
        {
            return;
        }
        if (mode == MapMode.Large)
        {
            var p = Player.m_localPlayer;
            m_mapCenter = p != null ? p.transform.position : Vector3.zero;
        }
        m_mode = mode;
    }

    /// <summary>A left click on the large map (at the pointer).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        m_clicks.Add(ScreenToWorldPoint(ZInput.mousePosition));
    }

    /// <summary>The world point under a screen point on the large map (at height 0).</summary>
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        float dx = (mousePos.x - m_screenSize.x * 0.5f) * m_largeZoom;
        float dz = (mousePos.y - m_screenSize.y * 0.5f) * m_largeZoom;
        return new Vector3(m_mapCenter.x + dx, 0f, m_mapCenter.z + dz);
    }

    /// <summary>Stand-in: the screen point a world point shows at on the large map.</summary>
    public Vector3 WorldToScreenPoint(Vector3 world) =>
        new Vector3((world.x - m_mapCenter.x) / m_largeZoom + m_screenSize.x * 0.5f,
                    (world.z - m_mapCenter.z) / m_largeZoom + m_screenSize.y * 0.5f, 0f);
}

/// <summary>The camera: third person behind the local player, zoomed by the wheel.</summary>
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_zoomSens = 10f;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_height = 1.6f;
    // over the right shoulder (camera frame), so the view passes beside the player
    public Vector3 m_3rdOffset = new Vector3(0.6f, 0f, 0f);
    /// <summary>Stand-in: the free-fly debug camera is on.</summary>
    public bool m_freeFly;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        if (m_freeFly)
        {
            return;
        }
        float wheel = ZInput.GetMouseScrollWheel();
        if (Mathf.Abs(wheel) > 0f && !InventoryGui.IsVisible() && !Console.IsVisible())
        {
            m_distance = Mathf.Clamp(m_distance - wheel * m_zoomSens * 0.1f, m_minDistance, m_maxDistance);
        }
        GetCameraPosition(dt, out var pos, out var rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    /// <summary>Where the camera goes: behind and above the local player, looking where they look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        var look = player.GetLookDir();
        rot = Quaternion.LookRotation(look.sqrMagnitude > 1e-6f ? look : Vector3.forward);
        pos = player.transform.position + Vector3.up * m_height + rot * m_3rdOffset - look.normalized * m_distance;
    }
}

/// <summary>The health bars over characters near the local player.</summary>
public partial class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public float m_maxShowDistance = 10f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Whether a character gets a bar: visible, not the local player, and close enough.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        var player = Player.m_localPlayer;
        if (c == null || player == null || c == player || !isVisible)
        {
            return false;
        }
        return (c.transform.position - player.transform.position).sqrMagnitude <= m_maxShowDistance * m_maxShowDistance;
    }
}

// ---------------------------------------------------------------------------------------------
// Weather
// ---------------------------------------------------------------------------------------------

/// <summary>One weather: its name, flags and the effect objects it switches on.</summary>
[Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_alwaysDark;
    public GameObject[] m_psystems;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>The weather: the current environment, chosen from the override or the default.</summary>
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_debugEnv = "";
    public string m_forceEnv = "";

    private EnvSetup m_currentEnv;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        string name = GetEnvironmentOverride();
        EnvSetup env = !string.IsNullOrEmpty(name) ? GetEnv(name) : null;
        env ??= m_environments.Find(e => e != null && e.m_default) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (env != m_currentEnv)
        {
            SetEnv(env);
        }
    }

    /// <summary>The environment forced over the biome's weather (debug or forced), or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride()
    {
        if (!string.IsNullOrEmpty(m_debugEnv))
        {
            return m_debugEnv;
        }
        if (!string.IsNullOrEmpty(m_forceEnv))
        {
            return m_forceEnv;
        }
        return null;
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e != null && e.m_name == name);
    public string GetCurrentEnvironmentName() => m_currentEnv?.m_name ?? "";

    /// <summary>Switches weather: the old one's effect objects off, the new one's on.</summary>
    private void SetEnv(EnvSetup env)
    {
        if (m_currentEnv?.m_psystems != null)
        {
            foreach (var go in m_currentEnv.m_psystems)
            {
                if (go != null)
                {
                    go.SetActive(false);
                }
            }
        }
        m_currentEnv = env;
        if (env?.m_psystems != null)
        {
            foreach (var go in env.m_psystems)
            {
                if (go != null)
                {
                    go.SetActive(true);
                }
            }
        }
    }
}

// ---------------------------------------------------------------------------------------------
// World pieces the plug-in borrows
// ---------------------------------------------------------------------------------------------

/// <summary>A portal: linked to the other portal with the same tag, it sends a player there.</summary>
public partial class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
    public Transform m_proximityRoot;
    public bool m_allowAllItems;
    public EffectFade m_target_found;
    public EffectList m_connected = new EffectList();

    private ZNetView m_nview;
    private bool m_hadTarget;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }
        InvokeRepeating("UpdatePortal", 0.5f, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        bool target = HaveTarget();
        if (target && !m_hadTarget)
        {
            m_connected.Create(transform.position, transform.rotation);
        }
        m_hadTarget = target;
        if (m_target_found != null)
        {
            m_target_found.SetActive(target);
        }
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tag, text ?? "");
        }
    }

    /// <summary>The other portal with this one's tag, or null.</summary>
    public TeleportWorld GetTarget()
    {
        string tag = GetText();
        if (string.IsNullOrEmpty(tag))
        {
            return null;
        }
        foreach (var other in FindObjectsOfType<TeleportWorld>())
        {
            if (other != this && other.GetText() == tag)
            {
                return other;
            }
        }
        return null;
    }

    public bool HaveTarget() => GetTarget() != null;

    public bool Teleport(Player player)
    {
        var target = GetTarget();
        if (player == null || target == null)
        {
            return false;
        }
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }
        var rot = target.transform.rotation;
        var pos = target.transform.position + rot * Vector3.forward * m_exitDistance + Vector3.up;
        return player.TeleportTo(pos, rot, true);
    }
}

/// <summary>The trigger volume inside a portal: the local player entering it is teleported.</summary>
public partial class TeleportWorldTrigger : MonoBehaviour
{
    private TeleportWorld m_teleportWorld;

    private void Awake() => m_teleportWorld = GetComponentInParent<TeleportWorld>();

    private void OnTriggerEnter(Collider colliderIn)
    {
        var player = colliderIn != null ? colliderIn.GetComponentInParent<Player>() : null;
        if (player == null || player != Player.m_localPlayer)
        {
            return;
        }
        m_teleportWorld?.Teleport(player);
    }
}

/// <summary>A shield dome generator (the plug-in reads its effects).</summary>
public partial class ShieldGenerator : MonoBehaviour
{
    public EffectList m_shieldStop = new EffectList();
}

/// <summary>The escape menu.</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    /// <summary>Stand-in: whether the menu is open.</summary>
    public bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The trader's window.</summary>
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    /// <summary>Stand-in: whether the store is open.</summary>
    public bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The text entry box (signs, portal tags).</summary>
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    /// <summary>Stand-in: whether the box is open.</summary>
    public bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// ---------------------------------------------------------------------------------------------
// Start
// ---------------------------------------------------------------------------------------------

/// <summary>
/// Stand-in: starts the game's scene in one call: the network (ZNet with its ZDOMan and
/// ZRoutedRpc, ZNetScene), ObjectDB, zones, weather, the game, the camera and the screens. The
/// scene is built inactive, <paramref name="beforeAwake"/> may fill ZNetScene and ObjectDB, and then
/// everything wakes up in that order (so ObjectDB.Awake and its patches see the content).
/// </summary>
public static class StandInWorld
{
    public static GameObject Root { get; private set; }
    public static GameObject Gui { get; private set; }

    public static GameObject Start(Action<ZNetScene, ObjectDB> beforeAwake = null)
    {
        Stop();
        var root = new GameObject("_GameMain");
        root.SetActive(false);
        root.AddComponent<ZNet>();
        var scene = root.AddComponent<ZNetScene>();
        var db = root.AddComponent<ObjectDB>();
        root.AddComponent<ZoneSystem>();
        root.AddComponent<EnvMan>();
        root.AddComponent<Game>();

        var cam = new GameObject("Main Camera");
        cam.transform.SetParent(root.transform, false);
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();

        var gui = new GameObject("_GUI");
        gui.SetActive(false);
        var hud = gui.AddComponent<Hud>();
        var messages = gui.AddComponent<MessageHud>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<EnemyHud>();
        gui.AddComponent<Console>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Menu>();
        gui.AddComponent<StoreGui>();
        gui.AddComponent<TextInput>();
        hud.m_rootObject = gui;
        hud.m_pieceDescription = Text(gui, "PieceDescription");
        messages.m_messageText = Text(gui, "TopLeftMessage");
        messages.m_messageCenterText = Text(gui, "CenterMessage");

        beforeAwake?.Invoke(scene, db);
        Root = root;
        Gui = gui;
        root.SetActive(true);
        gui.SetActive(true);
        return root;
    }

    /// <summary>Destroys the scene started by <see cref="Start"/>.</summary>
    public static void Stop()
    {
        if (Gui != null)
        {
            UnityEngine.Object.Destroy(Gui);
        }
        if (Root != null)
        {
            UnityEngine.Object.Destroy(Root);
        }
        Gui = null;
        Root = null;
    }

    private static TMP_Text Text(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }
}
