#include "KMotionDef.h"
// INIT program of the simulated board (KMotion_dotNet stand-in): X, Y, Z on channels 0-2.
// The stand-in cannot compile C; it applies the enable calls below when the program runs.
main()
{
    DefineCoordSystem(0, 1, 2, -1);
    EnableAxis(0);
    EnableAxis(1);
    EnableAxis(2);
}
