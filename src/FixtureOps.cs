namespace TorveFen
{
    /// <summary>Arithmetic on the fixture (G54…G59) offset table.</summary>
    public static class FixtureOps
    {
        /// <summary>
        /// Fold the shared G92 layer into every fixture: each axis of each fixture gains the G92
        /// offset of that axis, so once the layer is cleared every effective zero stays where it
        /// was. Returns new arrays; the inputs are left as they are (they are the rollback copy).
        /// </summary>
        public static double[][] FoldG92(double[][] fix6, double[] g92)
        {
            var r = new double[fix6.Length][];
            for (int f = 0; f < fix6.Length; f++)
            {
                double[] src = fix6[f] ?? new double[6];
                r[f] = new double[src.Length];
                for (int a = 0; a < src.Length; a++)
                    r[f][a] = src[a] + (g92 != null && a < g92.Length ? g92[a] : 0);
            }
            return r;
        }
    }
}
