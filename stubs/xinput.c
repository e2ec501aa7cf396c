/* Stand-in for the native XInput library (xinput1_4.dll): four pad slots held in memory.
   The plugin reads them through XInputGetState; the host plugs, unplugs and sets them through
   the XInputStub* exports (wrapped by XInputPads in XInput.cs), so both share this one state. */
#include <string.h>

#define ERROR_DEVICE_NOT_CONNECTED 1167u

/* Same field order and sizes as XInput's XINPUT_STATE, which Controls.cs mirrors. */
typedef struct
{
    unsigned int packet;
    unsigned short buttons;
    unsigned char lt, rt;
    short lx, ly, rx, ry;
} XINPUT_STATE;

static XINPUT_STATE pads[4];
static int plugged[4];

unsigned int XInputGetState(unsigned int index, XINPUT_STATE* state)
{
    if (index > 3 || !plugged[index])
    {
        /* Real XInput leaves the struct alone here; zeroing it keeps stale data out. */
        if (state) memset(state, 0, sizeof *state);
        return ERROR_DEVICE_NOT_CONNECTED;
    }
    if (state) *state = pads[index];
    return 0;
}

void XInputStubPlug(int slot)
{
    if (slot >= 0 && slot < 4) plugged[slot] = 1;
}

void XInputStubUnplug(int slot)
{
    if (slot < 0 || slot > 3) return;
    /* A pad plugged in again starts at rest, as a fresh device would. */
    plugged[slot] = 0;
    memset(&pads[slot], 0, sizeof pads[slot]);
}

void XInputStubSet(int slot, unsigned short buttons, unsigned char lt, unsigned char rt, short lx, short ly)
{
    if (slot < 0 || slot > 3) return;
    XINPUT_STATE* pad = &pads[slot];
    /* The packet number changes whenever the state does, as XInput's does. */
    pad->packet++;
    pad->buttons = buttons;
    pad->lt = lt;
    pad->rt = rt;
    pad->lx = lx;
    pad->ly = ly;
}
