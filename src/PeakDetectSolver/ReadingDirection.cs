namespace PeakDetectSolver
{
    /// <summary>
    /// Direction in which the card was swiped
    /// </summary>
    public enum ReadingDirection
    {
        Forward,
        Reverse,
        /// <summary>
        /// Decodef2f never reads Auto. Any value other than Reverse decodes forward.
        /// </summary>
        Auto,
    }
}
