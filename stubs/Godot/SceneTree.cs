/*
 * Stand-in for the Godot engine: the main loop that does the host's part. Run puts the root node
 * into the tree, then reads input lines as a window's mouse and clock would deliver them (window
 * pixels, frames of 1/60 s), and prints what the window shows as text. See the README for the lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Godot;

public static class SceneTree
{
    const double Frame = 1 / 60.0;

    /// <summary>
    /// _Ready runs on each node as it enters the tree, children before their parent.
    /// </summary>
    internal static void Enter(Node node)
    {
        node.InTree = true;
        foreach (var child in node.Children.ToArray()) Enter(child);
        node._Ready();
    }

    /// <summary>
    /// The nodes below and including node in tree order; with visibleOnly, a hidden node hides its
    /// children too.
    /// </summary>
    static IEnumerable<Node> Tree(Node node, bool visibleOnly)
    {
        if (visibleOnly && node is CanvasItem { Visible: false }) yield break;
        yield return node;
        foreach (var child in node.Children.ToArray())
            foreach (var n in Tree(child, visibleOnly)) yield return n;
    }

    static Vector2 Global(Node? node) => node is null ? Vector2.Zero : (node is Control c ? c.Position : Vector2.Zero) + Global(node.Parent);

    /// <summary>
    /// Runs the game on input lines until they end, then prints the screen once more. Returns 0, or
    /// 1 with the message when the game throws.
    /// </summary>
    public static int Run(Node root, string[] args, TextReader input, TextWriter output)
    {
        OS.UserArgs = args;
        Control? hovered = null;

        // Mouse events go to the topmost visible control under the point that stops the mouse, in
        // its own coordinates; the control the pointer leaves gets MouseExited.
        void Mouse(Vector2 at, Func<Vector2, InputEvent> make)
        {
            var target = Tree(root, true).OfType<Control>().LastOrDefault(c => c.MouseFilter == Control.MouseFilterEnum.Stop && Under(c));
            bool Under(Control c) { var p = at - Global(c); return p.X >= 0 && p.Y >= 0 && p.X < c.Size.X && p.Y < c.Size.Y; }
            if (target != hovered) { hovered?.ExitMouse(); hovered = target; }
            target?._GuiInput(make(at - Global(target)));
        }
        void Click(Vector2 at, MouseButton button, bool pressed, bool shift) =>
            Mouse(at, p => new InputEventMouseButton { Position = p, ButtonIndex = button, Pressed = pressed, ShiftPressed = shift });
        void Screen()
        {
            output.WriteLine("== screen ==");
            foreach (var item in Tree(root, true).OfType<CanvasItem>())
            {
                if (item is Label { Text.Length: > 0 } label) output.WriteLine(label.Text);
                if (item is Button button) output.WriteLine($"[{button.Text}]{(button.Disabled ? " (disabled)" : "")}");
                item.Strings.Clear();
                item._Draw();
                foreach (var text in item.Strings) output.WriteLine(text);
            }
        }

        try
        {
            Enter(root);
            for (string? line; (line = input.ReadLine()) is not null;)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var n = words.Skip(1).TakeWhile(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    .Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                bool shift = words.Contains("shift");
                switch (words[0])
                {
                    case "wait" when n.Length == 1:
                        for (int f = (int)Math.Round(n[0] / Frame); f > 0; f--)
                            foreach (var node in Tree(root, false).ToList()) node._Process(Frame);
                        break;
                    case "move" when n.Length == 2:
                        Mouse(new(n[0], n[1]), p => new InputEventMouseMotion { Position = p, ShiftPressed = shift });
                        break;
                    case "click" when n.Length == 2:
                        var which = words.Contains("right") ? MouseButton.Right : MouseButton.Left;
                        Click(new(n[0], n[1]), which, true, shift);
                        Click(new(n[0], n[1]), which, false, shift);
                        break;
                    case "drag" when n.Length == 4:
                        Click(new(n[0], n[1]), MouseButton.Left, true, shift);
                        Mouse(new(n[2], n[3]), p => new InputEventMouseMotion { Position = p, ShiftPressed = shift });
                        Click(new(n[2], n[3]), MouseButton.Left, false, shift);
                        break;
                    case "press" when words.Length > 1:
                        var text = line["press".Length..].Trim();
                        var target = Tree(root, true).OfType<Button>().FirstOrDefault(b => b.Text == text);
                        if (target is null) output.WriteLine($"no button: {text}");
                        else if (target.Disabled) output.WriteLine($"button disabled: {text}");
                        else target.Press();
                        break;
                    case "screen":
                        Screen();
                        break;
                    default:
                        output.WriteLine($"unknown command: {line}");
                        break;
                }
            }
            Screen();
            return 0;
        }
        catch (Exception e)
        {
            output.WriteLine($"error: {e.Message}");
            return 1;
        }
    }
}
