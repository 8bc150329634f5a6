/*
 * Defines the grid value types, the building recipe catalogue and the shape matching that turns a
 * set of drawn cells into a recognised building. Recognise normalises the drawn cells by shifting
 * them to a zero origin and sorting them. It then compares them with each recipe in all four
 * quarter turns and returns the first hit with its core cell. Area.Drag limits a drag to the map,
 * Connected walks the cells over the four Directions, and Tile and Stock hold mutable state.
 */

namespace GalvaRa.Simulation;

public readonly record struct Cell(int X, int Y)
{
    public static Cell operator +(Cell a, Cell b) => new(a.X + b.X, a.Y + b.Y);

    public static Cell operator -(Cell a, Cell b) => new(a.X - b.X, a.Y - b.Y);

    /// <summary>
    /// The midpoint of the unit square, so Cell(2,3) gives Point(2.5,3.5) and Point.Floor maps it
    /// back to Cell(2,3).
    /// </summary>
    public Point Centre => new(X + 0.5, Y + 0.5);
}

public readonly record struct Point(double X, double Y)
{
    public double Distance(Point p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));

    /// <summary>
    /// Math.Floor rounds down before the cast, so Point(-0.5, 1.2) lands in Cell(-1, 1) rather than
    /// a truncated Cell(0, 1).
    /// </summary>
    public Cell Floor => new((int)Math.Floor(X), (int)Math.Floor(Y));
}

public readonly record struct Area(int X, int Y, int Width, int Height)
{
    public Cell Origin => new(X, Y);

    /// <summary>
    /// c is relative to the area's origin, as the planner's local cells are, so Area(20,20,3,3)
    /// contains (2,2) and not (21,21).
    /// </summary>
    public bool Contains(Cell c) => c.X >= 0 && c.Y >= 0 && c.X < Width && c.Y < Height;

    public static Area Drag(Cell a, Cell b)
    {
        // One-tile commands stay one tile long; stretched ducts stop at the 9x9 build limit.
        int nx = Math.Clamp(a.X + Math.Clamp(b.X - a.X, -8, 8), 0, World.Width - 1);
        int ny = Math.Clamp(a.Y + Math.Clamp(b.Y - a.Y, -8, 8), 0, World.Height - 1);
        // The end point is first kept within 8 tiles of a on each axis, then clamped to columns 0
        // to 43 and rows 0 to 29, so a=(40,5) and b=(50,5) give nx=43 and Area(40,5,4,1); the
        // start a itself is never clamped.
        return new Area(Math.Min(a.X, nx), Math.Min(a.Y, ny), Math.Abs(nx - a.X) + 1, Math.Abs(ny - a.Y) + 1);
    }
}

public sealed record Recipe(string Type, string Name, int Tier, string[] Rows, string Description)
{
    public List<Cell> Cells => Patterns.FromRows(Rows);
}

public sealed record Recognition(string Type, string Name, int Tier, Cell Core, string Description);

public static class Patterns
{
    /// <summary>
    /// Recognise returns the first recipe whose shape matches in some rotation, so a later recipe
    /// with the same shape as an earlier one could never be returned.
    /// </summary>
    public static readonly Recipe[] Recipes =
    {
        new("housing", "Habitat", 1, new[] { "##", "##" }, "+8 population; no operating power."),
        new("housing", "Habitat wings", 2, new[] { ".##.", "####", ".##." }, "+18 population."),
        new("generator", "Generator", 1, new[] { "###" }, "+12 energy/sec; central core essential."),
        new("generator", "Reactor", 2, new[] { "###", "###" }, "+28 energy/sec."),
        new("extractor", "Extractor", 1, new[] { "#.", "##" }, "+5 metal/sec, needs 6 energy/sec; core on metal."),
        new("extractor", "Deep extractor", 2, new[] { "#..", "##.", "###" }, "+11 metal/sec, needs 12 energy/sec; core on metal."),
        new("barracks", "Barracks", 1, new[] { ".#.", "###", ".#." }, "Trains pulse infantry and siege drones; 2 energy/sec."),
        new("barracks", "Garrison", 2, new[] { "..#..", "#####", "..#.." }, "Double training speed; 4 energy/sec."),
        new("storage", "Storehouse", 1, new[] { "###", "#.#", "###" }, "Stores 500 metal / 800 energy; exports 20M/40E per sec."),
        new("storage", "Vault", 2, new[] { "####", "#..#", "#..#", "####" }, "Stores 1,000 metal / 1,600 energy."),
        new("hub", "Command", 1, new[] { "###", "###", "###" }, "Trains constructors; +3 energy/sec, +6 population."),
    };

