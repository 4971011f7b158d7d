/*
 * Stand-in for the gdi32 and user32 entry points that WinFormMessageBox calls, for Mono on
 * Linux (mapped by the dllmap in DeployAssistant.exe.config). A region is a libgdiplus region,
 * which is what Mono's Region.FromHrgn wraps.
 */
#include <stdint.h>

typedef int GpStatus;
typedef void GpPath;
typedef void GpRegion;

GpStatus GdipCreatePath(int fillMode, GpPath **path);
GpStatus GdipAddPathArcI(GpPath *path, int x, int y, int width, int height, float startAngle, float sweepAngle);
GpStatus GdipClosePathFigure(GpPath *path);
GpStatus GdipCreateRegionPath(GpPath *path, GpRegion **region);
GpStatus GdipDeletePath(GpPath *path);

/* A rectangle whose corners are quarters of a width x height ellipse. */
void *CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height)
{
    GpPath *path = 0;
    GpRegion *region = 0;
    if (GdipCreatePath(0, &path) != 0)
        return 0;
    GdipAddPathArcI(path, left, top, width, height, 180, 90);
    GdipAddPathArcI(path, right - width, top, width, height, 270, 90);
    GdipAddPathArcI(path, right - width, bottom - height, width, height, 0, 90);
    GdipAddPathArcI(path, left, bottom - height, width, height, 90, 90);
    GdipClosePathFigure(path);
    GdipCreateRegionPath(path, &region);
    GdipDeletePath(path);
    return region;
}

/* The managed Region that FromHrgn made owns the region now and frees it itself. */
int DeleteObject(void *object)
{
    return object != 0;
}

/* No window of this process holds the X pointer grab, so there is nothing to release. */
int ReleaseCapture(void)
{
    return 1;
}

/* The window manager moves the window here; the caption press is answered as handled. */
intptr_t SendMessage(void *window, int message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
