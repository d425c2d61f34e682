using System;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CameraTools
{
    /// <summary>
    /// How high up the viewport's camera is, and, when there is geometry below it,
    /// where the ray down actually lands.
    /// </summary>
    /// <remarks>
    /// With nothing there to land on the answer is the distance to the construction plane.
    /// </remarks>
    internal static class CameraHeight
    {
        /// <summary>
        /// The distance down from the camera, and whether a surface was actually there to
        /// measure down to rather than the plane being the answer.
        /// </summary>
        public static double Measure(RhinoDoc doc, RhinoViewport viewport, out bool hitObject)
        {
            return Measure(doc, viewport, out hitObject, out Point3d _);
        }

        /// <summary>
        /// As <see cref="Measure(RhinoDoc,RhinoViewport,out bool)"/>, and where the ray
        /// down lands.
        /// </summary>
        public static double Measure(RhinoDoc doc, RhinoViewport viewport, out bool hitObject, out Point3d groundPoint)
        {
            hitObject = false;

            Plane plane = viewport.ConstructionPlane();
            Point3d cameraLocation = viewport.CameraLocation;
            double planeDistance = plane.DistanceTo(cameraLocation);
            // The foot of the perpendicular on the construction plane, used when nothing is hit.
            groundPoint = cameraLocation - plane.ZAxis * planeDistance;

            if (doc is null)
                return planeDistance;

            // Camera position in construction-plane coordinates, matched against boxes taken in
            // the same plane.
            plane.RemapToPlaneSpace(cameraLocation, out Point3d cameraLocal);
            var ray = new Ray3d(cameraLocation, -plane.ZAxis);
            double nearest = double.MaxValue;

            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = false,
                VisibleFilter = true,
                IncludeLights = false,
                IncludeGrips = false,
                IncludePhantoms = false,
                ReferenceObjects = true,
            };

            foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
            {
                foreach (GeometryBase geometry in RayGeometry(obj))
                {
                    if (IsUnderCamera(geometry, plane, cameraLocal) == false)
                        continue;

                    Point3d[] hits;
                    try { hits = Intersection.RayShoot(ray, new[] { geometry }, 1); }
                    catch { continue; }

                    if (hits is null || hits.Length == 0)
                        continue;

                    // Distance along the downward ray from the camera, so the nearest hit is the
                    // highest surface below it.
                    double along = cameraLocation.DistanceTo(hits[0]);
                    if (along < nearest)
                        nearest = along;
                }
            }

            if (nearest < double.MaxValue)
            {
                hitObject = true;
                groundPoint = cameraLocation - plane.ZAxis * nearest;
                return nearest;
            }

            return planeDistance;
        }

        /// <summary>
        /// Whether anything about the geometry is on this side of the camera.
        /// </summary>
        /// <remarks>
        /// A bounding box is enough: whether this particular geometry holds the
        /// straight-down ray is settled by RayShoot's answer, so the cost of a wrong yes
        /// here is only an intersection that came back empty.
        /// </remarks>
        static bool IsUnderCamera(GeometryBase geometry, Plane cplane, Point3d cameraLocal)
        {
            BoundingBox box;
            try { box = geometry.GetBoundingBox(cplane); }
            catch { return true; }

            if (!box.IsValid) return false;

            return cameraLocal.X >= box.Min.X && cameraLocal.X <= box.Max.X
                && cameraLocal.Y >= box.Min.Y && cameraLocal.Y <= box.Max.Y
                && cameraLocal.Z > box.Min.Z;
        }

        /// <summary>
        /// The geometry an object puts in the scene, in world space.
        /// </summary>
        /// <remarks>
        /// A block reference has no geometry of its own, so it is exploded and its
        /// pieces are moved into place.
        /// </remarks>
        static System.Collections.Generic.IEnumerable<GeometryBase> RayGeometry(RhinoObject obj)
        {
            if (obj is InstanceObject instance)
            {
                RhinoObject[] pieces;
                Transform[] transforms;
                // The exploded pieces come back with their transforms, so each is moved into world
                // space before the ray test.
                try { instance.Explode(true, out pieces, out _, out transforms); }
                catch { yield break; }

                if (pieces is null) yield break;

                for (int i = 0; i < pieces.Length; i++)
                {
                    GeometryBase piece = Convert(pieces[i]?.Geometry);
                    if (piece is null) continue;
                    // Duplicated before transforming so the pieces' own geometry is not moved.
                    piece = piece.Duplicate();
                    if (transforms is not null && i < transforms.Length)
                        piece.Transform(transforms[i]);
                    yield return piece;
                }
                yield break;
            }

            GeometryBase geometry = Convert(obj.Geometry);
            if (geometry is not null)
                yield return geometry;
        }

        /// <summary>
        /// Only types RayShoot is given are kept: extrusions go to breps and SubD to a mesh;
        /// anything else is skipped.
        /// </summary>
        static GeometryBase Convert(GeometryBase geometry) => geometry switch
        {
            Brep brep => brep,
            Mesh mesh => mesh,
            Extrusion extrusion => extrusion.ToBrep(),
            Surface surface => surface,
            SubD subd => Mesh.CreateFromSubD(subd, 3),
            _ => null,
        };
    }
}
