/* Stand-in for Windows' kernel32.dll where there is no Windows: only QueryDosDevice.
   Its DOS device table is the file "dosdevices" in the current folder, one device a line,
   NAME=TARGET. Build: cc -shared -fPIC -o stubs/kernel32.dll.so stubs/kernel32.c */
#include <stdio.h>
#include <string.h>

int QueryDosDevice(const char *name, char *target, int max)
{
    char line[4096];
    int stored = 0;
    FILE *table = fopen("dosdevices", "r");
    if (table == NULL)
        return 0;
    while (fgets(line, sizeof line, table) != NULL)
    {
        char *value = strchr(line, '=');
        if (value == NULL)
            continue;
        *value++ = '\0';
        value[strcspn(value, "\r\n")] = '\0';
        if (strcmp(line, name) != 0)
            continue;
        int length = (int)strlen(value);
        /* Windows ends the target list with one more NUL after the last string. */
        if (length + 2 <= max)
        {
            memcpy(target, value, length + 1);
            target[length + 1] = '\0';
            stored = length + 2;
        }
        break;
    }
    fclose(table);
    return stored;
}
