// Stand-in for the game Valheim: its screen and input (MessageHud, TextInput, Localization, InventoryGui, Menu, GameCamera, ZCursor, ZInput) and the interfaces of things a player can use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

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

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    // Stub only: every message shown, localized, in order, for tests to read.
    public List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // The type, amount and icon are ignored here. Valheim's MessageHud puts the text on
        // screen, at the top left or in the center, with the icon and amount.
        m_messages.Add(Localization.instance.Localize(text));
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_receiver;
    private int m_charLimit;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        // The topic is ignored, and the receiver's current text is never read. Valheim's TextInput
        // opens a window that shows the topic and starts its field with the receiver's text.
        m_receiver = sign;
        m_charLimit = charLimit;
        m_visible = true;
    }

    // Stub only: the player types the text and presses Enter.
    public void Type(string text)
    {
        if (!m_visible)
        {
            return;
        }
        TextReceiver receiver = m_receiver;
        m_visible = false;
        m_receiver = null;
        if (m_charLimit > 0 && text.Length > m_charLimit)
        {
            text = text.Substring(0, m_charLimit);
        }
        receiver?.SetText(text);
    }
}

public class Localization
{
    private static Localization s_instance;

    /// <summary>
    /// This stub knows only these five words. Valheim's Localization loads a full table for the
    /// chosen language.
    /// </summary>
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "KEY_Use", "E" },
        { "piece_noaccess", "You have no access here" },
        { "msg_blocked", "Portals are blocked in this world" },
        { "msg_blockedbyboss", "Portals are blocked while a boss is active" },
        { "msg_noteleport", "You are carrying something that may not go through a portal" }
    };

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    // Each $word found in the table is replaced; any other text is left as it is.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        var result = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                {
                    end++;
                }
                if (m_words.TryGetValue(text.Substring(i + 1, end - i - 1), out string word))
                {
                    result.Append(word);
                    i = end;
                    continue;
                }
            }
            result.Append(text[i]);
            i++;
        }
        return result.ToString();
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }

    // Escape opens the menu when it is shut and shuts it when it is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            m_visible = !m_visible;
        }
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        UpdateMouseCapture();
    }

    // The cursor is free while a window is open, and locked and hidden otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        if (Menu.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible())
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Hide();
        }
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool Visible
    {
        get => Cursor.visible;
        set => Cursor.visible = value;
    }

    public static void Show()
    {
        Cursor.visible = true;
    }

    public static void Hide()
    {
        Cursor.visible = false;
    }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }
}
