/* Stand-in for the Windows Configuration Manager calls of setupapi.dll, built as libsetupapi.so
 * into the program's folder. It answers from the same device file as the WMI stand-in (path in
 * WMI_DEVICE_FILE): a device node is a Win32_PnPEntity line, its number is the line's number, and
 * its parent is the Win32_PnPEntity whose DeviceID the line's Parent= property names. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 13
#define CR_BUFFER_SMALL 26

/* Copies property `name` of PnP entity line `number` (or of the entity whose DeviceID is `id`
 * when number is 0) into value; returns the line's number, or 0 when there is none. */
static int find_entity(int number, const char *id, const char *name, char *value, size_t size)
{
    const char *path = getenv("WMI_DEVICE_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[4096];
    int current = 0, found = 0;
    if (!file)
        return 0;
    while (!found && fgets(line, sizeof line, file)) {
        char *fields[64], *save = NULL, *field;
        int count = 0, i;
        current++;
        line[strcspn(line, "\r\n")] = 0;
        for (field = strtok_r(line, "\t", &save); field && count < 64; field = strtok_r(NULL, "\t", &save))
            fields[count++] = field;
        if (count == 0 || strcmp(fields[0], "Win32_PnPEntity") != 0 || (number && number != current))
            continue;
        for (i = 1; id && i < count; i++)
            if (strncasecmp(fields[i], "DeviceID=", 9) == 0 && strcasecmp(fields[i] + 9, id) == 0)
                break;
        if (id && i == count)
            continue;
        found = current;
        value[0] = 0;
        for (i = 1; i < count; i++) {
            size_t length = strlen(name);
            if (strncasecmp(fields[i], name, length) == 0 && fields[i][length] == '=') {
                snprintf(value, size, "%s", fields[i] + length + 1);
                break;
            }
        }
    }
    fclose(file);
    return found;
}

int CM_Locate_DevNodeA(int *pdnDevInst, const char *pDeviceID, int ulFlags)
{
    char value[4096];
    int number = pDeviceID ? find_entity(0, pDeviceID, "DeviceID", value, sizeof value) : 0;
    if (!number)
        return CR_NO_SUCH_DEVNODE;
    *pdnDevInst = number;
    return CR_SUCCESS;
}

int CM_Get_Parent(int *pdnParentDevInst, int dnDevInst, int ulFlags)
{
    char parent[4096], id[4096];
    int number;
    if (!find_entity(dnDevInst, NULL, "Parent", parent, sizeof parent) || !parent[0])
        return CR_NO_SUCH_DEVNODE;
    number = find_entity(0, parent, "DeviceID", id, sizeof id);
    if (!number)
        return CR_NO_SUCH_DEVNODE;
    *pdnParentDevInst = number;
    return CR_SUCCESS;
}

/* The length excludes the terminating null. */
int CM_Get_Device_ID_Size(unsigned long *pulLen, int dnDevInst, int ulFlags)
{
    char id[4096];
    if (!find_entity(dnDevInst, NULL, "DeviceID", id, sizeof id))
        return CR_NO_SUCH_DEVNODE;
    *pulLen = strlen(id);
    return CR_SUCCESS;
}

/* Writes the id as UTF-16 (device ids are ASCII), null-terminated when there is room. */
int CM_Get_Device_IDW(int dnDevInst, uint16_t *Buffer, unsigned long BufferLen, int ulFlags)
{
    char id[4096];
    size_t length, i;
    if (!find_entity(dnDevInst, NULL, "DeviceID", id, sizeof id))
        return CR_NO_SUCH_DEVNODE;
    length = strlen(id);
    if (BufferLen < length)
        return CR_BUFFER_SMALL;
    for (i = 0; i < length; i++)
        Buffer[i] = (unsigned char)id[i];
    if (length < BufferLen)
        Buffer[length] = 0;
    return CR_SUCCESS;
}
