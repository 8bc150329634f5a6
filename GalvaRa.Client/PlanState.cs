/*
 * Holds the mutable plan for one area, and the constructor seeds it from an existing building.
 */
using System.Collections.Generic;
using System.Linq;
using GalvaRa.Simulation;
namespace GalvaRa.Client;

/// <summary>
/// One shared in-progress pattern blob. Cells are relative to area.Origin.
/// Used for both placement planning and tile-editing.
/// </summary>
public sealed class PlanState
{
    public Area Area;
    public Building? Existing;
    public List<Cell> Cells = new();
    public List<Cell>? Pattern;       // stamp blob, relative (placement only)
    public Cell? Hover;
    public PlanState(Area area, Building? b)
    {
        Area = area; Existing = b;
        // Stores each tile's cell as an offset from the area origin; without a building, Cells
        // stays an empty list.
        if (b != null) Cells = b.Tiles.Select(t => t.Cell - area.Origin).ToList();
    }
}
