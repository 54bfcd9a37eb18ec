using BepInEx.Configuration;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace Safehouse {

internal sealed class Controls {
  /// <summary>
  /// Indexed by Act, like en and ru, so all three arrays must stay in Act order and have the same
  /// length; keys takes its size from this one.
  /// </summary>
  private static readonly string[] defaults =
    { "B", "MouseLeft", "MouseRight", "Escape", "Q", "E", "Minus", "Equals", "Delete", "Z", "G", "R" };
  // English and Russian name for each action, in action order.
  private static readonly string[] en =
    { "Open catalog", "Place / pick up", "Cancel", "Back / cancel", "Turn left", "Turn right",
      "Make smaller", "Make larger", "Delete decoration", "Undo last edit",
      "Toggle collision and grip", "Cycle rotation axis" };
  private static readonly string[] ru =
    { "Открыть каталог", "Поставить / взять", "Отменить", "Назад / отменить",
      "Повернуть влево", "Повернуть вправо", "Уменьшить", "Увеличить", "Удалить предмет",
      "Отменить правку", "Коллизия и хват", "Переключить ось вращения" };
  private readonly ConfigEntry<string>[] keys = new ConfigEntry<string>[defaults.Length];

  internal Controls(ConfigFile file) {
    foreach (Act a in Enum.GetValues(typeof(Act))) {
      // The config key is the enum member's name, so renaming an Act member leaves its saved
      // binding behind under the old name.
      keys[(int)a] = file.Bind("Controls", a.ToString(), defaults[(int)a], en[(int)a]);
    }
  }

  internal string Title(Act a, bool russian) {
    return (russian ? ru : en)[(int)a];
  }

  // Mouse buttons and the minus/equals keys get short readable labels; any other
  // key is shown by its stored name.
  internal string KeyName(Act a, bool russian) {
    string code = keys[(int)a].Value;
    switch (code) {
      case "MouseLeft": return russian ? "ЛКМ" : "LMB";
      case "MouseRight": return russian ? "ПКМ" : "RMB";
      case "MouseMiddle": return russian ? "СКМ" : "MMB";
      case "Minus": return "−";
      case "Equals": return "=";
      default: return code;
    }
  }

  // Resolve a stored code to its live button without throwing on Key.None ("None" parses
  // to Key.None, which has no control) or on a rebind that arrived with no device attached.
  private static ButtonControl Button(string code) {
    Mouse m = Mouse.current;
    switch (code) {
      case "MouseLeft": return m == null ? null : m.leftButton;
      case "MouseRight": return m == null ? null : m.rightButton;
      case "MouseMiddle": return m == null ? null : m.middleButton;
      case "MouseBack": return m == null ? null : m.backButton;
      case "MouseForward": return m == null ? null : m.forwardButton;
    }
    Key k;
    Keyboard kb = Keyboard.current;
    // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers that name no Key,
    // and the Count check keeps kb[k], which reads key k - 1 of the list, from indexing past it.
    if (kb == null || !Enum.TryParse<Key>(code, out k) || k <= 0 || (int)k > kb.allKeys.Count || !Enum.IsDefined(typeof(Key), k)) return null;
    return kb[k];
  }

  internal bool Down(Act a) {
    string code = keys[(int)a].Value;
    // The numpad plus and minus keys also resize, but only while these actions keep their Equals
    // and Minus codes.
    if (a == Act.Larger && code == "Equals") {
      var kb = Keyboard.current;
      if (kb != null && kb.numpadPlusKey.wasPressedThisFrame) return true;
    }
    if (a == Act.Smaller && code == "Minus") {
      var kb = Keyboard.current;
      if (kb != null && kb.numpadMinusKey.wasPressedThisFrame) return true;
    }
    ButtonControl b = Button(code);
    return b != null && b.wasPressedThisFrame;
  }

  // Whether the action's button is held down this frame.
  internal bool Held(Act a) {
    ButtonControl b = Button(keys[(int)a].Value);
    return b != null && b.isPressed;
  }

  internal static float WheelSteps(float delta) {
    // Non-finite input gives no steps, so Resize never receives NaN.
    if (float.IsNaN(delta) || float.IsInfinity(delta)) return 0;
    // A native wheel notch is 120 device units; a touchpad can publish continuous
    // pixels.
    return Math.Abs(delta) > 8f ? delta / 120f : delta;
  }

  // Wheel steps plus the smaller/larger keys. In free placement, Alt turns the wheel
  // into depth steps instead; Shift makes the wheel ten times finer.
  internal float ScaleSteps(bool freePlacement, out float depthSteps) {
    Mouse mouse = Mouse.current;
    float steps = mouse == null ? 0f : WheelSteps(mouse.scroll.ReadValue().y);
    depthSteps = 0;
    if (freePlacement && Keyboard.current?.altKey.isPressed == true) {
      depthSteps = steps;
      steps = 0;
    }
    if (Keyboard.current?.shiftKey.isPressed == true) steps *= 0.1f;
    // Key presses add whole steps after the Shift scaling, so Shift only makes the wheel finer.
    return steps + (Down(Act.Larger) ? 1 : 0) - (Down(Act.Smaller) ? 1 : 0);
  }

  // Shift held.
  internal bool FineTurn {
    get {
      return Keyboard.current?.shiftKey.isPressed == true;
    }
  }

  // Scale a size by 1.12 per step, falling back to no change rather than letting a
  // non-finite or non-positive size through.
  internal static float Resize(float current, float steps) {
    if (steps == 0) return current;
    // For example, size 1 with 2 steps gives 1.2544, and with -1 step gives about 0.893.
    float value = (float)(current * Math.Pow(1.12, steps));
    return value > 0 && !float.IsInfinity(value) ? value : current;
  }

  internal string Pressed() {
    // Mouse buttons are checked first, so a click beats a key pressed in the same frame.
    foreach (string n in new[] { "MouseLeft", "MouseRight", "MouseMiddle", "MouseBack", "MouseForward" }) {
      ButtonControl b = Button(n);
      if (b != null && b.wasPressedThisFrame) return n;
    }
    Keyboard kb = Keyboard.current;
    if (kb != null)
      foreach (KeyControl k in kb.allKeys)
        if (k.wasPressedThisFrame && k.keyCode != Key.None) return k.keyCode.ToString();
    return null;
  }

  // Returns false (leaving the binding unchanged) when the code is already bound to
  // another action, since a shared key means one press fires two actions.
  internal bool Assign(Act a, string code) {
    // Binding an action to the code it already holds passes, because the action itself is skipped.
    foreach (Act other in Enum.GetValues(typeof(Act)))
      if (other != a && keys[(int)other].Value == code) return false;
    keys[(int)a].Value = code;
    return true;
  }

  internal void Reset() {
    for (int i = 0; i < keys.Length; i++) keys[i].Value = defaults[i];
  }
}
}
