/*
 * Tests of the simulation's rules through World, as the client drives it: shape recognition,
 * placement, blueprints, supply networks, economy, construction, training, orders, combat, damage
 * and stock. Cells and Points are compared by X and Y, never printed.
 */
using GalvaRa.Simulation;
using Xunit;

namespace GalvaRa.Tests;

public class WorldTests
{
    /// <summary>
    /// The null-forgiving operator hides a miss, so calling this at a cell without a tile throws on
    /// the caller's next member access.
    /// </summary>
    static Tile TileAt(World w, int x, int y) => w.Hit(new Cell(x, y)).Tile!;

    [Fact]
    public void RecogniseFindsRotatedRecipesWithTheirCoreAndNamesTheRestUnknown()
    {
        // The extractor "#." over "##" turned a quarter, drawn away from the origin.
        var turned = Patterns.Recognise([new(5, 7), new(6, 7), new(5, 8)]);
        Assert.Equal("extractor", turned.Type);
        // The core is relative to the drawn shape's minimum corner rather than the world, since
        // the cells start at (5,7) and the expected core is (1,0).
        Assert.Equal((1, 0), (turned.Core.X, turned.Core.Y));
        var upright = Patterns.Recognise([new(2, 2), new(2, 3), new(2, 4)]);
        Assert.Equal("Generator", upright.Name);
        // Three cells in a column put the core at (0,1), the middle cell.
        Assert.Equal((0, 1), (upright.Core.X, upright.Core.Y));
        Assert.Equal("unknown", Patterns.Recognise([new(3, 4), new(4, 4)]).Type);
    }

    [Fact]
    public void ValidateNamesWhatIsWrongWithAPlacement()
    {
        var w = World.Create();
        // The two cells leave a gap at (1,0), so the connectivity check fails before any overlap
        // check.
        Assert.Equal("Use one connected shape (1–81 tiles).", w.Validate(new(20, 20), [new(0, 0), new(2, 0)]));
        // World.Create already occupies (3,3), unlike the empty world built by new World().
        Assert.Equal("Blueprint overlaps another structure/conduit or map edge.", w.Validate(new(3, 3), [new(0, 0)]));
        // The same message covers map edges and occupied cells, so this assertion cannot tell
        // which one rejected the cells at (43,20) and (44,20).
        Assert.Equal("Blueprint overlaps another structure/conduit or map edge.", w.Validate(new(43, 20), [new(0, 0), new(1, 0)]));
        Assert.Equal("Pattern extends outside the selected area.", w.ValidatePattern(new Area(20, 20, 3, 3), [new(0, 0), new(1, 0)], new Cell(2, 0)));
        // An empty message means the placement is valid.
        Assert.Equal("", w.Validate(new(20, 20), Patterns.FromRows("###")));
    }

    [Fact]
    public void CommitBlueprintStartsEmptyAndReshapingRefundsAndKeepsWork()
    {
        var w = new World();
        var (fresh, message) = w.CommitBlueprint(new(20, 20), Patterns.FromRows("###"));
        Assert.Equal("", message);
        Assert.True(fresh!.Converting);
        // A new blueprint has zero hit points and zero progress on every tile until it is built.
        Assert.All(fresh.Tiles, t => Assert.True(t.Hp == 0 && t.Progress == 0));

        var home = w.AddBuilding(new(5, 5), Patterns.FromRows("##", "##"), true);
        TileAt(w, 6, 5).Hp = 50;
        var kept = TileAt(w, 5, 6);
        // Passing home reshapes the existing building in place, which is why the same object comes
        // back.
        var (reshaped, _) = w.CommitBlueprint(new(5, 5), Patterns.FromRows("#.", "##"), home);
        Assert.Same(home, reshaped);
        Assert.Equal("extractor", home.Type);
        Assert.Equal(2.4, home.M, 9);
        Assert.Contains(kept, home.Tiles);
        // The tile at (5,6) is in both shapes, so it keeps its completed progress.
        Assert.Equal(1, kept.Progress);
        // The tile at (6,5) is not in the new shape and is removed.
        Assert.Null(w.Hit(new(6, 5)).Tile);
    }

