/*
 * Draws a game session's frames onto an Avalonia control through the IVisualSurface drawing calls,
 * and passes on clock ticks and pointer presses. Advance adds to the elapsed time, ticks the
 * session and asks for a repaint. Render then hands the session this surface together with that
 * time. The drawing calls only work while Render holds the drawing context, so calls made at any
 * other moment do nothing. Brushes and pens are reused from caches keyed by ARGB colour and
 * thickness.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Ralterix.Shared;

namespace Ralterix.Client.Ui;

public sealed class VisualSurface : Control, IVisualSurface
{
    /// <summary>
    /// One brush per ARGB value, kept for the life of the control; Cache is the only place that
    /// adds entries.
    /// </summary>
    private readonly Dictionary<uint, IBrush> _brushes = new();
    private readonly Dictionary<(uint Color, double Thickness), IPen> _pens = new();

    public bool ShowBackdrop { get; set; }

    private IGameSession? _session;
    private double _time;
    /// <summary>
    /// Set only for the duration of Session.Render and cleared in its finally block, so drawing
    /// calls made outside a render pass return without drawing.
    /// </summary>
    private DrawingContext? _ctx;

    public IGameSession? Session
    {
        get => _session;
        set { _session = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Time accumulates even with no session, and an exception thrown by Tick is swallowed so that
    /// the repaint still happens.
    /// </summary>
    public void Advance(double dt)
    {
        _time += dt;
        if (_session is null) return;
        try { _session.Tick(dt); } catch { /* surface errors stay contained */ }
        InvalidateVisual();
    }

    public void ResetTime() => _time = 0;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_session is not IPointerGameSession pointer) return;
        var p = e.GetPosition(this);
        // The surface size is passed along with the press so the session can map coordinates
        // itself; the event is marked handled only when the session reports it used the press.
        if (pointer.PointerPressed(p.X, p.Y, Bounds.Width, Bounds.Height, e.ClickCount == 2))
            e.Handled = true;
    }

    // ---------- IVisualSurface ----------
    double IVisualSurface.Width => Bounds.Width;
    double IVisualSurface.Height => Bounds.Height;

    void IVisualSurface.Clear(uint argb)
    {
        // A zero colour or a visible backdrop skips the fill, so the backdrop is not painted over.
        if (_ctx is null || argb == 0 || ShowBackdrop) return;
        _ctx.FillRectangle(GetBrush(argb), new Rect(Bounds.Size));
    }

    void IVisualSurface.Rect(double x, double y, double w, double h, uint fill, uint stroke, double thickness)
    {
        if (_ctx is null) return;
        _ctx.DrawRectangle(Fill(fill), Pen(stroke, thickness), new Rect(x, y, w, h));
    }

    void IVisualSurface.Line(double x1, double y1, double x2, double y2, uint color, double thickness)
    {
        if (_ctx is null) return;
        var p = Pen(color, thickness);
        if (p is not null) _ctx.DrawLine(p, new Point(x1, y1), new Point(x2, y2));
    }

    void IVisualSurface.Circle(double cx, double cy, double r, uint fill, uint stroke, double thickness)
    {
        if (_ctx is null) return;
        _ctx.DrawEllipse(Fill(fill), Pen(stroke, thickness), new Point(cx, cy), r, r);
    }

    void IVisualSurface.Text(double x, double y, string text, uint color, double size, bool center, bool bold)
    {
        if (_ctx is null || string.IsNullOrEmpty(text)) return;
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal),
            size, GetBrush(color));
        // Centring moves x left by half the measured text width; y is the top of the text.
        _ctx.DrawText(ft, new Point(center ? x - ft.Width / 2 : x, y));
    }

    void IVisualSurface.Picture(string name, double x, double y, double w, double h, bool cover)
    {
        if (_ctx is null || w <= 0 || h <= 0) return;
        var bmp = Backdrops.Get(name);
        if (bmp is null) return;

        var dest = new Rect(x, y, w, h);
        Rect src = new(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height);
        // Example: a 200x100 bitmap drawn into a 100x100 box gives scale = max(0.5, 1) = 1, so the
        // source becomes the centred 100x100 region starting at (50, 0).
        if (cover)                                    // crop to fill
        {
            double sw = bmp.PixelSize.Width, sh = bmp.PixelSize.Height;
            double scale = Math.Max(w / sw, h / sh);
            double cw = w / scale, ch = h / scale;
            src = new Rect((sw - cw) / 2, (sh - ch) / 2, cw, ch);
        }
        _ctx.DrawImage(bmp, src, dest);
    }

    // ---------- drawing ----------
    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        // Without a backdrop, the fixed dark fill clears the previous frame before the session
        // draws.
        if (!ShowBackdrop) ctx.FillRectangle(GetBrush(0xFF0E1220U), new Rect(Bounds.Size));
        if (_session is null) return;
        _ctx = ctx;
        try { _session.Render(this, _time); }
        catch
        {
            // fault-isolation: a broken module never kills the surface
        }
        finally { _ctx = null; }
    }

    private IBrush GetBrush(uint argb) => Cache(argb);
    /// <summary>
    /// A zero colour gives a null brush, so the shape is drawn with no fill.
    /// </summary>
    private IBrush? Fill(uint argb) => argb == 0 ? null : Cache(argb);

    private IBrush Cache(uint argb)
    {
        if (!_brushes.TryGetValue(argb, out var b))
        {
            b = new SolidColorBrush(Color.FromUInt32(argb));
            _brushes[argb] = b;
        }
        return b;
    }

    private IPen? Pen(uint argb, double thickness)
    {
        // A zero colour or a thickness of zero or less gives no pen, so no outline or line is
        // drawn.
        if (argb == 0 || thickness <= 0) return null;
        if (!_pens.TryGetValue((argb, thickness), out var p))
        {
            p = new Pen(Cache(argb), thickness);
            _pens[(argb, thickness)] = p;
        }
        return p;
    }
}
