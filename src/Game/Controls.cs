/*
 * Enumerates the settings choices for input scheme, window display mode and mouse camera style.
 */
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
namespace Torvono.Game {
public enum ControlMode { Automatic, KeyboardMouse, Controller }
public enum DisplayMode { FullScreen, Window, ExclusiveFullScreen }
public enum MouseStyle { Gw2, ActionCamera }
}
