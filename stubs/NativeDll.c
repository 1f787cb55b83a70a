/* Stand-in for the chip maker's NativeDll.dll, built as libNativeDll.so for Mono: genie_triple_write
 * packs a triple key into the 32-byte record that BinSender copies into the key image: the pid
 * (little-endian), the 6 MAC bytes and the 16 key bytes, the rest zero. */
#include <stdint.h>
#include <string.h>

static unsigned char record[32];

unsigned char *genie_triple_write(const uint32_t *pid, const unsigned char *mac, const unsigned char *key)
{
    int i;
    memset(record, 0, sizeof record);
    for (i = 0; i < 4; i++)
        record[i] = (unsigned char)(pid[0] >> (8 * i));
    memcpy(record + 4, mac, 6);
    memcpy(record + 10, key, 16);
    return record;
}
