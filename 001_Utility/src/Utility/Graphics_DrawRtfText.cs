/*
 * Draws RTF text onto a Graphics by loading it into one hidden rich edit control, letting the
 * control render into an enhanced metafile sized to the layout area, and then drawing that
 * metafile scaled onto the target. DrawRtfText is the entry point: it creates the shared control
 * on first use, sets its RTF and calls RenderToMetafile. RenderToMetafile converts the area to
 * hundredths of a millimetre for the metafile frame and to twips for the control, then corrects
 * for the ratio between the screen's physical and logical resolution and applies the zoom factor.
 * The two paragraph helpers send the same paragraph-format message with different line spacing
 * values.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Utility
{
    /// <summary>
    /// ridisegna il testo datogli come parametro.
    /// </summary>
    public static class Graphics_DrawRtfText
    {
        /// <summary>
        /// One control is created on the first call and reused by every later call; each call
        /// overwrites its content, so calls must not overlap.
        /// </summary>
        private static RtfTextBox rich;

        /// <summary>
        /// disegna il testo dato con font passato.
        /// </summary>
        public static void DrawRtfText(this Graphics graphics, string rtf, RectangleF layoutArea, float xFactor)
        {
            if (rich == null)
            {
                rich = new RtfTextBox();
            }
            // Setting Rtf replaces the whole content, so nothing from a previous call survives
            // into this rendering.
            rich.Rtf = rtf;
            rich.RenderToMetafile(graphics, layoutArea, xFactor);
        }

        /// <summary>
        /// gestione del text sul diagramma.
        /// </summary>
        private class RtfTextBox : RichTextBox
        {
            /// <summary>
            /// imposta l'interlinea della selezione in base alla dimensione del font.
            /// </summary>
            public void ApplyFontSizeToSelection()
            {
                NativeMethods.ParagraphFormat pf = new NativeMethods.ParagraphFormat();
                pf.Size = Marshal.SizeOf(pf);
                // The mask includes space-after while SpaceAfter stays 0, so the message also sets
                // the spacing after each selected paragraph to zero.
                pf.Mask = NativeMethods.PFM_SPACEAFTER | NativeMethods.PFM_LINESPACING;
                // Line spacing is 22 times the selection font size in points, truncated: a 10 pt
                // font gives 220, a 10.5 pt font gives 231.
                pf.LineSpacing = (int)(22 * SelectionFont.SizeInPoints);
                pf.LineSpacingRule = 4;
                NativeMethods.SendMessage(Handle, NativeMethods.EM_SETPARAFORMAT, 0, ref pf);
            }

            /// <summary>
            /// imposta l'interlinea della selezione al valore dato.
            /// </summary>
            public void ApplySelectionSize(int lineSpacing)
            {
                NativeMethods.ParagraphFormat pf = new NativeMethods.ParagraphFormat();
                pf.Size = Marshal.SizeOf(pf);
                pf.Mask = NativeMethods.PFM_SPACEAFTER | NativeMethods.PFM_LINESPACING;
                // Unlike ApplyFontSizeToSelection, the caller's value is passed through without
                // any conversion.
                pf.LineSpacing = lineSpacing;
                pf.LineSpacingRule = 4;
                NativeMethods.SendMessage(Handle, NativeMethods.EM_SETPARAFORMAT, 0, ref pf);
            }
            /// <summary>
            /// usa il controllo RichEdit 2.0 se la libreria e' disponibile.
            /// </summary>
            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams p = base.CreateParams;
                    // The window class below is only usable once the library is loaded; if loading
                    // fails, the base parameters are returned unchanged.
                    if (NativeMethods.LoadLibrary("RichEd20.dll") != IntPtr.Zero)
                    {
                        p.ExStyle |= 0x0020;
                        p.ClassName = "RICHEDIT20W";
                    }
                    return p;
                }
            }
            private void SizeToHimetric(Graphics g, ref SizeF size)
            {
                // Converts pixels to hundredths of a millimetre, the unit the Metafile frame
                // rectangle expects; 96 px at 96 dpi gives 2540.
                size.Width = size.Width * 2540 / g.DpiX;
                size.Height = size.Height * 2540 / g.DpiY;
            }

            /// <summary>
            /// disegna il testo rtf nell'area data passando per un metafile.
            /// </summary>
            public void RenderToMetafile(Graphics graphicsMain, RectangleF layoutArea, float xFactor)
            {
                SizeF mfSize = layoutArea.Size;
                // After this call mfSize is in hundredths of a millimetre, the unit the metafile
                // frame and the twip conversion below both start from.
                SizeToHimetric(graphicsMain, ref mfSize);
                // The screen HDC only serves as the reference device for the metafile and is
                // released at once, since the Graphics cannot draw while its HDC is held.
                IntPtr hdc = graphicsMain.GetHdc();
                Metafile mf = new Metafile(
                    hdc,
                    new RectangleF(0, 0, mfSize.Width, mfSize.Height));
                graphicsMain.ReleaseHdc(hdc);
                Graphics g = Graphics.FromImage(mf);
                IntPtr metafileHdc = g.GetHdc();
                NativeMethods.PageRect formatRect;
                formatRect.Left = 0;
                formatRect.Top = 0;
                // Hundredths of a millimetre become twips (2540 and 1440 per inch), rounded to
                // nearest by adding half the divisor: 2540 gives (3657600 + 1270) / 2540 = 1440.
                formatRect.Right = (int)((1440f * mfSize.Width + 1270) / 2540);
                formatRect.Bottom = (int)((1440f * mfSize.Height + 1270) / 2540);

                NativeMethods.FormatRange fr = new NativeMethods.FormatRange();
                // CpMin 0 with CpMax -1 selects the whole text; the same rectangle is both draw
                // and page area and the message's return value is not checked, so text that does
                // not fit is not drawn.
                fr.Range.CpMax = -1;
                fr.Range.CpMin = 0;
                fr.Hdc = metafileHdc;
                // Using the metafile HDC as the target too makes the control lay out the text for
                // the device it draws on.
                fr.HdcTarget = metafileHdc;
                fr.DrawArea = formatRect;
                fr.PageArea = formatRect;

                // A wParam of 1 makes the control draw the range, not only measure it.
                IntPtr renderFlag = new IntPtr(1);
                IntPtr lparam = IntPtr.Zero;
                // The message takes a pointer, so the structure is copied into unmanaged memory,
                // which is freed only after both messages have been sent.
                lparam = Marshal.AllocCoTaskMem(Marshal.SizeOf(fr));
                Marshal.StructureToPtr(fr, lparam, false);

                NativeMethods.SendMessage(Handle, NativeMethods.EM_FORMATRANGE, renderFlag, lparam);
                // A null lParam tells the control to release its cached formatting information; it
                // has to follow the drawing call.
                NativeMethods.SendMessage(Handle, NativeMethods.EM_FORMATRANGE, renderFlag, IntPtr.Zero);
                Marshal.FreeCoTaskMem(lparam);
                g.ReleaseHdc(metafileHdc);
                // Disposing g ends the recording, so the metafile can be drawn below.
                g.Dispose();

                hdc = graphicsMain.GetHdc();
                int horzsize = NativeMethods.GetDeviceCaps(hdc, NativeMethods.DeviceCapability.HORZSIZE);
                int vertsize = NativeMethods.GetDeviceCaps(hdc, NativeMethods.DeviceCapability.VERTSIZE);

                int horzres = NativeMethods.GetDeviceCaps(hdc, NativeMethods.DeviceCapability.HORZRES);
                int vertres = NativeMethods.GetDeviceCaps(hdc, NativeMethods.DeviceCapability.VERTRES);

                int logpixelsx = NativeMethods.GetDeviceCaps(hdc, NativeMethods.DeviceCapability.LOGPIXELSX);
                int logpixelsy = NativeMethods.GetDeviceCaps(hdc, NativeMethods.DeviceCapability.LOGPIXELSY);
                graphicsMain.ReleaseHdc(hdc);

                // Millimetres over 25.4 give inches, so horzres divided by them is physical pixels
                // per inch, and dividing by the logical dpi gives the scale: 1920 px over 508 mm
                // is 96 px per inch, so with 96 logical dpi the scale is 1.
                float screenWidthInches = horzsize / 25.4f;
                float screenHeightInches = vertsize / 25.4f;
                float scaleX = horzres / screenWidthInches / logpixelsx;
                float scaleY = vertres / screenHeightInches / logpixelsy;

                Pen p = new Pen(Color.White);
                // Outlines the target area in white at the zoomed position before the text is drawn
                // over it.
                graphicsMain.DrawRectangle(p, layoutArea.X * xFactor, layoutArea.Y * xFactor, layoutArea.Width * xFactor, layoutArea.Height * xFactor);
                p.Dispose();
                var oldLeft = layoutArea.Left;
                var oldTop = layoutArea.Top;

                // The origin is divided by the scale so that, once the transform below multiplies
                // by scale times xFactor, the image starts at the original origin times xFactor,
                // where the rectangle was drawn; the size is not divided and grows by the full
                // transform.
                layoutArea.Offset(-oldLeft, -oldTop);
                layoutArea.Offset(oldLeft / scaleX, oldTop / scaleY);

                //salvo lo stato
                System.Drawing.Drawing2D.GraphicsState transformGraph = graphicsMain.Save();
                // The transform only affects the metafile draw; the saved state is restored
                // afterwards, so the caller's Graphics keeps its own transform.
                graphicsMain.ScaleTransform(scaleX * xFactor, scaleY * xFactor);
                graphicsMain.DrawImage(mf, layoutArea);
                mf.Dispose();
                graphicsMain.Restore(transformGraph);
            }
            private static class NativeMethods
            {
                [DllImport("user32.dll")]
                public static extern IntPtr SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);

                [DllImport("user32.dll", CharSet = CharSet.Auto)]
                public static extern int SendMessage(IntPtr hwnd, int wMsg, int wParam, ref ParagraphFormat lParam);

                /// <summary>
                /// Field order must match the native range-formatting layout, because the struct is
                /// copied to unmanaged memory field by field.
                /// </summary>
                [StructLayout(LayoutKind.Sequential)]
                public struct FormatRange
                {
                    public IntPtr Hdc;
                    public IntPtr HdcTarget;
                    public PageRect DrawArea;
                    public PageRect PageArea;
                    public CharRange Range;
                }

                [StructLayout(LayoutKind.Sequential)]
                public struct CharRange
                {
                    public int CpMin;
                    public int CpMax;
                }
                [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
                public static extern IntPtr LoadLibrary(string lpFileName);

                [StructLayout(LayoutKind.Sequential)]
                public struct PageRect
                {
                    public int Left;
                    public int Top;
                    public int Right;
                    public int Bottom;
                }
                /// <summary>
                /// Indices passed to GetDeviceCaps in RenderToMetafile to get the screen size in
                /// millimetres, its resolution in pixels and its logical dpi.
                /// </summary>
                public enum DeviceCapability
                {
                    HORZSIZE = 4
                    , VERTSIZE = 6
                    , HORZRES = 8
                    , VERTRES = 10
                    , LOGPIXELSX = 88
                    , LOGPIXELSY = 90
                }

                [DllImport("gdi32.dll")]
                public static extern Int32 GetDeviceCaps(IntPtr hdc, DeviceCapability nIndex);

                /// <summary>
                /// Field order and sizes must match the native paragraph-format layout; SizeConst
                /// fixes the tab array at 32 slots, and Size, set from Marshal.SizeOf, tells the
                /// control which layout it receives.
                /// </summary>
                [StructLayout(LayoutKind.Sequential)]
                public struct ParagraphFormat
                {
                    public int Size;
                    public uint Mask;
                    public Int16 Numbering;
                    public Int16 Reserved;
                    public int StartIndent;
                    public int RightIndent;
                    public int FirstLineOffset;
                    public Int16 Alignment;
                    public Int16 TabCount;

                    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                    public int[] Tabs;

                    public int SpaceBefore;
                    public int SpaceAfter;
                    public int LineSpacing;
                    public Int16 Style;
                    public byte LineSpacingRule;
                    public byte OutlineLevel;
                    public Int16 ShadingWeight;
                    public Int16 ShadingStyle;
                    public Int16 NumberingStart;
                    public Int16 NumberingStyle;
                    public Int16 NumberingTab;
                    public Int16 BorderSpace;
                    public Int16 BorderWidth;
                    public Int16 Borders;
                }
                public const uint PFM_SPACEAFTER = 0x00000080;
                public const uint PFM_LINESPACING = 0x00000100;
                public const int EM_SETPARAFORMAT = 1095;
                public const int EM_FORMATRANGE = 1081;
            }
        }
    }
}
