/*
 * Holds the simulation's data: the rest of Tile and Stock (Patterns.cs holds their other members),
 * buildings and units that both keep metal and energy through the shared Stock base, and orders,
 * networks, shots and rates. Stock scales per-unit amounts by a count; Building derives its
 * capacity, export and efficiency from its type, tier and tiles.
 */

namespace GalvaRa.Simulation;

public sealed partial class Tile
{
 public string Kind{get;set;}="floor";
 public int Cost; public int Elevation;
 public int? Rotation; public double Rate;
}
public sealed record Order(Point Target,bool Attack=false);
public partial class Stock
{
 /// <summary>
 /// Room for each resource is (cap - held)/cap, and the result is the smaller room, limited to
 /// amount; for example, metal cap 60 holding 30 gives 0.5, so Space(a,2) returns 0.5.
 /// </summary>
 public double Space(Amounts a,double amount)
 {
  double m=a.M<=0 ? double.PositiveInfinity : M>=a.M ? 0 : (a.M-M)/a.M;
  double e=a.E<=0 ? double.PositiveInfinity : E>=a.E ? 0 : (a.E-E)/a.E;
  return Math.Min(amount,double.IsInfinity(Math.Min(m,e)) ? amount : Math.Min(m,e));
 }
 public bool Draw(Amounts a,double amount)
 {
  // Both resources are checked before either is subtracted, so a failed draw changes nothing; the
  // 1e-7 slack lets rounding shortfalls pass.
  if(M < a.M*amount-1e-7||E < a.E*amount-1e-7)return false;
  M-=a.M*amount;E-=a.E*amount;
  return true;
 }
}
public sealed class Building : Stock
{
 public int Id,Tier; public string Type="unknown",Name="",Status="";
 public Cell Origin,Core;
 public List<Tile> Tiles=[];
 public Queue<string> Queue=[];public int Network=-1;
 public bool Converting,Repair;public double Production,Active;
 public Amounts? ExportRate;
 public double RemainingM,RemainingE;
 public Amounts Capacity=>Type=="storage"?new Amounts(500*Tier,800*Tier): Type=="hub"?new Amounts(500,800): new Amounts(60+20*Tier,100+60*Tier);
 public Amounts Export=>ExportRate??(Type=="storage"?new Amounts(20,40):new Amounts(12,24));
 /// <summary>
 /// The mean of Hp/100 over all tiles, where unfinished tiles count as zero; two finished tiles at
 /// 100 and 50 hp give 0.75.
 /// </summary>
 public double Efficiency=> Converting||!Tiles.Any(t=>t.Cell==Core&&t.Intact)?0:Tiles.Sum(t=>t.Progress>=1?t.Hp/100:0)/Tiles.Count;
}
public sealed class Unit : Stock
{
 public int Id; public string Type="builder";
 public Point Position;
 public double Hp; public double MaxHp=>Type=="builder"?100:Type=="siege"?130:65;
 public string Status="Ready"; public double Cooldown;
 public bool Enemy; public int? Job,Refill;
 public Amounts DrawRate=new(12,24);
 public Order? Order; public double RemainingM,RemainingE,LoadingM,LoadingE;
}
public sealed class Network{public List<Building> Buildings=[];public List<Tile> Wires=[];}
public sealed record Shot(Point From,Point To,bool Enemy,double Life=.18){public double Remaining=Life;}
public sealed class Rates{public double Metal,Energy;public double MetalDemand,EnergyDemand;}
