// Stand-in for the Civil 3D .NET API: a TIN surface records its contour definition; Civil 3D is not rebuilt, so nothing is triangulated.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurface : Entity
    {
        public string Name { get; private set; }
        public SurfaceDefinitionContours ContoursDefinition { get; } = new SurfaceDefinitionContours();
        internal override RXClass Class => new RXClass("AeccDbSurfaceTin", "AECC_TIN_SURFACE");

        public static ObjectId Create(Database database, string surfaceName)
        {
            var modelSpace = (BlockTableRecord)database.ModelSpaceId.Object;
            return modelSpace.AppendEntity(new TinSurface { Name = surfaceName });
        }
    }

    public class SurfaceDefinitionContours
    {
        public ObjectIdCollection Contours { get; } = new ObjectIdCollection();
        public double MidOrdinateDistance { get; private set; }
        public double MaximumDistance { get; private set; }
        public double WeedingDistance { get; private set; }
        public double WeedingAngle { get; private set; }

        public void AddContours(ObjectIdCollection contourEntities, double midOrdinateDistance,
            double maximumDistance, double weedingDistance, double weedingAngle)
        {
            foreach (var id in contourEntities)
                Contours.Add(id);
            MidOrdinateDistance = midOrdinateDistance;
            MaximumDistance = maximumDistance;
            WeedingDistance = weedingDistance;
            WeedingAngle = weedingAngle;
        }
    }
}
