// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Color
    {
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        private bool _invalida;
        public bool IsValid => !_invalida;
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public static Color InvalidColorValue => new Color(0, 0, 0) { _invalida = true };
    }
}
