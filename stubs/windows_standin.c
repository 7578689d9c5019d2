/*
 * The stand-in for Windows: a plain native library answering the Windows API calls that
 * AlacrityShared imports, so that the program runs under Mono on Linux. Mono's dllmap
 * (AlacrityShared.dll.config) points advapi32, kernel32, user32 and psapi here.
 *
 * Services come from the text table named by WINDOWS_STANDIN_SERVICES, one service a line:
 *   name|display name|state|start type|dependencies (space separated)|description
 * Changes are written back at once. Errors are the failure value plus errno set to the
 * Windows error code, which Mono's Marshal.GetLastWin32Error() reads.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_SERVICES 256
#define MAX_LINE 1024

typedef uint16_t WCHAR;

typedef struct
{
	uint32_t dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode;
	uint32_t dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
} SERVICE_STATUS;

typedef struct
{
	uint32_t dwServiceType, dwStartType, dwErrorControl;
	WCHAR *lpBinaryPathName, *lpLoadOrderGroup;
	uint32_t dwTagId;
	WCHAR *lpDependencies, *lpServiceStartName, *lpDisplayName;
} QUERY_SERVICE_CONFIGW;

typedef struct
{
	WCHAR *lpServiceName, *lpDisplayName;
	SERVICE_STATUS ServiceStatus;
} ENUM_SERVICE_STATUSW;

typedef struct
{
	uint32_t dwLength, dwMemoryLoad;
	uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
	uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct
{
	char *name, *display, *state, *start, *deps, *description;
} service;

/* A service handle: the magic tells it from the manager handle, which CloseServiceHandle is also given. */
typedef struct
{
	uint32_t magic;
	char name[256];
} service_handle;

#define HANDLE_MAGIC 0x53455256

static char table_text[MAX_SERVICES][MAX_LINE];
static service table[MAX_SERVICES];
static int table_count;

static const char *states[] = { "", "Stopped", "StartPending", "StopPending", "Running",
	"ContinuePending", "PausePending", "Paused" };
static const char *start_types[] = { "Boot", "System", "Automatic", "Manual", "Disabled" };

static void fail(int code)
{
	errno = code;
}

static char *next_field(char **p)
{
	char *field = *p;
	char *bar = strchr(field, '|');
	if (bar != NULL)
	{
		*bar = 0;
		*p = bar + 1;
	}
	else
		*p = field + strlen(field);
	return field;
}

/* Reads the table anew, so that every call sees what the last process wrote. */
static void load_table(void)
{
	const char *path = getenv("WINDOWS_STANDIN_SERVICES");
	FILE *f = path != NULL ? fopen(path, "r") : NULL;
	table_count = 0;
	if (f == NULL)
		return;
	while (table_count < MAX_SERVICES && fgets(table_text[table_count], MAX_LINE, f) != NULL)
	{
		char *p = table_text[table_count];
		p[strcspn(p, "\r\n")] = 0;
		if (p[0] == 0 || p[0] == '#')
			continue;
		service *s = &table[table_count++];
		s->name = next_field(&p);
		s->display = next_field(&p);
		s->state = next_field(&p);
		s->start = next_field(&p);
		s->deps = next_field(&p);
		s->description = next_field(&p);
	}
	fclose(f);
}

static void save_table(void)
{
	FILE *f = fopen(getenv("WINDOWS_STANDIN_SERVICES"), "w");
	if (f == NULL)
		return;
	fputs("# name|display name|state|start type|dependencies|description\n", f);
	for (int i = 0; i < table_count; i++)
	{
		service *s = &table[i];
		fprintf(f, "%s|%s|%s|%s|%s|%s\n", s->name, s->display, s->state, s->start, s->deps, s->description);
	}
	fclose(f);
}

static service *find_service(const char *name)
{
	for (int i = 0; i < table_count; i++)
		if (strcasecmp(table[i].name, name) == 0)
			return &table[i];
	return NULL;
}

static uint32_t state_of(service *s)
{
	for (uint32_t i = 1; i < sizeof(states) / sizeof(states[0]); i++)
		if (strcasecmp(s->state, states[i]) == 0)
			return i;
	return 1;
}

