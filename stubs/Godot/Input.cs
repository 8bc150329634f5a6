/*
 * Stand-in for the Godot engine: the mouse input events that the client reads and that the main
 * loop delivers.
 */
namespace Godot;

public class InputEvent { }

public class InputEventMouseButton : InputEvent
{
    public Vector2 Position { get; set; }
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool ShiftPressed { get; set; }
}

public class InputEventMouseMotion : InputEvent
{
    public Vector2 Position { get; set; }
    public bool ShiftPressed { get; set; }
}
