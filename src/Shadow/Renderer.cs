/*
 * Holds geometry groups handed in from outside and draws them as an overlay in the current GL
 * context. SetGeometry and Clear replace the group list, and SetDofGeometry and ClearDof replace a
 * separate degree-of-freedom group; HasGeometry lets Render run only when either has something to
 * draw. Render saves all GL attributes, turns off lighting and depth testing and enables alpha
 * blending. It then draws each group's lines, curves, optional point markers and icons in the
 * group's color, draws the DOF points as translucent screen-space discs, and restores the
 * attributes. Screen-space marks go through ProjectToScreen and a Begin2DOrtho/End2DOrtho pair,
 * and icons go to the owned IconRenderer, which Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetec.Addin.SW.Common;
using Point = Fennetec.Addin.SW.Common.Point;

namespace Fennetec.Addin.SW.Shadow
{
    /// <summary>
    /// Core rendering engine that receives plain geometry data (from Calculator)
    /// and draws it using OpenGL. Called from AddinCore's handler of the model
    /// view's BufferSwapNotify.
    /// </summary>
    public class Renderer : IDisposable
    {
        /// <summary>
        /// Set once per Render before any group, so lines, curves and point crosses all share this
        /// width.
        /// </summary>
        private readonly float _lineWidth     = 5f;

        private readonly IconRenderer _iconRenderer = new IconRenderer();

        /// <summary>
        /// Never null, because SetGeometry substitutes an empty list for null and Clear assigns a
        /// fresh one. The list passed to SetGeometry is held by reference.
        /// </summary>
        private List<GeometryGroup> _groups = new List<GeometryGroup>();

        public void SetGeometry(List<GeometryGroup> groups)
        {
            _groups = groups ?? new List<GeometryGroup>();
        }

        public void Clear()
        {
            _groups = new List<GeometryGroup>();
        }

        /// <summary>
        /// False when no group has drawable content and the DOF group is missing or empty; Render
        /// then returns without touching any GL state.
        /// </summary>
        public bool HasGeometry => _groups.Any(g => g.HasDrawable) || (_dofGroup != null && _dofGroup.Points.Count > 0);

        public void Render()
        {
            if (!HasGeometry)
            {
                return;
            }

            // GL_ALL_ATTRIB_BITS covers enable flags, blend function, line width, stipple, current
            // color and texture binding, so everything changed below, including what IconRenderer
            // leaves bound, is restored by the matching glPopAttrib. Matrices are not attribute
            // state, which is why the 2D helpers push and pop them separately.
            GL.glPushAttrib(GL.GL_ALL_ATTRIB_BITS);

            GL.glDisable(GL.GL_LIGHTING);
            // With depth testing off, overlay geometry shows even where the model is in front of
            // it, and later draws cover earlier ones.
            GL.glDisable(GL.GL_DEPTH_TEST);
            GL.glEnable(GL.GL_BLEND);
            GL.glBlendFunc(GL.GL_SRC_ALPHA, GL.GL_ONE_MINUS_SRC_ALPHA);

            GL.glLineWidth(_lineWidth);

            foreach (GeometryGroup group in _groups)
            {
                // An explicit group color wins; otherwise ShouldHighlight picks between the
                // two shared colors. glColor4f takes floats on a 0 to 1 scale, the scale
                // DofColor below uses.
                Color geometryColor = group.Color ?? (group.ShouldHighlight ? ShadowColors.Primary : ShadowColors.Secondary);
                GL.glColor4f(geometryColor.R, geometryColor.G, geometryColor.B, geometryColor.A);

                // Within a group, lines, curves, markers and icons are drawn in that order,
                // and with depth testing off each later group draws over the earlier ones.
                foreach (Line line in group.Lines)
                {
                    RenderLine(line);
                }

                foreach (TessellatedCurve curve in group.Curves)
                {
                    RenderCurve(curve);
                }

                // Point markers are currently disabled (RenderPointMarkers).
                if (RenderPointMarkers)
                {
                    foreach (Point point in group.Points)
                    {
                        RenderScreenSpacePointMarker(point.X, point.Y, point.Z, PointMarkerPixels);
                    }
                }

                // IconRenderer sets the current color to white with the icon's alpha and
                // rebinds textures. The next group resets the color at the top of the loop,
                // and the DOF block sets its own.
                foreach (Icon icon in group.Icons)
                {
                    _iconRenderer.RenderIcon(icon.FilePath, icon.X, icon.Y, icon.Z, icon.Opacity);
                }
            }

            // DOF markers: rendered after every group's normal geometry so
            // the translucent fill always sits on top of whatever it overlaps.
            if (_dofGroup != null && _dofGroup.Points.Count > 0)
            {
                GL.glColor4f(DofColor.R, DofColor.G, DofColor.B, DofColor.A);
                foreach (Point point in _dofGroup.Points)
                {
                    RenderScreenSpaceFilledCircle(point.X, point.Y, point.Z, DofMarkerPixels);
                }
            }

            GL.glFlush();
            GL.glPopAttrib();
        }

        private void RenderLine(Line line)
        {
            // Factor 1 with pattern 0xFF gives 8 pixels on and 8 off, repeating every 16 pixels.
            // Stipple is disabled again after each construction line so the solid lines that
            // follow are not dashed.
            if (line.Construction)
            {
                GL.glEnable(GL.GL_LINE_STIPPLE);
                GL.glLineStipple(1, 0xFF);
            }

            GL.glBegin(GL.GL_LINES);
                GL.glVertex3d(line.X1, line.Y1, line.Z1);
                GL.glVertex3d(line.X2, line.Y2, line.Z2);
            GL.glEnd();

            if (line.Construction)
            {
                GL.glDisable(GL.GL_LINE_STIPPLE);
            }
        }

        private void RenderCurve(TessellatedCurve curve)
        {
            // A null array or a single point has no segment to draw, so it is skipped before any
            // GL state changes.
            if (curve.Points == null || curve.Points.Length < 2)
            {
                return;
            }

            if (curve.Construction)
            {
                GL.glEnable(GL.GL_LINE_STIPPLE);
                GL.glLineStipple(1, 0xFF);
            }

            // GL_LINE_LOOP adds the segment from the last point back to the first, so closed
            // curves need not repeat their start point.
            GL.glBegin(curve.IsClosed ? GL.GL_LINE_LOOP : GL.GL_LINE_STRIP);
            foreach (Point point in curve.Points)
            {
                GL.glVertex3d(point.X, point.Y, point.Z);
            }
            GL.glEnd();

            if (curve.Construction)
            {
                GL.glDisable(GL.GL_LINE_STIPPLE);
            }
        }

        /// <summary>
        /// Renders a <paramref name="pixelRadius"/>-pixel-radius cross
        /// (horizontal + vertical line) centered on the (x, y, z) point.
        ///
        /// Drawn entirely in window space (via Begin2DOrtho) rather
        /// than through the live model-view transform, so a point's
        /// drawn footprint is always the same on-screen pixel size
        /// regardless of zoom level or sketch size.
        /// </summary>
        private void RenderScreenSpacePointMarker(double wx, double wy, double wz, double pixelRadius)
        {
            (double screenX, double screenY)? projected = ProjectToScreen(wx, wy, wz);
            if (!projected.HasValue)
            {
                return;
            }

            var (sx, sy) = projected.Value;

            // Begin2DOrtho must come only after ProjectToScreen, because the projection reads the
            // live 3D matrices that Begin2DOrtho replaces.
            Begin2DOrtho();

            // Example: at sx = 200, sy = 150 with pixelRadius 10, the cross spans x 190 to 210 and
            // y 140 to 160.
            GL.glBegin(GL.GL_LINES);
                GL.glVertex2d(sx - pixelRadius, sy);
                GL.glVertex2d(sx + pixelRadius, sy);

                GL.glVertex2d(sx, sy - pixelRadius);
                GL.glVertex2d(sx, sy + pixelRadius);
            GL.glEnd();

            End2DOrtho();
        }

        /// <summary>
        /// Renders a <paramref name="pixelRadius"/>-pixel-radius filled circle
        /// centered on the (x, y, z) point, in screen space via Begin2DOrtho/
        /// End2DOrtho rather than the live model-view transform, so its drawn
        /// size is always the same on-screen pixel footprint regardless of
        /// zoom level — the same reasoning RenderScreenSpacePointMarker above
        /// applies to point markers.
        ///
        /// The triangle fan uses the center vertex plus DofCircleSegments + 1
        /// rim vertices; the last rim vertex repeats the first to close the
        /// circle.
        /// </summary>
        private void RenderScreenSpaceFilledCircle(double wx, double wy, double wz, double pixelRadius)
        {
            (double screenX, double screenY)? projected = ProjectToScreen(wx, wy, wz);
            if (!projected.HasValue)
            {
                return;
            }

            var (sx, sy) = projected.Value;

            Begin2DOrtho();

            // With 24 segments each step is 15 degrees. A DOF point at (300, 200) with radius 12
            // gets its first rim vertex at (312, 200) and its top point at (300, 212).
            GL.glBegin(GL.GL_TRIANGLE_FAN);
                GL.glVertex2d(sx, sy);
                for (int i = 0; i <= DofCircleSegments; i++)
                {
                    double angle = 2.0 * Math.PI * i / DofCircleSegments;
                    GL.glVertex2d(
                        sx + pixelRadius * Math.Cos(angle),
                        sy + pixelRadius * Math.Sin(angle));
                }
            GL.glEnd();

            End2DOrtho();
        }

        /// <summary>
        /// A half-length: the cross spans twice this, 20 pixels, in each direction.
        /// </summary>
        private const double PointMarkerPixels = 10.0;
        private const int DofCircleSegments = 24;
        /// <summary>
        /// Drawn apart from _groups. Only its Points are used, always in DofColor and never in the
        /// group's own color.
        /// </summary>
        private GeometryGroup _dofGroup;

        public void SetDofGeometry(GeometryGroup group)
        {
            _dofGroup = group;
        }

        public void ClearDof()
        {
            _dofGroup = null;
        }

        private const double DofMarkerPixels = 12.0;
        private static readonly bool RenderPointMarkers = false;

        /// <summary>
        /// Red at 35% opacity; with the SRC_ALPHA blend set in Render, the model shows through each
        /// disc.
        /// </summary>
        private static readonly Color DofColor = new Color(1f, 0f, 0f, 0.35f);

        /// <summary>
        /// Projects a world-space point to 2D window coordinates using the
        /// current model-view/projection matrices and viewport — same routine
        /// as IconRenderer.Project. Returns null if the projection fails.
        /// </summary>
        private static (double X, double Y)? ProjectToScreen(double wx, double wy, double wz)
        {
            double[] modelview = new double[16];
            double[] projection = new double[16];
            int[] viewport = new int[4];

            GL.glGetDoublev(GL.GL_MODELVIEW_MATRIX, modelview);
            GL.glGetDoublev(GL.GL_PROJECTION_MATRIX, projection);
            GL.glGetIntegerv(GL.GL_VIEWPORT, viewport);

            int result = GL.gluProject(wx, wy, wz, modelview, projection, viewport, out double winX, out double winY, out double winZ);

            return result != 0 ? (winX, winY) : null;
        }

        /// <summary>
        /// Switches the projection matrix to a plain window-pixel ortho matrix
        /// (origin at the viewport's own bottom-left corner, 1 unit = 1 pixel)
        /// and the modelview matrix to identity, for drawing overlays whose
        /// size should be independent of zoom level. Pair with End2DOrtho.
        /// </summary>
        private static void Begin2DOrtho()
        {
            int[] viewport = new int[4];
            GL.glGetIntegerv(GL.GL_VIEWPORT, viewport);

            GL.glMatrixMode(GL.GL_PROJECTION);
            GL.glPushMatrix();
            GL.glLoadIdentity();
            // viewport[0] + viewport[2] is the right edge. A viewport of 0, 0, 800, 600 maps x
            // 0..800 and y 0..600 one-to-one to pixels.
            GL.glOrtho(viewport[0], viewport[0] + viewport[2], viewport[1], viewport[1] + viewport[3], -1.0, 1.0);

            GL.glMatrixMode(GL.GL_MODELVIEW);
            GL.glPushMatrix();
            GL.glLoadIdentity();
        }

        /// <summary>
        /// Must follow exactly one Begin2DOrtho. It pops modelview first, since that mode is
        /// current at that point, then projection, and leaves MODELVIEW current.
        /// </summary>
        private static void End2DOrtho()
        {
            GL.glPopMatrix();
            GL.glMatrixMode(GL.GL_PROJECTION);
            GL.glPopMatrix();
            GL.glMatrixMode(GL.GL_MODELVIEW);
        }

        public void Dispose()
        {
            // Releases the icon textures through IconRenderer.Dispose, so it has the same need for
            // a current GL context.
            _iconRenderer?.Dispose();
        }
    }
}
