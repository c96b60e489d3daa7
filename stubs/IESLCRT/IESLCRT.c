/*
 * Stand-in for the native licence runtime IESLCRT.dll, built as libIESLCRT.so so that Mono's
 * DllImport("IESLCRT.dll") finds it. It stands for a device that holds no licence and whose
 * licence server refuses every request: it never issues a licence, a handle or a valid
 * response. The logger is real: it writes and rolls the log file that LC_ApplyLoggerSetting names.
 * Paths are Windows paths, so '\' is taken as a separator.
 */
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* The values of LCResult in dalnenix.lc.utils. */
enum
{
    LCERR_SUCCESSFUL = 0,
    LCERR_GENERAL_FAILURE = -1,
    LCERR_NO_LICENSE_FILE = -2,
    LCERR_INVALID_KEY = -6,
    LCERR_CANNOT_DEACTIVATE = -7,
    LCERR_CANNOT_CREATE_FILE = -9,
    LCERR_CANNOT_READ_FILE = -10,
    LCERR_INVALID_HANDLE = -13,
    LCERR_RESTORE_FAIL = -16
};

#define REQUEST_HEADER "LC-ACTIVATION-REQUEST"
#define PATH_SIZE 4096

static char last_error[128];

static char log_path[PATH_SIZE];
static uint32_t log_level;
static int32_t log_filesize;
static int32_t log_backups;
static pthread_mutex_t log_lock = PTHREAD_MUTEX_INITIALIZER;

static const char *level_names[] = { "FATAL", "ERROR", "WARNING", "AUDIT", "INFO", "DETAIL", "TRACE", "ALL" };

static int32_t fail(int32_t code, const char *text, const char *detail)
{
    snprintf(last_error, sizeof last_error, "%s%s", text, detail ? detail : "");
    return code;
}

static void native_path(const char *path, char *out)
{
    snprintf(out, PATH_SIZE, "%s", path ? path : "");
    for (char *p = out; *p; p++)
    {
        if (*p == '\\')
            *p = '/';
    }
}

/* Opens a file named by a Windows path; NULL when it can't be opened. */
static FILE *open_path(const char *path, const char *mode)
{
    char name[PATH_SIZE];
    native_path(path, name);
    return fopen(name, mode);
}

static bool readable(const char *path)
{
    FILE *f = open_path(path, "r");
    if (!f)
        return false;
    fclose(f);
    return true;
}

int32_t LC_StartUp(int32_t *numPermanent, int32_t *numTrials, int32_t *numExpired, int32_t *numDaysLeft)
{
    *numPermanent = *numTrials = *numExpired = *numDaysLeft = 0;
    return fail(LCERR_NO_LICENSE_FILE, "no licence file on this device", NULL);
}

int32_t LC_VerifyLicenseFile(void)
{
    return fail(LCERR_NO_LICENSE_FILE, "no licence file on this device", NULL);
}

int32_t LC_ViewLicenseFile(int32_t *featureCount, void **ptrArray)
{
    *featureCount = 0;
    ptrArray[0] = NULL;
    return fail(LCERR_NO_LICENSE_FILE, "no licence file on this device", NULL);
}

/* A view hands out no feature block here, so there is nothing to free. */
void LC_FreeLicenseFileData(void)
{
}

int32_t LC_Activate(const char *activationKey)
{
    return fail(LCERR_INVALID_KEY, "the licence server refused the key ", activationKey);
}

int32_t LC_Deactivate(void)
{
    return fail(LCERR_CANNOT_DEACTIVATE, "no licence to deactivate", NULL);
}

int32_t LC_DeactivateWithKey(const char *activationKey)
{
    return fail(LCERR_CANNOT_DEACTIVATE, "no licence to deactivate for the key ", activationKey);
}

int32_t LC_ExportLicenseFile(const char *licFilePath)
{
    return fail(LCERR_NO_LICENSE_FILE, "no licence file to back up", NULL);
}

int32_t LC_ImportLicenseFile(const char *licFilePath)
{
    if (!readable(licFilePath))
        return fail(LCERR_CANNOT_READ_FILE, "cannot read ", licFilePath);
    return fail(LCERR_RESTORE_FAIL, "the licence file can't be verified: ", licFilePath);
}

bool LC_ActivationKeyExists(void)
{
    return false;
}

