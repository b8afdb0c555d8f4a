// Stand-in for Unity's Input System: actions with one key binding each, and a stand-in call that presses a key.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem;

public class InputAction
{
    internal static readonly List<InputAction> enabledActions = new();
    internal readonly string path;

    public InputAction(string name = null, string binding = null)
    {
        this.name = name;
        path = binding;
    }

    public string name { get; }
    public event Action<CallbackContext> performed;

    public void Enable()
    {
        if (!enabledActions.Contains(this)) enabledActions.Add(this);
    }

    /// <summary>The bound key as shown to the player: "<Keyboard>/r" shows as "R".</summary>
    public string GetBindingDisplayString() => path.Substring(path.LastIndexOf('/') + 1).ToUpperInvariant();

    public struct CallbackContext
    {
        public bool performed { get; internal set; }
    }

    internal void Perform() => performed?.Invoke(new CallbackContext { performed = true });
}

public static class InputSystem
{
    /// <summary>Stand-in call: presses the key at the path, such as "<Keyboard>/t", for every enabled action bound to it.</summary>
    public static void Press(string path)
    {
        foreach (InputAction a in InputAction.enabledActions.Where(a => a.path == path).ToList()) a.Perform();
    }
}
