/*
 * Stand-in for the Godot engine: the node classes that the client builds on. Node keeps the tree
 * and enters added children at once when it is already in the tree; CanvasItem's draw calls render
 * nothing, but DrawString keeps its strings so the main loop can print what a view shows; Control
 * has a rectangle, a mouse filter and the MouseExited event; Button and Label carry their text.
 */
using System;
using System.Collections.Generic;

namespace Godot;

public class Node
{
    internal readonly List<Node> Children = new();
    internal Node? Parent;
    internal bool InTree;

    /// <summary>
    /// A node added to a node already in the tree enters it at once, so its _Ready runs here.
    /// </summary>
    public void AddChild(Node node)
    {
        Children.Add(node);
        node.Parent = this;
        if (InTree) SceneTree.Enter(node);
    }

    public virtual void _Ready() { }

    public virtual void _Process(double delta) { }
}

public class CanvasItem : Node
{
    internal readonly List<string> Strings = new();

    public bool Visible { get; set; } = true;

    /// <summary>
    /// The main loop runs _Draw whenever it shows the screen, so a redraw needs no queue here.
    /// </summary>
    public void QueueRedraw() { }

    public virtual void _Draw() { }

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color,
        float width = -1, bool antialiased = false) { }

    public void DrawString(Font font, Vector2 pos, string text, int fontSize = 16, Color? modulate = null) => Strings.Add(text);
}

public class Control : CanvasItem
{
    public enum MouseFilterEnum { Stop, Pass, Ignore }

    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public bool ClipContents { get; set; }

    public event Action? MouseExited;

    internal void ExitMouse() => MouseExited?.Invoke();

    /// <summary>
    /// The main loop hands each mouse event to one control only, so there is nothing to stop.
    /// </summary>
    public void AcceptEvent() { }

    public virtual void _GuiInput(InputEvent @event) { }
}

public class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    public string Text { get; set; } = "";
}

public class Button : Control
{
    public string Text { get; set; } = "";
    public bool Disabled { get; set; }

    public event Action? Pressed;

    internal void Press() => Pressed?.Invoke();
}

public static class OS
{
    internal static string[] UserArgs = [];

    public static string[] GetCmdlineUserArgs() => UserArgs;
}
