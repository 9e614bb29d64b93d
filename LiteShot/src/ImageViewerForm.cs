/*
 * Shows one captured bitmap in a resizable window, with a zoomable, pannable canvas above a
 * one-line status bar. The form sizes the window to most of the screen under the cursor, lays out
 * the two controls, handles the keyboard shortcuts and copies the image. The nested Canvas keeps
 * the zoom factor and the image's top-left offset. Every zoom, pan or resize ends in Clamp, which
 * bounds or recenters the offset, repaints and raises Changed. The form listens to Changed to
 * rewrite the status text, and the first fit waits for Shown, once layout has given the canvas its
 * real size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiteShot;

/// <summary>
/// A window that fits a screenshot and lets you move around it: scroll to zoom, drag to pan, double-click to jump between
/// fit and 100%. Real images get big (a 4K capture at 150% scaling is twice that), and the classic viewers always open
/// them at an odd size with nowhere to go.
/// </summary>
internal sealed class ImageViewerForm : Form
{
    /// <summary>
    /// The same bitmap is drawn by the canvas and put on the clipboard by Ctrl+C.
    /// </summary>
    readonly Bitmap image;
    readonly Canvas canvas;
    readonly Label hint;

    public ImageViewerForm(Bitmap image, string title = "LiteShot — Screenshot")
    {
        this.image = image;
        var theme = new SettingsTheme();

        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10);
        Text = title;
        Icon = TrayApp.AppIcon;
        KeyPreview = true;
        BackColor = theme.Dark ? Color.FromArgb(24, 24, 26) : Color.FromArgb(236, 236, 240);
        MinimumSize = new Size(360, 280);
        // Fit on the screen the cursor is on — this may be a different monitor than the primary one, and a 400%
        // screenshot comes out several times the size of the screen it was taken on.
        var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Takes 84% by 86% of the working area, so a 1920 × 1040 working area gives a 1612 × 894
        // window.
        Size = new Size((int)(workingArea.Width * 0.84), (int)(workingArea.Height * 0.86));
        StartPosition = FormStartPosition.CenterScreen;

        canvas = new Canvas(image) { BackColor = BackColor };
        hint = new Label
        {
            AutoSize = false,
            Height = 30,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleCenter,
            UseMnemonic = false,
            ForeColor = theme.SubText,
            BackColor = theme.Window,
        };
        // Runs on every Clamp, so the text follows each zoom, pan and resize; a zoom of 0.387
        // shows as "39%", and the double-click hint names the opposite of the current state.
        canvas.Changed += () => hint.Text =
            $"{canvas.Zoom * 100f:0}%  ·  {image.Width} × {image.Height}  ·  scroll to zoom, drag to move, " +
            $"double-click for {(canvas.Fitted ? "actual size" : "fit")}  ·  Ctrl+C copies";

        Controls.Add(canvas);
        Controls.Add(hint);
        // Fitting any earlier would use the canvas's size before layout. Focus puts wheel input on
        // the canvas straight away.
        Shown += (_, _) => { canvas.Fit(); canvas.Focus(); };
    }

    public Canvas View => canvas;

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Layout runs for child controls before the window's own constructor finishes, so guard on what isn't there yet.
        if (canvas == null || hint == null)
            return;
        // The bar is 30 pixels at 96 DPI and scales with the monitor, for example 45 pixels at 144
        // DPI.
        var bar = (int)(30 * Dpi.Of(this) / 96f);
        hint.SetBounds(0, ClientSize.Height - bar, ClientSize.Width, bar);
        // The canvas gets the rest, never less than one pixel tall.
        canvas.SetBounds(0, 0, ClientSize.Width, Math.Max(1, ClientSize.Height - bar));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.ApplyWindowChrome(Handle, new SettingsTheme().Dark, 2, true);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape:
                Close();
                return true;
            // Shift+= is included because on many layouts the plus sign is typed that way.
            case Keys.Oemplus or Keys.Add or Keys.Oemplus | Keys.Shift or Keys.Oemplus | Keys.Control:
                canvas.ZoomBy(1.25f);
                return true;
            case Keys.OemMinus or Keys.Subtract or Keys.OemMinus | Keys.Control:
                canvas.ZoomBy(1 / 1.25f);
                return true;
            case Keys.D0 or Keys.NumPad0 or Keys.D0 | Keys.Control:
                canvas.Fit();
                return true;
            case Keys.D1 or Keys.NumPad1:
                canvas.Actual();
                return true;
            case Keys.C | Keys.Control:
            {
                // If setting the clipboard throws, the error is swallowed and the hint keeps its
                // old text.
                try { ImageOutput.CopyToClipboard(image); hint.Text = "Copied the screenshot"; }
                catch { }
                return true;
            }
        }
        // Keys not handled here go on to normal processing.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // -------------------------------------------------------------------------

    internal sealed class Canvas : Control
    {
        readonly Bitmap image;
        /// <summary>
        /// Negative values mean the image starts left of or above the view.
        /// </summary>
        PointF offset;                 // top-left of the image, in client pixels
        /// <summary>
        /// Holds the mouse position where a left-button drag began, and is null while no drag is in
        /// progress.
        /// </summary>
        Point? dragFrom;
        /// <summary>
        /// Offset at the start of the drag, so each move is measured from there rather than added
        /// up step by step.
        /// </summary>
        PointF dragOffset;

        public event Action? Changed;
        /// <summary>
        /// Client pixels per image pixel.
        /// </summary>
        public float Zoom { get; private set; } = 1f;
        public bool Fitted { get; private set; } = true;

        public Canvas(Bitmap image)
        {
            this.image = image;
            DoubleBuffered = true;
            ResizeRedraw = true;
            // Selectable together with TabStop lets the canvas hold focus, which it needs to get
            // mouse-wheel input.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.SizeAll;
        }

        /// <summary>
        /// Leaves a 12-pixel margin on each side. A 3840 × 2160 image in a 1600 × 860 canvas gives
        /// min(1576/3840, 836/2160) ≈ 0.387, with 0.02 as the floor.
        /// </summary>
        float FitZoom => Math.Max(0.02f, Math.Min((Width - 24f) / image.Width, (Height - 24f) / image.Height));

        // ---------------------------------------------------------------------
        //  Zoom & pan
        // ---------------------------------------------------------------------

        public void Fit()
        {
            Zoom = FitZoom;
            Fitted = true;
            Center();
        }

        public void Actual(Point? at = null) => ZoomTo(1f, at);

        public void ZoomBy(float factor, Point? at = null) => ZoomTo(Zoom * factor, at);

        void ZoomTo(float zoom, Point? at)
        {
            // The lower bound is 0.05, or the fit zoom if that is smaller, so a huge image can
            // always zoom back to fit.
            zoom = Math.Clamp(zoom, Math.Min(0.05f, FitZoom), 16f);
            // Keep the point under the cursor where it is, so zooming feels anchored to where you're looking.
            var p = at ?? new Point(Width / 2, Height / 2);
            // Uses the old Zoom, so it must run before Zoom is replaced. With p = (400, 300),
            // offset (100, 50) and Zoom 0.5, the image point is (600, 500); at zoom 1 the new
            // offset is (-200, -200).
            float ix = (p.X - offset.X) / Zoom, iy = (p.Y - offset.Y) / Zoom;   // image point under the cursor
            Zoom = zoom;
            // Compares with a tolerance, so zooming back to the fit level by steps counts as
            // fitted again.
            Fitted = Math.Abs(zoom - FitZoom) < 0.001f;
            offset = new PointF(p.X - ix * zoom, p.Y - iy * zoom);
            Clamp();
        }

        void Center()
        {
            offset = new PointF((Width - image.Width * Zoom) / 2f, (Height - image.Height * Zoom) / 2f);
            Clamp();
        }

        void Clamp()
        {
            // Don't let the image drift until none of it is on screen — otherwise double-clicking fit, or panning too far,
            // leaves a blank page with the screenshot somewhere else entirely. Smaller than the view, it stays centered.
            float w = image.Width * Zoom, h = image.Height * Zoom;
            // When the image is wider than the view, x stays between Width − w and 0. For Width
            // 1000 and w 1500 that is −500 to 0, so the image edges never pull in from the view's
            // edges.
            float x = w <= Width ? (Width - w) / 2 : Math.Clamp(offset.X, Width - w, 0);
            float y = h <= Height ? (Height - h) / 2 : Math.Clamp(offset.Y, Height - h, 0);
            offset = new PointF(x, y);
            Invalidate();
            Changed?.Invoke();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Skips near-zero sizes, such as while minimised, so the fit zoom isn't worked out
            // from a collapsed control.
            if (Width < 10 || Height < 10) return;
            // A fitted view refits to the new size; otherwise the zoom is kept and only the offset
            // is bounded.
            if (Fitted) Fit(); else Clamp();
        }

        // ---------------------------------------------------------------------
        //  Input
        // ---------------------------------------------------------------------

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Only the sign of Delta counts, so each wheel event zooms by one 1.2× step, anchored
            // at the cursor.
            ZoomBy(e.Delta > 0 ? 1.2f : 1 / 1.2f, e.Location);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            // Only the left button starts a drag.
            if (e.Button == MouseButtons.Left) { dragFrom = e.Location; dragOffset = offset; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragFrom is not { } from) return;
            // Start offset plus how far the mouse has moved since the press; Clamp then bounds it.
            offset = new PointF(dragOffset.X + e.X - from.X, dragOffset.Y + e.Y - from.Y);
            Clamp();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragFrom = null;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // A screenshot that already fits at 100% has nowhere to go — fit it instead.
            if (Fitted && Math.Abs(FitZoom - 1f) > 0.01f)
                Actual(e.Location);
            else
                Fit();
        }

        // ---------------------------------------------------------------------
        //  Drawing
        // ---------------------------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // From 2× up, nearest-neighbour keeps the enlarged pixels sharp; below that, bicubic
            // smooths the downscale.
            g.InterpolationMode = Zoom >= 2f ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;

            var r = new RectangleF(offset.X, offset.Y, image.Width * Zoom, image.Height * Zoom);
            // A translucent black copy shifted 2 pixels right and 3 down is drawn first, so only
            // its right and bottom edges show as a shadow under the image.
            using (var shade = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                g.FillRectangle(shade, r.X + 2, r.Y + 3, r.Width, r.Height);
            g.DrawImage(image, r);
        }
    }
}
