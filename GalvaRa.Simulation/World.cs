/*
 * Holds the whole simulation state and advances it one step at a time. Tick clamps the step,
 * rebuilds the supply networks if the topology changed, and runs Economy for generation,
 * extraction and training. It then runs Work for builders and Combat for other units, rebuilds
 * networks again, and spreads each network's stock over its buildings. Any change to buildings,
 * wires or tile intactness only sets _topologyDirty. EnsureNetworks recomputes Networks lazily,
 * and each Building.Network is an index into that list.
 */
namespace GalvaRa.Simulation;

public sealed class World
{
    public const int Width = 44, Height = 30;
    public const double Step = 0.05;
    public List<Building> Buildings { get; } = [];
    public List<Tile> Wires { get; } = [];
    public List<Unit> Units { get; } = [];
    public List<Cell> Patches { get; } = [];
    public List<Network> Networks { get; } = [];
    public List<Shot> Shots { get; } = [];
    /// <summary>
    /// Replaced with a fresh instance at the start of every Tick, so it holds only the per-second
    /// flows accumulated during the latest step.
    /// </summary>
    public Rates Rates { get; private set; } = new();
    public double Time { get; private set; }
    public int TopologyBuilds { get; private set; }
    private int _nextId = 1;
    /// <summary>
    /// Starts true so the first EnsureNetworks call always builds the network list.
    /// </summary>
    private bool _topologyDirty = true;

    /// <summary>
    /// Sets up the opening map: metal patches, five finished buildings with starting stock in two
    /// of them, a finished conduit run and one stocked builder. Networks are built before
    /// returning, so they exist before the first Tick.
    /// </summary>
    public static World Create()
    {
        World w = new();
        w.Patches.AddRange([new(6, 8), new(24, 7), new(34, 21), new(9, 23), new(37, 5)]);
        Building hub = w.AddBuilding(new(3, 3), Patterns.FromRows("###", "###", "###"), true);
        hub.M = 400; hub.E = 650;
        w.AddBuilding(new(9, 3), Patterns.FromRows("###"), true);
        w.AddBuilding(new(6, 8), Patterns.FromRows("#.", "##"), true);
        w.AddBuilding(new(3, 10), Patterns.FromRows("##", "##"), true);
        Building gen = w.AddBuilding(new(11, 7), Patterns.FromRows("###", "#.#", "###"), true);
        gen.M = 300; gen.E = 400;
        foreach (Cell c in new[]{new Cell(6,4), new Cell(7,4), new Cell(8,4), new Cell(9,4), new Cell(7,5), new Cell(7,6), new Cell(7,7), new Cell(7,8), new Cell(7,9), new Cell(7,10), new Cell(6,10), new Cell(5,10), new Cell(8,7), new Cell(9,7), new Cell(10,7)}) w.AddWire(c, true);
        Unit u = w.AddUnit("builder", new(8, 12)); u.M = 100; u.E = 180; w.EnsureNetworks();
        return w;
    }

