namespace WelviRel.GUI
{
    /// <summary>
    /// The scale from model units (metres) to the canvases' drawing units: the visuals are placed at 1024 units a metre.
    /// </summary>
    public static class ScreenCoordinates
    {
        /// <summary>
        /// 1024 drawing units per model unit, the same value VisualGenerator places its visuals
        /// with.
        /// </summary>
        public const double Scale = VisualGenerator.ScaleFactor;
    }
}
