/*
 * Tests of the game as the host runs it: each starts GalvaRa.Client.Game in the stand-in's main loop
 * on a script of input lines (window pixels), with checks run between the lines, and looks at the
 * world and the printed screen. Board point (x,y) is pixel (20+20x, 45+20y); a square plan of n×n
 * cells shows local point (x,y) at pixel (115+690x/n, 690y/n).
 */
using Godot;
using GalvaRa.Client;
using GalvaRa.Simulation;
using Xunit;

namespace GalvaRa.Tests;

public class GameTests
{
    /// <summary>
    /// Feeds strings to the loop as input lines and runs actions when the loop asks for the next line.
    /// </summary>
    sealed class Script(IEnumerable<object> steps) : TextReader
    {
        /// <summary>
        /// The enumerator is shared by every ReadLine call, so each call resumes after the last
        /// step it returned; it is never reset, so one Script serves a single run.
        /// </summary>
        readonly IEnumerator<object> _steps = steps.GetEnumerator();

        /// <summary>
        /// Every Action met before the next string runs here, so a check placed between two lines
        /// sees the state after the loop handled the first line. A check placed after the last
        /// string runs when the loop asks once more, before the final screen. A step that is
        /// neither an Action nor a string fails the cast; the loop catches that and returns 1.
        /// </summary>
        public override string? ReadLine()
        {
            while (_steps.MoveNext())
                if (_steps.Current is Action check) check();
                else return (string)_steps.Current;
            return null;
        }
    }

    static string Play(Game game, params object[] steps) => Run(game, [], steps);

    /// <summary>
    /// A failing Assert inside a check throws within the loop's try, so the loop prints "error:
    /// message" and returns 1. Passing the whole output as the message then shows that error when
    /// the test fails.
    /// </summary>
    static string Run(Game game, string[] args, object[] steps)
    {
        var output = new StringWriter();
        int code = SceneTree.Run(game, args, new Script(steps), output);
        Assert.True(code == 0, output.ToString());
        return output.ToString();
    }

    /// <summary>
    /// The invariant culture keeps a decimal point the loop can parse. For example, At(3.5, 10.5)
    /// gives "90 255".
    /// </summary>
    static string At(double x, double y) => FormattableString.Invariant($"{20 + 20 * x} {45 + 20 * y}");

    /// <summary>
    /// The half-cell offset lands in the middle of the cell. For example, Cell(20, 20) is At(20.5,
    /// 20.5), which gives "430 455".
    /// </summary>
    static string Cell(int x, int y) => At(x + .5, y + .5);

    /// <summary>
    /// For example, InPlan(3, 0, 1) uses a cell size of 690/3 = 230 and gives "230 345", the centre
    /// of local cell (0,1).
    /// </summary>
    static string InPlan(int n, int x, int y) => FormattableString.Invariant($"{115 + 690.0 / n * (x + .5)} {690.0 / n * (y + .5)}");

    /// <summary>
    /// This yields null where the point holds no tile.
    /// </summary>
    static Tile? TileAt(Game game, int x, int y) => game.World.Hit(new(x, y)).Tile;

    [Fact]
    public void StartShowsTheOpeningMapAndTimeRuns()
    {
        var game = new Game();
        double metal = 0;
        // The first check runs after the root entered the tree but before any line, so metal holds
        // the starting total that "wait 5" must change.
        var screen = Play(game, () => { metal = World.Total(game.World.Buildings).M; }, "screen", "wait 5");
        foreach (var text in new[] { "COMMAND", "GENERATOR", "EXTRACTOR", "HABITAT", "STOREHOUSE", "METAL" }) Assert.Contains(text, screen);
        // "wait 5" runs Math.Round(5 / (1/60)) = 300 frames, so the comparison allows for float
        // drift.
        Assert.Equal(5, game.World.Time, 6);
        Assert.NotEqual(metal, World.Total(game.World.Buildings).M);
    }

