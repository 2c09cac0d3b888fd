#include "KMotionDef.h"
// Tool-change / M0 wait of the simulated machine (KMotion_dotNet stand-in), run by M6 and M0 as a
// Program-wait action on the tool-change thread: the program holds until the operator's TOOL CHANGE
// acknowledge sets bit 157 (BitToolChangeAck), and clears it again for the next wait.
main()
{
    ClearBit(157);
    while (!ReadBit(157)) WaitNextTimeSlice();
    ClearBit(157);
}
