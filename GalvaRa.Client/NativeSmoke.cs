/*
 * Drives a scripted check of the game through simulated mouse events, editor calls and world
 * ticks, and throws InvalidOperationException at the first failed expectation. Run works in a
 * fixed order: drag a blueprint area, place a plus pattern, commit it, tick until the barracks is
 * built, test selection and right-click orders, damage the barracks, open its editor, then try a
 * stamp on blocked cells. Each stage depends on state left by the one before, such as the
 * committed barracks, the builder's position and the selection set.
 */
using Godot;
using GalvaRa.Simulation;
using System;
using System.Linq;

namespace GalvaRa.Client;

public static class NativeSmoke
{
    /// <summary>
    /// The message names the stage that failed, and the exception ends the run so later stages
    /// never work on broken state.
    /// </summary>
    static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }

    /// <summary>
    /// Sends a press and then a release at one screen point, converted from board coordinates by
    /// view.Screen and fed straight to _GuiInput.
    /// </summary>
    static void Click(BoardView view, Point p, MouseButton button = MouseButton.Left, bool shift = false)
    {
        Vector2 screen = view.Screen(p);
        view._GuiInput(new InputEventMouseButton { Position = screen, ButtonIndex = button, Pressed = true, ShiftPressed = shift });
        view._GuiInput(new InputEventMouseButton { Position = screen, ButtonIndex = button, Pressed = false, ShiftPressed = shift });
    }

    /// <summary>
    /// Uses only one motion event, so the view sees the box jump from a to b before the release.
    /// </summary>
    static void Drag(BoardView view, Point a, Point b, bool shift = false)
    {
        view._GuiInput(new InputEventMouseButton { Position = view.Screen(a), ButtonIndex = MouseButton.Left, Pressed = true, ShiftPressed = shift });
        view._GuiInput(new InputEventMouseMotion { Position = view.Screen(b), ShiftPressed = shift });
        view._GuiInput(new InputEventMouseButton { Position = view.Screen(b), ButtonIndex = MouseButton.Left, Pressed = false, ShiftPressed = shift });
    }

    // Autonomous visual/input pass. It uses Godot input events, editor commits and ticks.
    public static void Run(Game game)
    {
        game.Paused = true;
        Check(game.World.Networks.Count == 1, "starter grid");

        // Drag area, stamp pattern by mouse. No keyboard after tool selection.
        game.SetTool(1); Drag(game.Board, new Point(15.5, 12.5), new Point(20.5, 17.5));
        // A drag from 15.5 to 20.5 covers cells 15 through 20 inclusive, which gives 6 by 6.
        Check(game.Plan?.Area.Width == 6 && game.Plan.Area.Height == 6, "blueprint dragged area");
        game.Plan.Pattern = Patterns.FromRows(".#.", "###", ".#."); game.UpdatePlan();
        // The commit button must stay disabled while the pattern is set but not yet placed.
        Check(game.CommitButton.Disabled, "pending pattern cannot commit");
        Click(game.Planner, new Point(1.5,1.5));
        // The plus pattern has five cells, and placing it clears the pending Pattern.
        Check(game.Plan.Cells.Count == 5 && game.Plan.Pattern == null, "positioned pattern");
        game.CommitPlan();
        Building barracks = game.World.Buildings.Last();
        // The expected origin is the area corner 15,12 shifted by the clicked planner cell 1,1.
        Check(barracks.Origin == new Cell(16,13) && barracks.Type == "barracks", "blueprint world offset");

        // Construct it through the real arriving-unit path.
        Unit builder = game.World.Units[0];
        builder.Position = new Point(17,15); builder.M = 100; builder.E = 180;
        // 600 ticks of 0.05 give 30 simulated seconds.
        for (int i = 0; i < 600; i++) game.World.Tick(World.Step);
        Check(!barracks.Converting && barracks.Efficiency > .99, "native construction");

        // Selection: friendly marquee, Shift union/toggle and mixed reverse attack order.
        Unit a = game.World.AddUnit("pulse", new Point(22,20), false), b = game.World.AddUnit("siege", new Point(25,20), false);
        // The unit added with true at 21,21 lies inside the next box, yet it must not be selected.
        builder.Position = new Point(20,20); builder.Order = null; game.World.AddUnit("pulse", new Point(21,21), true);
        game.SetTool(0);
        Drag(game.Board, new Point(19,19), new Point(23,22));
        Check(game.SelectedUnits.SetEquals(new[]{builder.Id,a.Id}), "friendly box selection");
        // The box is dragged from bottom-right to top-left and covers b at 25,20, so the Shift
        // union adds it for a total of three.
        Drag(game.Board, new Point(26,22), new Point(24,19), true);
        Check(game.SelectedUnits.Count == 3, "reverse Shift box");
        Click(game.Board, new Point(22,20), shift: true);
        Check(game.SelectedUnits.Count == 2, "Shift toggle");
        // The second Shift click adds a back, so the orders below go to three units.
        Click(game.Board, new Point(22,20), shift: true);
        Click(game.Board, new Point(30,24), MouseButton.Right);
        Check(game.World.Units.Where(u => game.SelectedUnits.Contains(u.Id)).Select(u => u.Order.Target).Distinct().Count() == 3, "formation orders");
        Click(game.Board, new Point(3.5, 3.5), MouseButton.Right);
        // Only a gets an attack order from the tile click. The builder's order is not an attack.
        Check(a.Order?.Attack == true && builder.Order?.Attack == false, "mixed group tile attack");

        // Damage identity, conversion editor and blocked stamp.
        game.World.Damage(barracks.Core, 100);
        Check(barracks.Type == "barracks" && barracks.Efficiency == 0, "damage identity");
        // Selected units are cleared so that only the building is selected when the editor opens.
        game.SelectedBuilding = barracks.Id; game.SelectedUnits.Clear(); game.EditBuilding();
        Check(game.Plan?.Existing == barracks, "conversion editor");
        game.ClosePlan(); game.SetTool(1);
        Drag(game.Board, new Point(2.5,2.5), new Point(10.5,10.5));
        // The target cells must already be blocked, so the rejection below comes only from
        // blocking.
        Check(game.World.Blocked(new Cell(3,3), null), "blocked underlay");
        game.Plan.Pattern = Patterns.FromRows("##","##");
        Click(game.Planner, new Point(1.5,1.5));
        // A rejected stamp keeps the pattern pending and adds no cells.
        Check(game.Plan.Pattern != null && game.Plan.Cells.Count == 0, "reject blocked stamp");
        game.ClosePlan();
        game.SetTool(0); game.Select(new[]{builder.Id,a.Id,b.Id});
        game.Toast("Native smoke passed · blueprint, grid, construction, damage, editor, selection and group orders");
    }
}
