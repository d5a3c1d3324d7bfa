/* Stand-in for Windows XInput (xinput1_4.dll): XInputGetState reports pad 0 as the host last set it with
   StandInSetPad (packet number 0); the other slots are not connected. Layout of XINPUT_STATE as ExtraGamepad's State/Pad. */
#include <stdint.h>

typedef struct { uint16_t buttons; uint8_t leftTrigger, rightTrigger; int16_t lx, ly, rx, ry; } Pad;
typedef struct { uint32_t packet; Pad pad; } State;

/* The host sets and the plug-in reads the pad on the same thread, between and in frames. */
static Pad current;

void StandInSetPad(unsigned short buttons, unsigned char leftTrigger, unsigned char rightTrigger) {
    current = (Pad){ buttons, leftTrigger, rightTrigger };
}

uint32_t XInputGetState(uint32_t index, State *state) {
    if (index != 0) return 1167; /* ERROR_DEVICE_NOT_CONNECTED */
    *state = (State){ 0, current };
    return 0;
}
