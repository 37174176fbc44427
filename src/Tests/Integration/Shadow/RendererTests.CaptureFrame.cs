/*
 * Frame capture for RendererTests: hooks the active view's BufferSwapNotify, has the renderer draw
 * inside that callback as the add-in does, lets the test read the live GL transforms, and reads
 * the window's pixels back as RGBA bytes, bottom row first.
 */
using System;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using GL = Fennetec.Addin.SW.Shadow.GL;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    public partial class RendererTests
    {
        /// <summary>
        /// Redraws the fixture's view once and returns the pixels captured in its BufferSwap
        /// callback, or a null array when the callback did not run. onFrame runs inside the
        /// callback, after the renderer has drawn.
        /// </summary>
        private static (byte[] pixels, int width, int height) CaptureFrame(
            SketchFixture fixture, Renderer renderer, Action onFrame)
        {
            (byte[] pixels, int width, int height) captured = (null, 0, 0);
            var view = fixture.Doc.ActiveView as ModelView;
            Assert.That(view, Is.Not.Null, "The fixture's document should have an active view");

            DModelViewEvents_BufferSwapNotifyEventHandler handler = () =>
            {
                renderer.Render();
                onFrame?.Invoke();

                // The read starts at window pixel (0, 0) so that pixel indices equal the window
                // coordinates gluProject returns.
                var viewport = new int[4];
                GL.glGetIntegerv((uint)GL.GL_VIEWPORT, viewport);
                int width = viewport[0] + viewport[2];
                int height = viewport[1] + viewport[3];
                var pixels = new byte[width * height * 4];
                GL.glReadPixels(0, 0, width, height, (uint)GLEXT.GL_RGBA, (uint)GL.GL_UNSIGNED_BYTE, pixels);
                captured = (pixels, width, height);
                return 0;
            };

            view.BufferSwapNotify += handler;
            try
            {
                fixture.Doc.GraphicsRedraw2();
            }
            finally
            {
                view.BufferSwapNotify -= handler;
            }
            return captured;
        }
    }
}
