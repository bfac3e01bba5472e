using Rl = Raylib_cs.Raylib;
using Raylib_cs;
using System.Numerics;

namespace Solreren.Client;

/// <summary>Keyboard and mouse through one door. In a normal game the door only reads the
/// keyboard; under --script the same key reading also sees keys held and pressed in the script.</summary>
public static class In
{
    public static readonly HashSet<KeyboardKey> ScriptHeld = new();
    public static readonly HashSet<KeyboardKey> ScriptPressed = new();
    public static readonly Queue<char> ScriptChars = new();

    public static bool Down(KeyboardKey k) => Rl.IsKeyDown(k) || ScriptHeld.Contains(k);
    public static bool Pressed(KeyboardKey k) => Rl.IsKeyPressed(k) || ScriptPressed.Contains(k);
    /// <summary>Pressed, or held long enough to repeat.</summary>
    public static bool Repeat(KeyboardKey k) => Pressed(k) || Rl.IsKeyPressedRepeat(k);

    public static Vector2 Mouse => Rl.GetMousePosition();
    public static bool Click => Rl.IsMouseButtonPressed(MouseButton.Left);

    /// <summary>The typed text: the script's characters first, then the keyboard's.</summary>
    public static IEnumerable<char> Typed()
    {
        while (ScriptChars.Count > 0) yield return ScriptChars.Dequeue();
        // GetCharPressed gives 0 when this frame's characters run out; the filter drops control
        // codes and values outside char's range.
        for (int c = Rl.GetCharPressed(); c > 0; c = Rl.GetCharPressed())
            if (c is >= 32 and < 65535) yield return (char)c;
    }

    /// <summary>
    /// Script presses last one frame: call this once per frame after reading input, or Pressed
    /// stays true. Held script keys are left alone.
    /// </summary>
    public static void EndFrame() => ScriptPressed.Clear();
}
