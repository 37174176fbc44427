/*
 * P/Invoke bindings to the platform's fixed-function OpenGL (opengl32) and GLU (glu32) libraries,
 * holding only the functions and constants the shadow renderer, icon renderer and their tests
 * call. Constants are GLenum (uint), except GL_LINEAR and GL_RGBA, which are passed as GLint. Under Mono
 * the library names are mapped to libGL.so.1 / libGLU.so.1 by a dllmap. GLEXT holds the two
 * texture-format constants the icon upload uses.
 */
using System;
using System.Runtime.InteropServices;

namespace Fennetec.Addin.SW.Shadow
{
    /// <summary>
    /// Every call acts on the OpenGL context that is current on the calling thread, so these must
    /// run on the thread that holds it.
    /// </summary>
    public static class GL
    {
        private const string Lib = "opengl32";
        private const string GluLib = "glu32";

        // Primitives
        public const uint GL_LINES = 0x0001;
        public const uint GL_LINE_LOOP = 0x0002;
        /// <summary>
        /// GL_LINE_STRIP joins n vertices with n−1 segments; GL_LINE_LOOP adds a segment from the
        /// last vertex back to the first, so 4 points give 4 sides.
        /// </summary>
        public const uint GL_LINE_STRIP = 0x0003;
        /// <summary>
        /// The first vertex is shared by every triangle: 6 vertices give 4 triangles.
        /// </summary>
        public const uint GL_TRIANGLE_FAN = 0x0006;
        public const uint GL_QUADS = 0x0007;

        // Capabilities
        public const uint GL_LINE_STIPPLE = 0x0B24;
        public const uint GL_LIGHTING = 0x0B50;
        public const uint GL_DEPTH_TEST = 0x0B71;
        public const uint GL_BLEND = 0x0BE2;
        public const uint GL_TEXTURE_2D = 0x0DE1;

        // Blending
        public const uint GL_SRC_ALPHA = 0x0302;
        /// <summary>
        /// With glBlendFunc(GL_SRC_ALPHA, GL_ONE_MINUS_SRC_ALPHA), result = src·a + dst·(1−a); red
        /// at alpha 0.8 over white gives (1, 0.2, 0.2).
        /// </summary>
        public const uint GL_ONE_MINUS_SRC_ALPHA = 0x0303;

        // State queries
        public const uint GL_VIEWPORT = 0x0BA2;
        public const uint GL_MODELVIEW_MATRIX = 0x0BA6;
        public const uint GL_PROJECTION_MATRIX = 0x0BA7;

        // Matrix modes
        public const uint GL_MODELVIEW = 0x1700;
        public const uint GL_PROJECTION = 0x1701;

        // Attribute mask
        public const uint GL_ALL_ATTRIB_BITS = 0x000FFFFF;

        // Textures and pixel data
        public const uint GL_UNSIGNED_BYTE = 0x1401;
        /// <summary>
        /// Typed int because glTexParameteri takes its param as GLint.
        /// </summary>
        public const int GL_LINEAR = 0x2601;
        public const uint GL_TEXTURE_MAG_FILTER = 0x2800;
        public const uint GL_TEXTURE_MIN_FILTER = 0x2801;

        /// <summary>
        /// Each glPushAttrib must be matched by a glPopAttrib; the attribute stack is shallow, so a
        /// missed pop overflows it.
        /// </summary>
        [DllImport(Lib)] public static extern void glPushAttrib(uint mask);
        [DllImport(Lib)] public static extern void glPopAttrib();
        [DllImport(Lib)] public static extern void glEnable(uint cap);
        [DllImport(Lib)] public static extern void glDisable(uint cap);
        [DllImport(Lib)] public static extern void glBlendFunc(uint sfactor, uint dfactor);
        [DllImport(Lib)] public static extern void glLineWidth(float width);
        /// <summary>
        /// Each of the 16 pattern bits covers factor pixels along the line; it only takes effect
        /// while GL_LINE_STIPPLE is enabled.
        /// </summary>
        [DllImport(Lib)] public static extern void glLineStipple(int factor, ushort pattern);
        [DllImport(Lib)] public static extern void glColor4f(float red, float green, float blue, float alpha);

        /// <summary>
        /// State calls such as glLineWidth or glBindTexture are errors between glBegin and glEnd;
        /// set them before glBegin.
        /// </summary>
        [DllImport(Lib)] public static extern void glBegin(uint mode);
        [DllImport(Lib)] public static extern void glEnd();
        [DllImport(Lib)] public static extern void glVertex2d(double x, double y);
        [DllImport(Lib)] public static extern void glVertex3d(double x, double y, double z);
        [DllImport(Lib)] public static extern void glTexCoord2f(float s, float t);
        [DllImport(Lib)] public static extern void glFlush();

        /// <summary>
        /// The caller sizes the array: 16 doubles for a matrix query, 4 ints for GL_VIEWPORT, the
        /// shapes gluProject expects.
        /// </summary>
        [DllImport(Lib)] public static extern void glGetDoublev(uint pname, [Out] double[] data);
        [DllImport(Lib)] public static extern void glGetIntegerv(uint pname, [Out] int[] data);

        [DllImport(Lib)] public static extern void glMatrixMode(uint mode);
        [DllImport(Lib)] public static extern void glPushMatrix();
        [DllImport(Lib)] public static extern void glPopMatrix();
        [DllImport(Lib)] public static extern void glLoadIdentity();
        /// <summary>
        /// With (0, width, 0, height), one unit in x or y is one pixel of a viewport of that size.
        /// </summary>
        [DllImport(Lib)] public static extern void glOrtho(double left, double right, double bottom, double top, double zNear, double zFar);

        /// <summary>
        /// The array must hold at least n entries; deleting name 0 is ignored.
        /// </summary>
        [DllImport(Lib)] public static extern void glGenTextures(int n, [Out] uint[] textures);
        [DllImport(Lib)] public static extern void glDeleteTextures(int n, uint[] textures);
        [DllImport(Lib)] public static extern void glBindTexture(uint target, uint texture);
        [DllImport(Lib)] public static extern void glTexParameteri(uint target, uint pname, int param);
        /// <summary>
        /// pixels must point to width·height·4 bytes for 4-byte formats of GL_UNSIGNED_BYTE, e.g.
        /// 4096 bytes for 32×32.
        /// </summary>
        [DllImport(Lib)] public static extern void glTexImage2D(uint target, int level, int internalformat,
            int width, int height, int border, uint format, uint type, IntPtr pixels);
        /// <summary>
        /// Rows come back bottom-up, and the buffer needs width·height·bytes-per-pixel bytes.
        /// </summary>
        [DllImport(Lib)] public static extern void glReadPixels(int x, int y, int width, int height,
            uint format, uint type, [Out] byte[] pixels);

        /// <summary>
        /// Returns nonzero (GL_TRUE) on success.
        /// </summary>
        [DllImport(GluLib)] public static extern int gluProject(double objX, double objY, double objZ,
            double[] model, double[] proj, int[] view,
            out double winX, out double winY, out double winZ);
    }

    public static class GLEXT
    {
        public const int GL_RGBA = 0x1908;
        /// <summary>
        /// Lets pixel rows stored in B, G, R, A byte order upload with no channel swap.
        /// </summary>
        public const uint GL_BGRA_EXT = 0x80E1;
    }
}
