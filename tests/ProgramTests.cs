using System.Diagnostics;
using System.Text;
using Xunit;

// Starts the built program under mono in a fresh working directory, as a user does, so that its
// output lands in LorvenorHolo there.
public sealed class ProgramTests : IDisposable
{
    private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/ImageUpload.exe"));

    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void PathWritesAviAndReadyMarkerAndReplacesEarlierRun()
    {
        // 1001x500 is never scaled up but made even; the second run's 1920x1080 scales to 1280x720.
        string small = Bmp("small.bmp", 1001, 500);
        Assert.Equal(0, Run(small));
        Assert.Equal((1000, 500), CheckAvi(small));

        string large = Bmp("large.bmp", 1920, 1080);
        Assert.Equal(0, Run(large));
        Assert.Equal((1280, 720), CheckAvi(large));
    }

    [Fact]
    public void LinkConvertsEscapedSrcPathWithCaseInsensitiveScheme()
    {
        // A 1x1 image rounds to 0 and is raised to the minimum of 2; "%41" in the name is decoded once only.
        string image = Bmp("one pixel%41.bmp", 1, 1);
        Assert.Equal(0, Run("VicizImage://upload?src=" + Uri.EscapeDataString(image)));
        Assert.Equal((2, 2), CheckAvi(image));
    }

    [Fact]
    public void ErrorsGiveTheirExitCodes()
    {
        Assert.Equal(2, Run());
        Assert.Equal(3, Run(Path.Combine(dir, "missing.bmp")));
        Assert.Equal(3, Run(dir));
        Assert.Equal(3, Run("vicizimage://upload?other=1"));

        string text = Path.Combine(dir, "text.bmp");
        File.WriteAllText(text, "not an image");
        Assert.Equal(1, Run(text));
        Assert.Contains("Exception", File.ReadAllText(Path.Combine(dir, "LorvenorHolo", "image-upload.error.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "LorvenorHolo", "image-upload.avi")));
    }

    private int Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = dir };
        start.ArgumentList.Add(Exe);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    // A 24-bit bottom-up BMP of a grey image, rows padded to four bytes.
    private string Bmp(string name, int width, int height)
    {
        int row = (width * 3 + 3) / 4 * 4;
        var bytes = new byte[54 + row * height];
        Array.Fill(bytes, (byte)0x80, 54, row * height);
        Encoding.ASCII.GetBytes("BM").CopyTo(bytes, 0);
        foreach (var (at, value) in new[] { (2, bytes.Length), (10, 54), (14, 40), (18, width), (22, height), (26, 1 | 24 << 16) })
            BitConverter.GetBytes(value).CopyTo(bytes, at);
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // Checks the RIFF layout, headers, frames and index of the AVI and the marker, and returns the
    // frame size from the main header.
    private (int, int) CheckAvi(string source)
    {
        string avi = Path.Combine(dir, "LorvenorHolo", "image-upload.avi");
        Assert.Equal(source, File.ReadAllText(avi + ".ready"));
        byte[] b = File.ReadAllBytes(avi);
        int I(int at) => BitConverter.ToInt32(b, at);
        string Id(int at) => Encoding.ASCII.GetString(b, at, 4);
        Assert.Equal(("RIFF", b.Length - 8, "AVI "), (Id(0), I(4), Id(8)));

        // Lists are recorded under their type, with At pointing at the type code.
        var chunks = new List<(string Id, int At, int Size)>();
        void Walk(int p, int end)
        {
            for (; p < end; p += 8 + I(p + 4) + (I(p + 4) & 1))
            {
                bool list = Id(p) == "LIST";
                chunks.Add((list ? Id(p + 8) : Id(p), p + 8, I(p + 4)));
                if (list) Walk(p + 12, p + 8 + I(p + 4));
            }
        }
        Walk(12, b.Length);
        Assert.Equal(new[] { "hdrl", "avih", "strl", "strh", "strf", "movi" }.Concat(Enumerable.Repeat("00dc", 50)).Append("idx1"),
            chunks.Select(c => c.Id));
        int Of(string id) => chunks.First(c => c.Id == id).At;

        int avih = Of("avih"), strh = Of("strh"), strf = Of("strf"), movi = Of("movi"), idx1 = Of("idx1");
        (int, int) size = (I(avih + 32), I(avih + 36));
        Assert.Equal((100000, 50), (I(avih), I(avih + 16)));
        Assert.Equal(("vids", "MJPG", 1, 10, 50), (Id(strh), Id(strh + 4), I(strh + 20), I(strh + 24), I(strh + 32)));
        Assert.Equal((size, "MJPG"), ((I(strf + 4), I(strf + 8)), Id(strf + 16)));

        var frames = chunks.Where(c => c.Id == "00dc").ToList();
        byte[] jpeg = b[frames[0].At..(frames[0].At + frames[0].Size)];
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[..2]);
        Assert.Equal(50 * 16, chunks.Last().Size);
        for (int i = 0; i < 50; i++)
        {
            Assert.Equal(jpeg, b[frames[i].At..(frames[i].At + frames[i].Size)]);
            int entry = idx1 + i * 16;
            Assert.Equal(("00dc", 0x10, frames[i].At - 8, jpeg.Length), (Id(entry), I(entry + 4), movi + I(entry + 8), I(entry + 12)));
        }
        return size;
    }
}
