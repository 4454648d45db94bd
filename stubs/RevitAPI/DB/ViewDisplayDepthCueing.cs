// Stand-in for Revit's ViewDisplayDepthCueing (Revit cannot be had here): a view's depth cueing, read from a
// view, changed and set back.
namespace Autodesk.Revit.DB
{
    public class ViewDisplayDepthCueing
    {
        private int fadeTo;

        internal ViewDisplayDepthCueing() { }

        public bool EnableDepthCueing { get; set; }
        public int StartPercentage { get; private set; }
        public int EndPercentage { get; private set; } = 100;
        public int FadeTo { get => fadeTo; set => fadeTo = View.Percent(value); }

        public void SetStartEndPercentages(int startPercentage, int endPercentage)
        {
            View.Percent(startPercentage);
            View.Percent(endPercentage);
            if (startPercentage >= endPercentage) throw new Autodesk.Revit.Exceptions.ArgumentException("The start must lie before the end.");
            StartPercentage = startPercentage;
            EndPercentage = endPercentage;
        }
    }
}
