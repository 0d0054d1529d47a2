/* Stands in for the Windows shell (shell32.dll) where there is none: Mono loads this library for
 * the program's two shell calls.
 * ShellExecuteExW opens the file with `gio open`, which starts the program registered for its
 * type and fails when none is. SHOpenWithDialog is the "Open with" chooser: it asks on standard
 * error for a program's name, reads it from standard input and starts it on the file. */
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>

extern char **environ;

// The program's ShellInfo and OpenInfo, as far as the fields read here.
struct ShellInfo {
    int Size;
    uint32_t Mask;
    void *Window, *Verb;
    uint16_t *File;
};

struct OpenInfo {
    uint16_t *File;
};

static char *utf8(const uint16_t *text) {
    size_t size = 0;
    while (text[size]) size++;
    // Two bytes of UTF-16 take at most three in UTF-8.
    size *= 2;
    size_t left = size * 2 + 1;
    char *result = calloc(left, 1), *from = (char *)text, *to = result;
    iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
    iconv(convert, &from, &size, &to, &left);
    iconv_close(convert);
    return result;
}

// Starts args[0] with the rest as its arguments: its process id, or -1.
static pid_t start(char **args) {
    pid_t child;
    return posix_spawnp(&child, args[0], NULL, NULL, args, environ) ? -1 : child;
}

int ShellExecuteExW(struct ShellInfo *info) {
    char *args[] = { "gio", "open", utf8(info->File), NULL };
    pid_t child = start(args);
    int status;
    // The mask asks for no asynchronous work, so the open has ended when this returns.
    int opened = child > 0 && waitpid(child, &status, 0) == child && WIFEXITED(status)
        && WEXITSTATUS(status) == 0;
    free(args[2]);
    return opened;
}

int SHOpenWithDialog(void *parent, struct OpenInfo *info) {
    char name[4096];
    fputs("Open with (a program's name; empty to close): ", stderr);
    // The user closing the chooser is a cancelled operation.
    if (!fgets(name, sizeof name, stdin) || name[0] == '\n') return (int)0x800704C7;
    name[strcspn(name, "\n")] = 0;
    char *args[] = { name, utf8(info->File), NULL };
    pid_t child = start(args);
    free(args[1]);
    // A program that can't be started is a file not found.
    return child > 0 ? 0 : (int)0x80070002;
}
