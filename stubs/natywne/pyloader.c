/* Stand-in for the CAD program's Python module (pyloader.grx, and pyloader3_11.dll from the same
   source): runs a .py file in an embedded Python 3.11 (Debian's libpython3.11). */
#include <Python.h>
#include <stdio.h>
#include "utf16.h"

void initPython(void)
{
    if (!Py_IsInitialized()) Py_InitializeEx(0);
}

/* 1 when the script ran without an error, 0 otherwise. */
unsigned char startRegPythonCmds(const uint16_t *path)
{
    initPython();
    char *p = utf8(path);
    FILE *f = fopen(p, "r");
    int r = f ? PyRun_SimpleFileExFlags(f, p, 1, NULL) : -1;
    free(p);
    return r == 0;
}

unsigned char PyGrxParseCmds(const uint16_t *path)
{
    return startRegPythonCmds(path);
}
