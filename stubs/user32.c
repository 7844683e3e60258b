/*
 * user32.dll の 4 つの呼び出しのスタンドイン。Mono には user32 がないため、ウィンドウの
 * 拡張スタイルをウィンドウと番号ごとに覚えるだけで、ウィンドウは動かさない。
 * Stand-in for the four user32.dll calls of DORRAVELSharePoint, which Mono lacks: it keeps the
 * value set for each window and index, and moves or raises no window.
 */
#include <stdint.h>

#define MAX_VALUES 64

static struct { intptr_t hwnd; int index; int value; } values[MAX_VALUES];
static int valueCount;

static int Find(intptr_t hwnd, int index)
{
    int i;
    for (i = 0; i < valueCount && (values[i].hwnd != hwnd || values[i].index != index); i++)
        ;
    return i;
}

int GetWindowLong(intptr_t hwnd, int index)
{
    int i = Find(hwnd, index);
    return i < valueCount ? values[i].value : 0;
}

int SetWindowLong(intptr_t hwnd, int index, int newStyle)
{
    int i = Find(hwnd, index), old = GetWindowLong(hwnd, index);
    if (i == MAX_VALUES)
        return 0;
    if (i == valueCount)
    {
        values[valueCount].hwnd = hwnd;
        values[valueCount++].index = index;
    }
    values[i].value = newStyle;
    return old;
}

int SetWindowPos(intptr_t hwnd, intptr_t hwndInsertAfter, int x, int y, int width, int height, unsigned flags)
{
    return 1;
}

int SetForegroundWindow(intptr_t hwnd)
{
    return 1;
}