    [Fact]
    public void NetworksSplitWhenAConduitIsCutOrATileFalls()
    {
        var w = World.Create();
        Assert.Single(w.Networks);
        Building hub = w.Buildings[0], generator = w.Buildings[1], habitat = w.Buildings[3];
        w.CutWire(new(8, 4));
        // Cutting the conduit at (8,4) leaves the generator unable to reach the hub's store.
        Assert.DoesNotContain(hub, w.Stores(generator));
        Assert.Equal(2, w.Networks.Count);
        w.Damage(new(5, 10), 65);
        // After the tile at (5,10) falls, the habitat can reach only itself.
        Assert.Equal([habitat], w.Stores(habitat));
        Assert.Equal(3, w.Networks.Count);
    }

    [Fact]
    public void EconomyGeneratesExtractsAndLevelsStock()
    {
        var start = World.Create();
        start.Tick(0.05);
        Assert.Equal(15, start.Rates.Energy, 9);
        Assert.Equal(5, start.Rates.Metal, 9);

        var w = new World();
        w.Patches.Add(new(20, 20));
        var starved = w.AddBuilding(new(20, 20), Patterns.FromRows("#.", "##"), true);
        starved.E = 0.15;
        var offPatch = w.AddBuilding(new(30, 20), Patterns.FromRows("#.", "##"), true);
        offPatch.E = 50;
        var habitat = w.AddBuilding(new(5, 5), Patterns.FromRows("##", "##"), true);
        var store = w.AddBuilding(new(7, 5), Patterns.FromRows("###", "#.#", "###"), true);
        habitat.M = 58;
        w.Tick(0.05);
        Assert.Equal("Energy shortage", starved.Status);
        Assert.Equal(2.5, w.Rates.Metal, 9);
        Assert.Equal("Core needs a metal patch", offPatch.Status);
        // Levelling moves stock rather than creating it: the habitat's 58 metal ends up as 8 in
        // the habitat and 50 in the store.
        Assert.Equal(8, habitat.M, 9);
        Assert.Equal(50, store.M, 9);
    }

    [Fact]
    public void BuilderRefillsDrawsFromTheGridAndFinishesABlueprint()
    {
        var w = World.Create();
        var builder = w.Units[0];
        // With the builder drained, it must load supplies before it can construct.
        builder.M = builder.E = 0;
        var (plant, _) = w.CommitBlueprint(new(14, 7), Patterns.FromRows("#", "#", "#"));
        var seen = new HashSet<string>();
        // The 1200-tick cap keeps the test from looping forever if the blueprint never finishes.
        for (int i = 0; i < 1200 && plant!.Converting; i++) { w.Tick(); seen.Add(builder.Status); }
        Assert.Contains("Loading supplies", seen);
        Assert.Contains("Constructing · grid draw", seen);
        Assert.False(plant!.Converting);
        Assert.Equal(1, plant.Efficiency);
    }

    [Fact]
    public void TrainingFollowsBuildingTypeQueueLimitAndPopulation()
    {
        var w = World.Create();
        var hub = w.Buildings[0];
        var barracks = w.AddBuilding(new(20, 20), Patterns.FromRows(".#.", "###", ".#."), true);
        Assert.False(w.Enqueue(hub.Id, "pulse"));
        Assert.False(w.Enqueue(barracks.Id, "builder"));
        Assert.True(w.Enqueue(barracks.Id, "siege"));
        for (int i = 0; i < 7; i++) Assert.True(w.Enqueue(barracks.Id, "pulse"));
        // One siege unit and seven pulse units fill the queue, so the ninth request is refused.
        Assert.False(w.Enqueue(barracks.Id, "pulse"));

        Assert.True(w.Enqueue(hub.Id, "builder"));
        // The loop stops as soon as the trained unit appears, so Time measures the training
        // duration.
        for (int i = 0; i < 200 && w.Units.Count == 1; i++) w.Tick();
        Assert.InRange(w.Time, 7.9, 8.1);
        var trained = w.Units[1];
        // It appears at (4,7) below the hub and takes its first step in the same tick.
        Assert.InRange(trained.Position.Distance(new(4, 7)), 0, .2);

        // These twelve units bring the count to fourteen, and the hub then refuses to start
        // production.
        for (int i = 0; i < 12; i++) w.AddUnit("pulse", new(30, 25));
        Assert.True(w.Enqueue(hub.Id, "builder"));
        w.Tick();
        Assert.Equal("Population full", hub.Status);
        Assert.Equal(0, hub.Production);
    }