    public static readonly Cell[] Directions = { new(1, 0), new(-1, 0), new(0, 1), new(0, -1) };

    /// <summary>
    /// Each '#' becomes Cell(column, row) and every other character is ignored, so "#." over "##"
    /// gives (0,0), (0,1), (1,1).
    /// </summary>
    public static List<Cell> FromRows(params string[] rows) =>
        rows.SelectMany((r, y) => r.Select((c, x) => (c, x, y)).Where(t => t.c == '#').Select(t => new Cell(t.x, t.y))).ToList();

    public static List<Cell> Normalise(IEnumerable<Cell> source)
    {
        var cells = source.Distinct().ToList();
        if (cells.Count == 0) return new();
        var min = new Cell(cells.Min(c => c.X), cells.Min(c => c.Y));
        // Subtracting the separate minimum X and Y puts the shape against the origin, and the
        // row-major sort lets equal sets compare equal with SequenceEqual; {(5,7),(6,7),(6,8)}
        // becomes (0,0),(1,0),(1,1).
        return cells.Select(c => c - min).OrderBy(c => c.Y).ThenBy(c => c.X).ToList();
    }

    /// <summary>
    /// (x,y) becomes (-y,x), a quarter turn, and the result is normalised again.
    /// </summary>
    public static List<Cell> Rotate(IEnumerable<Cell> cells) => Normalise(cells.Select(c => new Cell(-c.Y, c.X)));

    /// <summary>
    /// Breadth-first walk from the first cell that removes cells from left as they are reached;
    /// true only if every cell was reached, and false for an empty collection.
    /// </summary>
    public static bool Connected(IReadOnlyCollection<Cell> cells)
    {
        if (cells.Count == 0) return false;
        var left = cells.ToHashSet();
        var queue = new Queue<Cell>();
        var first = cells.First();
        queue.Enqueue(first);
        left.Remove(first);
        while (queue.TryDequeue(out var c))
            foreach (var d in Directions)
                if (left.Remove(c + d)) queue.Enqueue(c + d);
        return left.Count == 0;
    }

    /// <summary>
    /// The returned Core is relative to the minimum X and Y of the drawn cells, not a map position,
    /// and only rotations are tried, never mirror images.
    /// </summary>
    public static Recognition Recognise(IEnumerable<Cell> source)
    {
        var shape = Normalise(source);
        foreach (var r in Recipes)
        {
            var rotated = r.Cells;
            // The drawn shape may be moved and rotated. The core is the recipe cell nearest the
            // recipe's centre (the top-left corner for extractors) and turns with the shape.
            var centre = new Point((r.Rows[0].Length - 1) / 2.0, (r.Rows.Length - 1) / 2.0);
            // OrderBy is stable, so ties go to the earliest cell in row-major order: Habitat's
            // cells are all about 0.707 from (0.5,0.5), giving (0,0), and Storehouse's empty
            // middle leaves (1,0).
            var core = r.Type == "extractor" ? new Cell(0, 0) : rotated.OrderBy(c => new Point(c.X, c.Y).Distance(centre)).First();
            for (int turn = 0; turn < 4; turn++)
            {
                if (Normalise(rotated).SequenceEqual(shape)) return new(r.Type, r.Name, r.Tier, core, r.Description);
                var next = rotated.Select(c => new Cell(-c.Y, c.X)).ToList();
                var off = new Cell(next.Min(c => c.X), next.Min(c => c.Y));
                // The core turns like the cells and moves by the same offset that normalising
                // removes, so it stays on the same recipe cell; Extractor's (0,0) becomes (1,0)
                // after one turn.
                core = new Cell(-core.Y, core.X) - off;
                rotated = Normalise(next);
            }
        }
        // An empty drawing also ends here with Core (0,0); otherwise Core is the leftmost cell of
        // the top row.
        return new("unknown", "Unassigned structure", 1, shape.FirstOrDefault(), "No recipe matched; no building function.");
    }
}

public readonly record struct Amounts(double M, double E);

/// <summary>
/// A class, so every holder of one Stock sees the same changes, unlike the immutable Amounts value.
/// </summary>
public partial class Stock { public double M, E; }

public sealed partial class Tile
{
    public int Id;
    public Cell Cell;
    public double Hp;
    public double Progress;
    /// <summary>
    /// Progress 0.5 with full Hp is not intact.
    /// </summary>
    public bool Intact => Hp > 0 && Progress >= 1;
    public bool Wire;
    public bool Repair;
    public int Network = -1;
}
