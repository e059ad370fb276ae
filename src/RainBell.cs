/*
 * Builds a 64-second piece: Score synthesizes the stereo soundtrack into an in-memory 16-bit PCM
 * WAV, and Piece draws each frame into a fixed 1120×630 bitmap from elapsed time alone. Picture
 * and sound stay in step only because the clock and the player start together when the form is
 * shown. Score.Bells is shared: its strike times place bell tones in the audio and drive the
 * ripples, shock and clapper swing in the picture. Render keeps no state between frames, which
 * lets the --proof mode render chosen seconds directly and save them with the WAV.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using System.Windows.Forms;

internal static class Score
{
    public const int Rate = 24000;
    public const double Length = 64.0;
    /// <summary>
    /// Strike times in seconds; index b pairs with Notes[b], so both arrays must stay the same
    /// length.
    /// </summary>
    public static readonly double[] Bells = new double[] { 3, 8, 12.5, 18, 25, 30, 34.5, 39, 43.5, 48, 54, 59 };
    private static readonly int[] Notes = new int[] { 50, 57, 53, 60, 55, 62, 57, 65, 60, 57, 53, 50 };

    /// <summary>
    /// Smoothstep: clamps t's position between a and b to 0..1, then applies 3u²−2u³, giving 0
    /// before a and 1 after b. For example, Ease(0,3,1.5) has u=0.5 and returns 0.5. Needs b
    /// different from a.
    /// </summary>
    public static double Ease(double a, double b, double t)
    {
        double u = Math.Max(0, Math.Min(1, (t - a) / (b - a)));
        return u * u * (3 - 2 * u);
    }

    private static double Hz(int midi)
    {
        // Standard MIDI tuning, where note 69 is 440 Hz; for example, 57 gives 220 Hz.
        return 440.0 * Math.Pow(2, (midi - 69) / 12.0);
    }

    public static MemoryStream Compose()
    {
        // 64 s × 24000 = 1,536,000 frames per channel.
        int n = (int)(Length * Rate);
        float[] left = new float[n];
        float[] right = new float[n];
        // The fixed seed makes the raindrop pattern identical on every run, so proof output
        // repeats.
        Random r = new Random(0x43);
        for (int b = 0; b < Bells.Length; b++)
        {
            // Pan per bell stays roughly within 0.19..0.81.
            double pan = 0.5 + 0.31 * Math.Sin(b * 2.1);
            for (int h = 0; h < 5; h++)
            {
                // Five partials at non-integer ratios, each quieter than the last through amp.
                double ratio = new double[] { 1.0, 2.007, 2.706, 4.13, 6.33 }[h];
                double frequency = Hz(Notes[b]) * ratio;
                double phase = 0, step = 2 * Math.PI * frequency / Rate;
                double amp = 0.16 / (1 + h * 0.72);
                // Per-sample multiplier so the level falls by a factor of e over 2.7/(1+0.28h)+0.1
                // seconds, about 2.8 s for the fundamental; higher partials die sooner.
                double decay = Math.Exp(-1.0 / (Rate * (2.7 / (1 + 0.28 * h) + 0.1)));
                double level = amp;
                int start = (int)(Bells[b] * Rate);
                // A partial lasts at most 8 s and stops at the buffer end; the min(1,i/150) term
                // ramps the first 150 samples in so the onset does not click.
                for (int i = 0; i < 8 * Rate && i + start < n; i++)
                {
                    double v = level * Math.Sin(phase) * Math.Min(1, i / 150.0);
                    left[start + i] += (float)(v * (1 - pan));
                    right[start + i] += (float)(v * pan);
                    phase += step;
                    level *= decay;
                }
            }
        }
        for (int k = 0; k < 216; k++)
        {
            // Drops start at 0.24 s and come every 0.29 s with up to 0.12 s of jitter, so the last
            // one falls near 62.7 s.
            double time = 0.24 + k * 0.29 + r.NextDouble() * 0.12;
            int start = (int)(time * Rate);
            double amp = 0.012 + r.NextDouble() * 0.043;
            double frequency = Hz(new int[] { 74, 76, 77, 81, 84, 86 }[r.Next(6)]);
            double pan = r.NextDouble();
            // Each drop lasts Rate/5 samples (0.2 s) and decays fast; the phase term adds up to 5
            // extra cycles early on, so the pitch starts high and settles.
            for (int i = 0; i < Rate / 5 && i + start < n; i++)
            {
                double u = i / (double)Rate;
                double drop = amp * Math.Exp(-34.0 * u) * Math.Min(1, i / 30.0) * Math.Sin(2 * Math.PI * (frequency * u + 5.0 * (1 - Math.Exp(-55.0 * u))));
                left[start + i] += (float)(drop * pan);
                right[start + i] += (float)(drop * (1 - pan));
            }
        }
        // 44-byte header plus 4 bytes per frame, two 16-bit channels.
        MemoryStream stream = new MemoryStream(44 + n * 4);
        BinaryWriter w = new BinaryWriter(stream);
        // Header fields in order: RIFF size (36 + data), fmt chunk size 16, format 1 (PCM), 2
        // channels, rate, byte rate Rate×4, block align 4, 16 bits, then the data chunk size.
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + n * 4);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)2);
        w.Write(Rate);
        w.Write(Rate * 4);
        w.Write((short)4);
        w.Write((short)16);
        w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        w.Write(n * 4);
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            // Fades in over the first 3 s and out from 59 s to the end.
            double gate = Ease(0, 3, t) * (1 - Ease(59, Length, t));
            // The drone goes to both channels and grows from half to full strength between 9 and
            // 32 s.
            double drone = (0.021 * Math.Sin(461.2863325118965 * t + 0.15 * Math.Sin(t * 0.8)) + 0.012 * Math.Sin(691.1503837897545 * t)) * (0.5 + 0.5 * Ease(9, 32, t));
            // Left then right samples are interleaved, each scaled by 51000 before conversion to
            // short.
            w.Write((short)((left[i] + drone) * gate * 51000));
            w.Write((short)((right[i] + drone) * gate * 51000));
        }
        w.Flush();
        // Rewound so SoundPlayer reads the WAV from its header.
        stream.Position = 0;
        return stream;
    }
}

internal sealed class Piece : Form
{
    /// <summary>
    /// Internal canvas size; all drawing uses these coordinates and OnPaint scales the result.
    /// </summary>
    private const int W = 1120, H = 630;
    private Bitmap frame = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
    /// <summary>
    /// Three palettes of 32 pens: blue at 0–31, amber at 32–63, pale at 64–95. Callers index a pen
    /// as palette offset plus Level(value).
    /// </summary>
    private Pen[] inks = new Pen[96];
    private Font display = new Font("Georgia", 32, FontStyle.Italic, GraphicsUnit.Pixel);
    private Font small = new Font("Consolas", 13, FontStyle.Regular, GraphicsUnit.Pixel);
    private Stopwatch clock = new Stopwatch();
    private Timer timer = new Timer();
    private MemoryStream soundtrack;
    private SoundPlayer player;

    private static double Sin(double x) { return Math.Sin(x); }
    private static double Cos(double x) { return Math.Cos(x); }
    private static double Frac(double x) { return x - Math.Floor(x); }

    public Piece()
    {
        Text = "A Bell Made of Rain";
        BackColor = Color.FromArgb(10, 18, 28);
        DoubleBuffered = true;
        KeyPreview = true;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        for (int i = 0; i < inks.Length; i++)
        {
            int q = i % 32;
            int[] color = i < 32 ? new int[] { 125, 202, 214 } : i < 64 ? new int[] { 245, 158, 84 } : new int[] { 216, 223, 211 };
            // Within a palette, alpha rises as 14+7q, and the top five levels are drawn thicker.
            inks[i] = new Pen(Color.FromArgb(14 + q * 7, color[0], color[1], color[2]), q > 26 ? 1.45f : 0.9f);
        }
        // The tick only invalidates. Time comes from the stopwatch, so late ticks never make the
        // picture drift from the audio.
        timer.Interval = 16;
        timer.Tick += delegate
        {
            if (clock.Elapsed.TotalSeconds >= Score.Length) { Close(); return; }
            Invalidate();
        };
        KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Close(); } };
        Shown += delegate
        {
            // Composing in Shown lets the window appear first. The clock starts right after Play
            // so both share the same zero.
            soundtrack = Score.Compose();
            player = new SoundPlayer(soundtrack);
            player.Load();
            player.Play();
            clock.Start();
            timer.Start();
        };
        FormClosed += delegate
        {
            timer.Stop();
            if (player != null) { player.Stop(); player.Dispose(); }
            // The player is disposed before the stream it reads from.
            if (soundtrack != null) { soundtrack.Dispose(); }
        };
    }

    /// <summary>
    /// Maps a surface point (phi around, v from top 0 to bottom 1) to the screen. a blends a
    /// falling-rain position (a=0) with the bell projected after yaw and pitch rotation and
    /// perspective 770/(770+dz), centred at (554,299). The radius grows from 27 at v=0 to 176 at
    /// v=1. shock adds a travelling ripple weighted by v². The rain x spans 128..984, and Frac
    /// wraps the falling y.
    /// </summary>
    private PointF Point(double phi, double v, double t, double a, double shock)
    {
        double radius = 27 + 55 * Math.Sqrt(v) + 94 * Math.Pow(v, 4);
        double bell = 7 * shock * Sin(7 * phi + 17 * v - 9 * t) * v * v + 5 * Sin(3 * phi + 8 * v + 0.55 * t) * v;
        double phase = phi + 0.18 * t + 0.1 * Sin(7 * v + 0.14 * t);
        double x = (radius + bell) * Cos(phase), z = (radius + bell) * Sin(phase), y = -153 + 292 * v + 10 * Sin(phi * 3 + 0.32 * t) * v * v;
        double yaw = 0.27 * Sin(t * 0.13) + 0.06, pitch = -0.16 + 0.11 * Sin(0.17 * t);
        double dx = x * Cos(yaw) - y * Sin(yaw), dy = x * Sin(yaw) + y * Cos(yaw);
        double dz = z * Cos(pitch) - dy * Sin(pitch), ty = dy * Cos(pitch) + z * Sin(pitch);
        double scale = 770 / (770 + dz);
        double sx = 128 + 856 * Frac(phi * 0.714 + v * 0.99), sy = -30 + 684 * Frac(v + t * (0.06 + 0.014 * Sin(phi)) + phi * 0.4);
        return new PointF((float)(sx * (1 - a) + (554 + dx * scale) * a), (float)(sy * (1 - a) + (299 + ty * scale) * a));
    }

    /// <summary>
    /// Maps 0..1 to a pen level from 0 to 31 with clamping; for example, 0.5 gives 15.
    /// </summary>
    private static int Level(double v) { return Math.Max(0, Math.Min(31, (int)(v * 31))); }

    private void Caption(Graphics g, string title, string subtitle, double op)
    {
        // op sets the text alpha, and nothing is drawn at zero or below.
        if (op <= 0) { return; }
        using (SolidBrush ink = new SolidBrush(Color.FromArgb((int)(235 * op), 225, 224, 208)))
        {
            g.DrawString(title, display, ink, 63, 485);
            g.DrawString(subtitle, small, ink, 67, 535);
        }
    }

    public void Render(double t)
    {
        using (Graphics g = Graphics.FromImage(frame))
        {
            g.Clear(BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Assembly a is 0 until 6 s, 1 from 20 to 49 s, and 0 again by 60 s. shock sums a
            // decay from every past strike: 1 right at a strike, about 0.17 one second later.
            double a = Score.Ease(6, 20, t) * (1 - Score.Ease(49, 60, t)), shock = 0;
            foreach (double strike in Score.Bells)
            {
                double age = t - strike;
                if (age >= 0) { shock += Math.Exp(-age * 1.8); }
            }
            for (int i = 0; i < 230; i++)
            {
                // Each streak has a fixed x; y falls with time, faster for larger x, and wraps.
                double x = Frac(i * 0.6180339887), y = Frac(i * 0.75487766 + t * (0.07 + 0.08 * x));
                float sx = (float)(x * W), sy = (float)(y * H);
                g.DrawLine(inks[Level(0.1 + 0.3 * Frac(i * 0.137))], sx, sy, sx - 1, sy + (float)(2 + 7 * x));
            }
            foreach (double strike in Score.Bells)
            {
                double age = t - strike;
                // A ripple lasts 4 s after each strike, widening 92 px per second, flattened to
                // 0.18 of its width and fading out in amber.
                if (age < 0 || age > 4) { continue; }
                float rr = (float)(14 + age * 92), ry = rr * 0.18f;
                g.DrawEllipse(inks[32 + Level(0.67 * (1 - age / 4.0))], 556 - rr, 497 - ry, rr * 2, ry * 2);
            }
            for (int ring = 0; ring < 60; ring++)
            {
                double v = ring / 59.0;
                PointF[] pts = new PointF[95];
                for (int i = 0; i < pts.Length; i++) { pts[i] = Point(i * 2 * Math.PI / (pts.Length - 1), v, t, a, shock); }
                // Rings show only when a is above 0.69, and every 12th ring is amber. Opacity
                // rises with a and toward the bell's rim.
                if (a > 0.69) { g.DrawLines(inks[(ring % 12 == 0 ? 32 : 0) + Level((a - 0.69) / 0.31 * (0.28 + 0.47 * v))], pts); }
            }
            for (int meridian = 0; meridian < 115; meridian++)
            {
                double phi = meridian * 2 * Math.PI / 115.0;
                // Every 23rd meridian is amber, meridians facing forward (cosine above 0.67) are
                // pale, and the rest are blue.
                int tone = meridian % 23 == 0 ? 32 : (Cos(phi + 0.18 * t) > 0.67 ? 64 : 0);
                PointF p0 = Point(phi, 0, t, a, shock);
                for (int i = 1; i <= 47; i++)
                {
                    double v = i / 47.0;
                    PointF p = Point(phi, v, t, a, shock);
                    int c = tone + Level((0.22 + 0.67 * (0.5 + 0.5 * Sin(phi + 0.18 * t))) * (0.75 + 0.25 * v));
                    // Above 0.91 the meridian is drawn joined; otherwise one point in three
                    // becomes a short streak that gets longer as a drops.
                    if (a > 0.91) { g.DrawLine(inks[c], p0, p); }
                    else if ((meridian + i) % 3 == 0) { g.DrawLine(inks[c], p.X, p.Y, p.X + (float)(1 - a), p.Y + (float)(1.5 + 4 * (1 - a))); }
                    p0 = p;
                }
            }
            // The clapper swings with sin(6t) scaled by shock, so it hangs still when no strike is
            // recent.
            double clapper = Sin(t * 6) * shock;
            if (a > 0.70)
            {
                Pen amber = inks[32 + Level((a - 0.70) / 0.30 * 0.93)];
                float cx = (float)(552 + 31 * clapper);
                g.DrawLine(amber, 554, 314, cx, 446);
                g.DrawEllipse(amber, cx - 7, 443, 14, 14);
            }
            Caption(g, "A Bell Made of Rain", "", Score.Ease(0.2, 2, t) * (1 - Score.Ease(5.8, 9, t)));
            // The closing caption fades in from 55 s; the piece closes at 64 s, so it never fully
            // fades out.
            Caption(g, "After the last strike", "only the weather keeps time.", Score.Ease(55, 58, t) * (1 - Score.Ease(61, 63.8, t)));
        }
    }

    protected override void OnPaint(PaintEventArgs ev)
    {
        Render(clock.Elapsed.TotalSeconds);
        // Uniform scale to fit the client area, with the letterbox centred so the 16:9 shape is
        // kept.
        double scale = Math.Min(ClientSize.Width / (double)W, ClientSize.Height / (double)H);
        int width = (int)(W * scale), height = (int)(H * scale);
        ev.Graphics.DrawImage(frame, (ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        using (Piece piece = new Piece())
        {
            // Proof mode renders six whole seconds to JPEG files and writes the WAV, then returns
            // without running the form.
            if (args.Length == 2 && args[0] == "--proof")
            {
                Directory.CreateDirectory(args[1]);
                foreach (int t in new int[] { 4, 14, 26, 39, 52, 59 })
                {
                    piece.Render(t);
                    piece.frame.Save(Path.Combine(args[1], "frame-" + t + ".jpg"), ImageFormat.Jpeg);
                }
                using (MemoryStream score = Score.Compose()) { File.WriteAllBytes(Path.Combine(args[1], "score.wav"), score.ToArray()); }
                return;
            }
            Application.Run(piece);
        }
    }
}