    /// <summary>
    /// A building tile wins over a wire on the same cell, and its owner is found by a second
    /// search. Otherwise the result is the wire there, or two nulls; both searches are linear over
    /// every tile.
    /// </summary>
    public (Building? Building, Tile? Tile) Hit(Cell p) => Buildings.SelectMany(b => b.Tiles).FirstOrDefault(t => t.Cell == p) is { } t ? (Buildings.First(b => b.Tiles.Contains(t)), t) : (null, Wires.FirstOrDefault(t => t.Cell == p));
    /// <summary>
    /// True outside the map or on any occupied cell, except cells of the building passed as except,
    /// so a reshaped building may reuse its own cells; a wire still blocks even when except is set.
    /// </summary>
    public bool Blocked(Cell p, Building? except = null) { var h = Hit(p); return p.X < 0 || p.Y < 0 || p.X >= Width || p.Y >= Height || (h.Tile is not null && (h.Building is null || h.Building != except)); }
    public string Validate(Cell origin, IReadOnlyCollection<Cell> cells, Building? except = null)
    {
        int n = cells.Count;
        // An empty result means valid; shapes must have 1 to 81 distinct cells that
        // Patterns.Connected accepts.
        if (n < 1 || n > 81 || cells.Distinct().Count() != cells.Count || !Patterns.Connected(cells)) return "Use one connected shape (1–81 tiles).";
        return cells.Any(c => Blocked(origin + c, except)) ? "Blueprint overlaps another structure/conduit or map edge." : "";
    }
    public string ValidatePattern(Area area, IReadOnlyCollection<Cell> pattern, Cell offset, Building? existing = null)
    {
        var cells = pattern.Select(c => c + offset).ToList();
        // Cells are shifted by offset and must lie inside the area before the usual overlap check
        // against the area's origin.
        return cells.Any(c => !area.Contains(c)) ? "Pattern extends outside the selected area." : Validate(area.Origin, cells, existing);
    }

    public Building AddBuilding(Cell origin, List<Cell> cells, bool complete = false)
    {
        var r = Patterns.Recognise(cells);
        // Unfinished buildings start with zero-hp, zero-progress tiles and Converting set, which
        // puts them in the builders' job list; the id counter is shared with wires and units.
        var b = new Building { Id = _nextId++, Origin = origin, Core = origin + r.Core, Type = r.Type, Name = r.Name, Tier = r.Tier, Converting = !complete,
            Tiles = cells.Select(c => new Tile { Cell = origin + c, Hp = complete ? 100 : 0, Progress = complete ? 1 : 0 }).ToList() };
        Buildings.Add(b); _topologyDirty = true; return b;
    }

    // A pattern change on constructed geometry. Removed tiles refund part of their
    // metal; tiles that survive keep their work.
    public (Building? Building, string Message) CommitBlueprint(Cell origin, List<Cell> cells, Building? existing = null)
    {
        var message = Validate(origin, cells, existing);
        if (message.Length > 0) return (null, message);
        if (existing is null) return (AddBuilding(origin, cells), "");
        var wanted = cells.Select(c => origin + c).ToHashSet();
        // Refund per removed tile is Progress × 12 × 0.4, scaled by Hp/100 once finished; e.g. a
        // finished tile at 50 hp returns 4.8 × 0.5 = 2.4 metal, and a half-built tile also returns
        // 2.4.
        var refund = existing.Tiles.Where(t => !wanted.Contains(t.Cell)).Sum(t => t.Progress * 12 * .4 * (t.Progress >= 1 ? t.Hp / 100 : 1));
        // Surviving tiles are the same objects matched by absolute cell, so their progress and hp
        // carry over; new cells start empty.
        var tiles = cells.Select(c => existing.Tiles.Find(t => t.Cell == origin + c) ?? new Tile { Cell = origin + c }).ToList();
        var r = Patterns.Recognise(cells);
        existing.Tiles = tiles; existing.Origin = origin; existing.Core = origin + r.Core; existing.Type = r.Type; existing.Name = r.Name; existing.Tier = r.Tier;
        existing.Converting = true; existing.Repair = true; existing.Queue.Clear(); existing.Production = 0;
        // The refund and the existing energy are clipped to the capacity of the new shape, so
        // overflow is lost.
        existing.M = Math.Min(existing.Capacity.M, existing.M + refund); existing.E = Math.Min(existing.Capacity.E, existing.E);
        _topologyDirty = true;
        return (existing, "");
    }