int32_t LC_ExportRequest(const char *activationKey, const char *reqFilePath)
{
    char device[256] = "";
    gethostname(device, sizeof device - 1);
    FILE *f = open_path(reqFilePath, "w");
    if (!f)
        return fail(LCERR_CANNOT_CREATE_FILE, "cannot create ", reqFilePath);
    fprintf(f, "%s\nkey=%s\ndevice=%s\n", REQUEST_HEADER, activationKey ? activationKey : "", device);
    if (fclose(f) != 0)
        return fail(LCERR_CANNOT_CREATE_FILE, "cannot write ", reqFilePath);
    return LCERR_SUCCESSFUL;
}

int32_t LC_ImportResponse(const char *rspFilePath)
{
    if (!readable(rspFilePath))
        return fail(LCERR_CANNOT_READ_FILE, "cannot read ", rspFilePath);
    return fail(LCERR_INVALID_KEY, "the response holds no licence for this device", NULL);
}

int32_t LC_Proxy_ProcessRequest(const char *reqFilePath)
{
    char line[256], key[256] = "";
    FILE *f = open_path(reqFilePath, "r");
    if (!f)
        return fail(LCERR_CANNOT_READ_FILE, "cannot read ", reqFilePath);
    bool isRequest = fgets(line, sizeof line, f) && strncmp(line, REQUEST_HEADER "\n", sizeof REQUEST_HEADER) == 0;
    bool hasKey = false;
    while (isRequest && !hasKey && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (strncmp(line, "key=", 4) == 0)
        {
            snprintf(key, sizeof key, "%s", line + 4);
            hasKey = true;
        }
    }
    fclose(f);
    if (!hasKey)
        return fail(LCERR_GENERAL_FAILURE, "not an activation request: ", reqFilePath);
    return fail(LCERR_INVALID_KEY, "the licence server refused the key ", key);
}

int32_t LC_Proxy_ExportResponse(int32_t handle, const char *rspFilePath)
{
    return fail(LCERR_INVALID_HANDLE, "no request was processed for this handle", NULL);
}

/* Fills the caller's 128-byte buffer with the text of the last failure. */
void LC_GetError(char *buffer)
{
    snprintf(buffer, sizeof last_error, "%s", last_error);
}

int32_t LC_ApplyLoggerSetting(const char *logPath, uint32_t logLevel, int32_t filesize, int32_t backups)
{
    pthread_mutex_lock(&log_lock);
    native_path(logPath, log_path);
    log_level = logLevel;
    log_filesize = filesize;
    log_backups = backups;
    pthread_mutex_unlock(&log_lock);
    return 0;
}

/* Past filesize, path.N-1 … path.1 move up one place and the file itself becomes path.1. */
static void roll_log(void)
{
    struct stat st;
    char from[PATH_SIZE + 16], to[PATH_SIZE + 16];
    if (log_filesize <= 0 || stat(log_path, &st) != 0 || st.st_size < log_filesize)
        return;
    for (int i = log_backups - 1; i >= 1; i--)
    {
        snprintf(from, sizeof from, "%s.%d", log_path, i);
        snprintf(to, sizeof to, "%s.%d", log_path, i + 1);
        rename(from, to);
    }
    if (log_backups > 0)
    {
        snprintf(to, sizeof to, "%s.1", log_path);
        rename(log_path, to);
    }
    else
    {
        remove(log_path);
    }
}

int32_t LC_Log(int32_t level, const char *module, const char *msg)
{
    int32_t rc = 0;
    pthread_mutex_lock(&log_lock);
    if (log_path[0] == '\0')
    {
        rc = 1;
    }
    else if (level >= 0 && (uint32_t)level <= log_level)
    {
        char stamp[32];
        time_t now = time(NULL);
        struct tm tm;
        localtime_r(&now, &tm);
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &tm);
        roll_log();
        FILE *f = fopen(log_path, "a");
        if (!f)
        {
            rc = 1;
        }
        else
        {
            if (fprintf(f, "%s %s %s %s\n", stamp, level < 8 ? level_names[level] : "ALL", module ? module : "", msg ? msg : "") < 0)
                rc = 1;
            if (fclose(f) != 0)
                rc = 1;
        }
    }
    pthread_mutex_unlock(&log_lock);
    return rc;
}
