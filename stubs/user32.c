/* Stand-in for the Windows desktop's user32.dll, which the host (Windows) provides; used for this
   project's tests and example. Built to libuser32.so, which Mono finds beside the assembly for
   [DllImport("user32.dll")]. It is a desktop in which no windows exist. */
#include <stdint.h>

typedef void *HWND;
typedef int BOOL;
typedef unsigned int UINT;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef intptr_t LRESULT;
typedef uint16_t WCHAR;
typedef BOOL (*WNDENUMPROC)(HWND hwnd, LPARAM lParam);

/* No top-level windows: the callback is never called. */
BOOL EnumWindows(WNDENUMPROC lpEnumFunc, LPARAM lParam)
{
	(void)lpEnumFunc; (void)lParam;
	return 1;
}

/* No child windows either. */
BOOL EnumChildWindows(HWND hWndParent, WNDENUMPROC lpEnumFunc, LPARAM lParam)
{
	(void)hWndParent; (void)lpEnumFunc; (void)lParam;
	return 1;
}

/* No window has a title: an empty string, length 0. */
int GetWindowTextW(HWND hWnd, WCHAR *lpString, int nMaxCount)
{
	(void)hWnd;
	if (lpString != 0 && nMaxCount > 0)
		lpString[0] = 0;
	return 0;
}

int GetWindowTextLengthW(HWND hWnd)
{
	(void)hWnd;
	return 0;
}

/* No window receives the message. */
LRESULT SendMessageW(HWND hWnd, UINT Msg, WPARAM wParam, LPARAM lParam)
{
	(void)hWnd; (void)Msg; (void)wParam; (void)lParam;
	return 0;
}
