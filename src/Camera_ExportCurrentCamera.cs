/*
 * Command that prints the document's template, path and name, then shows a save dialog seeded with
 * the active document's folder and base name and an .xml default extension, and prints the
 * dialog's file name. The shown code writes no file.
 */
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace CameraTools;

[System.Runtime.InteropServices.Guid("a8c370db-2c59-4b9b-9593-89d3c2893f30")]
public class Camera_ExportCurrentCamera : Command
{
  public Camera_ExportCurrentCamera()
  {
    Instance = this;
  }

  ///<summary>The only instance of the Camera_ExportCurrentCamera command.</summary>
  public static Camera_ExportCurrentCamera Instance { get; private set; }

  public override string EnglishName => "Camera_ExportCurrentCamera";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    RhinoApp.WriteLine(
      "Doc file info: Template file used '{0}', Doc path '{1}', Doc Name '{2}'",
      doc.TemplateFileUsed,
      doc.Path,
      doc.Name);

    // An unsaved document has no path, so an "untitled" entry in the process's current directory
    // supplies the dialog's starting folder and name.
    var docInfo = string.IsNullOrWhiteSpace(RhinoDoc.ActiveDoc.Path)
      ? new FileInfo(Path.Combine(Environment.CurrentDirectory, "untitled"))
      : new FileInfo(RhinoDoc.ActiveDoc.Path);

    var dlg = new SaveFileDialog
    {
      InitialDirectory = docInfo.DirectoryName,
      FileName = Path.GetFileNameWithoutExtension(docInfo.Name),
      DefaultExt = ".xml"
    };
    dlg.ShowSaveDialog();

    RhinoApp.WriteLine("Filename: {0}", dlg.FileName);

    return Result.Success;
  }
}
