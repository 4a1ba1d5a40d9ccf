/* Stand-in for coredll.dll, the phone OS's shell: only the two functions the
 * program calls. The phone's folders live under the folder named by the
 * environment variable COREDLL_ROOT; shortcuts are written in Windows CE's
 * text form, "<length of target>#<target>". */

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define CSIDL_STARTUP 7
#define MAX_PATH_CHARS 255

static void make_dirs(char *path)
{
	char *p;

	for (p = path + 1; *p; p++) {
		if (*p == '/') {
			*p = '\0';
			mkdir(path, 0777);
			*p = '/';
		}
	}
	mkdir(path, 0777);
}

int SHGetSpecialFolderPath(void *hwndOwner, char *path, int csidl, int fCreate)
{
	const char *root = getenv("COREDLL_ROOT");

	path[0] = '\0';
	if (csidl != CSIDL_STARTUP || root == NULL)
		return 0;
	snprintf(path, MAX_PATH_CHARS + 1, "%s/Windows/StartUp", root);
	if (fCreate)
		make_dirs(path);
	return 1;
}

int SHCreateShortcut(char *shortcut, char *target)
{
	FILE *file = fopen(shortcut, "w");

	if (file == NULL)
		return 0;
	fprintf(file, "%zu#%s", strlen(target), target);
	return fclose(file) == 0;
}
