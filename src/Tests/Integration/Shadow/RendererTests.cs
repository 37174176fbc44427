/*
 * Integration tests drive the add-in's Renderer: three check that HasGeometry follows what
 * SetGeometry and Clear hand it, and one draws a checkerboard PNG icon into a live sketch and
 * inspects the captured framebuffer. For that test, CaptureIconOffGrid first captures a probe
 * frame to learn how sketch coordinates map to window pixels. It then moves the icon so its
 * unsnapped corner would sit a fixed fraction off the pixel grid, and captures again.
 * AssertCheckerboardIconDrawn finds the icon's magenta pixels and checks its size, its snapped
 * corner, its unblended colours and its half opacity. ProjectToWindow reads the current GL
 * transforms, so it is only called from the callbacks handed to CaptureFrame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Fennetec.Addin.SW.Common;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using Color = System.Drawing.Color;
using GL = Fennetec.Addin.SW.Shadow.GL;
using Icon = Fennetec.Addin.SW.Shadow.Icon;
using Point = Fennetec.Addin.SW.Common.Point;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    [TestFixture]
    [Category("Integration")]
    public partial class RendererTests
    {
        private readonly ISldWorks _swApp;

        /// <summary>
        /// These must match the checkerboard bitmap's size, since the assertions expect exactly
        /// IconW by IconH icon pixels on screen; both are odd, so half the size is 11.5 by 7.5
        /// pixels.
        /// </summary>
        private const int IconW = 23;
        private const int IconH = 15;
        private const double OffGrid = 0.4; // fraction of a pixel the unsnapped icon's corner sits off the grid by

        public RendererTests(ISldWorks swApp) => _swApp = swApp;

        [Test]
        public void Clear_RemovesAllGeometry()
        {
            // A single line in one group is enough geometry for HasGeometry to turn true before
            // Clear is checked.
            var renderer = new Renderer();
            var groups = new List<GeometryGroup>
            {
                new GeometryGroup { ShouldHighlight = true, Lines = { new Line(0, 0, 0, 1, 0, 0) } }
            };
            renderer.SetGeometry(groups);
            Assert.That(renderer.HasGeometry, Is.True);

            renderer.Clear();

            Assert.That(renderer.HasGeometry, Is.False);
        }

        [Test]
        public void SetGeometry_Null_ClearsGeometry()
        {
            var renderer = new Renderer();
            var groups = new List<GeometryGroup>
            {
                new GeometryGroup
                {
                    ShouldHighlight = true,
                    Curves = { new TessellatedCurve(new[]
                    {
                        new Point(0, 0, 0), new Point(0.05, 0, 0), new Point(0.05, 0.05, 0)
                    }, true, false) }
                }
            };
            renderer.SetGeometry(groups);
            Assert.That(renderer.HasGeometry, Is.True);

            // Null is treated as clearing, not rejected, so HasGeometry goes back to false.
            renderer.SetGeometry(null);

            Assert.That(renderer.HasGeometry, Is.False);
        }

        [Test]
        public void HasGeometry_EmptyGroups_ReturnsFalse()
        {
            var renderer = new Renderer();
            // The group holds no lines, curves or icons, so HasGeometry depends on what the groups
            // contain, not on how many groups there are.
            var groups = new List<GeometryGroup> { new GeometryGroup { ShouldHighlight = true } };
            renderer.SetGeometry(groups);

            Assert.That(renderer.HasGeometry, Is.False);
        }

        // ---- Icons ---------------------------------------------------------

        [Test]
        public void RenderIcon_DrawsOnWholePixelsAtNativeSizeAndIconOpacity()
        {
            // A checkerboard icon: a blend at a fractional corner would mix its two colours together.
            // Adjacent pixels alternate, so pixel (x, y) is magenta when x + y is even; magenta
            // has no green and lime has no red, which the assertions use to tell them apart and to
            // spot any mix. The finally block deletes the PNG even when an assertion fails.
            var iconPath = SaveIconPng((x, y) => (x + y) % 2 == 0 ? Color.Magenta : Color.Lime);

            try
            {
                using (var fixture = new SketchFixture(_swApp))
                {
                    var renderer = new Renderer();

                    AssertCheckerboardIconDrawn(
                        CaptureIconOffGrid(fixture, renderer, iconPath, 0.02, 0.01), "default view");

                    // Zooming to the box from (0, 0, 0) to (0.05, 0.03, 0) changes the
                    // sketch-to-window scale, so the off-grid shift is solved again under the new
                    // view.
                    fixture.Doc.ViewZoomTo2(0, 0, 0, 0.05, 0.03, 0);
                    AssertCheckerboardIconDrawn(
                        CaptureIconOffGrid(fixture, renderer, iconPath, 0.02, 0.01), "zoomed in");
                }
            }
            finally
            {
                File.Delete(iconPath);
            }
        }

        [Test]
        public void RenderIcon_DrawsThePngsTopRowsAtTheTop()
        {
            // The PNG's upper half is magenta and its lower half lime.
            var iconPath = SaveIconPng((x, y) => y < IconH / 2 ? Color.Magenta : Color.Lime);

            try
            {
                using (var fixture = new SketchFixture(_swApp))
                {
                    var renderer = new Renderer();
                    ShowIcon(renderer, iconPath, 0.02, 0.01);
                    (double X, double Y) s = default;
                    var (pixels, w, _) = CaptureFrame(fixture, renderer, () => s = ProjectToWindow(0.02, 0.01));
                    Assert.That(pixels, Is.Not.Null, "BufferSwap should capture pixels");

                    // Window rows count up from the bottom, so four rows above the anchor lie in
                    // the icon's upper half and four below it in its lower half.
                    int Index(int rowOffset) => (((int)s.Y + rowOffset) * w + (int)s.X) * 4;
                    int above = Index(4), below = Index(-4);
                    Assert.That(pixels[above] - pixels[above + 1], Is.GreaterThan(60), "Magenta above the anchor");
                    Assert.That(pixels[below + 1] - pixels[below], Is.GreaterThan(60), "Lime below the anchor");
                }
            }
            finally
            {
                File.Delete(iconPath);
            }
        }

        /// <summary>
        /// Saves an IconW by IconH PNG, pixel (x, y) (row 0 at the top) in colorAt(x, y), under a
        /// unique temp path from a Guid so the Icon can load it from disk; the caller deletes it.
        /// </summary>
        private static string SaveIconPng(Func<int, int, Color> colorAt)
        {
            var iconPath = Path.Combine(
                Path.GetTempPath(),
                $"fennetec_icon_{Guid.NewGuid():N}.png");
            using (var bitmap = new Bitmap(IconW, IconH, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < IconH; y++)
                {
                    for (int x = 0; x < IconW; x++)
                    {
                        bitmap.SetPixel(x, y, colorAt(x, y));
                    }
                }
                bitmap.Save(iconPath, ImageFormat.Png);
            }
            return iconPath;
        }

        /// <summary>
        /// Shows the icon near (x, y), moved so its unsnapped corner would sit OffGrid of a pixel past the
        /// pixel grid, and captures a frame together with the window position of the icon's anchor.
        /// </summary>
        private static ((byte[] pixels, int width, int height) capture, double sx, double sy) CaptureIconOffGrid(
            SketchFixture fixture, Renderer renderer, string iconPath, double x, double y)
        {
            (double X, double Y) s0 = default;
            (double X, double Y) sdx = default;
            (double X, double Y) sdy = default;
            // The first frame only probes the view: the window positions of (x, y) and of points
            // 0.001 further along each sketch axis are recorded.
            ShowIcon(renderer, iconPath, x, y);
            Assert.That(
                CaptureFrame(fixture, renderer, () =>
                {
                    s0 = ProjectToWindow(x, y);
                    sdx = ProjectToWindow(x + 0.001, y);
                    sdy = ProjectToWindow(x, y + 0.001);
                }).Item1,
                Is.Not.Null, "BufferSwap should run the probe frame");

            // The window shift that puts the icon's corner OffGrid past the grid line below it.
            double frameX0 = s0.X - (IconW / 2.0);
            // frameX0 and frameY0 are the icon's lower-left window corner, 11.5 and 7.5 pixels
            // left of and below the anchor.
            double frameY0 = s0.Y - (IconH / 2.0);
            // Example: with s0.X = 100.0, frameX0 = 88.5 and px = 88 + 0.4 - 88.5 = -0.1, so
            // moving the anchor 0.1 pixels left puts the corner at 88.4; px always lies in (-0.6,
            // 0.4].
            double px = Math.Floor(frameX0) + OffGrid - frameX0;
            double py = Math.Floor(frameY0) + OffGrid - frameY0;

            // Window pixels per sketch unit along each sketch axis; solving the 2x2 system turns the
            // window shift into a sketch-plane shift.
            double dxByX = (sdx.X - s0.X) / 0.001;
            // Each is a finite difference over the 0.001 step; for example dxByY is how far window
            // x moves per unit of sketch y.
            double dxByY = (sdy.X - s0.X) / 0.001;
            double dyByX = (sdx.Y - s0.Y) / 0.001;
            double dyByY = (sdy.Y - s0.Y) / 0.001;
            double det = dxByX * dyByY - dxByY * dyByX;
            // A near-zero determinant means both sketch axes project onto one window line, and the
            // system below has no solution.
            Assert.That(Math.Abs(det), Is.GreaterThan(1e-9), "The sketch plane faces the view");

            // Cramer's rule on the matrix [dxByX dxByY; dyByX dyByY] times the sketch shift equals
            // (px, py) gives the sketch shift that produces the wanted window shift.
            double wx = x + (dyByY * px - dxByY * py) / det;
            double wy = y + (dxByX * py - dyByX * px) / det;
            // The anchor's window position is read in the second frame itself, so the assertions
            // test where the icon actually landed, not the estimate.
            ShowIcon(renderer, iconPath, wx, wy);
            (double X, double Y) s = default;
            var captured = CaptureFrame(fixture, renderer, () => s = ProjectToWindow(wx, wy));
            return (captured, s.X, s.Y);
        }

        private static void ShowIcon(Renderer renderer, string iconPath, double x, double y)
        {
            // Each call builds a new single-group list holding only this icon, with highlighting
            // off and 0.5f as the opacity the assertions later measure.
            var groups = new List<GeometryGroup>
            {
                new GeometryGroup
                {
                    ShouldHighlight = false,
                    Icons = { new Icon(iconPath, x, y, 0, 0.5f) }
                }
            };
            renderer.SetGeometry(groups);
        }

        /// <summary>
        /// The window position GL draws the point (x, y, 0) of the sketch plane at, from the transforms
        /// glGetDoublev() reports.
        /// </summary>
        private static (double X, double Y) ProjectToWindow(double x, double y)
        {
            // gluProject maps (x, y, 0) through both matrices and the viewport into window
            // coordinates whose y counts up from the viewport's bottom; the depth output is
            // discarded.
            var modelview = new double[16];
            var projection = new double[16];
            var viewport = new int[4];
            GL.glGetDoublev((uint)GL.GL_MODELVIEW_MATRIX, modelview);
            GL.glGetDoublev((uint)GL.GL_PROJECTION_MATRIX, projection);
            GL.glGetIntegerv((uint)GL.GL_VIEWPORT, viewport);
            GL.gluProject(x, y, 0, modelview, projection, viewport, out double sx, out double sy, out _);
            return (sx, sy);
        }

        private static void AssertCheckerboardIconDrawn(
            ((byte[] pixels, int width, int height) capture, double sx, double sy) capture, string view)
        {
            (byte[] pixels, int w, int h) = capture.capture;
            (double sx, double sy) = (capture.sx, capture.sy);
            Assert.That(pixels, Is.Not.Null, $"BufferSwap should capture pixels ({view})");

            // sx/sy are the window position of the icon's centre: window y runs from the bottom up.
            double frameX = sx - (IconW / 2.0);
            double frameY = sy - (IconH / 2.0);
            // The fraction is checked again because the shift was solved from a linear estimate;
            // the 0.05 tolerance allows for its error.
            Assert.That(frameX - Math.Floor(frameX), Is.EqualTo(OffGrid).Within(0.05),
                $"Unsnapped, the icon's left edge would be off the pixel grid ({view})");
            Assert.That(frameY - Math.Floor(frameY), Is.EqualTo(OffGrid).Within(0.05),
                $"Unsnapped, the icon's bottom edge would be off the pixel grid ({view})");

            // An icon pixel reads as magenta: red and blue both well above green.
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            // Each pixel is four bytes, red, green, blue, alpha, with row 0 at the bottom of the
            // window, the same direction as gluProject's y, so minY compares with frameY without
            // flipping.
            for (int py = 0; py < h; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    int i = (py * w + px) * 4;
                    // Lime cells and the background fail this test, so the box spans magenta cells
                    // only; all four corners of a 23 by 15 board have even x + y and are magenta,
                    // so the box still covers the whole icon.
                    bool iconTinted = pixels[i] - pixels[i + 1] > 80 && pixels[i + 2] - pixels[i + 1] > 80;
                    if (!iconTinted)
                    {
                        continue;
                    }
                    minX = Math.Min(minX, px);
                    maxX = Math.Max(maxX, px);
                    minY = Math.Min(minY, py);
                    maxY = Math.Max(maxY, py);
                }
            }
            // maxX stays at -1 when no pixel passes the test.
            Assert.That(maxX, Is.GreaterThanOrEqualTo(0), $"The icon is drawn ({view})");
            Assert.That((maxX - minX + 1, maxY - minY + 1), Is.EqualTo((IconW, IconH)),
                $"The icon keeps its PNG's {IconW}x{IconH} size ({view})");
            // Example: a corner at 88.4 must be drawn starting at column 88.
            Assert.That((minX, minY), Is.EqualTo(((int)Math.Round(frameX), (int)Math.Round(frameY))),
                $"The icon's corner is snapped to the nearest pixel ({view})");

            // Every icon pixel keeps one of the PNG's two checkerboard colours; a blend at a fractional
            // corner would have mixed the two colours together.
            for (int py = 0; py < IconH; py++)
            {
                for (int px = 0; px < IconW; px++)
                {
                    // Offsets are taken from the corner found above, so only the icon's own pixels
                    // are checked.
                    int i = ((minY + py) * w + minX + px) * 4;
                    int greenMinusRed = pixels[i + 1] - pixels[i];
                    // Because IconH - 1 = 14 is even, reversing the rows keeps every (px + py)
                    // parity, so this test holds whichever way up the PNG lands.
                    bool magenta = (px + py) % 2 == 0;
                    // A blend of the two colours pulls green - red towards zero, failing both the
                    // below -80 and above 80 tests.
                    if (!(magenta ? greenMinusRed < -80 : greenMinusRed > 80))
                    {
                        Assert.Fail($"Icon pixel ({px}, {py}) is blended: green - red = " +
                            $"{greenMinusRed} ({view})");
                    }
                }
            }

            // Example: the probe sits 11 columns and 7 rows into the icon, and 11 + 7 = 18 is
            // even, matching the checkerboard's magenta cells.
            int probeColumn = minX + (IconW / 2) + (int)Math.Abs(OffGrid);
            int probeRow = minY + (IconH / 2) + (int)Math.Abs(OffGrid);
            byte iconGreen = pixels[(probeRow * w + probeColumn) * 4 + 1];
            // The background sample is on the same row, four pixels left of the icon, clamped to
            // column 0 when the icon starts near the window's edge.
            byte outsideGreen = pixels[(probeRow * w + Math.Max(0, minX - 4)) * 4 + 1];
            // The probe is a magenta pixel, which has no green: at half opacity it keeps half the
            // background's green.
            Assert.That(iconGreen, Is.EqualTo(outsideGreen * 0.5).Within(12),
                $"The icon draws at its own 0.5 opacity ({view})");
        }

        /// <summary>
        /// Saves a captured framebuffer as a PNG under the local application data folder.
        /// </summary>
        private static string SaveFramebufferPng(byte[] pixels, int w, int h, string fileName)
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Fennetec", "Screenshots");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, fileName);
            using (var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, w, h),
                    ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < h; y++)
                {
                    int srcRow = (h - 1 - y) * w * 4; // glReadPixels rows run bottom-up
                    int dstRow = y * locked.Stride;
                    for (int x = 0; x < w; x++)
                    {
                        int si = srcRow + x * 4;
                        int di = dstRow + x * 4;
                        // Bytes are read in red, green, blue, alpha order and written in blue,
                        // green, red, alpha order, the memory layout of Format32bppArgb.
                        Marshal.WriteByte(locked.Scan0, di, pixels[si + 2]);     // BGRA
                        Marshal.WriteByte(locked.Scan0, di + 1, pixels[si + 1]);
                        Marshal.WriteByte(locked.Scan0, di + 2, pixels[si]);
                        Marshal.WriteByte(locked.Scan0, di + 3, pixels[si + 3]);
                    }
                }
                // UnlockBits commits the written bytes to the bitmap before Save encodes it.
                bitmap.UnlockBits(locked);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }
    }
}
