/* Stand-in for Windows XInput (xinput1_4.dll): XInputGetState reports pad 0 as the host last set it with
   StandInSetPad; the other slots are not connected. Layout of XINPUT_STATE as ExtraGamepad's State/Pad. */
#include <stdint.h>
#include <string.h>

typedef struct { uint16_t buttons; uint8_t leftTrigger, rightTrigger; int16_t lx, ly, rx, ry; } Pad;
typedef struct { uint32_t packet; Pad pad; } State;

/* packet << 32 | buttons << 16 | leftTrigger << 8 | rightTrigger, swapped as one value so readers see a whole update */
static uint64_t current;

void StandInSetPad(unsigned short buttons, unsigned char leftTrigger, unsigned char rightTrigger) {
    uint64_t input = (uint64_t)buttons << 16 | (uint64_t)leftTrigger << 8 | rightTrigger;
    uint64_t old = __atomic_load_n(&current, __ATOMIC_ACQUIRE), next;
    do {
        if ((old & 0xffffffffu) == input) return;
        next = ((old >> 32) + 1) << 32 | input;
    } while (!__atomic_compare_exchange_n(&current, &old, next, 0, __ATOMIC_ACQ_REL, __ATOMIC_ACQUIRE));
}

uint32_t XInputGetState(uint32_t index, State *state) {
    if (index != 0) return 1167; /* ERROR_DEVICE_NOT_CONNECTED */
    uint64_t value = __atomic_load_n(&current, __ATOMIC_ACQUIRE);
    memset(state, 0, sizeof *state);
    state->packet = (uint32_t)(value >> 32);
    state->pad.buttons = (uint16_t)(value >> 16);
    state->pad.leftTrigger = (uint8_t)(value >> 8);
    state->pad.rightTrigger = (uint8_t)value;
    return 0;
}