    /// <summary>
    /// Returns null when the cell is blocked; a finished conduit has 65 hp against 100 for building
    /// tiles.
    /// </summary>
    public Tile? AddWire(Cell p, bool complete = false) { if (Blocked(p)) return null; var t = new Tile { Id = _nextId++, Cell = p, Wire = true, Hp = complete ? 65 : 0, Progress = complete ? 1 : 0 }; Wires.Add(t); _topologyDirty = true; return t; }
    public void CutWire(Cell p) { if (Wires.RemoveAll(t => t.Cell == p) > 0) _topologyDirty = true; }
    /// <summary>
    /// Units are not network nodes, so adding one leaves the topology flag alone.
    /// </summary>
    public Unit AddUnit(string type, Point p, bool enemy = false) { var u = new Unit { Id = _nextId++, Type = type, Position = p, Enemy = enemy }; u.Hp = u.MaxHp; Units.Add(u); return u; }
    public void Damage(Cell p, double amount = 45)
    {
        var h = Hit(p); if (h.Tile is null) return;
        bool intact = h.Tile.Intact; h.Tile.Hp = Math.Max(0, h.Tile.Hp - amount);
        // An unfinished tile's progress follows its hp fraction, so damage also undoes
        // construction work.
        if (h.Tile.Progress < 1) h.Tile.Progress = h.Tile.Hp / (h.Tile.Wire ? 65 : 100);
        if (intact != h.Tile.Intact) _topologyDirty = true;
        // A building is deleted only when every tile is at 0 hp and it is not under construction;
        // damaged wires are never removed here.
        if (h.Building is not null && !h.Building.Converting && h.Building.Tiles.All(t => t.Hp <= 0)) { Buildings.Remove(h.Building); _topologyDirty = true; }
    }
    public void RepairBuilding(int id) { var b = Buildings.Find(x => x.Id == id); if (b is not null) b.Repair = true; }
    /// <summary>
    /// Union-find over nodes: each building with an intact tile is one node covering all its intact
    /// tiles, and each intact wire is its own node. Joining right and down neighbours of every
    /// occupied cell covers all four directions. Buildings without intact tiles keep Network -1.
    /// </summary>
    public void EnsureNetworks()
    {
        if (!_topologyDirty) return; _topologyDirty = false; TopologyBuilds++;
        Networks.Clear(); foreach (var b in Buildings) b.Network = -1;
        var nodes = Buildings.Where(b => b.Tiles.Any(t => t.Intact)).Select<Building, (Building? Building, Tile? Wire)>(b => (b, null)).Concat(Wires.Where(t => t.Intact).Select<Tile, (Building? Building, Tile? Wire)>(t => (null, t))).ToList();
        // Find returns a node's root, halving the path on the way.
        var parent = Enumerable.Range(0, nodes.Count).ToArray(); int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        var at = new Dictionary<Cell, int>();
        for (int i = 0; i < nodes.Count; i++) foreach (var t in (nodes[i].Building?.Tiles.Where(t => t.Intact) ?? [nodes[i].Wire!])) at[t.Cell] = i;
        foreach (var (c, i) in at) foreach (var d in new Cell[] { new(1, 0), new(0, 1) }) if (at.TryGetValue(c + d, out var j)) parent[Find(i)] = Find(j);
        var groups = new Dictionary<int, Network>();
        for (int i = 0; i < nodes.Count; i++) { int r = Find(i); if (!groups.TryGetValue(r, out var n)) Networks.Add(groups[r] = n = new()); if (nodes[i].Building is { } b) n.Buildings.Add(b); else n.Wires.Add(nodes[i].Wire!); }
        for (int i = 0; i < Networks.Count; i++) { foreach (var b in Networks[i].Buildings) b.Network = i; foreach (var t in Networks[i].Wires) t.Network = i; }
    }
    /// <summary>
    /// Falls back to a list of just b when it belongs to no network.
    /// </summary>
    public List<Building> Stores(Building b) { EnsureNetworks(); return b.Network >= 0 && b.Network < Networks.Count ? Networks[b.Network].Buildings : [b]; }
    public static Amounts Total(IEnumerable<Stock> bs) => new(bs.Sum(b => b.M), bs.Sum(b => b.E));
    /// <summary>
    /// Drains stock greedily in list order and stops once the remainder is below 1e-8; it silently
    /// takes less when stock runs short.
    /// </summary>
    static void Take(IEnumerable<Stock> bs, bool metal, double n) { foreach (var b in bs) { var a = Math.Min(metal ? b.M : b.E, n); if (metal) b.M -= a; else b.E -= a; n -= a; if (n < 1e-8) break; } }
    /// <summary>
    /// All-or-nothing: nothing is taken unless both totals cover the request within 1e-8.
    /// </summary>
    public static bool Spend(IEnumerable<Stock> source, double m, double e) { var bs = source.ToList(); var t = Total(bs); if (t.M + 1e-8 < m || t.E + 1e-8 < e) return false; Take(bs, true, m); Take(bs, false, e); return true; }
    /// <summary>
    /// Fills each building up to capacity in order, and whatever exceeds the total headroom is
    /// discarded; callers list the producer first.
    /// </summary>
    static void Deposit(IEnumerable<Building> bs, bool metal, double n) { foreach (var b in bs) { double c = metal ? b.Capacity.M : b.Capacity.E; var a = Math.Max(0, Math.Min(c - (metal ? b.M : b.E), n)); if (metal) b.M += a; else b.E += a; n -= a; if (n <= 0) break; } }
    /// <summary>
    /// Returns used slots, with siege counting 2, and the cap: hub 6, housing 8 or 18 at tier 2,
    /// each times efficiency. A hub at 1 plus a tier-2 housing at 0.5 gives 6 + 9 = 15.
    /// </summary>
    public (int Used, double Cap) Population => (Units.Where(u => !u.Enemy && u.Hp > 0).Sum(u => u.Type == "siege" ? 2 : 1), Buildings.Sum(b => (b.Type == "hub" ? 6 : b.Type == "housing" ? b.Tier == 2 ? 18 : 8 : 0) * b.Efficiency));
    /// <summary>
    /// Builders only train at hubs and pulse or siege only at barracks; each queue holds at most 8.
    /// </summary>
    public bool Enqueue(int id, string type) { var b = Buildings.Find(x => x.Id == id); if (b is null || b.Queue.Count >= 8 || type is not ("builder" or "pulse" or "siege") || (type == "builder" ? b.Type != "hub" : b.Type != "barracks")) return false; b.Queue.Enqueue(type); return true; }
    /// <summary>
    /// Inclusive rectangle whose two corners may be given in any order.
    /// </summary>
    public List<int> BoxUnits(Point a, Point b) => Units.Where(u => !u.Enemy && u.Hp > 0 && u.Position.X >= Math.Min(a.X, b.X) && u.Position.X <= Math.Max(a.X, b.X) && u.Position.Y >= Math.Min(a.Y, b.Y) && u.Position.Y <= Math.Max(a.Y, b.Y)).Select(u => u.Id).ToList();
    public void IssueOrders(IEnumerable<int> ids, Point target, bool attack)
    {
        var set = ids.ToHashSet(); var us = Units.Where(u => set.Contains(u.Id) && !u.Enemy && u.Hp > 0).ToList(); if (us.Count == 0) return;
        // Square-ish grid: 5 units give 3 columns and 2 rows.
        int c = (int)Math.Ceiling(Math.Sqrt(us.Count)), r = (int)Math.Ceiling((double)us.Count / c);
        // Grid spacing is 0.9, centred on the target and clamped inside the map. For 5 units at
        // (10,10), x0 = 10 − 0.9 = 9.1 and y0 = 10 − 0.45 = 9.55.
        double x0 = Math.Max(.3, Math.Min(Width - .3 - (c - 1) * .9, target.X - (c - 1) * .45)), y0 = Math.Max(.3, Math.Min(Height - .3 - (r - 1) * .9, target.Y - (r - 1) * .45));
        // Non-builders under an attack order all aim at the target cell's centre; the rest get a
        // formation slot, and any job or refill is dropped.
        for (int i = 0; i < us.Count; i++) { var u = us[i]; u.Order = attack && u.Type != "builder" ? new(target.Floor.Centre, true) : new(new(x0 + i % c * .9, y0 + i / c * .9), false); u.Job = null; u.Refill = null; }
    }
    /// <summary>
    /// Advances at most speed × dt and halts at distance stop. It returns true only when the unit
    /// already starts within stop, so arrival is reported one call later.
    /// </summary>
    static bool Move(Unit u, Point p, double dt, double stop = .5) { double d = u.Position.Distance(p); if (d <= stop) return true; var m = Math.Min(d - stop, dt * (u.Type == "siege" ? 2.3 : 3.8)); u.Position = new(u.Position.X + (p.X - u.Position.X) / d * m, u.Position.Y + (p.Y - u.Position.Y) / d * m); return false; }
    static bool Nearby(Building b, Unit u) => b.Tiles.Min(t => u.Position.Distance(t.Cell.Centre)) < 2.8;
    Amounts Load(Unit u, Building b, double dt)
    {
        // The transfer is the smallest of the unit's headroom to 100 metal and 180 energy, the
        // network total, and the unit's draw rate. It is also capped by the building's export rate
        // and both per-tick budgets. The method returns the network total before the draw, not the
        // amount moved.
        var bs = Stores(b); var t = Total(bs); var e = b.Export; double m = Math.Max(0, new[] { 100 - u.M, t.M, u.DrawRate.M * dt, e.M * dt, b.RemainingM, u.RemainingM }.Min()), en = Math.Max(0, new[] { 180 - u.E, t.E, u.DrawRate.E * dt, e.E * dt, b.RemainingE, u.RemainingE }.Min());
        Take(bs, true, m); Take(bs, false, en); u.M += m; u.E += en; b.RemainingM -= m; b.RemainingE -= en; u.RemainingM -= m; u.RemainingE -= en; u.LoadingM += m / dt; u.LoadingE += en / dt; return t;
    }
    void Refill(Unit u, double dt)
    {
        if (u.Refill is null)
        {
            // Picks the nearest powered building whose network could give something the unit is
            // short of, requiring each resource to be present on one side or the other.
            u.Refill = Buildings.Where(b => b.Efficiency > 0).Where(b => { var t = Total(Stores(b)); return (u.M >= 1 || t.M >= 1) && (u.E >= 1 || t.E >= 1) && (u.M < 95 && t.M > 1 || u.E < 170 && t.E > 1); }).OrderBy(b => u.Position.Distance(b.Origin.Centre)).FirstOrDefault()?.Id;
            if (u.Refill is null) { u.Status = "Waiting for supplies"; return; }
        }
        // The chosen id persists across ticks and is dropped if that building vanishes or loses
        // power.
        var b = Buildings.Find(b => b.Id == u.Refill); if (b is null || b.Efficiency <= 0) { u.Refill = null; return; } u.Status = "Refill → return";
        if (!Nearby(b, u)) { Move(u, new(b.Origin.X + 1, b.Origin.Y + 1), dt, 1); return; }
        var drawn = Load(u, b, dt); u.Status = "Loading supplies";
        // Because Load returns network totals, blocked means the network has run dry of a resource
        // the unit still lacks.
        bool full = u.M >= 99.999999 && u.E >= 179.999999, blocked = drawn.M <= 0.000001 && u.M < 99.999999 || drawn.E <= 0.000001 && u.E < 179.999999;
        if (full || blocked) { u.Refill = null; u.Status = full ? "Loaded → returning" : "Partial load → retry"; }
    }
    void Work(Unit u, double dt)
    {
        // An explicit order outranks an ongoing refill, which outranks building work.
        if (u.Order is { } o) { u.Status = "Moving"; if (Move(u, o.Target, dt)) u.Order = null; return; }
        if (u.Refill is not null) { Refill(u, dt); return; }
        var jobs = Buildings.Where(b => b.Converting || b.Repair).Select(b => (Id: b.Id, B: b, T: (Tile?)null, P: b.Origin.Centre)).Concat(Wires.Where(t => t.Progress < 1 || t.Hp < 65 && t.Repair).Select(t => (Id: t.Id, B: (Building?)null, T: (Tile?)t, P: t.Cell.Centre))).ToList();
        // The current job is kept while it is still listed, otherwise the nearest is taken; Id 0
        // is the default tuple, meaning no job.
        var job = jobs.Find(j => j.Id == u.Job); if (job.Id == 0) job = jobs.OrderBy(j => u.Position.Distance(j.P)).FirstOrDefault(); u.Job = job.Id == 0 ? null : job.Id;
        if (job.Id == 0) { u.Status = "Ready"; if (u.M < 90 || u.E < 160) Refill(u, dt); return; }
        var tile = job.B?.Tiles.Find(t => t.Progress < 1 || t.Hp < 100) ?? job.T;
        // No unfinished or damaged tile remains, so the building job is finished and both flags
        // are cleared.
        if (tile is null) { if (job.B is not null) { job.B.Converting = false; job.B.Repair = false; } u.Job = null; return; }
        u.Status = "Constructing";
        if (u.Position.Distance(tile.Cell.Centre) > 2.5) { Move(u, tile.Cell.Centre, dt, 2); return; }
        int max = tile.Wire ? 65 : 100;
        // Construction advances progress by dt/2, two seconds per tile; repair restores 35% of max
        // hp per second.
        double work = tile.Progress < 1 ? Math.Min(dt / 2, 1 - tile.Progress) : Math.Min(dt * .35, (max - tile.Hp) / max);
        if (job.B is null) EnsureNetworks();
        // A wire job draws from the network touching the wire through an adjacent intact building
        // tile or wire; networks are refreshed first so that lookup is current.
        var stores = job.B is null ? (Networks.Find(n => n.Buildings.Any(b => b.Tiles.Any(t => t.Intact && Adjacent(t.Cell, tile.Cell))) || n.Wires.Any(t => Adjacent(t.Cell, tile.Cell)))?.Buildings ?? []) : Stores(job.B);
        // Storage buildings are preferred as the draw point.
        var source = stores.Where(b => b.Efficiency > 0).OrderByDescending(b => b.Type == "storage").FirstOrDefault();
        if (source is not null) { Load(u, source, dt); u.Status = "Constructing · grid draw"; }
        // A full tile costs 12 metal and 20 energy, and wires cost a fifth of that. A 0.05 step of
        // construction needs 0.3 metal and 0.5 energy.
        double needM = work * 12 * (tile.Wire ? .2 : 1), needE = work * 20 * (tile.Wire ? .2 : 1);
        // Work shrinks to what the unit carries; under 1% the builder goes to refill instead.
        double scale = Math.Min(1, Math.Min(needM > 0 ? u.M / needM : 1, needE > 0 ? u.E / needE : 1));
        if (scale < .01) { Refill(u, dt); return; }
        Spend([u], needM * scale, needE * scale); Rates.MetalDemand += needM * scale / dt; Rates.EnergyDemand += needE * scale / dt;
        bool intact = tile.Intact;
        if (tile.Progress < 1) { tile.Progress = Math.Min(1, tile.Progress + work * scale); tile.Hp = Math.Min(max, tile.Progress * max); if (tile.Progress > .999999) { tile.Progress = 1; tile.Hp = max; } }
        else tile.Hp = Math.Min(max, tile.Hp + work * scale * max);
        if (intact != tile.Intact) _topologyDirty = true;
    }
    static bool Adjacent(Cell a, Cell b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) == 1;
    /// <summary>
    /// Runs two passes: all generation first, so energy made this step is available to extractors,
    /// barracks and training in the second pass.
    /// </summary>
    void Economy(double dt)
    {
        foreach (var b in Buildings)
        {
            b.Active = 0; double e = b.Efficiency; b.Status = b.Converting ? "Construction / offline" : e <= 0 ? "Core disabled" : "Idle"; if (e <= 0) continue;
            // Hubs yield 3 energy per second and generators 12, or 28 at tier 2, times efficiency,
            // deposited into the producer before its network.
            if (b.Type is "generator" or "hub") { double rate = (b.Type == "hub" ? 3 : b.Tier == 2 ? 28 : 12) * e; Deposit(new[] { b }.Concat(Stores(b).Where(v => v != b)), false, rate * dt); Rates.Energy += rate; b.Active = e; b.Status = "Generating"; }
        }
        foreach (var b in Buildings.ToArray())
        {
            double e = b.Efficiency; if (e <= 0) continue; var stores = Stores(b);
            if (b.Type == "extractor")
            {
                if (!Patches.Contains(b.Core)) { b.Status = "Core needs a metal patch"; continue; }
                // Energy use and metal output share one scale. A tier-1 extractor at full
                // efficiency needs 0.3 energy per 0.05 step, so a network holding 0.15 halves
                // both.
                double energy = (b.Tier == 2 ? 12 : 6) * e, scale = Math.Min(1, Total(stores).E / (energy * dt)); Spend(stores, 0, energy * dt * scale);
                double metal = (b.Tier == 2 ? 11 : 5) * e * scale; Deposit(new[] { b }.Concat(stores.Where(v => v != b)), true, metal * dt); Rates.Metal += metal; Rates.EnergyDemand += energy * scale; b.Active = e * scale; b.Status = scale < .98 ? "Energy shortage" : "Extracting";
            }
            else if (b.Type == "barracks") { double energy = 2 * b.Tier * e, scale = Math.Min(1, Total(stores).E / (energy * dt)); Spend(stores, 0, energy * dt * scale); Rates.EnergyDemand += energy * scale; b.Active = e * scale; b.Status = scale < .98 ? "Energy shortage" : "Ready"; }
            else { b.Active = e; if (b.Type is not ("hub" or "generator")) b.Status = "Online"; }
            if (b.Queue.Count == 0 || b.Type is not ("hub" or "barracks")) continue;
            // Training pauses before spending anything while the next unit would exceed the
            // population cap.
            var type = b.Queue.Peek(); var pop = Population; if (pop.Used + (type == "siege" ? 2 : 1) > pop.Cap) { b.Status = "Population full"; continue; }
            // Builders cost 45/70 over 8 s, siege 65/85 over 12 s, and the rest 25/35 over 6 s.
            // Step is the fraction earned, dt × Active × Tier / time. A tier-1 barracks at full
            // activity adds about 0.0083 to pulse progress per 0.05 step.
            var (m, en, t) = type == "builder" ? (45.0, 70.0, 8.0) : type == "siege" ? (65.0, 85.0, 12.0) : (25.0, 35.0, 6.0); double step = Math.Min(1 - b.Production, dt * b.Active * b.Tier / t); var avail = Total(stores); double scaleCraft = Math.Min(1, Math.Min(avail.M / (m * step > 0 ? m * step : 1), avail.E / (en * step > 0 ? en * step : 1)));
            Spend(stores, m * step * scaleCraft, en * step * scaleCraft); b.Production += step * scaleCraft; Rates.MetalDemand += m * step * scaleCraft / dt; Rates.EnergyDemand += en * step * scaleCraft / dt; b.Status = scaleCraft < .98 ? "Production / supply shortage" : "Training";
            // The new unit appears two rows below the building's lowest tile, clamped inside the
            // map.
            if (b.Production >= .999999) { AddUnit(type, new(Math.Min(Width - 1, b.Origin.X + 1), Math.Min(Height - 1, b.Tiles.Max(t => t.Cell.Y) + 2)), false); b.Queue.Dequeue(); b.Production = 0; }
        }
    }
    void Combat(Unit u, double dt)
    {
        u.Cooldown -= dt;
        if (u.Order is { Attack: false } o && Move(u, o.Target, dt)) u.Order = null;
        Unit? nearest = null; Point? target = null; bool structure = false;
        // An attack order aims at whatever tile lies on the target cell and is cleared once that
        // tile reaches 0 hp.
        if (u.Order is { Attack: true } ao) { var t = Hit(ao.Target.Floor).Tile; if (t is not null && t.Hp > 0) { target = ao.Target; structure = true; } else u.Order = null; }
        // Enemies chase the nearest opponent at any distance, while player units only engage
        // within 7.
        if (target is null) { nearest = Units.Where(v => v.Enemy != u.Enemy && v.Hp > 0).OrderBy(v => u.Position.Distance(v.Position)).FirstOrDefault(v => u.Enemy || u.Position.Distance(v.Position) < 7); target = nearest?.Position; }
        // With no units to fight, enemies attack the first powered building's first intact tile.
        if (target is null && u.Enemy) { var b = Buildings.Find(b => b.Efficiency > 0); if (b is not null) { target = b.Tiles.First(t => t.Intact).Cell.Centre; structure = true; } }
        if (target is not { } tPoint) return;
        double range = u.Type == "siege" ? 6 : 3.5;
        // Out of range, only enemies and units under an attack order close in; others hold
        // position.
        if (u.Position.Distance(tPoint) > range) { if (u.Enemy || u.Order?.Attack == true) Move(u, tPoint, dt); return; }
        if (u.Cooldown > 0) return; int damage = u.Type == "siege" ? 36 : 12; u.Cooldown = u.Type == "siege" ? 1.5 : .7;
        if (structure) Damage(tPoint.Floor, damage); else if (nearest is not null) nearest.Hp -= damage;
        Shots.Add(new(u.Position, tPoint, u.Enemy, .18));
    }
    public void Tick(double dt = Step)
    {
        // dt is clamped to 0–0.1, and a non-positive step changes nothing.
        dt = Math.Clamp(dt, 0, .1); if (dt <= 0) return; Time += dt; Rates = new(); EnsureNetworks(); Economy(dt);
        // Per-tick export budgets that Load consumes across all units drawing from a building.
        foreach (var b in Buildings) { b.RemainingM = b.Export.M * dt; b.RemainingE = b.Export.E * dt; }
        foreach (var u in Units.ToArray()) { u.LoadingM = u.LoadingE = 0; u.RemainingM = u.DrawRate.M * dt; u.RemainingE = u.DrawRate.E * dt; if (u.Hp <= 0) continue; if (u.Type == "builder") Work(u, dt); else Combat(u, dt); }
        // Builder work and combat damage can change tile intactness, so networks are rebuilt
        // before pooling.
        EnsureNetworks();
        // Each network is levelled so every building holds the same fraction of its capacity, and
        // stock above total capacity is lost. Buildings with capacities 100 and 300 sharing 100
        // metal end at 25 and 75.
        foreach (var n in Networks) { var t = Total(n.Buildings); var c = new Amounts(n.Buildings.Sum(b => b.Capacity.M), n.Buildings.Sum(b => b.Capacity.E)); foreach (var b in n.Buildings) { b.M = b.Capacity.M * Math.Min(1, t.M / (c.M > 0 ? c.M : 1)); b.E = b.Capacity.E * Math.Min(1, t.E / (c.E > 0 ? c.E : 1)); } }
        // Dead units linger until here, so they are skipped during the loop but can still be
        // targeted.
        Units.RemoveAll(u => u.Hp <= 0); foreach (var s in Shots) s.Remaining -= dt; Shots.RemoveAll(s => s.Remaining <= 0);
    }
}