    [Fact]
    public void PauseStopsTime()
    {
        var game = new Game();
        var screen = Play(game, "press Pause", "wait 2", () => Assert.Equal(0, game.World.Time), "screen", "press Resume", "wait 1");
        Assert.Contains("SIMULATION PAUSED", screen);
        Assert.Contains("[Resume]", screen);
        Assert.Equal(1, game.World.Time, 6);
    }

    [Fact]
    public void ClicksAndBoxesSelectFriendlyUnitsAndShiftAddsOrToggles()
    {
        var game = new Game();
        // These are placeholders until the first check fills them. The third unit, added with
        // true, is expected in neither selection.
        Unit a = null!, b = null!, builder = null!;
        Play(game,
            () => { a = game.World.AddUnit("pulse", new(20, 20)); b = game.World.AddUnit("pulse", new(22, 20)); game.World.AddUnit("pulse", new(21, 21), true); builder = game.World.Units[0]; },
            $"click {At(20, 20)}",
            () => Assert.Equal([a.Id], game.SelectedUnits),
            $"drag {At(19, 19)} {At(23, 22)}",
            () => Assert.True(game.SelectedUnits.SetEquals([a.Id, b.Id])),
            $"click {At(8, 12)} shift",
            $"click {At(20, 20)} shift");
        // The shift-click on (8,12) adds builder, and the shift-click on a removes a from the set,
        // yet a stays the inspected unit.
        Assert.True(game.SelectedUnits.SetEquals([b.Id, builder.Id]));
        Assert.Equal(a.Id, game.InspectedUnit);
    }

    [Fact]
    public void RightClicksMoveTheSelectionInFormationOrAttackABuilding()
    {
        var game = new Game();
        Unit a = null!, b = null!, builder = null!;
        // The box from (19,19) to (22,21) covers a at (20,20) and b at (21,20).
        var screen = Play(game,
            () => { a = game.World.AddUnit("pulse", new(20, 20)); b = game.World.AddUnit("siege", new(21, 20)); builder = game.World.Units[0]; },
            $"drag {At(19, 19)} {At(22, 21)}",
            $"click {At(30, 24)} right",
            () => Assert.True(a.Order is { Attack: false } && b.Order is { Attack: false } && a.Order.Target.X != b.Order.Target.X),
            $"click {At(8, 12)} shift",
            $"click {Cell(4, 4)} right");
        // The three units are a, b and the builder added by the shift-click.
        Assert.Contains("Order issued · 3 units", screen);
        Assert.True(a.Order!.Attack && b.Order!.Attack);
        Assert.False(builder.Order!.Attack);
    }

    [Fact]
    public void PaintedBlueprintIsCommittedAndBuilt()
    {
        var game = new Game();
        // The drag from cell (20,12) to cell (22,14) makes a 3×3 plan. Row 1 gets cells 0 to 2,
        // then (2,2) is painted and removed by the right-click.
        var screen = Play(game,
            "press Blueprint", $"drag {Cell(20, 12)} {Cell(22, 14)}",
            $"drag {InPlan(3, 0, 1)} {InPlan(3, 1, 1)}", $"click {InPlan(3, 2, 1)}", $"click {InPlan(3, 2, 2)}",
            "screen", $"click {InPlan(3, 2, 2)} right", "screen", "press Commit",
            () => Assert.Null(game.Plan),
            "press Select", "wait 12");
        Assert.Contains("Unassigned structure", screen);
        Assert.Contains("Generator: +12 energy/sec", screen);
        var plant = game.World.Buildings.Last();
        // Local row 1 of a plan whose corner is (20,12) is board row 13.
        Assert.Equal(("generator", 20, 13), (plant.Type, plant.Origin.X, plant.Origin.Y));
        Assert.False(plant.Converting);
    }

