/* Stand-in for Windows' user32.dll (built as libuser32.so, which Mono loads for "user32.dll").
   It keeps the desktop's state (system cursor, foreground window, window position), prints each
   change to stderr, and delivers hotkeys grabbed on the X display as WM_HOTKEY messages. */
#include <X11/Xlib.h>
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TRAY_WND ((int)0x7a1)
#define WM_HOTKEY 0x312

typedef struct { char name[256]; } Cursor32;
static void *foreground;

int FindWindow(const char *className, const char *windowText)
{
	return className && strcmp(className, "Shell_TrayWnd") == 0 ? TRAY_WND : 0;
}

static Cursor32 *new_cursor(const char *name)
{
	Cursor32 *c = calloc(1, sizeof(Cursor32));
	snprintf(c->name, sizeof(c->name), "%s", name);
	return c;
}

void *LoadCursorFromFile(const char *fileName)
{
	unsigned char h[6];
	FILE *f = fopen(fileName, "rb");
	size_t n = f ? fread(h, 1, 6, f) : 0;
	if (f) fclose(f);
	/* ICONDIR: reserved 0, type 2 (cursor), at least one image */
	if (n < 6 || h[0] || h[1] || h[2] != 2 || h[3] || (h[4] | h[5]) == 0) return NULL;
	return new_cursor(fileName);
}

void *LoadCursor(void *instance, unsigned id)
{
	char name[32];
	snprintf(name, sizeof(name), "cursor %u", id);
	return new_cursor(name);
}

void *CopyIcon(void *cursor)
{
	return cursor ? new_cursor(((Cursor32 *)cursor)->name) : NULL;
}

int SetSystemCursor(void *cursor, unsigned id)
{
	if (!cursor) return 0;
	fprintf(stderr, "user32: system cursor %u is now %s\n", id, ((Cursor32 *)cursor)->name);
	free(cursor);
	return 1;
}

void *SetForegroundWindow(void *hWnd)
{
	foreground = hWnd;
	fprintf(stderr, "user32: foreground window %p\n", hWnd);
	return (void *)1;
}

void *GetForegroundWindow(void) { return foreground; }

int SetWindowPos(void *hWnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
	fprintf(stderr, "user32: window %p at %d,%d - %dx%d after %p, flags 0x%x\n", hWnd, x, y, cx, cy, after, flags);
	return 1;
}

int ShowWindow(void *hWnd, int cmdShow) { return 1; }
int AttachThreadInput(unsigned idAttach, unsigned idAttachTo, int attach) { return 1; }
int SetFocus(void *hWnd) { return 1; }
int BringWindowToTop(void *hWnd) { return 1; }
unsigned GetWindowThreadProcessId(void *hWnd, void *processId) { return 1; }
int LockSetForegroundWindow(unsigned lockCode) { return 1; }
int AllowSetForegroundWindow(unsigned processId) { return 1; }
int SystemParametersInfo(unsigned action, unsigned param, void *pvParam, unsigned winIni) { return 1; }

/* Hotkeys: grabbed on the root window; a key press is posted to the registering window the way
   Mono's X11 driver takes posted messages (a ClientMessage of type _SWF_PostMessageAtom). */
typedef struct { Window hwnd; int id; int keycode; unsigned mask; } HotKey32;
static HotKey32 hotkeys[16];
static int hotkeyCount;
static Display *display;

static void *hotkey_loop(void *arg)
{
	Atom post = XInternAtom(display, "_SWF_PostMessageAtom", False);
	for (;;) {
		XEvent e;
		XNextEvent(display, &e);
		if (e.type != KeyPress) continue;
		for (int i = 0; i < hotkeyCount; i++) {
			HotKey32 *k = &hotkeys[i];
			if (!k->hwnd || k->keycode != (int)e.xkey.keycode || k->mask != (e.xkey.state & (ControlMask | ShiftMask | Mod1Mask))) continue;
			XEvent m = { 0 };
			m.xclient.type = ClientMessage;
			m.xclient.window = k->hwnd;
			m.xclient.message_type = post;
			m.xclient.format = 32;
			m.xclient.data.l[0] = k->hwnd;
			m.xclient.data.l[1] = WM_HOTKEY;
			m.xclient.data.l[2] = k->id;
			XSendEvent(display, k->hwnd, False, NoEventMask, &m);
			XFlush(display);
		}
	}
	return NULL;
}

int RegisterHotKey(void *hWnd, int id, int modifiers, int vk)
{
	if (!display) {
		XInitThreads();
		if (!(display = XOpenDisplay(NULL))) return 0;
		pthread_t t;
		pthread_create(&t, NULL, hotkey_loop, NULL);
	}
	if (hotkeyCount == 16) return 0;
	HotKey32 *k = &hotkeys[hotkeyCount];
	k->keycode = XKeysymToKeycode(display, tolower(vk));
	k->mask = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0);
	k->id = id;
	k->hwnd = (Window)hWnd;
	hotkeyCount++;
	XGrabKey(display, k->keycode, k->mask, DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
	XFlush(display);
	fprintf(stderr, "user32: hotkey %d registered\n", id);
	return 1;
}

int UnregisterHotKey(void *hWnd, int id)
{
	for (int i = 0; i < hotkeyCount; i++) {
		HotKey32 *k = &hotkeys[i];
		if (k->hwnd != (Window)hWnd || k->id != id) continue;
		XUngrabKey(display, k->keycode, k->mask, DefaultRootWindow(display));
		XFlush(display);
		k->hwnd = 0;
		return 1;
	}
	return 0;
}
