/*
 * Renders either the 44×30 world board or, while Planning is set, a zoomed grid of the open plan's
 * area, and turns mouse input into game actions. Both modes share one coordinate mapping: CellSize
 * and Origin fit and centre the grid in the control, Screen maps cells to pixels, and Map maps
 * pixels back to fractional points. A press stores drag state that persists until release, and on
 * release Game.Tool decides between box selection, opening a plan for the dragged area, or ending
 * a line. Tools 2–4 act on every cell the drag passes over. Each input path ends in QueueRedraw so
 * that _Draw shows the changed state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GalvaRa.Simulation;

namespace GalvaRa.Client;

public partial class BoardView : Control
{
    /// <summary>
    /// Game must be assigned before any input arrives; _Draw returns early while it is null, but
    /// the input handlers dereference it directly.
    /// </summary>
    public Game Game = null!;
    public bool Planning;
    /// <summary>
    /// _drag is set on a press and cleared on release or CancelDrag. _moved becomes true after the
    /// pointer travels more than 5 pixels, which separates a box selection from a click. _shift
    /// records Shift at press time. _erase fixes whether a planning drag removes or adds cells.
    /// </summary>
    bool _drag, _moved, _shift, _erase;
    Vector2 _startPixel;
    /// <summary>
    /// These are fractional board points, so box selection uses exact positions, while area
    /// planning floors them to cells.
    /// </summary>
    Point _start, _end;
    /// <summary>
    /// Last cell a line tool acted on; null makes the next line start at the pointer's own cell.
    /// </summary>
    Cell? _last;
    Cell? _hover;

    /// <summary>
    /// True only while the area tool (1) is dragged on the board; _Draw uses it to hide the pause
    /// banner so the outline stays visible.
    /// </summary>
    public bool AreaDragging => !Planning && _drag && Game.Tool == 1;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        MouseExited += () =>
        {
            _hover = null;
            if (Planning && Game.Plan is not null)
            {
                Game.Plan.Hover = null;
                Game.UpdatePlan();
            }
        };
    }

    /// <summary>
    /// Planning fits the larger plan dimension into the smaller control side, with 9 as the
    /// fallback. The board fits 44 columns after a 40-pixel margin and 30 rows after a 90-pixel
    /// margin. Example: a 920×690 control gives min(880/44, 600/30) = 20.
    /// </summary>
    public float CellSize => Planning
        ? Mathf.Min(Size.X, Size.Y) / Math.Max(Game.Plan?.Area.Width ?? 9, Game.Plan?.Area.Height ?? 9)
        : Mathf.Min((Size.X - 40) / World.Width, (Size.Y - 90) / World.Height);

    /// <summary>
    /// Splits the leftover space evenly on both sides. With 920×690 and a cell size of 20, the
    /// board starts at (20, 45).
    /// </summary>
    public Vector2 Origin => Planning
        ? new Vector2((Size.X - (Game.Plan?.Area.Width ?? 9) * CellSize) / 2,
            (Size.Y - (Game.Plan?.Area.Height ?? 9) * CellSize) / 2)
        : new((Size.X - World.Width * CellSize) / 2, (Size.Y - World.Height * CellSize) / 2);

    /// <summary>
    /// Points are fractional, so unit positions and shot ends can land between cell corners.
    /// </summary>
    public Vector2 Screen(Point p) => Origin + new Vector2((float)p.X, (float)p.Y) * CellSize;
    public Vector2 Screen(Cell c) => Screen(new Point(c.X, c.Y));
    /// <summary>
    /// Inverse of Screen; callers take .Floor to get the cell under a pixel.
    /// </summary>
    Point Map(Vector2 p) => new((p.X - Origin.X) / CellSize, (p.Y - Origin.Y) / CellSize);

    bool Inside(Cell c) => Planning
        ? Game.Plan?.Area.Contains(c) == true
        : c.X is >= 0 and < World.Width && c.Y is >= 0 and < World.Height;

    /// <summary>
    /// Called when a right-click order interrupts a drag; clearing _last makes the next line start
    /// fresh.
    /// </summary>
    public void CancelDrag()
    {
        _drag = false;
        _last = null;
        QueueRedraw();
    }

    void Text(Vector2 p, string text, Color colour, int size = 12) =>
        DrawString(ThemeDB.FallbackFont, p, text, fontSize: size, modulate: colour);

    /// <summary>
    /// The 2-pixel inset leaves a gap between neighbouring tiles; fill sets only the body's alpha,
    /// while the outline stays opaque.
    /// </summary>
    void TileRect(Cell c, Color colour, float fill = .12f)
    {
        var p = Screen(c);
        var rect = new Rect2(p + Vector2.One * 2, Vector2.One * (CellSize - 4));
        DrawRect(rect, new Color(colour, fill));
        DrawRect(rect, colour, false, 1);
    }

    /// <summary>
    /// The drawing order sets the layering: background, grid, metal, conduits, buildings, units,
    /// shots, hover, drag overlay, and finally the pause banner on top.
    /// </summary>
    public override void _Draw()
    {
        if (Game is null) return;
        if (Planning) { DrawPlan(); return; }
        var w = Game.World;
        float z = CellSize;
        DrawRect(new Rect2(Vector2.Zero, Size), new Color("091221"));
        for (int y = 0; y < World.Height; y++)
            for (int x = 0; x < World.Width; x++)
            {
                var p = Screen(new Cell(x, y));
                var r = new Rect2(p, Vector2.One * z);
                // Parity of x + y gives the checkerboard.
                DrawRect(r, new Color((x + y) % 2 == 0 ? "111e30" : "101b2b"));
                DrawRect(r, new Color("1c2b41"), false, 1);
            }
        Text(new(20, 23), "SECTOR 07  /  SHAPE · SUPPLY · SURVIVE", new Color("8199b6"));
        foreach (var pt in w.Patches)
        {
            var p = Screen(pt.Centre);
            float d = z * .3f;
            // The fifth point repeats the first to close the diamond.
            Vector2[] pts =
            [
                p + new Vector2(0, -d), p + new Vector2(d, 0), p + new Vector2(0, d),
                p + new Vector2(-d, 0), p + new Vector2(0, -d),
            ];
            DrawPolyline(pts, Game.Cyan, 1.5f, true);
            Text(Screen(pt) + new Vector2(0, z + 10), "METAL", Game.Cyan, 9);
        }
        foreach (var t in w.Wires)
        {
            var p = Screen(t.Cell.Centre);
            // Destroyed conduits are dim red, unfinished ones muted green, and finished ones
            // Game.Green.
            var colour = t.Hp <= 0 ? new Color("744359") : t.Progress < 1 ? new Color("5d7c78") : Game.Green;
            // A stub is drawn toward each direction whose neighbouring cell has a tile, so a
            // conduit visibly joins adjacent tiles.
            foreach (var d in Patterns.Directions)
                if (w.Hit(t.Cell + d).Tile is not null)
                    DrawLine(p, p + new Vector2(d.X, d.Y) * z * .5f, colour, 2, true);
            DrawRect(new Rect2(p - Vector2.One * z * .12f, Vector2.One * z * .24f), colour);
            if (t.Progress < 1) TileRect(t.Cell, colour, .03f);
        }
        foreach (var b in w.Buildings)
        {
            var colour = Game.Colour(b.Type);
            foreach (var t in b.Tiles)
            {
                var p = Screen(t.Cell);
                // Only completed tiles at zero hp are drawn as slashed wrecks, and they skip the
                // rest of the tile drawing. Unfinished tiles never count as wrecks.
                if (t.Hp <= 0 && t.Progress >= 1)
                {
                    TileRect(t.Cell, new Color("73465a"), .02f);
                    DrawLine(p + Vector2.One * 4, p + Vector2.One * (z - 4), new Color("73465a"), 1, false);
                    continue;
                }
                TileRect(t.Cell, colour, t.Progress < 1 ? .05f : .14f);
                // Finished tiles show a centre block that is brighter while b.Active is positive;
                // unfinished tiles show a bottom bar scaled by Progress from 0 to 1.
                if (t.Progress >= 1)
                    DrawRect(new Rect2(p + Vector2.One * z * .3f, Vector2.One * z * .4f),
                        new Color(colour, b.Active > 0 ? .8f : .3f));
                else
                    DrawLine(p + new Vector2(3, z - 4), p + new Vector2(3 + (z - 6) * (float)t.Progress, z - 4), colour, 2, false);
                if (t.Cell == b.Core) DrawCircle(p + new Vector2(z * .72f, z * .28f), Math.Max(2, z * .08f), Game.Gold);
                // The bar is scaled against 100 hp: at 45 hp it spans 45% of the tile width less 6
                // pixels.
                if (t.Progress >= 1 && t.Hp < 100)
                    DrawLine(p + new Vector2(3, z - 3), p + new Vector2(3 + (z - 6) * (float)t.Hp / 100, z - 3), Game.Pink, 2, false);
                if (b.Id == Game.SelectedBuilding) DrawRect(new Rect2(p + Vector2.One, Vector2.One * (z - 2)), Colors.White, false, 1.5f);
            }
            Text(Screen(b.Origin) - new Vector2(0, 4), b.Name.ToUpperInvariant(), colour, Math.Max(8, (int)(z * .42)));
        }
        foreach (var u in w.Units)
        {
            var p = Screen(u.Position);
            // Enemies are pink whatever their type.
            var colour = u.Enemy ? Game.Pink : u.Type == "builder" ? Game.Gold : u.Type == "siege" ? new Color("bc93ff") : Game.Cyan;
            if (u.Type == "builder")
            {
                DrawRect(new Rect2(p - Vector2.One * z * .28f, Vector2.One * z * .56f), new Color(colour, .22f));
                DrawRect(new Rect2(p - Vector2.One * z * .28f, Vector2.One * z * .56f), colour, false, 1.5f);
            }
            else
            {
                // Siege units are hexagons and the rest triangles. The −π/2 offset puts the first
                // vertex straight up, so n=3 gives vertices at −90°, 30° and 150°.
                int n = u.Type == "siege" ? 6 : 3;
                var shape = Enumerable.Range(0, n).Select(i => p + new Vector2(Mathf.Cos(i * Mathf.Tau / n - MathF.PI / 2), Mathf.Sin(i * Mathf.Tau / n - MathF.PI / 2)) * z * .36f).ToArray();
                DrawColoredPolygon(shape, new Color(colour, .2f));
                DrawPolyline([.. shape, shape[0]], colour, 1.5f, true);
            }
            DrawCircle(p, 1.5f, colour);
            // Selected or inspected units get a white ring, plus a line to their order's target
            // when they have one.
            if (Game.SelectedUnits.Contains(u.Id) || Game.InspectedUnit == u.Id)
            {
                DrawArc(p, z * .56f, 0, Mathf.Tau, 24, Colors.White, 1.2f, true);
                if (u.Order is not null) DrawLine(p, Screen(u.Order.Target), new Color(colour, .6f), 1, true);
            }
            if (u.Hp < u.MaxHp)
                DrawLine(p + new Vector2(-z * .4f, z * .5f), p + new Vector2(-z * .4f + z * .8f * (float)(u.Hp / u.MaxHp), z * .5f), colour, 2, false);
        }
        foreach (var s in w.Shots)
            DrawLine(Screen(s.From), Screen(s.To), s.Enemy ? Game.Pink : Game.Cyan, 2, true);
        // The hover outline is pink under tool 3, which damages cells.
        if (_hover is { } h && Inside(h))
            TileRect(h, Game.Tool == 3 ? Game.Pink : Game.Cyan, .06f);
        // The area tool shows its outline from the press onward, while box selection waits until
        // the pointer has moved.
        if (_drag && (_moved || Game.Tool == 1))
        {
            if (Game.Tool == 1)
            {
                var area = Area.Drag(_start.Floor, _end.Floor);
                var rect = new Rect2(Screen(area.Origin), new Vector2(area.Width, area.Height) * z);
                DrawRect(rect, new Color(Game.Cyan, .12f));
                DrawRect(rect, Game.Cyan, false, 1);
                Text(rect.Position - new Vector2(0, 8), $"{area.Width} × {area.Height} · release to plan", Game.Cyan);
            }
            else if (Game.Tool == 0)
            {
                // Abs normalises the rectangle when dragging up or left, which would otherwise
                // give it a negative size.
                var rect = new Rect2(Screen(_start), Screen(_end) - Screen(_start)).Abs();
                DrawRect(rect, new Color(Game.Green, .1f));
                DrawRect(rect, Game.Green, false, 1);
                // The count is recomputed every frame from the live box.
                Text(rect.Position - new Vector2(0, 8), $"{w.BoxUnits(_start, _end).Count} units{(_shift ? " · add" : "")}", Game.Green);
            }
        }
        // Half the board height, less 20, centres the 40-pixel banner on it.
        if (Game.Frozen && !AreaDragging)
        {
            var rect = new Rect2(new(Origin.X, Origin.Y + World.Height * z / 2 - 20), new(World.Width * z, 40));
            DrawRect(rect, new Color(0, 0, 0, .65f));
            Text(rect.Position + new Vector2(rect.Size.X / 2 - 75, 26), "SIMULATION PAUSED", new Color("b4c8e1"), 14);
        }
    }

    /// <summary>
    /// Draws in plan-local cells; plan.Area.Origin is added to each cell for world queries such as
    /// Blocked, Patches and Hit.
    /// </summary>
    void DrawPlan()
    {
        if (Game.Plan is not { } plan) return;
        var w = Game.World;
        float z = CellSize;
        DrawRect(new Rect2(Vector2.Zero, Size), new Color("091221"));
        // info.Core is added to the minimum corner of the painted cells to place the gold marker;
        // with no cells, that corner is default.
        var info = Patterns.Recognise(plan.Cells);
        var min = plan.Cells.Count == 0 ? default
            : new Cell(plan.Cells.Min(c => c.X), plan.Cells.Min(c => c.Y));
        var core = min + info.Core;
        // An empty string means the pattern fits at the hover cell; any other text tints the
        // preview pink.
        string invalid = plan.Pattern != null && plan.Hover is { } hover
            ? w.ValidatePattern(plan.Area, plan.Pattern, hover, plan.Existing)
            : "";
        // The preview is the pattern's offsets shifted to the hover cell.
        var highlight = plan.Pattern != null && plan.Hover is { } h
            ? plan.Pattern.Select(c => c + h).ToHashSet() : [];
        for (int y = 0; y < plan.Area.Height; y++)
        for (int x = 0; x < plan.Area.Width; x++)
        {
            var local = new Cell(x, y);
            var world = plan.Area.Origin + local;
            var p = Screen(local);
            bool blocked = w.Blocked(world, plan.Existing);
            DrawRect(new Rect2(p, Vector2.One * z),
                new Color(blocked ? "252c3b" : "111e30"));
            DrawRect(new Rect2(p, Vector2.One * z), new Color("2a3c54"), false, 1);
            if (w.Patches.Contains(world))
            {
                TileRect(local, Game.Cyan, .2f);
                Text(p + new Vector2(4, z * .7f), "METAL", Game.Cyan, Math.Min(12, (int)(z * .18f)));
            }
            if (blocked)
            {
                var (building, _) = w.Hit(world);
                var colour = building is null ? Game.Green : Game.Colour(building.Type);
                TileRect(local, colour, .16f);
                Text(p + new Vector2(4, z * .43f), (building?.Name ?? "Conduit").ToUpperInvariant(), colour,
                    Math.Min(11, (int)(z * .16f)));
                Text(p + new Vector2(4, z * .7f), "BLOCKED", new Color("9eacc1"), Math.Min(10, (int)(z * .15f)));
            }
            if (plan.Cells.Contains(local))
            {
                TileRect(local, Game.Colour(info.Type), .25f);
                if (local == core) DrawCircle(p + new Vector2(z * .72f, z * .28f), 4, Game.Gold);
            }
            if (highlight.Contains(local)) TileRect(local, invalid == "" ? Game.Cyan : Game.Pink, .45f);
        }
    }

    /// <summary>
    /// Motion updates the hover and any drag. Only left and right buttons go further, and
    /// AcceptEvent keeps them from reaching other controls.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion motion)
        {
            var m = Map(motion.Position);
            _hover = m.Floor;
            if (Planning)
            {
                if (Game.Plan is { } plan)
                {
                    // Clears the hover outside the plan area, so no preview shows there.
                    plan.Hover = Inside(m.Floor) ? m.Floor : null;
                    // While dragging, each cell crossed is painted; otherwise a moving pattern
                    // preview needs UpdatePlan to follow the pointer.
                    if (_drag) Paint(m.Floor);
                    else if (plan.Pattern != null) Game.UpdatePlan();
                }
            }
            else if (_drag)
            {
                _end = m;
                if (motion.Position.DistanceTo(_startPixel) > 5) _moved = true;
                // Motion events can skip cells, so line tools fill the gap from _last.
                if (Game.Tool is >= 2 and <= 4) ApplyLine(m.Floor);
            }
            QueueRedraw();
            return;
        }
        if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left or MouseButton.Right } mouse)
            return;
        AcceptEvent();
        var map = Map(mouse.Position);
        var cell = map.Floor;
        if (Planning) { PlanInput(mouse, cell); return; }
        // Board clicks are ignored while a plan exists but the view is not in planning mode.
        if (Game.Plan is not null) return;
        if (mouse.Pressed)
        {
            if (!Inside(cell)) return;
            if (mouse.ButtonIndex == MouseButton.Right)
            {
                CancelDrag();
                // The last argument is true when the clicked cell holds a tile with hp above zero.
                Game.World.IssueOrders(Game.SelectedUnits, map,
                    Game.World.Hit(cell).Tile is { Hp: > 0 });
                Game.Toast($"Order issued · {Game.SelectedUnits.Count} units");
                return;
            }
            _drag = true; _moved = false; _shift = mouse.ShiftPressed;
            _startPixel = mouse.Position; _start = _end = map; _last = cell;
            // Tools 2–4 act on the pressed cell at once, so a click without motion still places,
            // damages or cuts.
            if (Game.Tool >= 2) Apply(cell);
        }
        else if (mouse.ButtonIndex == MouseButton.Left && _drag)
        {
            _end = map; _drag = false;
            // The area tool opens a plan here. The select tool box-selects after a drag, with
            // Shift adding to the current selection, and otherwise picks at the point.
            if (Game.Tool == 1) Game.OpenPlan(Area.Drag(_start.Floor, _end.Floor));
            else if (Game.Tool == 0)
            {
                if (_moved)
                {
                    var units = Game.World.BoxUnits(_start, _end);
                    Game.Select(_shift ? Game.SelectedUnits.Concat(units) : units);
                }
                else Game.Pick(map, _shift);
            }
            _last = null;
            Game.RefreshUi();
        }
        QueueRedraw();
    }

    void PlanInput(InputEventMouseButton mouse, Cell cell)
    {
        if (Game.Plan is not { } plan) return;
        // Any release ends a paint drag and does nothing else.
        if (!mouse.Pressed) { _drag = false; return; }
        if (!Inside(cell)) return;
        // With a pattern held, right click drops it and left click places its offsets at the
        // clicked cell. If placement fails, the reason is toasted and the preview stays on that
        // cell.
        if (plan.Pattern != null)
        {
            if (mouse.ButtonIndex == MouseButton.Right)
            {
                plan.Pattern = null;
                Game.UpdatePlan();
                return;
            }
            string invalid = Game.World.ValidatePattern(plan.Area, plan.Pattern, cell, plan.Existing);
            if (invalid != "") { Game.Toast(invalid); plan.Hover = cell; Game.UpdatePlan(); return; }
            plan.Cells = plan.Pattern.Select(c => c + cell).ToList();
            plan.Pattern = null;
            Game.UpdatePlan();
            return;
        }
        _drag = true;
        // The right button always erases. A left press on a painted cell also erases, so one drag
        // only ever adds or only ever removes.
        _erase = mouse.ButtonIndex == MouseButton.Right || plan.Cells.Contains(cell);
        Paint(cell);
    }

    void Paint(Cell c)
    {
        if (Game.Plan is not { } plan) return;
        // Blocked cells are never painted or erased; Blocked takes world coordinates, so the area
        // origin is added.
        if (!plan.Area.Contains(c) || Game.World.Blocked(plan.Area.Origin + c, plan.Existing)) return;
        if (_erase) plan.Cells.Remove(c);
        else if (!plan.Cells.Contains(c)) plan.Cells.Add(c);
        Game.UpdatePlan();
    }

    void Apply(Cell c)
    {
        if (!Inside(c)) return;
        switch (Game.Tool)
        {
            case 2: Game.World.AddWire(c); break;
            // Each application deals 45 damage, so a drag damages every cell it crosses once.
            case 3: Game.World.Damage(c, 45); break;
            case 4: Game.World.CutWire(c); break;
        }
    }

    void ApplyLine(Cell c)
    {
        // Clamped to the 44×30 board so a drag past the edge still ends at the border.
        c = new(Math.Clamp(c.X, 0, World.Width - 1), Math.Clamp(c.Y, 0, World.Height - 1));
        var cur = _last ?? c;
        // Steps along x first, then y, one cell at a time, tracing an L. From (2,3) to (5,1) it
        // applies (3,3), (4,3), (5,3), (5,2) and (5,1); the starting cell is not applied again.
        while (cur.X != c.X) { cur = new(cur.X + Math.Sign(c.X - cur.X), cur.Y); Apply(cur); }
        while (cur.Y != c.Y) { cur = new(cur.X, cur.Y + Math.Sign(c.Y - cur.Y)); Apply(cur); }
        _last = c;
    }
}
