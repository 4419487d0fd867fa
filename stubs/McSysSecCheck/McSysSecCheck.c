/*
 * Stand-in for McAfee's McSysSecCheck.dll, the status API of McAfee's security suite.
 * It hands back the status documents that runs and tests write to the folder named by the
 * environment variable MCAFEE_STATUS_DIR:
 *   SummaryProtectionStatus.xml  -> GetSummaryProtectionStatus
 *   McAfeeProtectionStatus.xml   -> GetMcAfeeProtectionStatus
 * Without the file it returns a non-zero code, as where McAfee isn't installed.
 * A BSTR under Mono on Linux is UTF-16 text after a 4-byte byte length, from malloc;
 * the pointer handed back points at the text.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define E_FAIL ((int)0x80004005)
#define E_FILE_NOT_FOUND ((int)0x80070002)

static int read_status(const char *fileName, uint16_t **status)
{
    const char *dir = getenv("MCAFEE_STATUS_DIR");
    char path[4096];
    FILE *file;
    long size, i;
    unsigned char *text;
    uint32_t *bstr;
    uint16_t *chars;
    uint32_t length = 0;

    if (dir == NULL)
        return E_FILE_NOT_FOUND;
    snprintf(path, sizeof path, "%s/%s", dir, fileName);
    file = fopen(path, "rb");
    if (file == NULL)
        return E_FILE_NOT_FOUND;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    text = malloc(size + 1);
    bstr = malloc(4 + (size + 1) * 2);
    if (text == NULL || bstr == NULL || fread(text, 1, size, file) != (size_t)size) {
        fclose(file);
        free(text);
        free(bstr);
        return E_FAIL;
    }
    fclose(file);

    /* UTF-8 to UTF-16, past a byte order mark */
    chars = (uint16_t *)(bstr + 1);
    i = (size >= 3 && text[0] == 0xEF && text[1] == 0xBB && text[2] == 0xBF) ? 3 : 0;
    while (i < size) {
        unsigned char c = text[i];
        if (c < 0x80) {
            chars[length++] = c;
            i += 1;
        } else if ((c & 0xE0) == 0xC0 && i + 1 < size) {
            chars[length++] = (uint16_t)(((c & 0x1F) << 6) | (text[i + 1] & 0x3F));
            i += 2;
        } else if ((c & 0xF0) == 0xE0 && i + 2 < size) {
            chars[length++] = (uint16_t)(((c & 0x0F) << 12) | ((text[i + 1] & 0x3F) << 6) | (text[i + 2] & 0x3F));
            i += 3;
        } else {
            chars[length++] = '?';
            i += 1;
        }
    }
    chars[length] = 0;
    bstr[0] = length * 2;
    free(text);
    *status = chars;
    return 0;
}

int GetSummaryProtectionStatus(uint16_t **pbstrSummaryProtectionStatus)
{
    return read_status("SummaryProtectionStatus.xml", pbstrSummaryProtectionStatus);
}

int GetMcAfeeProtectionStatus(uint16_t **pbstrMcAfeeProtectionStatus)
{
    return read_status("McAfeeProtectionStatus.xml", pbstrMcAfeeProtectionStatus);
}