    [Fact]
    public void StampedRecipeIsRefusedOnBlockedCellsAndPlacedOnFreeOnes()
    {
        var game = new Game();
        // The drag from (2,2) to (10,10) makes a 9×9 plan. The stamp at local (2,5) lands on board
        // (4,7), which the assert checks.
        var screen = Play(game,
            "press Blueprint", $"drag {Cell(2, 2)} {Cell(10, 10)}",
            () => Assert.True(game.CommitButton.Disabled),
            $"click {InPlan(9, 0, 0)}", $"click {InPlan(9, 2, 0)}", "press Commit", "screen",
            "press Habitat", $"click {InPlan(9, 1, 1)}",
            () => Assert.True(game.Plan!.Pattern != null && game.Plan.Cells.Count == 2),
            $"move {InPlan(9, 4, 4)}", () => Assert.Equal(4, game.Plan!.Hover?.X),
            "move 1000 20", () => Assert.Null(game.Plan!.Hover),
            $"click {InPlan(9, 2, 5)}", "press Commit");
        Assert.Contains("Use one connected shape", screen);
        Assert.Contains("button disabled: Commit", screen);
        Assert.Contains("Blueprint overlaps another structure/conduit or map edge.", screen);
        var home = game.World.Buildings.Last();
        Assert.Equal(("Habitat", 4, 7), (home.Name, home.Origin.X, home.Origin.Y));
    }

    [Fact]
    public void EditShapeReshapesTheSelectedBuilding()
    {
        var game = new Game();
        Play(game, $"click {Cell(3, 10)}", "press Edit shape", $"click {InPlan(9, 1, 0)} right", "press Commit");
        var reshaped = game.World.Buildings[3];
        Assert.Equal(("extractor", 3), (reshaped.Type, reshaped.Tiles.Count));
        Assert.Equal(reshaped.Id, game.SelectedBuilding);
    }

    [Fact]
    public void ConduitDamageAndCutToolsActAlongTheDrag()
    {
        var game = new Game();
        // The drag path runs along the start row first and then along the end column, which gives
        // the six listed cells.
        Play(game,
            "press Conduit", $"drag {Cell(20, 20)} {Cell(23, 18)}",
            () => Assert.All(new[] { (20, 20), (21, 20), (22, 20), (23, 20), (23, 19), (23, 18) }, c => Assert.True(TileAt(game, c.Item1, c.Item2)?.Wire)),
            "press Damage", $"drag {Cell(3, 3)} {Cell(5, 3)}",
            "press Cut", $"drag {Cell(20, 20)} {Cell(22, 20)}");
        // Only the three cells under the damage drag drop to 55; (3,4) lies outside the drag and
        // keeps 100.
        Assert.Equal([55.0, 55.0, 55.0, 100.0], new[] { (3, 3), (4, 3), (5, 3), (3, 4) }.Select(c => TileAt(game, c.Item1, c.Item2)!.Hp));
        // The cut drag along row 20 removes cell 21. Cell 23 lies beyond the drag's end, so it
        // keeps its conduit.
        Assert.Null(TileAt(game, 21, 20));
        Assert.NotNull(TileAt(game, 23, 20));
    }

    [Fact]
    public void HubTrainsABuilderAndRefusesAPulse()
    {
        var game = new Game();
        // Training takes longer than 7 seconds, so only one unit exists at the check, and the
        // second builder exists by 8.5 seconds.
        var screen = Play(game, $"click {Cell(4, 4)}", "press Train builder", "press Train pulse", "wait 7",
            () => { Assert.Single(game.World.Units); }, "wait 1.5");
        Assert.Contains("Cannot train pulse here", screen);
        Assert.Equal(2, game.World.Units.Count(u => u.Type == "builder"));
    }

    [Fact]
    public void RepairRestoresADamagedBuilding()
    {
        var game = new Game();
        Play(game, "press Damage", $"click {Cell(3, 10)}", "press Select", $"click {Cell(3, 10)}", "press Repair", "wait 6");
        Assert.Equal(100, TileAt(game, 3, 10)!.Hp, 6);
        Assert.False(game.World.Buildings[3].Repair);
    }

    [Fact]
    public void NativeSmokePasses()
    {
        // With no steps, the first read returns null, so the loop only prints the final screen.
        Assert.Contains("Native smoke passed", Run(new Game(), ["--native-smoke"], []));
    }
}
