/* 替身：Windows 的 user32.dll 在 Mono/Linux 下不存在。
 * 这里只导出项目 DllImport 声明的函数；每次调用往 stderr 打一行（函数名和关键参数），并返回成功。
 * 构建时用 gcc 编成程序旁边的 libuser32.so，Mono 按 "user32.dll" 找到它。Windows 上用真正的 user32.dll。 */
#include <stdint.h>
#include <stdio.h>

typedef struct
{
    uint32_t cbSize;
    void *hwnd;
    uint32_t dwFlags;
    uint32_t uCount;
    uint32_t dwTimeout;
} FLASHWINFO;

static void *foreground;

int FlashWindowEx(FLASHWINFO *info)
{
    fprintf(stderr, "user32 FlashWindowEx hwnd=%p flags=%u count=%u\n", info->hwnd, info->dwFlags, info->uCount);
    return 1;
}

void *GetForegroundWindow(void)
{
    fprintf(stderr, "user32 GetForegroundWindow -> %p\n", foreground);
    return foreground;
}

int SetForegroundWindow(void *hwnd)
{
    fprintf(stderr, "user32 SetForegroundWindow hwnd=%p\n", hwnd);
    foreground = hwnd;
    return 1;
}

int ReleaseCapture(void)
{
    fprintf(stderr, "user32 ReleaseCapture\n");
    return 1;
}

intptr_t SendMessage(void *hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    fprintf(stderr, "user32 SendMessage hwnd=%p msg=0x%X wParam=%ld\n", hwnd, msg, (long)wParam);
    return 0;
}

intptr_t SendMessageW(void *hwnd, int msg, intptr_t wParam, const void *lParam)
{
    fprintf(stderr, "user32 SendMessageW hwnd=%p msg=0x%X wParam=%ld\n", hwnd, msg, (long)wParam);
    return 1;
}

int PostMessage(void *hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    fprintf(stderr, "user32 PostMessage hwnd=%p msg=0x%X wParam=%ld\n", hwnd, msg, (long)wParam);
    return 1;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned int flags)
{
    fprintf(stderr, "user32 SetWindowPos hwnd=%p after=%p x=%d y=%d cx=%d cy=%d flags=0x%X\n", hwnd, after, x, y, cx, cy, flags);
    return 1;
}

/* 这里没有可画的窗口 DC，返回空句柄，调用方按失败跳过。 */
void *GetWindowDC(void *hwnd)
{
    fprintf(stderr, "user32 GetWindowDC hwnd=%p\n", hwnd);
    return 0;
}

int ReleaseDC(void *hwnd, void *hdc)
{
    fprintf(stderr, "user32 ReleaseDC hwnd=%p hdc=%p\n", hwnd, hdc);
    return 1;
}

int SetWindowRgn(void *hwnd, void *rgn, int redraw)
{
    fprintf(stderr, "user32 SetWindowRgn hwnd=%p rgn=%p redraw=%d\n", hwnd, rgn, redraw);
    return 1;
}
