namespace TorveFen.GCode
{
    /// <summary>
    /// One straight piece of a toolpath in mm relative to the work origin. Line is the 0-based file
    /// line (-1 unknown) and Secs the planned time. A struct: callers copy, shift and write back.
    /// </summary>
    public struct PathSeg
    {
        public bool Rapid;
        public float X0, Y0, Z0, X1, Y1, Z1;
        public int Line;
        public float Secs;

        public PathSeg(bool rapid, double x0, double y0, double z0, double x1, double y1, double z1, int line, double secs)
        {
            Rapid = rapid;
            X0 = (float)x0; Y0 = (float)y0; Z0 = (float)z0;
            X1 = (float)x1; Y1 = (float)y1; Z1 = (float)z1;
            Line = line;
            Secs = (float)secs;
        }
    }
}
