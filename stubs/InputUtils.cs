// Stand-in for LethalCompanyInputUtils: an enabled InputAction for each property marked [InputAction].
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api;

[AttributeUsage(AttributeTargets.Property)]
public class InputActionAttribute : Attribute
{
    public InputActionAttribute(string kbmPath) => KbmPath = kbmPath;
    public string KbmPath { get; }
    public string Name { get; set; }
}

public abstract class LcInputActions
{
    protected LcInputActions()
    {
        foreach (PropertyInfo p in GetType().GetProperties())
        {
            var a = p.GetCustomAttribute<InputActionAttribute>();
            if (a == null) continue;
            var action = new InputAction(a.Name ?? p.Name, a.KbmPath);
            action.Enable();
            p.SetValue(this, action);
        }
    }
}
