namespace TorveFen
{
    /// <summary>
    /// One slot of the interpreter's action table: 0-9 = M0..M9, 10 = S, 11..16 = buttons (11 = INIT).
    /// ActionType is the KMotion MCODE_TYPE; 4/5/6 run the C program File on thread P0 with P1 as
    /// its persist var.
    /// </summary>
    public class McodeAction
    {
        public int Index;
        public int ActionType;
        public double P0, P1, P2, P3, P4;
        public string File = "";
        public string Name = "";
        public bool IsButton;
        /// <summary>Virtual-key code, -1 = none.</summary>
        public int Hotkey = -1;

        /// <summary>In MCODE_TYPE order, so a type's index is its name's index.</summary>
        public static readonly string[] TypeNames =
        {
            "None", "SetBit", "SetTwoBits", "DAC", "Program", "Program-wait",
            "Program-wait-sync", "Program-PC", "Callback", "WaitBit"
        };

        public static string TypeName(int type)
        {
            return type >= 0 && type < TypeNames.Length ? TypeNames[type] : TypeNames[0];
        }

        /// <summary>An unknown name is None.</summary>
        public static int TypeFromName(string name)
        {
            int i = System.Array.IndexOf(TypeNames, (name ?? "").Trim());
            return i < 0 ? 0 : i;
        }
    }
}
