/*
 * ScannerInfo.dll のスタンドイン。カメラメーカーのネイティブ DLL はここでは手に入らないため、
 * レジストリの代わりに環境変数 SCANNERINFO_INI が指す INI ファイルを読む。
 * Stand-in for the camera maker's native ScannerInfo.dll, which can't be had here. Instead of the
 * registry it reads the INI file named by SCANNERINFO_INI: one [section] a camera, with Driver=,
 * VID=, PID=, Address= (IP address or node name), Type= (0 WinUSB, 1 network), Online= (1 while the
 * camera is connected) and TimeZone=. No camera is contacted: a time zone that is set is kept in
 * this process. Strings come and go as UTF-16 (CharSet.Unicode), bool is a 4-byte int.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <stdint.h>

#define TEXT_SIZE 256   /* StringBuilder の容量 / capacity of the caller's StringBuilders */
#define MAX_CAMERAS 32

typedef uint16_t wchar16;

typedef struct
{
    char name[TEXT_SIZE];
    char driver[TEXT_SIZE];
    char address[TEXT_SIZE];
    int vid, pid, type, online, timeZone;
} Camera;

/* 設定されたタイムゾーン / time zones set through SetNetDeviceTimeZone */
static struct { char address[TEXT_SIZE]; int timeZone; } keptZones[MAX_CAMERAS];
static int keptZoneCount;

/* UTF-16 -> UTF-8 */
static void ToUtf8(const wchar16 *src, char *dst, size_t size)
{
    size_t n = 0;
    for (; src && *src && n + 4 < size; src++)
    {
        unsigned c = *src;
        if (c < 0x80)
        {
            dst[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            dst[n++] = (char)(0xC0 | c >> 6);
            dst[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            dst[n++] = (char)(0xE0 | c >> 12);
            dst[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            dst[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    dst[n] = 0;
}

/* UTF-8 -> UTF-16 */
static void ToUtf16(const char *src, wchar16 *dst, size_t size)
{
    const unsigned char *s = (const unsigned char *)src;
    size_t n = 0;
    while (*s && n + 1 < size)
    {
        unsigned c = *s++;
        if (c >= 0xE0 && s[0] && s[1])
        {
            c = (c & 0x0F) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F);
            s += 2;
        }
        else if (c >= 0xC0 && s[0])
        {
            c = (c & 0x1F) << 6 | (s[0] & 0x3F);
            s++;
        }
        dst[n++] = (wchar16)c;
    }
    dst[n] = 0;
}

static char *Trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* INI ファイルの全セクションを読む / Reads every section of the INI file. */
static int LoadCameras(Camera *cameras)
{
    const char *path = getenv("SCANNERINFO_INI");
    FILE *file = path ? fopen(path, "r") : NULL;
    Camera *camera = NULL;
    char line[1024];
    int count = 0;
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file))
    {
        char *s = Trim(line), *eq = strchr(s, '=');
        if (*s == '[')
        {
            camera = count < MAX_CAMERAS ? &cameras[count++] : NULL;
            if (camera)
            {
                memset(camera, 0, sizeof *camera);
                s[strcspn(s, "]")] = 0;
                snprintf(camera->name, TEXT_SIZE, "%s", s + 1);
            }
        }
        else if (camera && eq)
        {
            char *key = s, *value = Trim(eq + 1);
            *eq = 0;
            key = Trim(key);
            if (!strcasecmp(key, "Driver"))
                snprintf(camera->driver, TEXT_SIZE, "%s", value);
            else if (!strcasecmp(key, "Address"))
                snprintf(camera->address, TEXT_SIZE, "%s", value);
            else if (!strcasecmp(key, "VID"))
                camera->vid = (int)strtol(value, NULL, 0);
            else if (!strcasecmp(key, "PID"))
                camera->pid = (int)strtol(value, NULL, 0);
            else if (!strcasecmp(key, "Type"))
                camera->type = atoi(value);
            else if (!strcasecmp(key, "Online"))
                camera->online = atoi(value);
            else if (!strcasecmp(key, "TimeZone"))
                camera->timeZone = atoi(value);
        }
    }
    fclose(file);
    return count;
}

/* セクション名で、または接続中のネットワークカメラをアドレスで探す
   Finds a camera by section name, or (network) an online network camera by its address. */
static int FindCamera(const wchar16 *key, int network, Camera *found)
{
    Camera cameras[MAX_CAMERAS];
    char text[TEXT_SIZE];
    int count = LoadCameras(cameras), i;
    ToUtf8(key, text, sizeof text);
    for (i = 0; i < count; i++)
    {
        if (network ? cameras[i].type == 1 && cameras[i].online == 1 && !strcasecmp(cameras[i].address, text)
                    : !strcasecmp(cameras[i].name, text))
        {
            *found = cameras[i];
            return 1;
        }
    }
    return 0;
}

int GetScannerInfo(const wchar16 *sectionName, wchar16 *driverName, int *VID, int *PID, wchar16 *ipOrNodeName, int *connectionType)
{
    Camera camera;
    if (!FindCamera(sectionName, 0, &camera))
        return 0;
    ToUtf16(camera.driver, driverName, TEXT_SIZE);
    ToUtf16(camera.address, ipOrNodeName, TEXT_SIZE);
    *VID = camera.vid;
    *PID = camera.pid;
    *connectionType = camera.type;
    return 1;
}

int GetUSBInfo(const wchar16 *sectionName, int *VID, int *PID)
{
    Camera camera;
    if (!FindCamera(sectionName, 0, &camera))
        return 0;
    *VID = camera.vid;
    *PID = camera.pid;
    return 1;
}

int IsWinUSBDeviceOnline(int vid, int pid)
{
    Camera cameras[MAX_CAMERAS];
    int count = LoadCameras(cameras), i;
    for (i = 0; i < count; i++)
    {
        if (cameras[i].type == 0 && cameras[i].online == 1 && cameras[i].vid == vid && cameras[i].pid == pid)
            return 1;
    }
    return 0;
}

int IsNetDeviceOnline(const wchar16 *destination)
{
    Camera camera;
    return FindCamera(destination, 1, &camera);
}

int SetNetDeviceTimeZone(const wchar16 *destination, int nTimeZone)
{
    Camera camera;
    int i;
    if (!FindCamera(destination, 1, &camera))
        return 0;
    for (i = 0; i < keptZoneCount && strcasecmp(keptZones[i].address, camera.address); i++)
        ;
    if (i == MAX_CAMERAS)
        return 0;
    if (i == keptZoneCount)
        snprintf(keptZones[keptZoneCount++].address, TEXT_SIZE, "%s", camera.address);
    keptZones[i].timeZone = nTimeZone;
    return 1;
}

int GetNetDeviceTimeZone(const wchar16 *destination)
{
    Camera camera;
    int i;
    if (!FindCamera(destination, 1, &camera))
        return -1;
    for (i = 0; i < keptZoneCount; i++)
    {
        if (!strcasecmp(keptZones[i].address, camera.address))
            return keptZones[i].timeZone;
    }
    return camera.timeZone;
}

int SetDateTime(const wchar16 *destination)
{
    Camera camera;
    return FindCamera(destination, 1, &camera);
}

int GetDateTime(const wchar16 *destination)
{
    Camera camera;
    return FindCamera(destination, 1, &camera);
}
