// Stand-in for the game's console (Terminal, ConsoleCommand, ConsoleEventArgs, Console, Chat): commands by name, output kept in the buffer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ConsoleEventArgs
{
    public string[] Args;
    public string FullLine;
    public Terminal Context;

    public ConsoleEventArgs(string line, Terminal context)
    {
        FullLine = line ?? "";
        Args = FullLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Context = context;
    }

    public int Length => Args.Length;
    public string this[int i] => Args[i];
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    // Every line the terminal printed, oldest first.
    public readonly List<string> m_chatBuffer = new List<string>();
    public event Action<string> m_onOutput;

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        m_onOutput?.Invoke(text);
    }

    // Runs the command named by the first word (any case); false when there is none.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck is ignored, and commands marked IsCheat run here with no check, while
        // the game refuses them unless cheats are enabled.
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return false;
        }
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Command " + args[0] + " failed: " + e.Message); }
        return true;
    }
}

public class Console : Terminal
{
    private static Console s_instance;
    private static bool s_visible;
    public static Console instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    /// <summary>
    /// s_visible is never set, so this is always false, while the game's console reports true while
    /// it is open.
    /// </summary>
    public static bool IsVisible() => s_instance && s_visible;
}

public class Chat : Terminal
{
    private static Chat s_instance;
    private bool m_hasFocus;
    public static Chat instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public bool HasFocus() => m_hasFocus;
}
