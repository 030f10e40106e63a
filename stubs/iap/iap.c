/*
 * Stand-in for the maker's native KEF/PRF library, bundled as iap/x64.dll and loaded by
 * KefPrfService. It works on the stand-in formats of ../shared/NOTES.md:
 *   KEF: "KEF1", 4 key-id bytes, at least 16 key bytes, then the CRC-16 of all bytes before it.
 *   PRF: a 128-byte wrapper ("PRF1", image length at 4, CRC-16 of the image at 8, zeros), then
 *        the DLF's bytes with "prf" at 0..2, the key marker at 252..253 and a fresh header CRC.
 * Every call returns 0 on success, else non-zero with a message for iap_getLastError.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t crc; uint8_t id[4]; } kef_info_t;

static char last_error[256];

static int fail(int code, const char *message)
{
    snprintf(last_error, sizeof last_error, "%s", message);
    return code;
}

const char *iap_getLastError(void) { return last_error; }

/* CRC-16/MODBUS: seed 0xFFFF, reflected polynomial 0xA001, no final xor. */
static uint16_t crc16(const uint8_t *data, size_t length)
{
    unsigned crc = 0xffff;
    for (size_t i = 0; i < length; i++) {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++) crc = (crc & 1) ? (crc >> 1) ^ 0xa001 : crc >> 1;
    }
    return (uint16_t)crc;
}

static uint8_t *read_file(const char *path, size_t *length)
{
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (!file) return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    uint8_t *data = size >= 0 ? malloc(size ? size : 1) : NULL;
    if (data && fread(data, 1, size, file) != (size_t)size) { free(data); data = NULL; }
    fclose(file);
    *length = (size_t)size;
    return data;
}

static int write_file(const char *path, const uint8_t *head, size_t head_length, const uint8_t *body, size_t body_length)
{
    FILE *file = fopen(path, "wb");
    if (!file) return fail(20, "无法写入输出文件");
    int ok = fwrite(head, 1, head_length, file) == head_length && fwrite(body, 1, body_length, file) == body_length;
    if (fclose(file) != 0 || !ok) { remove(path); return fail(21, "输出文件写入失败"); }
    return 0;
}

static uint16_t get16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }
static uint32_t get32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static int load_kef(const char *path, kef_info_t *info)
{
    size_t length;
    uint8_t *data = read_file(path, &length);
    if (!data) return fail(1, "无法读取 KEF 文件");
    int code = 0;
    if (length < 26 || length > 1048576 || memcmp(data, "KEF1", 4) != 0) code = fail(2, "KEF 文件格式无效");
    else if (crc16(data, length - 2) != get16(data + length - 2)) code = fail(3, "KEF 文件校验失败");
    else { info->crc = get16(data + length - 2); memcpy(info->id, data + 4, 4); }
    free(data);
    return code;
}

int kef_info(const char *path, kef_info_t *info) { return load_kef(path, info); }

int kef_verify(const char *path)
{
    kef_info_t info;
    return load_kef(path, &info);
}

/* chipId and maxPts of 0 keep the DLF's own values, the only form the callers use. */
int prf_export(const char *dlf, const char *kef, const char *output, uint32_t chipId, uint32_t maxPts)
{
    (void)chipId; (void)maxPts;
    uint16_t marker = 0x75f8;
    if (kef) {
        kef_info_t info;
        int code = load_kef(kef, &info);
        if (code) return code;
        marker = (uint16_t)info.crc;
    }
    size_t length;
    uint8_t *image = read_file(dlf, &length);
    if (!image) return fail(10, "无法读取 DLF 文件");
    if (length < 256 || memcmp(image, "dlf", 3) != 0 || crc16(image, 254) != get16(image + 254)) {
        free(image);
        return fail(11, "DLF 文件头无效");
    }
    memcpy(image, "prf", 3);
    image[252] = (uint8_t)marker; image[253] = (uint8_t)(marker >> 8);
    uint16_t header = crc16(image, 254);
    image[254] = (uint8_t)header; image[255] = (uint8_t)(header >> 8);
    uint8_t wrapper[128] = { 'P', 'R', 'F', '1' };
    uint16_t body = crc16(image, length);
    for (int i = 0; i < 4; i++) wrapper[4 + i] = (uint8_t)(length >> (8 * i));
    wrapper[8] = (uint8_t)body; wrapper[9] = (uint8_t)(body >> 8);
    int code = write_file(output, wrapper, sizeof wrapper, image, length);
    free(image);
    return code;
}

int prf_toDeviceImage(const char *prf, const char *output)
{
    size_t length;
    uint8_t *data = read_file(prf, &length);
    if (!data) return fail(30, "无法读取 PRF 文件");
    int code;
    if (length < 128 + 256 || memcmp(data, "PRF1", 4) != 0 || get32(data + 4) != length - 128) code = fail(31, "PRF 文件格式无效");
    else if (crc16(data + 128, length - 128) != get16(data + 8)) code = fail(32, "PRF 文件校验失败");
    else code = write_file(output, data + 128, length - 128, NULL, 0);
    free(data);
    return code;
}
