/* Stand-in for Windows' shell32.dll (built as libshell32.so): keeps the taskbar's state,
   which SHAppBarMessage reads (ABM_GETSTATE) and sets (ABM_SETSTATE), printing each change. */
#include <stdio.h>

typedef struct { unsigned cbSize; void *hWnd; unsigned callbackMessage; unsigned edge; int rc[4]; int lParam; } APPBARDATA;

static unsigned state = 2; /* ABS_ALWAYSONTOP */

unsigned SHAppBarMessage(unsigned message, APPBARDATA *data)
{
	if (message == 4) return state;
	if (message == 10) {
		state = data->lParam;
		fprintf(stderr, "shell32: taskbar state %u%s%s\n", state, state & 1 ? " auto-hide" : "", state & 2 ? " always-on-top" : "");
	}
	return 0;
}
