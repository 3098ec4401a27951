// Stand-in for the plugin loader (BepInEx): the plugin's base class and its attribute.
using System;

namespace BepInEx;

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version) { }
}
