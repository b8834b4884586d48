/* Stand-in of the Windows library winmm (not the real one): the media control calls that the mod
   imports. Every command is accepted and nothing plays; strings are UTF-16, as the mod marshals
   them. */
#include <stdint.h>

int mciSendString(const uint16_t *command, uint16_t *ret, int retLength, void *callback)
{
    (void)command; (void)callback;
    if (ret && retLength > 0) ret[0] = 0;
    return 0;
}

int mciSendStringW(const uint16_t *command, uint16_t *ret, int retLength, void *callback)
{
    return mciSendString(command, ret, retLength, callback);
}

int mciGetErrorString(int error, uint16_t *buffer, int length)
{
    (void)error;
    if (buffer && length > 0) buffer[0] = 0;
    return 1;
}

int mciGetErrorStringW(int error, uint16_t *buffer, int length)
{
    return mciGetErrorString(error, buffer, length);
}
