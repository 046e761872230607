using System.Reflection;
using System.Windows.Forms;

namespace FenneRen.Tests;

/// <summary>The window tests' reach into the launcher: its non-public members by name, and a window's controls.</summary>
internal static class Reach
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>A field's value, else a property's.</summary>
    internal static object? Get(object target, string name) => target.GetType().GetField(name, Any) is { } field
        ? field.GetValue(target) : target.GetType().GetProperty(name, Any)!.GetValue(target);

    internal static void Set(object target, string name, object? value) => target.GetType().GetField(name, Any)!.SetValue(target, value);

    internal static object? Call(object target, string name, params object?[] args) => target.GetType().GetMethod(name, Any)!.Invoke(target, args);

    /// <summary>Every control below root, at any depth.</summary>
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
}
