/*
 * Command that rotates the active perspective camera about its own location until its view
 * direction lies in the construction plane. It keeps the camera-to-target distance and sets the up
 * vector to the plane's normal. The move runs inside the disposable returned by
 * CameraLocks.Suspend.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace CameraTools;

// Levels the active view camera with the construction plane.
[System.Runtime.InteropServices.Guid("d61708b1-9d07-4406-ac81-be2e0b82399b")]
public class Camera_Level : CameraToolsCommand
{
  public Camera_Level()
  {
    Instance = this;
  }

  public static Camera_Level Instance { get; private set; }

  public override string EnglishName => "Camera_Level";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    // The using scope releases the suspension only after MoveCamera has returned.
    using var suspend = CameraLocks.Suspend(doc);
    return MoveCamera(doc, mode);
  }

  private Result MoveCamera(RhinoDoc doc, RunMode mode)
  {
    var view = doc.Views.ActiveView;
    if (view == null || !view.ActiveViewport.IsPerspectiveProjection)
    {
      RhinoApp.WriteLine("Camera_Level must be called from a perspective viewport.");
      return Result.Failure;
    }

    var viewport = view.ActiveViewport;
    var plane = viewport.ConstructionPlane();
    var camera = viewport.CameraLocation;

    // The target distance is kept unchanged: the direction is the current one
    // with its component along the plane normal removed.
    var ahead = viewport.CameraTarget - camera;
    double distance = ahead.Length;
    // Removing the part along the normal flattens the direction. For example, with a world XY
    // CPlane, ahead (3,0,4) becomes (3,0,0), which unitizes to (1,0,0) and with distance 5 puts
    // the target at camera plus (5,0,0).
    var levelAhead = ahead - plane.ZAxis * (ahead * plane.ZAxis);
    // Unitize fails when the flattened vector has no length, which happens when the camera looks
    // along the normal.
    if (!levelAhead.Unitize())
    {
      RhinoApp.WriteLine("The camera is looking straight up or down, so it can't be leveled.");
      return Result.Nothing;
    }

    viewport.SetCameraLocations(camera + levelAhead * distance, camera);
    viewport.CameraUp = plane.ZAxis;
    view.Redraw();

    return Result.Success;
  }
}
