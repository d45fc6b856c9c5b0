/*
 * Draws a waveform by rasterizing WPF polygons with GDI+ into an offscreen bitmap and painting
 * that bitmap in one call, and only when bFastGain is set. Callers fill plgTopList and
 * plgBottomList, set soundPlayer, gain and the four colors, then trigger a render. OnRender turns
 * each polygon into GDI+ points, fills it with a gradient and outlines it. It then converts the
 * bitmap to a frozen BitmapSource through an HBITMAP and releases that handle. Any exception
 * during drawing is swallowed, so a failed frame adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace WPFSoundVisualizationLib
{
    public class WaveformCanvas : Canvas
    {
        /// <summary>
        /// Only Channels is read here, to split the height into per-channel bands; null suppresses
        /// drawing.
        /// </summary>
        public IWaveformPlayer soundPlayer;

        public bool bMouseWheelZooming;

        /// <summary>
        /// OnRender draws nothing unless this is true.
        /// </summary>
        public bool bFastGain;

        /// <summary>
        /// These WPF colors are converted to GDI+ colors with the same ARGB on each render; the
        /// center color sits on a channel's midline and the margin color at the gain-scaled
        /// distance from it.
        /// </summary>
        public System.Windows.Media.Color _colorMargin;
        public System.Windows.Media.Color _colorCenter;
        public System.Windows.Media.Color _colorEnvelopPos;
        public System.Windows.Media.Color _colorEnvelopNeg;

        /// <summary>
        /// Frees the GDI handle returned by GetHbitmap, which the garbage collector does not
        /// reclaim.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            if (bFastGain == false)
            {
                return;
            }
            if (soundPlayer == null)
            {
                return;
            }
            // Only the first polygon of each list is checked for points; later empty polygons
            // still reach the drawing loops.
            if (plgTopList.Count == 0 || plgBottomList.Count == 0)
            {
                return;
            }
            if (plgTopList[0].Points.Count == 0 || plgBottomList[0].Points.Count == 0)
            {
                return;
            }

            System.Drawing.Color cMargin = System.Drawing.Color.FromArgb(_colorMargin.A, _colorMargin.R, _colorMargin.G, _colorMargin.B);
            System.Drawing.Color cCenter = System.Drawing.Color.FromArgb(_colorCenter.A, _colorCenter.R, _colorCenter.G, _colorCenter.B);
            System.Drawing.Color cEnvelopPos = System.Drawing.Color.FromArgb(_colorEnvelopPos.A, _colorEnvelopPos.R, _colorEnvelopPos.G, _colorEnvelopPos.B);
            System.Drawing.Color cEnvelopNeg = System.Drawing.Color.FromArgb(_colorEnvelopNeg.A, _colorEnvelopNeg.R, _colorEnvelopNeg.G, _colorEnvelopNeg.B);

            // Example: a height of 200 with 2 channels gives 50, so the midlines are at 50 and
            // 150; a gain of 1.5 makes gain_channelDiv2 75.
            float channelDiv2 = (float)this.RenderSize.Height / soundPlayer.Channels / 2; //Height of each channel / 2
            float gain_channelDiv2 = channelDiv2 * (float)gain;

            System.Drawing.Pen pleVoiceEnvelop = new System.Drawing.Pen(new System.Drawing.SolidBrush(cEnvelopNeg));
            pleVoiceEnvelop.Width = 0.7f;

            System.Drawing.Pen pleVoiceEnvelop2 = new System.Drawing.Pen(new System.Drawing.SolidBrush(cEnvelopPos));
            pleVoiceEnvelop2.Width = 0.7f;

            try
            {
                // The size is truncated to whole pixels; a zero width or height makes the Bitmap
                // constructor throw, which the empty catch absorbs.
                using (Bitmap bitmap = new Bitmap((int)this.RenderSize.Width, (int)this.RenderSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics gr = Graphics.FromImage(bitmap))
                    {
                        gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                        for (int index = 0; index < plgTopList.Count; index++)
                        {
                            int count = plgTopList[index].Points.Count;
                            PointF[] pointFs = new PointF[count];
                            // The list index picks the channel band, so polygon 1 with channelDiv2
                            // 50 and gain 1 shades from its midline at 150 down to 200.
                            System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(0, ((index * 2) + 1) * channelDiv2), new PointF(0, ((index * 2) + 1) * channelDiv2 + gain_channelDiv2), cCenter, cMargin);
                            linearGradientBrush.GammaCorrection = true;
                            {
                                for (int ptIndex = 0; ptIndex < count; ptIndex++)
                                {
                                    pointFs[ptIndex].X = (float)plgTopList[index].Points[ptIndex].X;
                                    pointFs[ptIndex].Y = (float)plgTopList[index].Points[ptIndex].Y;
                                }
                                // Filling before outlining keeps the outline visible on top of the
                                // fill.
                                gr.FillPolygon(linearGradientBrush, pointFs);
                                gr.DrawPolygon(pleVoiceEnvelop, pointFs);
                            }
                        }

                        for (int index = 0; index < plgBottomList.Count; index++)
                        {
                            int count = plgBottomList[index].Points.Count;
                            PointF[] pointFs = new PointF[count];
                            // Bottom polygons shade upward from the same midline, the mirror of
                            // the top loop.
                            System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(0, ((index * 2) + 1) * channelDiv2), new PointF(0, ((index * 2) + 1) * channelDiv2 - gain_channelDiv2), cCenter, cMargin);
                            linearGradientBrush.GammaCorrection = true;
                            {
                                for (int ptIndex = 0; ptIndex < count; ptIndex++)
                                {
                                    pointFs[ptIndex].X = (float)plgBottomList[index].Points[ptIndex].X;
                                    pointFs[ptIndex].Y = (float)plgBottomList[index].Points[ptIndex].Y;
                                }
                                gr.FillPolygon(linearGradientBrush, pointFs);
                                gr.DrawPolygon(pleVoiceEnvelop2, pointFs);
                            }
                        }
                    }

                    // Memory pressure of 4 bytes per pixel is reported while the unmanaged handle
                    // exists and removed once it is deleted.
                    IntPtr hbitmap = bitmap.GetHbitmap();
                    int memPressure = bitmap.Width * bitmap.Height * 4;
                    GC.AddMemoryPressure(memPressure);
                    System.Windows.Media.Imaging.BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    // The image fills RenderSize, which matches the bitmap apart from truncation.
                    dc.DrawImage(source, new Rect(this.RenderSize));
                    DeleteObject(hbitmap);
                    GC.RemoveMemoryPressure(memPressure);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Points are copied straight into the bitmap, so they must already be in canvas pixel
        /// coordinates.
        /// </summary>
        public List<Polygon> plgTopList = new List<Polygon>();
        public List<Polygon> plgBottomList = new List<Polygon>();

        /// <summary>
        /// Gain changes only the gradient length, not the polygon points.
        /// </summary>
        public double gain = 1.0;

        public WaveformCanvas()
        {
        }
    }
}
