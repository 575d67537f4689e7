namespace PeakDetectSolver
{
    /// <summary>
    /// Code format of a magnetic stripe track
    /// </summary>
    public enum CodeFormat
    {
        /// <summary>
        /// Form2 and Form3 decode alike in SetFormat. The F2F view picks these formats by combo
        /// index 1 to 4.
        /// </summary>
        Form1,  // ISO/IEC 7811 track 1
        Form2,  // ISO/IEC 7811 track 2
        Form3,  // ISO/IEC 7811 track 3
        Form4,  // JIS II
    }
}
