// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ViewOrientation3D
    {
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
        /// <summary>
        /// Nothing is checked here, whereas Revit's constructor rejects an up direction that is not
        /// perpendicular to the forward direction.
        /// </summary>
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }
    }

    public partial class View3D
    {
        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            Origin = newViewOrientation3D.EyePosition;
            UpDirection = newViewOrientation3D.UpDirection;
            ViewDirection = -newViewOrientation3D.ForwardDirection;
            RightDirection = newViewOrientation3D.ForwardDirection.CrossProduct(newViewOrientation3D.UpDirection);
        }
        public ViewOrientation3D GetOrientation() => new ViewOrientation3D(Origin, UpDirection, -ViewDirection);
    }
}
