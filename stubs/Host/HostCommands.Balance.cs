// Host command that reads back a world value the plugins may have changed: `!value NAME PATH` prints the value at
// PATH of the prefab (or recipe) called NAME. PATH steps are dot-separated: a component's type name on a game
// object, a field name, or a number indexing a list.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static partial class HostCommands
{
    private static void RegisterBalance()
    {
        Add("value", "PREFAB|RECIPE Component.field.field...", a =>
        {
            object at = (object)ZNetScene.instance.GetPrefab(a[0]) ?? ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.name == a[0]);
            foreach (var step in a.Length > 1 ? a[1].Split('.') : new string[0])
                at = at is GameObject go ? go.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == step)
                    : at is IList list ? list[int.Parse(step)]
                    : at?.GetType().GetField(step, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(at);
            Console.WriteLine("[Host] " + a[0] + " " + (a.Length > 1 ? a[1] : "") + " = " + (at == null ? "(none)" : Convert.ToString(at, CultureInfo.InvariantCulture)));
        });
    }
}
