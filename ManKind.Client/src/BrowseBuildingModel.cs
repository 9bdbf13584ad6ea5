using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;

namespace ManKind.Client;

/// <summary>Shared placed-building visual for surface browsing.</summary>
public static class BrowseBuildingModel
{
    public static Node3D Create(PlanetSurface surface, RemoteStructure structure)
    {
        var spec=StructureCatalog.Get(structure.Kind);
        var cells=PlacementValidator.FootprintCells(surface.Grid,structure.Anchor,spec.Footprint,structure.Rotation);
        var root=new Node3D{Name="OwnBuilding_"+structure.Id,ProcessMode=Node.ProcessModeEnum.Disabled};
        bool under=StructureModels.Has(structure.Kind);
        float height=float.MinValue;
        // Height is the largest distance from the origin of any unlifted footprint corner, so the
        // prism top is set radially above the highest point.
        foreach(var cell in cells)foreach(var corner in Corners(surface,cell,0f))height=Mathf.Max(height,corner.Length());
        // A model gets a thin 0.5 plinth; otherwise a finished building uses its type's HeightM
        // and an unfinished one 1.2.
        float top=height+(under?0.5f:structure.Finished?PlacementTool.Types[(byte)structure.Kind].HeightM:1.2f);
        // Scales a point along its own direction out to radius top, which flattens every cap
        // vertex onto one sphere.
        Vector3 Up(Vector3 point)=>point.Normalized()*top;
        var teamColor=StructureModels.TeamColor(true);
        using(var tool=new SurfaceTool())
        {
            tool.Begin(Mesh.PrimitiveType.Triangles);
            foreach(var cell in cells)
            {
                // Corners use a lift of -0.5, so the walls built from them start at that offset
                // rather than at the plain corner positions.
                var face=Corners(surface,cell,-.5f);
                // The cap is grey under a model and team-coloured when the prism itself stands for
                // the building.
                tool.SetColor(under?new Color(.36f,.37f,.39f,1):teamColor);
                Quad(tool,Up(face[0]),Up(face[1]),Up(face[2]),Up(face[3]));
                tool.SetColor(new Color(.36f,.37f,.39f,1));
                for(int edge=0;edge<4;edge++)
                {
                    var a=face[edge];var b=face[(edge+1)%4];
                    // Each wall runs between consecutive corners, and the modulo closes the loop
                    // from corner 3 back to corner 0.
                    Quad(tool,a,b,Up(b),Up(a));
                }
            }
            tool.GenerateNormals();
            // Culling is disabled, so faces render from both sides whatever their winding.
            root.AddChild(new MeshInstance3D{Name="Footprint",Mesh=tool.Commit(),MaterialOverride=new StandardMaterial3D{VertexColorUseAsAlbedo=true,Roughness=.6f,CullMode=BaseMaterial3D.CullModeEnum.Disabled}});
        }
        // Without a model, only the footprint prism is returned, without the metadata set below.
        if(!under)return root;
        var grid=surface.Grid;
        var centroid=Vector3.Zero;
        foreach(var cell in cells)centroid+=Conv.ToGd(grid.CellCenter(cell));
        // Only the direction of the summed cell centers is used, so the sum is never divided by
        // the cell count.
        var normal=centroid.Normalized();
        var north=Conv.ToGd(grid.CellCenter(structure.Anchor));
        var neighbor=Conv.ToGd(grid.CellCenter(grid.Neighbor(structure.Anchor,GridDir.PlusI)))-north;
        var tangent=(neighbor-normal*neighbor.Dot(normal)).Normalized();
        var bitangent=tangent.Cross(normal).Normalized();
        // The anchor-to-neighbor distance times surface.Radius gives one cell's edge length for
        // sizing the model.
        float cellSize=neighbor.Length()*surface.Radius;
        int width=spec.Footprint.Width,depth=spec.Footprint.Depth;
        // Odd rotations swap the footprint axes; for example, a 2x3 footprint at rotation 1 is
        // built as 3x2.
        if((structure.Rotation&1)!=0)(width,depth)=(depth,width);
        var model=StructureModels.Build(structure.Kind,width*cellSize,depth*cellSize,teamColor,structure.Rotation);
        var shown=structure.Finished?model:ConstructionSite.Create(model,width*cellSize,depth*cellSize);
        shown.Name="BuildingModel";
        // The model's local Y follows the surface normal, and its origin sits at the prism top.
        shown.Transform=new Transform3D(new Basis(tangent,normal,bitangent),normal*top);
        // Bit 2 adds a half turn, so rotations 2 and 3 face opposite to 0 and 1.
        if((structure.Rotation&2)!=0)shown.RotateObjectLocal(Vector3.Up,Mathf.Pi);
        // The anchor center, raised to the top radius, is handed to AimRollouts in the shown
        // node's local space.
        StructureModels.AimRollouts(model,shown.Transform.AffineInverse()*(north*top));
        root.AddChild(shown);
        root.SetMeta("structure_id",structure.Id);
        root.SetMeta("rotation",structure.Rotation);
        return root;
    }
    private static Vector3[] Corners(PlanetSurface surface,ManKind.Sim.Grid.CellId cell,float lift)=>
        [surface.CornerPosition(cell.Face,cell.I,cell.J,lift),surface.CornerPosition(cell.Face,cell.I+1,cell.J,lift),
            surface.CornerPosition(cell.Face,cell.I+1,cell.J+1,lift),surface.CornerPosition(cell.Face,cell.I,cell.J+1,lift)];
    private static void Quad(SurfaceTool tool,Vector3 a,Vector3 b,Vector3 c,Vector3 d)
    {
        tool.AddVertex(a);tool.AddVertex(b);tool.AddVertex(c);tool.AddVertex(a);tool.AddVertex(c);tool.AddVertex(d);
    }
}
/// <summary>Semantic client build/runtime warning.</summary>
public readonly record struct BuildingWarning(BuildingWarningKind Kind,string Text,bool Critical);
/// <summary>Build/runtime state of a selected building.</summary>
public sealed record BuildingSelectionStatus(bool Green,string Caption,IReadOnlyList<BuildingWarning> Warnings)
{
    public string Summary=>Warnings.Count==0?Caption:string.Join(" / ",Warnings.Select(w=>w.Text));
    public static BuildingSelectionStatus Of(RemoteStructure structure,int viewer,StructureStatus ownerStatus=0,int? freeWorkers=null)
    {
        var viewerOwned=structure.Owner==viewer;
        // An unfinished building is never green, and only its owner gets the construction warning.
        if(!structure.Finished)return new BuildingSelectionStatus(false,"Under construction",
            viewerOwned?new[]{new BuildingWarning(BuildingWarningKind.Construction,"Under construction",false)}:System.Array.Empty<BuildingWarning>());
        // Other players see only the public running state, and Husk takes precedence over Running
        // or Offline in the caption.
        if(!viewerOwned)return new BuildingSelectionStatus(structure.Public.Running,structure.Husk?"Husk":structure.Public.Running?"Running":"Offline",
            System.Array.Empty<BuildingWarning>());
        var warnings=new List<BuildingWarning>();
        void Add(StructureStatus flag,BuildingWarningKind kind,string text,bool critical=true)
        {
            // Appends the warning only when its flag bit is set in ownerStatus, and treats it as
            // critical unless told otherwise.
            if((ownerStatus&flag)!=0)warnings.Add(new BuildingWarning(kind,text,critical));
        }
        Add(StructureStatus.Disabled,BuildingWarningKind.Disabled,"Husk - buy it back or it explodes");
        if((ownerStatus&StructureStatus.Standby)!=0&&StructureCatalog.CanStandby(structure.Kind)&&freeWorkers.HasValue)
        {
            int free=freeWorkers.GetValueOrDefault();
            var spec=StructureCatalog.Get(structure.Kind);
            // For example, a crew of 5 with 3 free workers yields a critical workers warning.
            if(free<spec.CrewSettlers)warnings.Add(new BuildingWarning(BuildingWarningKind.Workers,
                $"Insufficient workers ({spec.CrewSettlers} needed / {free:N0} free)",true));
        }
        Add(StructureStatus.PowerUnlinked,BuildingWarningKind.PowerLink,"Power link lost");
        Add(StructureStatus.Unpowered,BuildingWarningKind.Power,"Insufficient power");
        Add(StructureStatus.CoreUnfinished,BuildingWarningKind.Core,"Core unfinished");
        Add(StructureStatus.StorageFull,BuildingWarningKind.Storage,"Storage full",false);
        Add(StructureStatus.InputsMissing,BuildingWarningKind.Inputs,
            StructureCatalog.IsValid(structure.Kind)&&StructureCatalog.IsCore(structure.Kind)?"Not all fed":"Inputs missing",false);
        Add(StructureStatus.GrowthPaused,BuildingWarningKind.Growth,"Growth paused",false);
        Add(StructureStatus.Standby,BuildingWarningKind.Standby,"Off",false);
        // Offline is reported only when nothing else explains why the building is not running.
        if(warnings.Count==0&&!structure.Public.Running)warnings.Add(new BuildingWarning(BuildingWarningKind.Offline,"Offline",true));
        bool green=structure.Public.Running&&warnings.Count==0;
        // The caption is the first warning's text, with the workers warning shortened; with no
        // warnings it is Running when busy and Ready otherwise.
        string caption=warnings.Count>0?warnings[0].Kind==BuildingWarningKind.Workers?"Insufficient workers":warnings[0].Text:
            structure.Public.Busy?"Running":"Ready";
        return new BuildingSelectionStatus(green,caption,warnings.ToArray());
    }
}
