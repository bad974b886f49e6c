/*
 * Converts a still image, named by a plain path or by a custom-scheme link whose src query value
 * holds the path, into a five-second MJPEG AVI in a folder under the common documents directory.
 * Main decodes and scales the image once to a single 90-quality JPEG, and WriteMjpegAvi repeats
 * those bytes as every frame. The chunk helpers write each RIFF chunk with a placeholder size and
 * patch it after the body, so every chunk must be ended in reverse order of beginning. The exit
 * code reports the outcome, and exceptions go to an error log in the same folder.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

internal static class Program
{
    /// <summary>
    /// 50 frames at 10 per second give the five-second length; both values feed the AVI headers and
    /// the frame loop.
    /// </summary>
    private const int FramesPerSecond = 10;
    private const int FrameCount = 50;

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Exit codes: 2 means no argument, 3 means no file at the parsed path, 0 means success
            // and 1 means an exception.
            if (args.Length == 0) return 2;
            string source = ParseSource(args[0]);
            if (!File.Exists(source)) return 3;

            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "LorvenorHolo");
            Directory.CreateDirectory(directory);
            string output = Path.Combine(directory, "image-upload.avi");
            // The AVI is built under a temporary name and moved into place only once complete, so
            // the output name is not left holding a partly written file.
            string temp = output + ".tmp";
            if (File.Exists(temp)) File.Delete(temp);

            byte[] jpeg;
            int width;
            int height;
            using (Image image = Image.FromFile(source))
            {
                // Scales the longest side down to 1280 but never up. For example, 1920x1080 gives
                // a scale of 1280/1920, about 0.667.
                double scale = Math.Min(1.0, 1280.0 / Math.Max(image.Width, image.Height));
                // Rounds to the nearest pixel, then down to an even number with a minimum of 2.
                // For example, 1920x1080 becomes 1280x720, and 1001x500 becomes 1000x500.
                width = Math.Max(2, (int)Math.Round(image.Width * scale) / 2 * 2);
                height = Math.Max(2, (int)Math.Round(image.Height * scale) / 2 * 2);
                using (Bitmap canvas = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                using (Graphics graphics = Graphics.FromImage(canvas))
                using (MemoryStream stream = new MemoryStream())
                {
                    // The image is drawn over the whole canvas, so the black fill shows only where
                    // the source is transparent.
                    graphics.Clear(Color.Black);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(image, 0, 0, width, height);
                    // First throws if no JPEG encoder is installed, which surfaces as exit code 1.
                    ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
                    using (EncoderParameters parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                        canvas.Save(stream, encoder, parameters);
                    }
                    jpeg = stream.ToArray();
                }
            }

            WriteMjpegAvi(temp, jpeg, width, height);
            if (File.Exists(output)) File.Delete(output);
            File.Move(temp, output);
            // The marker is written only after the move and records the source path.
            File.WriteAllText(output + ".ready", source, Encoding.UTF8);
            return 0;
        }
        catch (Exception exception)
        {
            // A failure while logging is swallowed so the exit code stays 1.
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "LorvenorHolo");
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "image-upload.error.txt"), exception.ToString());
            }
            catch
            {
            }
            return 1;
        }
    }

    private static string ParseSource(string argument)
    {
        if (!argument.StartsWith("vicizimage:", StringComparison.OrdinalIgnoreCase)) return argument;
        Uri uri = new Uri(argument);
        // A missing src becomes an empty path, which File.Exists rejects, giving exit code 3.
        string value = HttpUtility.ParseQueryString(uri.Query).Get("src");
        return value ?? "";
    }

    private static void FourCC(BinaryWriter writer, string value)
    {
        writer.Write(Encoding.ASCII.GetBytes(value));
    }

    /// <summary>
    /// Returns the position of the four-byte size field, which EndChunk later fills in.
    /// </summary>
    private static long BeginChunk(BinaryWriter writer, string id)
    {
        FourCC(writer, id);
        long position = writer.BaseStream.Position;
        writer.Write(0);
        return position;
    }

    private static void EndChunk(BinaryWriter writer, long sizePosition)
    {
        long current = writer.BaseStream.Position;
        // The size excludes the eight-byte header. The checked cast throws if a chunk exceeds the
        // int range.
        int size = checked((int)(current - sizePosition - 4));
        writer.BaseStream.Position = sizePosition;
        writer.Write(size);
        writer.BaseStream.Position = current;
        // RIFF chunks are padded to even length, and the pad byte is not counted in the size.
        if ((size & 1) != 0) writer.Write((byte)0);
    }

    private static long BeginList(BinaryWriter writer, string type)
    {
        long position = BeginChunk(writer, "LIST");
        FourCC(writer, type);
        return position;
    }

    private static void WriteMjpegAvi(string path, byte[] jpeg, int width, int height)
    {
        using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BinaryWriter writer = new BinaryWriter(output))
        {
            FourCC(writer, "RIFF");
            long riffSize = output.Position;
            writer.Write(0);
            FourCC(writer, "AVI ");

            long hdrl = BeginList(writer, "hdrl");
            long avih = BeginChunk(writer, "avih");
            // The main header begins with 100000 microseconds per frame, which is 10 fps, followed
            // by the maximum bytes per second.
            writer.Write(100000);
            writer.Write(jpeg.Length * FramesPerSecond);
            writer.Write(0);
            // 0x10 is the AVI flag saying an idx1 index is present.
            writer.Write(0x10);
            writer.Write(FrameCount);
            writer.Write(0);
            writer.Write(1);
            writer.Write(jpeg.Length);
            writer.Write(width);
            writer.Write(height);
            writer.Write(new byte[16]);
            EndChunk(writer, avih);

            long strl = BeginList(writer, "strl");
            long strh = BeginChunk(writer, "strh");
            FourCC(writer, "vids");
            FourCC(writer, "MJPG");
            writer.Write(0);
            writer.Write((short)0);
            writer.Write((short)0);
            writer.Write(0);
            // Scale 1 with rate 10 gives 10 frames per second for this stream.
            writer.Write(1);
            writer.Write(FramesPerSecond);
            writer.Write(0);
            writer.Write(FrameCount);
            writer.Write(jpeg.Length);
            // A quality of -1 selects the default.
            writer.Write(-1);
            writer.Write(0);
            writer.Write((short)0);
            writer.Write((short)0);
            writer.Write((short)width);
            writer.Write((short)height);
            EndChunk(writer, strh);

            long strf = BeginChunk(writer, "strf");
            // 40 is the size of the BITMAPINFOHEADER that follows.
            writer.Write(40);
            writer.Write(width);
            writer.Write(height);
            writer.Write((short)1);
            writer.Write((short)24);
            FourCC(writer, "MJPG");
            writer.Write(jpeg.Length);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            EndChunk(writer, strf);
            EndChunk(writer, strl);
            EndChunk(writer, hdrl);

            long movi = BeginList(writer, "movi");
            long moviStart = output.Position;
            long[] offsets = new long[FrameCount];
            for (int i = 0; i < FrameCount; i++)
            {
                // Offsets are counted from the 'movi' type code, four bytes before moviStart. The
                // first frame is at 4; with a 1001-byte JPEG, the next is at 4 + 8 + 1002 = 1014.
                offsets[i] = output.Position - moviStart + 4;
                long chunk = BeginChunk(writer, "00dc");
                writer.Write(jpeg);
                EndChunk(writer, chunk);
            }
            EndChunk(writer, movi);

            long index = BeginChunk(writer, "idx1");
            for (int i = 0; i < FrameCount; i++)
            {
                FourCC(writer, "00dc");
                // 0x10 marks each indexed frame as a keyframe.
                writer.Write(0x10);
                writer.Write((int)offsets[i]);
                writer.Write(jpeg.Length);
            }
            EndChunk(writer, index);

            long end = output.Position;
            output.Position = riffSize;
            // The RIFF size is the file length minus its own eight-byte header.
            writer.Write(checked((int)(end - 8)));
        }
    }
}
