/* Stand-in for the calling program. It starts GalnoTro.exe (beside this binary) under mono with its
   own process id as thread id and window handle, followed by the arguments before "--"; reads the
   form's handle from ZE_MAKECOMMUNICATION; posts each request named after "--", in order, then
   WM_CLOSE, as the X ClientMessages that Mono's WinForms hands to WndProc; prints each reply by its
   name and each error text as it arrives; and ends when the program ends, with its exit status.
   Usage: caller SERVER_ANA DATABASE_ANA ORACLE SCHEMA USER PASSWORD DEBUG -- REQUEST...      */
#include <X11/Xlib.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

static const struct { const char *name; long msg; } names[] = {
    {"ZE_MAKECOMMUNICATION", 41248}, {"ZE_CHECK_NET_FRAMEWORK", 41249}, {"ZE_NET_FRAMEWORK_OK", 41250},
    {"ZE_NET_FRAMEWORK_ERROR", 41251}, {"ZE_CHECK_ADOMD_FRAMEWORK", 41252}, {"ZE_ADOMD_FRAMEWORK_OK", 41253},
    {"ZE_ADOMD_FRAMEWORK_ERROR", 41254}, {"ZE_STARTCREATING", 41255}, {"ZE_ENDCREATING", 41256},
    {"ZE_STARTPROCESSING", 41257}, {"ZE_ENDPROCESSING", 41264}, {"ZE_DELETE_CUBES", 41265},
    {"ZE_DELETE_CUBES_OK", 41266}, {"ZE_CONN_ANA", 41280}, {"ZE_CONN_SQL", 41281}, {"ZE_CONN_ANA_OK", 41282},
    {"ZE_CONN_SQL_OK", 41283}, {"ZE_ERROR_CONN_OLAPDEFINITION", 41287}, {"ZE_PROCESS_NOK", 41299},
    {"WM_CLOSE", 16}};
#define NAMES (sizeof names / sizeof names[0])

static long number(const char *name)
{
    for (size_t i = 0; i < NAMES; i++) if (!strcmp(names[i].name, name)) return names[i].msg;
    fprintf(stderr, "unknown request %s\n", name);
    exit(2);
}

static void post(Display *dpy, Atom atom, Window form, long msg)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = form;
    ev.xclient.message_type = atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = form;
    ev.xclient.data.l[1] = msg;
    XSendEvent(dpy, form, False, NoEventMask, &ev);
    XFlush(dpy);
}

int main(int argc, char **argv)
{
    int split = 1, fd[2], status;
    char exe[PATH_MAX] = {0}, id[16], *line = NULL;
    size_t cap = 0;
    while (split < argc && strcmp(argv[split], "--")) split++;
    for (int i = split + 1; i < argc; i++) number(argv[i]);

    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) { fprintf(stderr, "no X display\n"); return 2; }
    Atom atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);

    if (readlink("/proc/self/exe", exe, sizeof exe - 20) < 0) return 2;
    strcat(dirname(exe), "/GalnoTro.exe");
    snprintf(id, sizeof id, "%d", (int)getpid());
    if (pipe(fd)) return 2;
    pid_t child = fork();
    if (child == 0)
    {
        char **args = calloc(split + 4, sizeof *args);
        args[0] = "mono"; args[1] = exe; args[2] = id; args[3] = id;
        for (int i = 1; i < split; i++) args[i + 3] = argv[i];
        dup2(fd[1], 1);
        close(fd[0]);
        execvp("mono", args);
        _exit(127);
    }
    close(fd[1]);
    FILE *in = fdopen(fd[0], "r");
    while (getline(&line, &cap, in) > 0)
    {
        long a, msg, w, l;
        size_t len;
        if (sscanf(line, "post %ld %ld %ld %ld", &a, &msg, &w, &l) == 4)
        {
            const char *name = "unknown";
            for (size_t i = 0; i < NAMES; i++) if (names[i].msg == msg) name = names[i].name;
            printf("%s\n", name);
            if (msg == number("ZE_MAKECOMMUNICATION"))
            {
                for (int i = split + 1; i < argc; i++) post(dpy, atom, (Window)l, number(argv[i]));
                post(dpy, atom, (Window)l, number("WM_CLOSE"));
            }
        }
        else if (sscanf(line, "copydata %ld %ld %ld %zu", &a, &w, &l, &len) == 4)
        {
            char *text = calloc(len + 1, 1);
            if (fread(text, 1, len, in) != len) len = 0;
            fgetc(in);
            printf("error text: %s\n", text);
            free(text);
        }
        else fputs(line, stdout);
        fflush(stdout);
    }
    waitpid(child, &status, 0);
    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
