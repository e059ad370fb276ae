using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Each job runs a real form on the X display; one at a time keeps them apart.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    private static readonly MethodInfo Main = typeof(Piece).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

    static JobTests()
    {
        // The stand-in sound card must be chosen before ALSA is first opened in this process.
        Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/asound.conf")));
    }

    internal static T Field<T>(Piece piece, string name)
    {
        return (T)typeof(Piece).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(piece);
    }

    /// <summary>
    /// Runs the program's Main with args on this thread; after the given delay a timer on the same
    /// message loop hands the open piece to look. Returns the piece once Main has returned.
    /// </summary>
    private static Piece Run(string[] args, int delay, Action<Piece> look)
    {
        Piece shown = null;
        Timer probe = new Timer { Interval = delay };
        probe.Tick += delegate { probe.Stop(); shown = (Piece)Application.OpenForms[0]; look(shown); };
        probe.Start();
        Main.Invoke(null, new object[] { args });
        probe.Dispose();
        return shown;
    }

    [Fact]
    public void WatchPlaysTheWholeSoundtrackPaintsAndClosesItselfAt64Seconds()
    {
        File.Delete("rainbell.raw");
        Color corner = Color.Empty;
        Stopwatch watch = Stopwatch.StartNew();
        Piece played = Run(new string[0], 3000, piece => corner = Field<Bitmap>(piece, "frame").GetPixel(0, 0));
        Assert.InRange(watch.Elapsed.TotalSeconds, Score.Length, Score.Length + 6);
        // Only OnPaint renders in this mode, and Render clears the frame to the background.
        Assert.Equal(Color.FromArgb(10, 18, 28).ToArgb(), corner.ToArgb());
        // Mono's player leaves its ALSA device open after Dispose, until the device itself is
        // finalized at some later collection, and the stand-in writes its last buffer only then.
        // Closing the device as its finalizer would makes that happen now.
        SoundPlayer player = Field<SoundPlayer>(played, "player");
        ((IDisposable)typeof(SoundPlayer).GetField("adev", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player)).Dispose();
        using (MemoryStream wav = Score.Compose())
        {
            Assert.True(wav.ToArray().Skip(44).SequenceEqual(File.ReadAllBytes("rainbell.raw")));
        }
    }

    [Fact]
    public void EscClosesAtOnceAndReleasesTheSoundtrackEvenWithProofButNoFolder()
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Mono's SendKeys reaches no window on a bare X display, so the key goes to the form's
        // own KeyDown handler through OnKeyDown, as a key press on the form does.
        MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
        Piece piece = Run(new[] { "--proof" }, 2000, shown => keyDown.Invoke(shown, new object[] { new KeyEventArgs(Keys.Escape) }));
        Assert.InRange(watch.Elapsed.TotalSeconds, 2, 10);
        Assert.False(Field<MemoryStream>(piece, "soundtrack").CanRead);
    }

    [Fact]
    public void ProofWritesSixFramesAndTheWav()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), dir = Path.Combine(root, "proof");
        try
        {
            Main.Invoke(null, new object[] { new[] { "--proof", dir } });
            Assert.Equal(7, Directory.GetFiles(dir).Length);
            foreach (int t in new[] { 4, 14, 26, 39, 52, 59 })
            {
                using (Image frame = Image.FromFile(Path.Combine(dir, "frame-" + t + ".jpg")))
                {
                    Assert.Equal(ImageFormat.Jpeg.Guid, frame.RawFormat.Guid);
                    Assert.Equal(new Size(1120, 630), frame.Size);
                }
            }
            byte[] wav = File.ReadAllBytes(Path.Combine(dir, "score.wav"));
            Assert.Equal(44 + 6144000, wav.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(36 + 6144000, BitConverter.ToInt32(wav, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
            Assert.Equal(1, BitConverter.ToInt16(wav, 20));
            Assert.Equal(2, BitConverter.ToInt16(wav, 22));
            Assert.Equal(24000, BitConverter.ToInt32(wav, 24));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
            Assert.Equal(6144000, BitConverter.ToInt32(wav, 40));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}

public class RuleTests
{
    [Fact]
    public void EaseClampsOutsideItsSpanAndSmoothsInside()
    {
        Assert.Equal(0, Score.Ease(0, 3, -1));
        Assert.Equal(1, Score.Ease(0, 3, 4));
        Assert.Equal(0.5, Score.Ease(0, 3, 1.5));
        Assert.Equal(0.15625, Score.Ease(0, 3, 0.75));
    }

    [Fact]
    public void SoundtrackFadesFromAndToSilenceAndEachStrikeSoundsAtItsTime()
    {
        short[] pcm;
        using (MemoryStream wav = Score.Compose())
        {
            byte[] bytes = wav.ToArray();
            pcm = new short[(bytes.Length - 44) / 2];
            Buffer.BlockCopy(bytes, 44, pcm, 0, pcm.Length * 2);
        }
        // Interleaved left and right: the first and last frames are silent.
        Assert.Equal(new short[] { 0, 0 }, pcm.Take(2));
        Assert.Equal(new short[] { 0, 0 }, pcm.Skip(pcm.Length - 2));
        foreach (double b in Score.Bells)
        {
            // The tenth of a second after a strike peaks over twice the tenth before it.
            int at = (int)(b * Score.Rate) * 2, span = Score.Rate / 10 * 2;
            int before = pcm.Skip(at - span).Take(span).Max(v => Math.Abs((int)v));
            int after = pcm.Skip(at).Take(span).Max(v => Math.Abs((int)v));
            Assert.True(after > 2 * before, "strike at " + b + " s");
        }
    }

    [Fact]
    public void RenderDrawsTheSameFrameForTheSameSecond()
    {
        using (Piece piece = new Piece())
        {
            Bitmap frame = JobTests.Field<Bitmap>(piece, "frame");
            Func<double, byte[]> render = t =>
            {
                piece.Render(t);
                using (MemoryStream png = new MemoryStream()) { frame.Save(png, ImageFormat.Png); return png.ToArray(); }
            };
            byte[] first = render(26);
            Assert.NotEqual(first, render(52));
            Assert.Equal(first, render(26));
        }
    }
}
