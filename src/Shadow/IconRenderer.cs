/*
 * Draws PNG icons as flat textured quads at projected 3D anchor points, inside a GL context the
 * caller has already made current. RenderIcon checks that the file exists and gets a texture
 * through GetOrLoadTexture, which calls LoadTexture once per path and caches the result. It then
 * projects the anchor with Project and briefly swaps in a pixel-exact ortho projection to draw a
 * quad the size of the texture. The _textures cache is the only state the class keeps. Dispose
 * deletes every nonzero texture id and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Fennetec.Addin.SW.Shadow
{
    /// <summary>
    /// Renders small PNG icons at 3D anchor points in the model view,
    /// in screen space so they read identically regardless of zoom or part
    /// size.
    ///
    /// Must be called while the view's GL context is current (from inside
    /// Renderer.Render). All GL calls are issued explicitly rather than
    /// relying on currently bound state.
    /// </summary>
    public class IconRenderer : IDisposable
    {
        /// <summary>
        /// Holds a cached texture handle and its pixel size. A zero Id, which is the default value,
        /// marks a file that failed to load, and Width and Height set the quad size in RenderIcon.
        /// </summary>
        private readonly struct IconTexture
        {
            public readonly uint Id;
            public readonly int Width;
            public readonly int Height;

            public IconTexture(uint id, int width, int height)
            {
                Id = id;
                Width = width;
                Height = height;
            }
        }

        /// <summary>
        /// Keyed by the exact filePath string, using the default case-sensitive comparer, so two
        /// spellings of one file load two textures. Entries stay until Dispose.
        /// </summary>
        private readonly Dictionary<string, IconTexture> _textures = new Dictionary<string, IconTexture>();

        /// <summary>
        /// Renders one icon centered on the projection of (x, y, z).
        ///
        /// Must be called while the view's GL context is current (i.e. from
        /// inside the render callback), since GL texture and fixed-function
        /// pipeline commands are only valid there.
        /// </summary>
        /// <param name="filePath">Absolute path to the PNG.</param>
        /// <param name="x">Anchor point, world-space X.</param>
        /// <param name="y">Anchor point, world-space Y.</param>
        /// <param name="z">Anchor point, world-space Z.</param>
        /// <param name="alpha">Icon opacity in [0, 1]; multiplies the icon's own alpha.</param>
        public void RenderIcon(string filePath, double x, double y, double z, float alpha)
        {
            // This check runs on every call before the cache is consulted, so a file deleted after
            // its first load stops drawing even though its texture stays cached.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Log.Error($"Icon file not found: '{filePath}'");
                return;
            }

            // LoadTexture issues GL calls, so a path's texture is created on its first draw. A
            // failed load is cached with Id 0 and is never retried for this instance.
            IconTexture texture = GetOrLoadTexture(filePath);
            if (texture.Id == 0)
            {
                // Icon file failed to load (already logged by LoadTexture);
                // skip this icon rather than erroring out the whole draw call.
                return;
            }

            (double screenX, double screenY)? projected = Project(x, y, z);
            // Project returns null when gluProject reports failure; only this one icon is skipped
            // for this call.
            if (!projected.HasValue)
            {
                Log.Warn($"Icon projection failed (point on camera plane): ({x}, {y}, {z})");
                return;
            }

            var (cx, cy) = projected.Value;

            // Measure the current viewport directly rather than hoping a prior
            // draw pass left the right ortho projection bound — matches
            // Renderer.RenderScreenSpacePointMarker / RenderScreenSpaceFilledCircle,
            // which use the same viewport query + explicit push/pop pattern
            // rather than assuming GL state carries over between calls.
            int[] viewport = new int[4];
            // The viewport array holds x, y, width and height. The ortho box spans exactly those
            // pixels, so one unit is one window pixel, with y growing upward like gluProject's
            // window coordinates.
            GL.glGetIntegerv(GL.GL_VIEWPORT, viewport);
            GL.glMatrixMode(GL.GL_PROJECTION);
            GL.glPushMatrix();
            GL.glLoadIdentity();
            GL.glOrtho(viewport[0], viewport[0] + viewport[2], viewport[1], viewport[1] + viewport[3], -1.0, 1.0);
            GL.glMatrixMode(GL.GL_MODELVIEW);
            GL.glPushMatrix();
            GL.glLoadIdentity();

            GL.glEnable(GL.GL_TEXTURE_2D);
            GL.glBindTexture(GL.GL_TEXTURE_2D, texture.Id);
            // Under GL's default modulate texture environment, a white color leaves the icon's own
            // colors unchanged and only scales its alpha.
            GL.glColor4f(1.0f, 1.0f, 1.0f, alpha);

            // Example: a 24x24 icon projected to (100.4, 50.6) gives left = round(88.4) = 88 and
            // right = 112, top = round(38.6) = 39 and bottom = 63. Math.Round rounds an exact .5
            // to the even neighbour.
            double halfW = texture.Width / 2.0;
            double halfH = texture.Height / 2.0;

            // Round only the origin (top-left) corner and derive the far
            // corner as origin + size, so the quad's width/height always
            // match the texture size exactly at any screen position.
            double left = Math.Round(cx - halfW);
            double right = left + texture.Width;
            double top = Math.Round(cy - halfH);
            double bottom = top + texture.Height;

            // The texture's first row is the bitmap's top row, and in the y-up ortho `bottom`
            // (top + height) is the upper screen edge, so that row is mapped there.
            GL.glBegin(GL.GL_QUADS);
            GL.glTexCoord2f(0f, 1f); GL.glVertex2d(left, top);
            GL.glTexCoord2f(1f, 1f); GL.glVertex2d(right, top);
            GL.glTexCoord2f(1f, 0f); GL.glVertex2d(right, bottom);
            GL.glTexCoord2f(0f, 0f); GL.glVertex2d(left, bottom);
            GL.glEnd();

            GL.glDisable(GL.GL_TEXTURE_2D);

            // The pops mirror the pushes in reverse order: modelview first while it is still
            // current, then projection. This ends in MODELVIEW mode, the same way Renderer's
            // End2DOrtho does.
            GL.glPopMatrix();
            GL.glMatrixMode(GL.GL_PROJECTION);
            GL.glPopMatrix();
            GL.glMatrixMode(GL.GL_MODELVIEW);
            // The bound texture and current color are left as they are;
            // Renderer.Render restores them with its final glPopAttrib().
        }

        // --- Projection helpers ---

        /// <summary>
        /// Projects a 3D world-space point to 2D screen-space pixel coordinates
        /// using the current GL modelview/projection matrices and viewport.
        /// Returns null if the projection fails.
        /// </summary>
        private static (double X, double Y)? Project(double x, double y, double z)
        {
            // Reads the live matrices on each call. RenderIcon calls this before pushing its ortho
            // matrices, which is why the 3D model-view and projection are still in effect here.
            double[] modelview = new double[16];
            double[] projection = new double[16];
            int[] viewport = new int[4];

            GL.glGetDoublev(GL.GL_MODELVIEW_MATRIX, modelview);
            GL.glGetDoublev(GL.GL_PROJECTION_MATRIX, projection);
            GL.glGetIntegerv(GL.GL_VIEWPORT, viewport);

            int result = GL.gluProject(x, y, z, modelview, projection, viewport, out double winX, out double winY, out double winZ);

            // gluProject returns nonzero on success. When it returns zero, the out values are
            // ignored.
            return result != 0 ? (winX, winY) : null;
        }

        // --- Texture loading / caching ---

        private static IconTexture LoadTexture(string filePath)
        {
            // Any exception from decoding, locking or uploading becomes default(IconTexture) with
            // Id 0, which RenderIcon skips and Dispose does not delete.
            try
            {
                using (Bitmap bitmap = new Bitmap(filePath))
                {
                    int width = bitmap.Width;
                    int height = bitmap.Height;

                    // LockBits with Format32bppArgb converts any source pixel format to 4 bytes
                    // per pixel. Each row is width*4 bytes, a multiple of 4, so the upload below
                    // can read the rows as tightly packed.
                    BitmapData bmpData = bitmap.LockBits(
                        new Rectangle(0, 0, width, height),
                        ImageLockMode.ReadOnly,
                        PixelFormat.Format32bppArgb);
                    try
                    {
                        uint[] textureIds = new uint[1];
                        // Binding here changes the GL_TEXTURE_2D binding as a side effect.
                        // RenderIcon binds the returned id itself right after, so this binding is
                        // not relied on.
                        GL.glGenTextures(1, textureIds);
                        uint textureId = textureIds[0];
                        GL.glBindTexture(GL.GL_TEXTURE_2D, textureId);

                        // No mipmaps — icons are drawn 1:1 in screen space
                        // (RenderIcon above).
                        GL.glTexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MIN_FILTER, GL.GL_LINEAR);
                        GL.glTexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MAG_FILTER, GL.GL_LINEAR);

                        // Bitmap's 32bpp ARGB memory layout reads B-G-R-A in
                        // byte order, so it is uploaded as BGRA unsigned bytes.
                        GL.glTexImage2D(
                            GL.GL_TEXTURE_2D,
                            0,
                            GLEXT.GL_RGBA,
                            width,
                            height,
                            0,
                            GLEXT.GL_BGRA_EXT,
                            GL.GL_UNSIGNED_BYTE,
                            bmpData.Scan0);

                        return new IconTexture(textureId, width, height);
                    }
                    finally
                    {
                        // glTexImage2D has already copied the pixels when it returns, so unlocking
                        // here does not affect the uploaded texture.
                        bitmap.UnlockBits(bmpData);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to load icon texture '{filePath}': {ex.Message}");
                return default(IconTexture);
            }
        }

        /// <summary>
        /// Stores whatever LoadTexture returns, including the failed default, so each distinct path
        /// string is loaded at most once.
        /// </summary>
        private IconTexture GetOrLoadTexture(string filePath)
        {
            if (_textures.TryGetValue(filePath, out IconTexture existing))
            {
                return existing;
            }
            IconTexture tex = LoadTexture(filePath);
            _textures[filePath] = tex;
            return tex;
        }

        /// <summary>
        /// Texture deletion only takes effect while a GL context is current. An error on one
        /// texture is ignored, and the cache is emptied anyway, so a later RenderIcon would load
        /// from disk again.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<string, IconTexture> pair in _textures)
            {
                if (pair.Value.Id == 0)
                {
                    // LoadTexture returns default(IconTexture) on failure —
                    // nothing to delete.
                    continue;
                }
                uint[] ids = new uint[] { pair.Value.Id };
                try
                {
                    GL.glDeleteTextures(1, ids);
                }
                catch
                {
                    // The GL context this texture was created in may already
                    // be gone by the time Dispose runs; swallow so the rest of
                    // _textures is still cleared.
                }
            }
            _textures.Clear();
        }
    }
}