static uint32_t start_type_of(service *s)
{
	for (uint32_t i = 0; i < sizeof(start_types) / sizeof(start_types[0]); i++)
		if (strcasecmp(s->start, start_types[i]) == 0)
			return i;
	return 3;
}

/* True when the space separated list names the service. */
static int names(const char *list, const char *name)
{
	char copy[MAX_LINE];
	strncpy(copy, list, MAX_LINE - 1);
	copy[MAX_LINE - 1] = 0;
	for (char *t = strtok(copy, " "); t != NULL; t = strtok(NULL, " "))
		if (strcasecmp(t, name) == 0)
			return 1;
	return 0;
}

static void to_utf8(const WCHAR *w, char *out, size_t size)
{
	size_t n = 0;
	for (; w != NULL && *w != 0 && n + 4 < size; w++)
	{
		uint32_t c = *w;
		if (c < 0x80)
			out[n++] = (char)c;
		else if (c < 0x800)
		{
			out[n++] = (char)(0xC0 | (c >> 6));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
		else
		{
			out[n++] = (char)(0xE0 | (c >> 12));
			out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[n] = 0;
}

/* Writes s as UTF-16 with its terminating zero at out (when out is not NULL); returns the
 * number of WCHARs it takes. */
static size_t to_utf16(const char *s, WCHAR *out)
{
	size_t n = 0;
	const unsigned char *p = (const unsigned char *)s;
	while (*p != 0)
	{
		uint32_t c = *p++;
		if (c >= 0xE0 && p[0] != 0 && p[1] != 0)
		{
			c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
			p += 2;
		}
		else if (c >= 0xC0 && p[0] != 0)
			c = ((c & 0x1F) << 6) | (*p++ & 0x3F);
		if (out != NULL)
			out[n] = (WCHAR)c;
		n++;
	}
	if (out != NULL)
		out[n] = 0;
	return n + 1;
}

/* Places a string in a buffer's string area and returns where it went. */
static WCHAR *put_string(const char *s, char **area)
{
	WCHAR *w = (WCHAR *)*area;
	*area += to_utf16(s, w) * sizeof(WCHAR);
	return w;
}

static service *service_of(void *h)
{
	service_handle *sh = h;
	load_table();
	return sh != NULL && sh->magic == HANDLE_MAGIC ? find_service(sh->name) : NULL;
}

static void fill_status(service *s, SERVICE_STATUS *status)
{
	memset(status, 0, sizeof(*status));
	status->dwServiceType = 0x20;
	status->dwCurrentState = state_of(s);
	status->dwControlsAccepted = 1;
}

void *OpenSCManagerW(const WCHAR *machine, const WCHAR *database, uint32_t access)
{
	static int manager;
	return &manager;
}

void *OpenServiceW(void *manager, const WCHAR *name, uint32_t access)
{
	service_handle *h;
	char utf8[256];
	to_utf8(name, utf8, sizeof(utf8));
	load_table();
	service *s = find_service(utf8);
	if (s == NULL)
	{
		fail(1060); /* ERROR_SERVICE_DOES_NOT_EXIST */
		return NULL;
	}
	h = calloc(1, sizeof(*h));
	h->magic = HANDLE_MAGIC;
	strncpy(h->name, s->name, sizeof(h->name) - 1);
	return h;
}

int CloseServiceHandle(void *h)
{
	service_handle *sh = h;
	if (sh != NULL && sh->magic == HANDLE_MAGIC)
	{
		sh->magic = 0;
		free(sh);
	}
	return 1;
}

/* Only the process token, which holds nothing, is closed with it. */
int CloseHandle(void *h)
{
	return 1;
}

int QueryServiceStatus(void *h, SERVICE_STATUS *status)
{
	service *s = service_of(h);
	if (s == NULL)
	{
		fail(6); /* ERROR_INVALID_HANDLE */
		return 0;
	}
	fill_status(s, status);
	return 1;
}

int QueryServiceConfigW(void *h, QUERY_SERVICE_CONFIGW *config, uint32_t size, uint32_t *needed)
{
	service *s = service_of(h);
	if (s == NULL)
	{
		fail(6);
		return 0;
	}
	/* The dependency list: each name with its zero, then one more zero. */
	size_t deps = 1;
	char copy[MAX_LINE];
	strcpy(copy, s->deps);
	for (char *t = strtok(copy, " "); t != NULL; t = strtok(NULL, " "))
		deps += to_utf16(t, NULL);
	*needed = (uint32_t)(sizeof(*config) + (to_utf16("", NULL) * 3 + deps + to_utf16(s->display, NULL)) * sizeof(WCHAR));
	if (config == NULL || size < *needed)
	{
		fail(122); /* ERROR_INSUFFICIENT_BUFFER */
		return 0;
	}
	char *area = (char *)(config + 1);
	config->dwServiceType = 0x20;
	config->dwStartType = start_type_of(s);
	config->dwErrorControl = 1;
	config->dwTagId = 0;
	config->lpBinaryPathName = put_string("", &area);
	config->lpLoadOrderGroup = put_string("", &area);
	config->lpServiceStartName = put_string("", &area);
	config->lpDisplayName = put_string(s->display, &area);
	config->lpDependencies = (WCHAR *)area;
	strcpy(copy, s->deps);
	for (char *t = strtok(copy, " "); t != NULL; t = strtok(NULL, " "))
		put_string(t, &area);
	*(WCHAR *)area = 0;
	return 1;
}

int QueryServiceConfig2W(void *h, uint32_t level, void *buffer, uint32_t size, uint32_t *needed)
{
	service *s = service_of(h);
	if (s == NULL || level != 1) /* SERVICE_CONFIG_DESCRIPTION */
	{
		fail(s == NULL ? 6 : 87);
		return 0;
	}
	*needed = (uint32_t)(sizeof(WCHAR *) + to_utf16(s->description, NULL) * sizeof(WCHAR));
	if (buffer == NULL || size < *needed)
	{
		fail(122);
		return 0;
	}
	char *area = (char *)buffer + sizeof(WCHAR *);
	*(WCHAR **)buffer = put_string(s->description, &area);
	return 1;
}

/* Lists the services whose dependencies name this one; SERVICE_ACTIVE 1, INACTIVE 2, ALL 3. */
int EnumDependentServicesW(void *h, uint32_t wanted, void *buffer, int32_t size, int32_t *needed, int32_t *returned)
{
	service *s = service_of(h);
	service *found[MAX_SERVICES];
	int count = 0;
	size_t bytes = 0;
	if (s == NULL)
	{
		fail(6);
		return 0;
	}
	for (int i = 0; i < table_count; i++)
	{
		int active = state_of(&table[i]) != 1;
		if (names(table[i].deps, s->name) && (wanted & (active ? 1 : 2)) != 0)
		{
			found[count++] = &table[i];
			bytes += sizeof(ENUM_SERVICE_STATUSW)
				+ (to_utf16(table[i].name, NULL) + to_utf16(table[i].display, NULL)) * sizeof(WCHAR);
		}
	}
	*needed = (int32_t)bytes;
	*returned = 0;
	if (count == 0)
		return 1;
	if (buffer == NULL || (size_t)size < bytes)
	{
		fail(234); /* ERROR_MORE_DATA */
		return 0;
	}
	ENUM_SERVICE_STATUSW *entries = buffer;
	char *area = (char *)(entries + count);
	for (int i = 0; i < count; i++)
	{
		entries[i].lpServiceName = put_string(found[i]->name, &area);
		entries[i].lpDisplayName = put_string(found[i]->display, &area);
		fill_status(found[i], &entries[i].ServiceStatus);
	}
	*returned = count;
	return 1;
}

int ControlService(void *h, uint32_t control, SERVICE_STATUS *status)
{
	service *s = service_of(h);
	if (s == NULL || control != 1) /* SERVICE_CONTROL_STOP */
	{
		fail(s == NULL ? 6 : 1052);
		return 0;
	}
	if (state_of(s) == 1)
	{
		fail(1062); /* ERROR_SERVICE_NOT_ACTIVE */
		return 0;
	}
	for (int i = 0; i < table_count; i++)
		if (names(table[i].deps, s->name) && state_of(&table[i]) != 1)
		{
			fail(1051); /* ERROR_DEPENDENT_SERVICES_RUNNING */
			return 0;
		}
	s->state = "Stopped";
	save_table();
	fill_status(s, status);
	return 1;
}

int StartServiceW(void *h, uint32_t argc, const WCHAR **argv)
{
	service *s = service_of(h);
	if (s == NULL)
	{
		fail(6);
		return 0;
	}
	if (state_of(s) == 4)
	{
		fail(1056); /* ERROR_SERVICE_ALREADY_RUNNING */
		return 0;
	}
	if (start_type_of(s) == 4)
	{
		fail(1058); /* ERROR_SERVICE_DISABLED */
		return 0;
	}
	s->state = "Running";
	save_table();
	return 1;
}

/* EPT_S_NOT_REGISTERED (1753) while the Task Scheduler is not running, else 0. */
uint32_t ProcessIdleTasks(void)
{
	load_table();
	service *s = find_service("Schedule");
	return s != NULL && state_of(s) == 4 ? 0 : 1753;
}

static uint64_t meminfo(const char *key)
{
	char line[256];
	uint64_t kb = 0;
	FILE *f = fopen("/proc/meminfo", "r");
	if (f == NULL)
		return 0;
	while (fgets(line, sizeof(line), f) != NULL)
		if (strncmp(line, key, strlen(key)) == 0)
			kb = strtoull(line + strlen(key), NULL, 10);
	fclose(f);
	return kb * 1024;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
	const char *free_memory = getenv("WINDOWS_STANDIN_FREE_MEMORY");
	status->ullTotalPhys = meminfo("MemTotal:");
	status->ullAvailPhys = free_memory != NULL ? strtoull(free_memory, NULL, 10) : meminfo("MemAvailable:");
	status->ullTotalVirtual = status->ullAvailVirtual = status->ullTotalPhys;
	return 1;
}

int EmptyWorkingSet(void *process)
{
	return 1;
}

void *GetConsoleWindow(void)
{
	static int console;
	return &console;
}

int ShowWindow(void *window, int32_t command)
{
	static const char *commands[] = { "SW_HIDE", "SW_SHOWNORMAL", "SW_SHOWMINIMIZED", "SW_SHOWMAXIMIZED" };
	if (command >= 0 && command < 4)
		fprintf(stderr, "[windows stand-in] ShowWindow %s\n", commands[command]);
	else
		fprintf(stderr, "[windows stand-in] ShowWindow %d\n", command);
	return 1;
}

int GetWindowPlacement(void *window, int32_t *placement)
{
	placement[2] = 1; /* showCmd: SW_SHOWNORMAL */
	return 1;
}

int SystemParametersInfoW(uint32_t action, uint32_t param, const WCHAR *value, uint32_t flags)
{
	char utf8[MAX_LINE];
	if (action == 0x14) /* SPI_SETDESKWALLPAPER */
	{
		to_utf8(value, utf8, sizeof(utf8));
		fprintf(stderr, "[windows stand-in] wallpaper '%s'\n", utf8);
	}
	return 1;
}

intptr_t SendMessage(void *window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
	return 0;
}

int OpenProcessToken(void *process, uint32_t access, void **token)
{
	static int process_token;
	*token = &process_token;
	return 1;
}

int LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, int64_t *luid)
{
	*luid = 19; /* SE_SHUTDOWN_PRIVILEGE */
	return 1;
}

int AdjustTokenPrivileges(void *token, int disable_all, void *state, uint32_t length, void *previous, uint32_t *returned)
{
	errno = 0;
	return 1;
}

/* Says what was asked; the stand-in never shuts this machine down. */
int ExitWindowsEx(uint32_t flags, uint32_t reason)
{
	fprintf(stderr, "[windows stand-in] ExitWindowsEx %s\n", (flags & 2) != 0 ? "restart" : "shutdown");
	return 1;
}
