/*
 * Chooses a motion controller from settings: the type is trimmed and upper-cased, a missing one
 * means KFLOP, KFLOP or KOGNA build a KflopController, and anything else returns null with error
 * set.
 */
namespace TorveFen {
    /// <summary>Picks the motion controller named in the settings.</summary>
    public static class ControllerFactory {
        public static IMotionController Create(HelmSettings cfg, out string error) {
            string type = (cfg.ControllerType ?? "KFLOP").Trim().ToUpperInvariant();
            if(type == "KFLOP" || type == "KOGNA") return KflopController.Create(cfg, out error);
            error = "Unknown controller type \"" + cfg.ControllerType + "\" in TorveFen.ini — supported: KFLOP.";
            return null;
        }
    }
}
