/*
 * The game's root node. _Ready creates the World, the board view, the planner view (a BoardView in
 * planning mode, shown instead of the board while a plan is open) and a side panel of labels and
 * buttons. Game holds the state that the views act on: the tool, the pause, the open plan and the
 * selection. _Process ticks the world by each frame's time unless the game is frozen. With
 * --native-smoke among the user arguments, _Ready ends by running NativeSmoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GalvaRa.Simulation;

namespace GalvaRa.Client;

public partial class Game : Control
{
    public static readonly Color Cyan = new("53d6e6"), Green = new("6ee28a"), Gold = new("f2c14e"), Pink = new("ff5d94");
    static readonly string[] ToolNames = ["Select", "Blueprint", "Conduit", "Damage", "Cut"];

    public World World = null!;
    public BoardView Board = null!, Planner = null!;
    /// <summary>
    /// 0 select, 1 blueprint area, 2 conduit, 3 damage, 4 cut.
    /// </summary>
    public int Tool;
    public bool Paused;
    public PlanState? Plan;
    public HashSet<int> SelectedUnits = new();
    public int? SelectedBuilding, InspectedUnit;
    public Button CommitButton = null!;
    Button _pause = null!;
    Label _status = null!, _planInfo = null!, _toast = null!;
    readonly List<Button> _buildingButtons = new(), _planButtons = new();

    /// <summary>
    /// The world stands still while paused, while the blueprint tool is selected and while a plan
    /// is open.
    /// </summary>
    public bool Frozen => Paused || Tool == 1 || Plan is not null;

    public static Color Colour(string type) => type switch
    {
        "housing" => Green,
        "generator" => Gold,
        "extractor" => Cyan,
        "barracks" => Pink,
        "storage" => new Color("8fa8ff"),
        "hub" => new Color("e6edf7"),
        _ => new Color("7d8799"),
    };

    public override void _Ready()
    {
        World = World.Create();
        Board = AddView(false);
        Planner = AddView(true);
        Planner.Visible = false;
        _status = AddLabel(930, 10);
        for (int i = 0; i < ToolNames.Length; i++)
        {
            int tool = i;
            AddButton(ToolNames[i], () => SetTool(tool), 930, 180 + 30 * i);
        }
        _pause = AddButton("Pause", () => { Paused = !Paused; RefreshUi(); }, 930, 330);
        // Building and plan buttons share the rows below: a plan hides the building's buttons.
        _buildingButtons.Add(AddButton("Edit shape", EditBuilding, 930, 370));
        _buildingButtons.Add(AddButton("Repair", () => World.RepairBuilding(SelectedBuilding ?? 0), 930, 400));
        foreach (var (type, i) in new[] { "builder", "pulse", "siege" }.Select((t, i) => (t, i)))
            _buildingButtons.Add(AddButton($"Train {type}", () => Train(type), 930, 430 + 30 * i));
        _planInfo = AddLabel(930, 560);
        CommitButton = AddButton("Commit", CommitPlan, 930, 370, 120);
        _planButtons.AddRange([CommitButton, AddButton("Cancel", ClosePlan, 1060, 370, 120)]);
        for (int i = 0; i < Patterns.Recipes.Length; i++)
        {
            var recipe = Patterns.Recipes[i];
            _planButtons.Add(AddButton(recipe.Name, () => HoldPattern(recipe.Cells), 930 + 130 * (i % 2), 400 + 26 * (i / 2), 120));
        }
        _toast = AddLabel(930, 640);
        RefreshUi();
        if (OS.GetCmdlineUserArgs().Contains("--native-smoke")) NativeSmoke.Run(this);
    }

    BoardView AddView(bool planning)
    {
        var view = new BoardView { Game = this, Planning = planning, Position = Vector2.Zero, Size = new Vector2(920, 690) };
        AddChild(view);
        return view;
    }

    Label AddLabel(float x, float y)
    {
        var label = new Label { Position = new Vector2(x, y), Size = new Vector2(260, 60) };
        AddChild(label);
        return label;
    }

    Button AddButton(string text, Action pressed, float x, float y, float width = 250)
    {
        var button = new Button { Text = text, Position = new Vector2(x, y), Size = new Vector2(width, 24) };
        button.Pressed += pressed;
        AddChild(button);
        return button;
    }

    public override void _Process(double delta)
    {
        if (!Frozen) World.Tick(delta);
        Board.QueueRedraw();
        RefreshUi();
    }

    public void SetTool(int tool)
    {
        Tool = tool;
        RefreshUi();
    }

    public void Toast(string message) => _toast.Text = message;

    public void OpenPlan(Area area) => ShowPlan(new PlanState(area, null));

    /// <summary>
    /// Opens a plan seeded from the selected building over the 9×9 area from its origin, so that
    /// committing reshapes it.
    /// </summary>
    public void EditBuilding()
    {
        if (World.Buildings.Find(b => b.Id == SelectedBuilding) is { } building)
            ShowPlan(new PlanState(Area.Drag(building.Origin, building.Origin + new Cell(8, 8)), building));
    }

    void ShowPlan(PlanState plan)
    {
        Plan = plan;
        Board.Visible = false;
        Planner.Visible = true;
        UpdatePlan();
        RefreshUi();
    }

    void HoldPattern(List<Cell> cells)
    {
        if (Plan is null) return;
        Plan.Pattern = cells;
        UpdatePlan();
    }

    /// <summary>
    /// Commit stays disabled while a pattern is held or the painted cells don't validate; the label
    /// names the recognised recipe, or says what is wrong.
    /// </summary>
    public void UpdatePlan()
    {
        Planner.QueueRedraw();
        if (Plan is null) return;
        var message = World.Validate(Plan.Area.Origin, Plan.Cells, Plan.Existing);
        var info = Patterns.Recognise(Plan.Cells);
        CommitButton.Disabled = Plan.Pattern != null || message != "";
        _planInfo.Text = message == "" ? $"{info.Name}: {info.Description}" : message;
    }

    /// <summary>
    /// Plan cells are relative to the area's origin and need not touch (0,0), so the building's
    /// origin is the area's origin plus the cells' minimum corner. A refusal is toasted and the plan
    /// stays open.
    /// </summary>
    public void CommitPlan()
    {
        if (Plan is null) return;
        var min = Plan.Cells.Count == 0 ? default : new Cell(Plan.Cells.Min(c => c.X), Plan.Cells.Min(c => c.Y));
        var (building, message) = World.CommitBlueprint(Plan.Area.Origin + min, Plan.Cells.Select(c => c - min).ToList(), Plan.Existing);
        if (building is null) { Toast(message); return; }
        SelectedBuilding = building.Id;
        ClosePlan();
    }

    public void ClosePlan()
    {
        Plan = null;
        Planner.Visible = false;
        Board.Visible = true;
        RefreshUi();
    }

    /// <summary>
    /// Replaces the unit selection. The ids are read before the old selection goes, since BoardView
    /// passes a sequence built on SelectedUnits itself.
    /// </summary>
    public void Select(IEnumerable<int> ids)
    {
        SelectedUnits = ids.ToHashSet();
        SelectedBuilding = null;
        RefreshUi();
    }

    /// <summary>
    /// The nearest living unit within 0.6 is inspected, and a friendly one is selected alone, or
    /// toggled with Shift; else the building at the point is selected; else the selection clears.
    /// </summary>
    public void Pick(Point p, bool shift)
    {
        var unit = World.Units.Where(u => u.Hp > 0 && u.Position.Distance(p) <= .6).MinBy(u => u.Position.Distance(p));
        InspectedUnit = unit?.Id;
        if (unit is { Enemy: false })
        {
            if (!shift) SelectedUnits = [unit.Id];
            else if (!SelectedUnits.Remove(unit.Id)) SelectedUnits.Add(unit.Id);
            SelectedBuilding = null;
        }
        else if (unit is null)
        {
            SelectedUnits.Clear();
            SelectedBuilding = World.Hit(p.Floor).Building?.Id;
        }
    }

    void Train(string type)
    {
        if (SelectedBuilding is { } id && !World.Enqueue(id, type)) Toast($"Cannot train {type} here");
    }

    public void RefreshUi()
    {
        var (used, cap) = World.Population;
        var rates = World.Rates;
        var lines = new List<string>
        {
            $"Time {World.Time:0.0} s · {ToolNames[Tool]}",
            $"Metal {rates.Metal:0.0}/s · Energy {rates.Energy:0.0}/s",
            $"Demand {rates.MetalDemand:0.0} M/s · {rates.EnergyDemand:0.0} E/s",
            $"Population {used}/{cap:0.#}",
        };
        var building = World.Buildings.Find(b => b.Id == SelectedBuilding);
        if (building is not null)
            lines.Add($"{building.Name} · {building.Status} · {building.Efficiency * 100:0}%\n"
                + $"{building.M:0}/{building.Capacity.M:0} M · {building.E:0}/{building.Capacity.E:0} E\n"
                + $"Queue {building.Queue.Count} · training {building.Production * 100:0}%");
        if (SelectedUnits.Count > 0) lines.Add($"{SelectedUnits.Count} units selected");
        if (World.Units.Find(u => u.Id == InspectedUnit) is { } unit)
            lines.Add($"{unit.Type} · {unit.Hp:0}/{unit.MaxHp:0} hp · {unit.Status} · {unit.M:0} M {unit.E:0} E");
        _status.Text = string.Join("\n", lines);
        _pause.Text = Paused ? "Resume" : "Pause";
        foreach (var button in _buildingButtons) button.Visible = building is not null && Plan is null;
        foreach (var button in _planButtons) button.Visible = Plan is not null;
        _planInfo.Visible = Plan is not null;
    }
}
