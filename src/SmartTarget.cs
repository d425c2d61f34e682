using System;
using System.Drawing;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CameraTools
{
    /// <summary>
    /// Sets the target of the active viewport by picking points with object snap on; the camera
    /// is placed with the viewport's <c>SetCameraLocations</c>.
    /// </summary>
    static class SmartTarget
    {
        /// <summary>
        /// Has the user pick a new target location and aims the active viewport there. A
        /// perspective view keeps its camera position and takes world Z as its up direction,
        /// unless it now looks straight up or down, where it keeps its old up. A parallel view
        /// keeps its camera's depth in the view's CPlane and moves it over the target. A point at
        /// the camera is refused, since a camera can't aim at itself.
        /// </summary>
        public static Result PickTarget(RhinoDoc doc)
        {
            var view = doc.Views.ActiveView;
            if (view == null)
            {
                RhinoApp.WriteLine("Couldn't get the current view.");
                return Result.Failure;
            }
            RhinoViewport vp = view.ActiveViewport;

            Point3d target;
            // Object snap is forced on only for the pick and put back when the block ends, whether
            // the pick succeeds or is cancelled.
            using (new SnapState())
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt("New target location");
                if (gp.Get() != GetResult.Point)
                    return Result.Cancel;
                target = gp.Point();
            }

            Point3d position = vp.CameraLocation;
            Vector3d up = vp.CameraUp;

            if (vp.IsPerspectiveProjection)
            {
                // A zero-length direction can't be aimed along, so a pick at the camera is refused
                // before the camera is moved.
                Vector3d dir = target - position;
                if (dir.IsTiny(RhinoMath.ZeroTolerance))
                {
                    RhinoApp.WriteLine("The target can't be at the camera.");
                    return Result.Failure;
                }
                // Z is up, unless the new line of sight is straight up or down, where Z can't be
                // the up: the old up is kept then.
                if (dir.IsParallelTo(Vector3d.ZAxis, RhinoMath.ToRadians(0.5)) == 0)
                    up = Vector3d.ZAxis;
            }
            else
            {
                // A parallel view keeps its camera at the same depth in the view's CPlane and
                // moves it over the target, so it looks along the CPlane's normal.
                Plane plane = vp.ConstructionPlane();
                // In plane space Z is the depth along the CPlane's normal; the camera keeps its Z
                // and takes the target's X and Y.
                plane.RemapToPlaneSpace(position, out Point3d cameraInPlane);
                plane.RemapToPlaneSpace(target, out Point3d targetInPlane);
                // Example: a camera at plane coordinates (0, 0, 50) and a target at (10, 4, 0)
                // puts the camera at (10, 4, 50).
                position = plane.PointAt(targetInPlane.X, targetInPlane.Y, cameraInPlane.Z);

                // The camera only ends on the target when the target lies at the camera's own
                // depth over that spot, which leaves no view direction.
                if ((target - position).IsTiny(RhinoMath.ZeroTolerance))
                {
                    RhinoApp.WriteLine("The target is in the view's CPlane at the camera; nothing to change.");
                    return Result.Nothing;
                }
            }

            // SetCameraLocations takes the target first and the camera second.
            vp.SetCameraLocations(target, position);
            // The up is set again after the move, so the value worked out above is what the view
            // keeps.
            vp.CameraUp = up;

            view.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Has the user pick a point in the plane the target should lie in, in a perspective
        /// view: the target moves along the camera's line of sight to that plane, while the
        /// camera and its up direction stay as they are.
        /// </summary>
        public static Result PickTargetPlane(RhinoDoc doc)
        {
            var view = doc.Views.ActiveView;
            // Only a perspective view is accepted; the target plane is found along the line of
            // sight from a single camera point.
            if (view == null || !view.ActiveViewport.IsPerspectiveProjection)
            {
                RhinoApp.WriteLine("Camera_SmartTargetPlane must be called from a perspective viewport.");
                return Result.Failure;
            }
            RhinoViewport vp = view.ActiveViewport;

            Point3d camera = vp.CameraLocation;
            Point3d oldTarget = vp.CameraTarget;
            Vector3d up = vp.CameraUp;

            Vector3d direction = oldTarget - camera;
            // Unitize fails on a zero vector, which a camera sitting on its target would give.
            if (!direction.Unitize())
            {
                RhinoApp.WriteLine("Problem getting the camera direction.");
                return Result.Failure;
            }

            Point3d point;
            using (new SnapState())
            {
                var gp = new PlanePreviewGetPoint(camera, direction, up);
                gp.SetCommandPrompt("Point in the new target plane");
                // The old target is the base point, so the rubber band and the dotted line start
                // from where the target is now.
                gp.SetBasePoint(oldTarget, true);
                gp.DrawLineFromPoint(oldTarget, true);
                if (gp.Get() != GetResult.Point)
                    return Result.Cancel;
                point = gp.Point();
            }

            // How far along the line of sight the point is; at or behind the camera there's no
            // target to give.
            double distance = (point - camera) * direction;
            // The dot product with the unit direction is the signed distance along the line of
            // sight; at or below zero the point is level with or behind the camera.
            if (distance <= RhinoMath.ZeroTolerance)
            {
                RhinoApp.WriteLine("That point is behind the camera, so the target can't go there.");
                return Result.Failure;
            }

            // The camera stays put and the target moves along the line of sight; the up
            // direction is set back as it was.
            vp.SetCameraLocations(camera + direction * distance, camera);
            vp.CameraUp = up;

            view.Redraw();
            RhinoApp.WriteLine("Target distance is now {0}.", DistanceText.Format(doc, distance));
            return Result.Success;
        }
        /// <summary>
        /// Turns object snap on and snapping projected to the CPlane off for the pick, and
        /// restores both afterwards.
        /// </summary>
        sealed class SnapState : IDisposable
        {
            readonly bool mb_osnap;
            readonly bool mb_project;

            public SnapState()
            {
                mb_osnap = ModelAidSettings.Osnap;
                mb_project = ModelAidSettings.ProjectSnapToCPlane;
                // Each setting is only changed when it differs from what the pick needs, but
                // Dispose writes both back as they were.
                if (!mb_osnap)
                    ModelAidSettings.Osnap = true;
                if (mb_project)
                    ModelAidSettings.ProjectSnapToCPlane = false;
            }

            public void Dispose()
            {
                ModelAidSettings.Osnap = mb_osnap;
                ModelAidSettings.ProjectSnapToCPlane = mb_project;
            }
        }

        /// <summary>
        /// Draws the new target plane as the pick moves: a square in it around the new target,
        /// a dotted line from the cursor to that target, and the target itself.
        /// </summary>
        sealed class PlanePreviewGetPoint : GetPoint
        {
            readonly Point3d m_camera;
            readonly Vector3d m_direction;
            readonly Vector3d m_up;

            public PlanePreviewGetPoint(Point3d camera, Vector3d direction, Vector3d up)
            {
                m_camera = camera;
                m_direction = direction;
                m_up = up;
            }

            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);

                // This is the same projection the command makes after the pick, so the preview
                // shows the target the pick would give.
                double distance = (e.CurrentPoint - m_camera) * m_direction;
                if (distance <= RhinoMath.ZeroTolerance)
                    return; // Behind the camera: it's answered with a message, not a target.

                Point3d target = m_camera + m_direction * distance;
                // The square's plane is made from the view's right and up directions, so it faces
                // the camera.
                var plane = new Plane(target, Vector3d.CrossProduct(m_direction, m_up), m_up);

                // The square's half size is 15% of the target's distance from the camera, so it
                // shows at about the same size on screen.
                double half = distance * 0.15;
                var square = new[]
                {
                    plane.PointAt(-half, -half), plane.PointAt(half, -half),
                    plane.PointAt(half, half), plane.PointAt(-half, half),
                    plane.PointAt(-half, -half)
                };
                e.Display.DrawPolyline(square, Color.FromArgb(70, 140, 200), 1);
                e.Display.DrawDottedLine(e.CurrentPoint, target, Color.Gray);
                e.Display.DrawPoint(target, PointStyle.RoundSimple, 5, Color.Red);
            }
        }
    }
}
