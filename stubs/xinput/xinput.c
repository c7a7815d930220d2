/* Stand-in for Windows XInput (xinput1_4.dll), which Linux does not have. Its XInputGetState reports
 * the pads listed in the text file named by TALMEVIO_XINPUT_STATE, one line a pad:
 *   slot buttons lx ly rx ry lt rt
 * Other slots, or no file, are not connected. Built by EngineLab/EngineLab.csproj beside EngineLab. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned short buttons; unsigned char lt, rt; short lx, ly, rx, ry; } gamepad;
typedef struct { unsigned int packet; gamepad pad; } state;

unsigned int XInputGetState(unsigned int slot, state *out)
{
    const char *path = getenv("TALMEVIO_XINPUT_STATE");
    FILE *file = path ? fopen(path, "r") : NULL;
    unsigned int found = 1167; /* ERROR_DEVICE_NOT_CONNECTED */
    unsigned int s, buttons, lt, rt;
    int lx, ly, rx, ry;
    memset(out, 0, sizeof *out);
    while (file && fscanf(file, "%u %u %d %d %d %d %u %u", &s, &buttons, &lx, &ly, &rx, &ry, &lt, &rt) == 8)
        if (s == slot) {
            out->packet = buttons ^ (unsigned int)lx << 16;
            out->pad = (gamepad){ (unsigned short)buttons, (unsigned char)lt, (unsigned char)rt, (short)lx, (short)ly, (short)rx, (short)ry };
            found = 0;
        }
    if (file) fclose(file);
    return found;
}
