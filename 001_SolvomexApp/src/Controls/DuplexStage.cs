/*
 * Plays a looping demonstration in which a stack of sheets is lifted off the cover, swung through
 * space and pushed into the tray, followed by a pointer pressing a blinking button. The
 * constructor draws the fixed art and stacks the layers once, and that stacking decides what
 * covers what. On each frame, OnRendering picks a time, either from the clock or from FrozenAt.
 * Render then takes each sheet's 3-D pose from PoseAt, projects it through P, sorts the sheets and
 * moves each one into the tray, cover or free layer. Finally it places the hand and pointer
 * sprites relative to the projected top sheet and the button, and raises Frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Solvomex.App.Controls;

/// <summary>Sheets lifted off the cover, carried over the device and pushed
/// into the tray. Poses are 3-D and projected through the art's camera
/// before they are drawn.</summary>
internal sealed class DuplexStage : Canvas
{
    // Timeline in seconds: hold -> lift -> carry -> push onto the tray -> press.
    private const int Sheets = 5;
    /// <summary>
    /// Length of a sheet along its V direction, in the same 3-D units as the art's positions.
    /// </summary>
    private static readonly double L = 154;
    /// <summary>
    /// Width of a sheet along X; Quad centres it on the pose's Head, from -PW/2 to +PW/2.
    /// </summary>
    private static readonly double PW = 210;
    private const double Gap = 1.3;   // sheet k of a stack sits k * Gap above
    /// <summary>
    /// Depth, along V from the head edge, of the coloured strip drawn on every sheet.
    /// </summary>
    private const double Band = 14;
    /// <summary>
    /// How far the stack is raised along CoverUp before the carry starts.
    /// </summary>
    private const double Rise = 104;
    /// <summary>
    /// Slide offset at the start of the push: OnTray with -64 places the sheet 64 units further out
    /// along TrayOut than its resting place.
    /// </summary>
    private const double PushFrom = -64;
    private const double In0 = 0.6, In1 = 1.5;
    /// <summary>
    /// The lift lasts Lift1 - Lift0 = 0.8 s and the carry Sw1 - Lift1 = 1.9 s, matching the
    /// divisors hard-coded in PoseAt.
    /// </summary>
    private const double Lift0 = 1.8, Lift1 = 2.6, Sw1 = 4.5, Push1 = 5.3, Out1 = 6.0;
    private const double Pt0 = 6.1, Press = 7.05, Pt1 = 7.9;
    public const double RoundSeconds = 9.6;
    /// <summary>
    /// Size at which both hand and pointer images are laid out before their transforms scale them.
    /// </summary>
    private const double SprW = 400, SprH = 162;
    /// <summary>
    /// Pixel in the hand image that is pinned to the grip point, and the tilt in degrees removed
    /// from the image before it is scaled and turned.
    /// </summary>
    private const double HandX = 93, HandY = 78, HandTilt = 8;
    private const double PxMm = 1.38;
    /// <summary>
    /// Pixel in the pointer image that lands on the button.
    /// </summary>
    private const double TipX = 43, TipY = 52;
    /// <summary>
    /// Focal length that P and Grip use to turn camera-space ratios into pixels.
    /// </summary>
    private const double Focal = 816.147823;

    /// <summary>
    /// Axis across every sheet; FromAng only builds vectors with zero X, so turning a sheet never
    /// changes this axis.
    /// </summary>
    private static readonly double[] X = { 1, 0, 0 };
    /// <summary>
    /// Each pair gives a bar's start along V (U) and its end across the sheet (V); Render draws
    /// each bar 4.5 units deep, starting 24 units in.
    /// </summary>
    private static readonly (double U, double V)[] Bars =
    {
        (26, 150), (36, 172), (46, 120), (62, 165), (72, 140), (82, 96),
    };

    /// <summary>
    /// Orientation sign of the resting cover sheet as seen on screen. A projected sheet whose
    /// signed area has the other sign is being seen from its back.
    /// </summary>
    private static readonly int PrintedSign = Math.Sign(Area(Quad(OnCover(0, 0).Head, OnCover(0, 0).V, 0, PW, 0, L)));
    /// <summary>
    /// Screen angle, in degrees, of the X axis at the top sheet's grip point while it rests on the
    /// cover. The hand keeps this rotation and enters and leaves along it.
    /// </summary>
    private static readonly double HoldAng = Grip(OnCover(4, 0)).Angle;

    /// <summary>
    /// Sheets are re-parented each frame: _tray and _cover are clipped to the device's openings,
    /// while _free has no clip and is stacked above the art.
    /// </summary>
    private readonly Canvas _tray = new(), _cover = new(), _free = new(), _hand = new(), _pointLayer = new();
    private readonly (Canvas Sheet, Polygon Front, Path Ghost, Polygon Band)[] _sheets = new (Canvas, Polygon, Path, Polygon)[Sheets];
    private readonly Polygon _ring;
    private readonly Ellipse _glow;
    private readonly Image _grip, _point;
    /// <summary>
    /// Button glyph's width divided by 13.2; Render divides it by PxMm to scale the pointer.
    /// </summary>
    private readonly double _ringMm;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Time of the last drawn frame, which lets OnRendering skip redrawing a frozen frame that has
    /// not changed.
    /// </summary>
    private double _t;

    public DuplexStage()
    {
        Width = 460; Height = 330;
        // Pins the left-to-right layout so that a right-to-left culture does not mirror the
        // absolute coordinates.
        FlowDirection = System.Windows.FlowDirection.LeftToRight;
        SnapsToDevicePixels = false;

        var ink = Brush("#211A26");
        var art = new Canvas();
        foreach (var (fill, d) in DuplexArt.BodyFills) art.Children.Add(new Path { Data = Geometry.Parse(d), Fill = Brush(fill) });
        foreach (var (w, dash, d) in DuplexArt.BodyLines) art.Children.Add(Line(d, w, dash, ink));
        Children.Add(art);

        // Clips sheets in the tray layer to the region below this outline and clips cover sheets
        // to the region above the second outline, so they look as if they sit inside the device.
        _tray.Clip = Poly("-60.00,175.07 123.14,218.59 122.63,202.15 259.16,233.00 258.73,250.81 520.00,312.89 520.00,390.00 -60.00,390.00");
        _cover.Clip = Poly("-60.00,94.40 520.00,193.64 520.00,-60.00 -60.00,-60.00");
        Children.Add(_tray);
        Children.Add(_cover);

        // Adding the translucent cover art after the _cover layer lets sheets on the cover show
        // through it.
        var coverArt = new Canvas { Opacity = 0.42 };
        foreach (var (fill, d) in DuplexArt.CoverFills) coverArt.Children.Add(new Path { Data = Geometry.Parse(d), Fill = Brush(fill) });
        Children.Add(coverArt);
        var coverLines = new Canvas();
        foreach (var (w, dash, d) in DuplexArt.CoverLines) coverLines.Children.Add(Line(d, w, dash, ink));
        Children.Add(coverLines);

        var glyph = Points("311.78,139.45 312.05,138.92 312.10,138.38 311.94,137.86 311.57,137.39 311.01,137.00 310.30,136.70 309.46,136.50 308.54,136.42 307.58,136.46 306.64,136.61 305.75,136.88 304.96,137.24 304.32,137.69 303.85,138.19 303.58,138.72 303.52,139.26 303.67,139.77 304.03,140.24 304.59,140.64 305.30,140.95 306.14,141.15 307.07,141.23 308.04,141.20 308.99,141.04 309.88,140.77 310.67,140.40 311.32,139.95");
        double gx0 = glyph.Min(p => p.X), gx1 = glyph.Max(p => p.X);
        double gy0 = glyph.Min(p => p.Y), gy1 = glyph.Max(p => p.Y);
        // The glow extends 1.6 times the glyph's width and 2.2 times its height on each side of
        // the glyph's centre.
        double grx = (gx1 - gx0) * 1.6, gry = (gy1 - gy0) * 2.2;
        var gb = new RadialGradientBrush();
        gb.GradientStops.Add(new GradientStop(Color.FromArgb(242, 79, 163, 255), 0.0));
        gb.GradientStops.Add(new GradientStop(Color.FromArgb(115, 43, 108, 176), 0.55));
        gb.GradientStops.Add(new GradientStop(Color.FromArgb(0, 43, 108, 176), 1.0));
        _glow = new Ellipse { Width = 2 * grx, Height = 2 * gry, Fill = gb, IsHitTestVisible = false };
        Canvas.SetLeft(_glow, (gx0 + gx1) / 2 - grx);
        Canvas.SetTop(_glow, (gy0 + gy1) / 2 - gry);
        Children.Add(_glow);

        _ring = new Polygon { Points = glyph, Fill = null, StrokeThickness = 2.6, Stroke = Brush("#2B8CFF") };
        Children.Add(_ring);
        Children.Add(new Polygon { Points = Points("310.33,139.22 310.51,138.88 310.54,138.54 310.44,138.21 310.20,137.91 309.85,137.66 309.39,137.47 308.86,137.34 308.27,137.29 307.66,137.31 307.06,137.41 306.49,137.58 306.00,137.81 305.59,138.10 305.29,138.41 305.11,138.75 305.08,139.10 305.18,139.42 305.41,139.72 305.76,139.98 306.21,140.17 306.75,140.30 307.34,140.35 307.95,140.33 308.56,140.23 309.13,140.06 309.63,139.82 310.04,139.54"), Fill = Brush("#F2F2F5"), Stroke = ink, StrokeThickness = 0.7 });
        Children.Add(new Polygon { Points = Points("303.36,147.54 303.48,147.19 303.36,146.86 303.03,146.60 302.52,146.44 301.91,146.41 301.31,146.52 300.79,146.75 300.45,147.06 300.32,147.41 300.43,147.75 300.77,148.01 301.28,148.17 301.88,148.20 302.49,148.09 303.01,147.86"), Fill = Brush("#2B6CB0") });
        _ringMm = (gx1 - gx0) / 13.2;

        Children.Add(_free);
        // One shadow is shared in look by the hand and the pointer, and the pointer gets a clone
        // so that each layer owns its own effect instance.
        var lift = new DropShadowEffect
        {
            Color = Color.FromRgb(42, 16, 48), Opacity = 0.22, BlurRadius = 5,
            ShadowDepth = 2.5, Direction = 298.6,
        };
        _hand.Effect = lift;
        _pointLayer.Effect = lift.Clone();
        Children.Add(_hand);
        Children.Add(_pointLayer);
        _grip = Sprite("duplex_hand.png");
        _point = Sprite("duplex_point.png");
        _hand.Children.Add(_grip);
        _pointLayer.Children.Add(_point);

        for (int k = 0; k < Sheets; k++)
        {
            // Each sheet owns a canvas holding its outline, then the bars, then the strip, so the
            // strip is drawn over the bars.
            var c = new Canvas();
            var front = new Polygon
            {
                Fill = Brush("#CFE4FC"), Stroke = Brush("#255A9C"),
                StrokeThickness = 0.9, StrokeLineJoin = PenLineJoin.Round,
            };
            var ghost = new Path { Fill = Brush("#97AECB") };
            var band = new Polygon { Fill = Brush("#93278F") };
            c.Children.Add(front);
            c.Children.Add(ghost);
            c.Children.Add(band);
            _sheets[k] = (c, front, ghost, band);
        }

        // Frames are driven only while the control is in the tree. Unsubscribing matters because
        // CompositionTarget.Rendering is a static event that would otherwise keep calling this
        // instance. Stopping the stopwatch also pauses the loop time until the next Loaded.
        Loaded += (_, _) => { _clock.Start(); CompositionTarget.Rendering += OnRendering; };
        Unloaded += (_, _) => { CompositionTarget.Rendering -= OnRendering; _clock.Stop(); };
        // Draws the first frame before Loaded, so the control shows the start of the loop at once.
        Render(0);
    }

    /// A non-null value pins the animation to one instant.
    public double? FrozenAt { get; set; }

    public event System.Action<double>? Frame;

    private enum Where { Cover, Free, Tray }
    private readonly record struct Pose(double[] Head, double[] V, Where W);

    private static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
    private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    private static double[] Scl(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };
    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    private static double[] Neg(double[] a) => new[] { -a[0], -a[1], -a[2] };

    /// <summary>
    /// Perspective projection: a point's offset from the eye is split along the camera's Right, Up
    /// and Forward axes. Right/Forward and Up/Forward are scaled by Focal and shifted to the screen
    /// centre, and Up is negated because screen Y runs downward.
    /// </summary>
    private static Point P(double[] p)
    {
        var r = Sub(p, DuplexArt.Eye);
        double z = Dot(r, DuplexArt.Forward);
        return new Point(Dot(r, DuplexArt.Right) / z * Focal + 200.120118, -Dot(r, DuplexArt.Up) / z * Focal + 152.100854);
    }

    private static double Depth(double[] p) => Dot(Sub(p, DuplexArt.Eye), DuplexArt.Forward);

    private static double Clamp01(double s) => s < 0 ? 0 : s > 1 ? 1 : s;

    /// <summary>
    /// Smoothstep on the clamped input: 0 → 0, 0.5 → 0.5, 1 → 1, with zero slope at both ends.
    /// </summary>
    private static double Ease(double s)
    {
        s = Clamp01(s);
        return s * s * (3 - 2 * s);
    }

    /// <summary>
    /// Cubic ease-out: fast at first and stopping gently, for example 0.5 → 0.875.
    /// </summary>
    private static double EaseOut(double s)
    {
        s = Clamp01(s);
        return 1 - Math.Pow(1 - s, 3);
    }

    /// <summary>
    /// Brings an angle into (-π, π] so that an interpolated turn takes the shorter way.
    /// </summary>
    private static double WrapPi(double a)
    {
        while (a > Math.PI) a -= 2 * Math.PI;
        while (a <= -Math.PI) a += 2 * Math.PI;
        return a;
    }

    /// <summary>
    /// Head is L above the cover start plus the rise, and V points back down, so the sheet runs
    /// from the rise to the rise + L along CoverUp. Sheet k stands 0.6 + 1.3k units away from the
    /// cover.
    /// </summary>
    private static Pose OnCover(int k, double rise) =>
        new(Add(DuplexArt.CoverStart, Add(Scl(DuplexArt.CoverUp, rise + L), Scl(DuplexArt.CoverAway, 0.6 + k * Gap))),
            Neg(DuplexArt.CoverUp), Where.Cover);

    /// <summary>
    /// Head sits L out along TrayOut and V points inward, so the sheet covers 0 to L along TrayOut,
    /// shifted out by -slide and raised 0.6 + 1.3k above the tray.
    /// </summary>
    private static Pose OnTray(int k, double slide) =>
        new(Add(Add(DuplexArt.TrayStart, Add(Scl(DuplexArt.TrayOut, -slide), Scl(DuplexArt.TrayUp, 0.6 + k * Gap))), Scl(DuplexArt.TrayOut, L)),
            Neg(DuplexArt.TrayOut), Where.Tray);

    /// <summary>
    /// Angle of a vector in its Y–Z plane; FromAng builds the inverse, a unit vector.
    /// </summary>
    private static double Ang(double[] v) => Math.Atan2(v[2], v[1]);
    private static double[] FromAng(double a) => new[] { 0, Math.Cos(a), Math.Sin(a) };

    /// <summary>
    /// All sheets share the same time t and differ only by their stack offsets, so the stack moves
    /// as one body.
    /// </summary>
    private static Pose PoseAt(int k, double t)
    {
        if (t < Lift0) return OnCover(k, 0);
        if (t < Lift1) return OnCover(k, Rise * Ease((t - Lift0) / 0.8));
        if (t < Sw1)
        {
            // During the carry, each sheet's centre follows a quadratic Bezier from its lifted
            // centre to its centre 64 units out over the tray. The control point is the midpoint
            // moved by (0, -120, 70).
            double s = (t - Lift1) / 1.9;
            double e = Ease(s);
            var from = OnCover(k, Rise);
            var to = OnTray(k, PushFrom);
            var m0 = Add(from.Head, Scl(from.V, L / 2));
            var m1 = Add(to.Head, Scl(to.V, L / 2));
            var ctrl = Add(Scl(Add(m0, m1), 0.5), new double[] { 0, -120, 70 });
            var mid = Add(Add(Scl(m0, (1 - e) * (1 - e)), Scl(ctrl, 2 * e * (1 - e))), Scl(m1, e * e));
            // The sheet's facing turns only while s is between 0.08 and 0.92, so it leaves and
            // arrives without turning. The head is then set half a length back along the new V,
            // which keeps the sheet centred on the curve.
            var v = FromAng(Ang(from.V) + WrapPi(Ang(to.V) - Ang(from.V)) * Ease((s - 0.08) / 0.84));
            return new Pose(Sub(mid, Scl(v, L / 2)), v, Where.Free);
        }
        // Push: the slide goes from -64 at Sw1 to 0 at Push1, for example -32 halfway.
        if (t < Push1) return OnTray(k, PushFrom * (1 - Ease((t - Sw1) / (Push1 - Sw1))));
        return OnTray(k, 0);
    }

    /// <summary>
    /// Corners (u0,w0), (u1,w0), (u1,w1), (u0,w1) in sheet coordinates: u runs across X, shifted so
    /// that u = PW/2 is the head, and w runs along V from the head. Each corner is projected to the
    /// screen.
    /// </summary>
    private static Point[] Quad(double[] head, double[] v, double u0, double u1, double w0, double w1) =>
        new[] { (u0, w0), (u1, w0), (u1, w1), (u0, w1) }
            .Select(q => P(Add(Add(head, Scl(X, q.Item1 - PW / 2)), Scl(v, q.Item2))))
            .ToArray();

    /// <summary>
    /// Shoelace sum, which gives twice the signed area. Only its sign is used, to tell which face
    /// of the sheet is towards the camera.
    /// </summary>
    private static double Area(Point[] q)
    {
        double a = 0;
        for (int i = 0; i < 4; i++)
        {
            var p0 = q[i];
            var p1 = q[(i + 1) % 4];
            a += p0.X * p1.Y - p1.X * p0.Y;
        }
        return a;
    }

    /// <summary>
    /// Grip point is the u = PW corner of the head edge. The scale is pixels per unit at that depth
    /// divided by PxMm. The angle is the screen direction of a 10-unit step along X, in degrees.
    /// </summary>
    private static (Point At, double Scale, double Angle) Grip(Pose pose)
    {
        var mid = Add(pose.Head, Scl(X, PW / 2));
        var at = P(mid);
        var side = P(Add(mid, Scl(X, 10)));
        return (at, Focal / Depth(mid) / PxMm, Math.Atan2(side.Y - at.Y, side.X - at.X) * 180 / Math.PI);
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var frozen = FrozenAt;
        double now = frozen ?? _clock.Elapsed.TotalSeconds % RoundSeconds;
        // A frozen time is drawn only when it differs from the last drawn time by at least 1e-4 s,
        // which saves re-rendering identical frames.
        if (Math.Abs(now - _t) < 1e-4 && frozen is not null) return;
        Render(now);
    }

    public void Render(double t)
    {
        _t = t;
        // Before Press the button blinks every tenth of a second: t = 0.05 gives floor 0, which is
        // strong, and t = 0.15 gives 1, which is faint. From Press onward it stays faint.
        bool strong = t < Press && (int)System.Math.Floor(t * 10) % 2 == 0;
        _ring.Stroke = Brush(strong ? "#2B8CFF" : "#C9D7EA");
        _ring.StrokeThickness = strong ? 2.8 : 1.2;
        _glow.Opacity = strong ? 1 : 0;

        var poses = Enumerable.Range(0, Sheets).Select(k => PoseAt(k, t)).ToArray();
        // Children added later draw on top. Tray sheets go bottom-up and cover sheets in reverse
        // index order. Free sheets go farthest first by the depth of their centres, so the nearer
        // sheet covers the farther one. The comparer branches only on a's location, which is safe
        // because every sheet shares one time and therefore one location.
        var order = Enumerable.Range(0, Sheets).ToList();
        order.Sort((a, b) =>
        {
            var (_, _, wa) = poses[a];
            if (wa == Where.Tray) return a - b;                 // bottom of stack first
            if (wa == Where.Cover) return b - a;                // top of stack first
            return Depth(Add(poses[b].Head, Scl(poses[b].V, L / 2)))
                .CompareTo(Depth(Add(poses[a].Head, Scl(poses[a].V, L / 2))));
        });
        // A WPF element can have only one parent, so each sheet is detached before it is added to
        // the layer that matches its pose.
        foreach (var s in _sheets) (s.Sheet.Parent as Panel)?.Children.Remove(s.Sheet);
        foreach (int k in order)
        {
            var (sheet, front, ghost, band) = _sheets[k];
            var (head, v, w) = poses[k];
            (w == Where.Tray ? _tray : w == Where.Cover ? _cover : _free).Children.Add(sheet);
            var q = Quad(head, v, 0, PW, 0, L);
            front.Points = new PointCollection(q);
            band.Points = new PointCollection(Quad(head, v, 0, PW, 0, Band));
            // Seen from the back, a sheet shows only its outline and strip; the printed bars are
            // cleared.
            if (Math.Sign(Area(q)) != PrintedSign) { ghost.Data = null; continue; }
            var g = new StreamGeometry();
            using (var c = g.Open())
                foreach (var (uu, vv) in Bars)
                {
                    var s = Quad(head, v, 24, vv, uu, uu + 4.5);
                    c.BeginFigure(s[0], true, true);
                    c.PolyLineTo(new[] { s[1], s[2], s[3] }, false, false);
                }
            g.Freeze();
            ghost.Data = g;
        }

        // The hand tracks the top sheet (index 4). It flies in from 170 px along HoldAng over In0
        // to In1 and fades in over 0.25 s. After Push1 it leaves 160 px along the same line by
        // Out1 and fades during the last 0.25 s.
        var (cp, ce, ca) = Grip(poses[4]);
        double ang = HoldAng * Math.PI / 180, px = cp.X, py = cp.Y, gop = 1;
        if (t < In1) { var a = EaseOut((t - In0) / 0.90); px += Math.Cos(ang) * (1 - a) * 170; py += Math.Sin(ang) * (1 - a) * 170; gop = Clamp01((t - In0) / 0.25); }
        else if (t >= Push1) { var a = Ease((t - Push1) / (Out1 - Push1)); px += Math.Cos(ang) * a * 160; py += Math.Sin(ang) * a * 160; gop = 1 - Clamp01((t - Out1 + 0.25) / .25); }
        // Steps, in order: pin the sprite's grip pixel at the origin, remove its built-in tilt,
        // scale to the sheet's depth, turn to the resting grip angle, then move to the grip point.
        var gt = Matrix.Identity;
        gt.Translate(-HandX, -HandY);
        gt.Rotate(-HandTilt);
        gt.Scale(ce, ce);
        gt.Rotate(HoldAng);
        gt.Translate(px, py);
        _grip.RenderTransform = new MatrixTransform(gt);
        _grip.Opacity = t >= In0 && t <= Out1 ? gop : 0;

        double PA = -32 * Math.PI / 180, PX = 307.81, PY = 138.82;
        double pop = 0;
        if (t >= Pt0 && t < Pt1)
        {
            // The pointer travels along -32°. Here dv = 1 - a + b: at 6.1 s dv = 1, so it starts
            // 150 px out. It reaches the button at 6.8 s and is out again by 7.8 s. Between 6.9
            // and 7.25 s it dips 1.6 px further in and 0.96 px down to show the press.
            double a = EaseOut((t - Pt0) / 0.7);
            double b = Ease((t - Press - 0.25) / 0.5);
            double dv = 1 - a + b;
            double dip = t >= Press - 0.15 && t < 7.25 ? 1.6 : 0;
            PX += Math.Cos(PA) * dv * 150 - Math.Cos(PA) * dip;
            PY += Math.Sin(PA) * dv * 150 - Math.Sin(PA) * dip + dip * 0.6;
            // The pointer fades in over its first 0.2 s and out over its last 0.2 s.
            pop = Clamp01((t - Pt0) / 0.20) * (1 - Clamp01((t - Pt1 + 0.2) / 0.20));
        }
        var pt = Matrix.Identity;
        pt.Translate(-TipX, -TipY);
        // The pointer is sized from the button glyph, not from the depth of any sheet.
        double ps = _ringMm / PxMm;
        pt.Scale(ps, ps);
        pt.Rotate(-32);
        pt.Translate(PX, PY);
        _point.RenderTransform = new MatrixTransform(pt);
        _point.Opacity = pop;

        // Fade out at the end of the round and back in at its start.
        Opacity = (1 - Clamp01((t - 9.25) / 0.35)) * Clamp01(t / 0.25 + (t < 1e-3 && (FrozenAt is not null || !_clock.IsRunning) ? 1 : 0));
        // Raised after every drawn frame, including the constructor's, with the time just drawn.
        // The opacity formula above gives 0.4 at t = 0.1, and it forces 1 at t = 0 for a still frame
        // (frozen, or drawn while the loop is not running) so that it shows fully; a running loop
        // fades in from 0.
        Frame?.Invoke(t);
    }

    /// <summary>
    /// True from the moment of the press until the 9.2 s point of the loop.
    /// </summary>
    public static bool Pressing(double t) => t >= Press && t < 9.2;

    /// <summary>
    /// Brushes are cached by their hex string and frozen, so repeated lookups in every frame share
    /// one read-only brush.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        if (_brushes.TryGetValue(hex, out var b)) return b;
        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        _brushes[hex] = b;
        return b;
    }

    /// <summary>
    /// WPF measures dash lengths in multiples of the stroke thickness, so dividing by w gives
    /// absolute dashes of 3 and 2.4 pixels for every width.
    /// </summary>
    private static Path Line(string d, double w, bool dash, Brush ink) => new()
    {
        Data = Geometry.Parse(d), Stroke = ink, StrokeThickness = w,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeDashArray = dash ? new DoubleCollection { 3 / w, 2.4 / w } : null,
    };

    private static PointCollection Points(string pts) => PointCollection.Parse(pts);

    /// <summary>
    /// Builds a single closed, filled outline from a point list, for use as a clip.
    /// </summary>
    private static Geometry Poly(string pts)
    {
        var a = Points(pts);
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(a[0], true, true);
            c.PolyLineTo(a.Skip(1).ToList(), false, false);
        }
        g.Freeze();
        return g;
    }

    private static readonly Dictionary<string, SolidColorBrush> _brushes = new();

    /// <summary>
    /// Loads an image from the Assets folder compiled into this assembly. The pack URI uses the
    /// assembly's own name, and the image is stretched to the fixed sprite size.
    /// </summary>
    private static Image Sprite(string name)
    {
        string asm = typeof(DuplexStage).Assembly.GetName().Name!;
        var src = new BitmapImage(new System.Uri($"pack://application:,,,/{asm};component/Assets/{name}", System.UriKind.Absolute));
        var img = new Image
        {
            Source = src, Width = SprW, Height = SprH, Stretch = Stretch.Fill, IsHitTestVisible = false,
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }
}
