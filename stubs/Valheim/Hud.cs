// Stand-in for the game's HUD and input glue (MessageHud, Hud, Menu, GameCamera, Localization, ZInput).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public struct Message
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
    }

    private static MessageHud s_instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    // Every message shown, oldest first.
    public readonly List<Message> m_messages = new List<Message>();

    public static MessageHud instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    /// <summary>
    /// The icon is ignored and the text goes to its widget at once; the game queues top-left
    /// messages and shows them one after another, each with its icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add(new Message { m_type = type, m_text = text, m_amount = amount });
        TMP_Text widget = type == MessageType.Center ? m_messageCenterText : m_messageText;
        if (widget) widget.text = text;
    }

}

public class Hud : MonoBehaviour
{
    private static Hud s_instance;
    private static bool s_userHidden;
    public bool m_visible = true;

    public static Hud instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public bool IsVisible() => m_visible;
    /// <summary>
    /// Always false in this stub, since nothing sets s_userHidden; in the game the player can hide
    /// the HUD with a key.
    /// </summary>
    public static bool IsUserHidden() => s_userHidden;
}

public class Menu : MonoBehaviour
{
    private static Menu s_instance;
    private bool m_visible;

    public static Menu instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static bool IsVisible() => s_instance && s_instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

public class GameCamera : MonoBehaviour
{
    private static GameCamera s_instance;
    private bool m_freeFly;
    private float m_freeFlyYaw;
    private float m_freeFlyPitch;
    private float m_freeFlySmooth = 0.5f;

    public static GameCamera instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static bool InFreeFly() => s_instance && s_instance.m_freeFly;
    public void ToggleFreeFly() => m_freeFly = !m_freeFly;
    public void SetFreeFlySmoothness(float smooth) => m_freeFlySmooth = Mathf.Clamp01(smooth);
}

// "$word" tokens are replaced by the words added; unknown tokens stay as written.
public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public string Translate(string word) => m_translations.TryGetValue(word.TrimStart('$'), out string value) ? value : word;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string value) ? value : m.Value);
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

// Input as the host drives it: buttons it marks down this frame or held.
public static class ZInput
{
    private static readonly HashSet<string> s_down = new HashSet<string>();
    private static readonly HashSet<string> s_held = new HashSet<string>();
    public static bool s_gamepadActive;

    public static bool IsGamepadActive() => s_gamepadActive;
    public static bool IsNonClassicFunctionality() => false;
    public static void ClearDown() => s_down.Clear();
}