    [Fact]
    public void OrdersFormUpAttackTilesAndUnitsFightEnemiesNearby()
    {
        var w = new World();
        var ids = Enumerable.Range(0, 5).Select(_ => w.AddUnit("pulse", new(20, 20)).Id).ToList();
        w.AddUnit("pulse", new(20, 20), true);
        // The corners are given in reverse order, and the enemy unit added with true is left out
        // even though it stands in the box.
        Assert.Equal(ids, w.BoxUnits(new(21, 21), new(19, 19)));
        w.IssueOrders(ids, new(10, 10), false);
        var slot = w.Units[0].Order!.Target;
        // Rounding to nine places removes floating-point noise from the formation slot.
        Assert.Equal((9.1, 9.55), (Math.Round(slot.X, 9), Math.Round(slot.Y, 9)));

        var field = new World();
        field.AddBuilding(new(5, 5), Patterns.FromRows("#"), true);
        var gunner = field.AddUnit("pulse", new(5.5, 8));
        // Ordering the unit onto the building's tile makes it attack that tile.
        field.IssueOrders([gunner.Id], new(5.5, 5.5), true);
        var guard = field.AddUnit("pulse", new(20, 20));
        var raider = field.AddUnit("pulse", new(23, 20), true);
        raider.Hp = 10;
        field.Tick();
        Assert.Equal(88, TileAt(field, 5, 5).Hp);
        Assert.DoesNotContain(raider, field.Units);
        // The raider dies within a single tick without damaging the guard.
        Assert.Equal(guard.MaxHp, guard.Hp);
    }

    [Fact]
    public void DamageUndoesWorkRemovesWrecksAndRepairRestores()
    {
        var w = new World();
        w.AddBuilding(new(20, 20), Patterns.FromRows("##"));
        TileAt(w, 20, 20).Progress = .5; TileAt(w, 20, 20).Hp = 50;
        w.Damage(new(20, 20), 30);
        // Dropping from 0.5 to 0.2 means 30 damage removed 0.3 progress.
        Assert.Equal(.2, TileAt(w, 20, 20).Progress, 9);

        var shed = w.AddBuilding(new(25, 20), Patterns.FromRows("##"), true);
        w.Damage(new(25, 20), 100);
        // The shed survives while one of its two tiles is still standing.
        Assert.Contains(shed, w.Buildings);
        w.Damage(new(26, 20), 100);
        Assert.DoesNotContain(shed, w.Buildings);

        var start = World.Create();
        var habitat = start.Buildings[3];
        start.Damage(new(3, 10), 45);
        start.RepairBuilding(habitat.Id);
        // The cap of 400 ticks ends the loop even if the repair flag never clears.
        for (int i = 0; i < 400 && habitat.Repair; i++) start.Tick();
        Assert.Equal(100, TileAt(start, 3, 10).Hp, 9);
    }

    [Fact]
    public void StockDrawsAllOrNothingAndSpendNeedsBothTotals()
    {
        var s = new Stock { M = 30 };
        Assert.Equal(.5, s.Space(new(60, 0), 2));
        Assert.Equal(0, new Stock { M = 60 }.Space(new(60, 0), 2));
        // The draw fails because no energy is held, and it takes no metal either.
        Assert.False(s.Draw(new(10, 1), 2));
        Assert.Equal(30, s.M);
        Assert.True(s.Draw(new(10, 0), 2));
        // The second argument multiplies the amount, so 30 − 10×2 leaves 10.
        Assert.Equal(10, s.M);

        Stock a = new() { M = 5, E = 5 }, b = new() { M = 5 };
        // The stocks hold only 5 energy in total against the 6 needed, so nothing is taken.
        Assert.False(World.Spend([a, b], 8, 6));
        Assert.Equal((5, 5, 5), (a.M, a.E, b.M));
        Assert.True(World.Spend([a, b], 8, 5));
        // Stock a is emptied first, and b supplies the remaining 3 metal, which leaves it with 2.
        Assert.Equal((0, 0, 2), (a.M, a.E, b.M));
    }
}
