// Stand-in for the CAD host's interop API (not the real host): the model view's OpenGL frame.
// The view owns an off-screen GLX window on the X display (Xvfb under Mono, Mesa's libGL), looks
// along the front view (model x right, y up) at a box of the model, and around each buffer-swap
// notification makes its context current, sets viewport and ortho transforms, clears, lets the
// listeners draw and then swaps. Without a display or GLX the notification is raised plainly.
using System;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.sldworks
{
    public partial class ModelView
    {
        private const int Width = 640, Height = 480;
        private static IntPtr _display, _window, _context;
        private static bool _glTried;

        /// <summary>Centre and height (model units) of the front-view box the window shows.</summary>
        private double _cx, _cy, _viewHeight = 0.2;

        /// <summary>Shows the box from (x1, y1) to (x2, y2) of the front view, whole.</summary>
        internal void ZoomTo(double x1, double y1, double x2, double y2)
        {
            _cx = (x1 + x2) / 2;
            _cy = (y1 + y2) / 2;
            double w = Math.Abs(x2 - x1), h = Math.Abs(y2 - y1);
            _viewHeight = Math.Max(h, w * Height / Width);
            if (_viewHeight <= 0) _viewHeight = 0.2;
        }

        /// <summary>One frame: GL set up for the view, the notification, then the buffer swap.</summary>
        private void Frame(Action notify)
        {
            if (!EnsureContext() || !glXMakeCurrent(_display, _window, _context))
            {
                notify();
                return;
            }
            double halfH = _viewHeight / 2 / Scale2, halfW = halfH * Width / Height;
            glViewport(0, 0, Width, Height);
            glMatrixMode(GL_PROJECTION);
            glLoadIdentity();
            glOrtho(_cx - halfW, _cx + halfW, _cy - halfH, _cy + halfH, -1000, 1000);
            glMatrixMode(GL_MODELVIEW);
            glLoadIdentity();
            glClearColor(1, 1, 1, 1);
            glClear(GL_COLOR_BUFFER_BIT | GL_DEPTH_BUFFER_BIT);
            notify();
            glXSwapBuffers(_display, _window);
        }

        private static bool EnsureContext()
        {
            if (_context != IntPtr.Zero) return true;
            if (_glTried) return false;
            _glTried = true;
            try
            {
                _display = XOpenDisplay(null);
                if (_display == IntPtr.Zero) return false;
                int screen = XDefaultScreen(_display);
                int[] attribs = { GLX_RGBA, GLX_DOUBLEBUFFER, GLX_RED_SIZE, 8, GLX_GREEN_SIZE, 8, GLX_BLUE_SIZE, 8, GLX_ALPHA_SIZE, 8, GLX_DEPTH_SIZE, 16, 0 };
                IntPtr visual = glXChooseVisual(_display, screen, attribs);
                if (visual == IntPtr.Zero) return false;
                var info = Marshal.PtrToStructure<XVisualInfo>(visual);
                IntPtr root = XRootWindow(_display, screen);
                var swa = new XSetWindowAttributes { colormap = XCreateColormap(_display, root, info.visual, 0) };
                const ulong CWColormap = 1 << 13;
                _window = XCreateWindow(_display, root, 0, 0, Width, Height, 0, info.depth, 1, info.visual, (UIntPtr)CWColormap, ref swa);
                _context = glXCreateContext(_display, visual, IntPtr.Zero, true);
                return _context != IntPtr.Zero;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }

        // ---- X11 / GLX / GL ----

        private const int GLX_RGBA = 4, GLX_DOUBLEBUFFER = 5, GLX_RED_SIZE = 8, GLX_GREEN_SIZE = 9,
            GLX_BLUE_SIZE = 10, GLX_ALPHA_SIZE = 11, GLX_DEPTH_SIZE = 12;
        private const uint GL_PROJECTION = 0x1701, GL_MODELVIEW = 0x1700,
            GL_COLOR_BUFFER_BIT = 0x4000, GL_DEPTH_BUFFER_BIT = 0x100;

        [StructLayout(LayoutKind.Sequential)]
        private struct XVisualInfo
        {
            public IntPtr visual; public IntPtr visualid; public int screen; public int depth;
            public int @class; public IntPtr red_mask, green_mask, blue_mask; public int colormap_size, bits_per_rgb;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XSetWindowAttributes
        {
            public IntPtr background_pixmap, background_pixel, border_pixmap, border_pixel;
            public int bit_gravity, win_gravity, backing_store;
            public IntPtr backing_planes, backing_pixel;
            public int save_under; public IntPtr event_mask, do_not_propagate_mask;
            public int override_redirect; public IntPtr colormap, cursor;
        }

        private const string X11 = "libX11.so.6", LibGL = "libGL.so.1";
        [DllImport(X11)] private static extern IntPtr XOpenDisplay(string name);
        [DllImport(X11)] private static extern int XDefaultScreen(IntPtr display);
        [DllImport(X11)] private static extern IntPtr XRootWindow(IntPtr display, int screen);
        [DllImport(X11)] private static extern IntPtr XCreateColormap(IntPtr display, IntPtr window, IntPtr visual, int alloc);
        [DllImport(X11)] private static extern IntPtr XCreateWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height,
            uint border, int depth, uint @class, IntPtr visual, UIntPtr valueMask, ref XSetWindowAttributes attributes);
        [DllImport(LibGL)] private static extern IntPtr glXChooseVisual(IntPtr display, int screen, int[] attribs);
        [DllImport(LibGL)] private static extern IntPtr glXCreateContext(IntPtr display, IntPtr visual, IntPtr share, bool direct);
        [DllImport(LibGL)] private static extern bool glXMakeCurrent(IntPtr display, IntPtr drawable, IntPtr context);
        [DllImport(LibGL)] private static extern void glXSwapBuffers(IntPtr display, IntPtr drawable);
        [DllImport(LibGL)] private static extern void glViewport(int x, int y, int width, int height);
        [DllImport(LibGL)] private static extern void glMatrixMode(uint mode);
        [DllImport(LibGL)] private static extern void glLoadIdentity();
        [DllImport(LibGL)] private static extern void glOrtho(double left, double right, double bottom, double top, double near, double far);
        [DllImport(LibGL)] private static extern void glClearColor(float r, float g, float b, float a);
        [DllImport(LibGL)] private static extern void glClear(uint mask);
    }
}
