using System;
using System.Windows.Forms;

namespace TorveFen
{
    /// <summary>The program's entry: settings, the controller the settings name, the main window.</summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            HelmSettings cfg = HelmSettings.Load();
            // Every length label and typed value reads the display unit from the settings.
            Units.Bind(cfg);
            StartupLog.Write("startup: TorveFen " + Updating.AppVersion.Display);
            string err;
            IMotionController m = ControllerFactory.Create(cfg, out err);
            // No controller library or board on this PC: VIEW MODE, everything open but motion.
            bool viewMode = m == null;
            if (viewMode)
            {
                StartupLog.Write("startup: VIEW MODE — " + (err ?? "").Replace("\r\n", " "));
                m = new NullController();
            }
            if (Environment.GetEnvironmentVariable("TORVEFEN_UIDEMO") != null) m = new DemoGuardController(m);
            Application.Run(new MainForm(cfg, m, viewMode, err));
        }
    }
}
