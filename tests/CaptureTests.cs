/*
 * Tests of the ZDepthCapture command. Each test opens a TestModel, types a scripted command line
 * through Run, and reads back what was written into model.Folder: the image and its JSON sidecar.
 * The 16-bit PNG is decoded here by hand and EXR depths are read at fixed byte offsets, so the
 * tests check the written bytes without an image library. The expected depths come from the
 * model's two boxes seen from Perspective: the near box's front is at 100, and the far box's front
 * is at 200 and its back at 240.
 */
using Rhino.Geometry;
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Xunit;

namespace ZDepth.Tests;

public class CaptureTests
{
    static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    /// <summary>
    /// Reads the two-element visibleDepth array, the nearest and farthest depth any pixel actually
    /// hit, as distinct from the near and far of the mapping range.
    /// </summary>
    static (double, double) VisibleDepth(JsonElement json)
        => (json.GetProperty("visibleDepth")[0].GetDouble(), json.GetProperty("visibleDepth")[1].GetDouble());

    /// <summary>The samples of a 16-bit grey PNG whose rows all use the "up" filter.</summary>
    static ushort[] ReadPng16(string path, out int width)
    {
        var bytes = File.ReadAllBytes(path);
        var idat = new MemoryStream();
        width = 0;
        // Walks the chunks after the 8-byte signature. Each chunk is a 4-byte big-endian length, a
        // 4-byte type, the data and a 4-byte CRC, hence the step of 12 plus the length.
        for (int at = 8; at < bytes.Length; at += 12 + BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(at)))
        {
            var type = Encoding.ASCII.GetString(bytes, at + 4, 4);
            if (type == "IHDR")
                width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(at + 8));
            if (type == "IDAT")
                idat.Write(bytes, at + 8, BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(at)));
        }
        idat.Position = 0;
        var data = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
            zlib.CopyTo(data);
        var raw = data.ToArray();
        // Each row is one filter byte plus two bytes a sample, so the height follows from the
        // length: 200 wide gives 401-byte rows, and 150 rows give 60150 bytes.
        int rowBytes = width * 2, height = raw.Length / (rowBytes + 1);
        var row = new byte[rowBytes];
        var pixels = new ushort[width * height];
        for (int y = 0; y < height; y++)
        {
            // Only filter type 2, Up, is handled, where each byte adds the byte above it.
            Assert.Equal(2, raw[y * (rowBytes + 1)]);
            for (int i = 0; i < rowBytes; i++)
                row[i] += raw[y * (rowBytes + 1) + 1 + i];
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = (ushort)(row[2 * x] << 8 | row[2 * x + 1]);
        }
        return pixels;
    }

    [Fact]
    public void A_PNG16_capture_maps_depth_over_the_range_and_writes_its_JSON()
    {
        using var model = new TestModel();
        model.Open();
        // The dash form takes options from the line; Enter ends the options, and out/depth answers
        // the file-name prompt.
        var output = model.Run("-ZDepthCapture Format=PNG16 Width=200 Height=150 Enter out/depth");

        Assert.Contains("Z Depth: PNG16 200x150, near 100, far 240 Millimeters.", output);
        var pixels = ReadPng16(Path.Combine(model.Folder, "out", "depth.png"), out int width);
        Assert.Equal((200, 200 * 150), (width, pixels.Length));
        // Near is white: the near box's front at the centre (depth 100) is 65535, the far box's
        // front beside it (200) 65535 * (240 - 200) / 140, the empty corner black.
        Assert.Equal(65535, pixels[75 * 200 + 100]);
        // 65535 * 40 / 140 is about 18724.3, so one either side allows for rounding.
        Assert.InRange(pixels[75 * 200 + 150], 18723, 18725);
        Assert.Equal(0, pixels[0]);

        var json = Json(Path.Combine(model.Folder, "out", "depth.json"));
        Assert.Equal("depth.png", json.GetProperty("image").GetString());
        Assert.Equal("Millimeters", json.GetProperty("units").GetString());
        Assert.Equal("auto", json.GetProperty("range").GetString());
        // near and far are the auto range mapped onto white and black and run to the far box's
        // back. visibleDepth stops at the far box's front, 200, the deepest surface a pixel sees.
        Assert.Equal((100.0, 240.0), (json.GetProperty("near").GetDouble(), json.GetProperty("far").GetDouble()));
        var (near, far) = VisibleDepth(json);
        Assert.InRange(near, 99.99, 100.01);
        Assert.InRange(far, 199.99, 200.01);
        Assert.Equal("perspective", json.GetProperty("camera").GetProperty("projection").GetString());
    }

    [Fact]
    public void An_EXR_capture_holds_depth_in_model_units_and_1e10_for_the_background()
    {
        using var model = new TestModel();
        model.Open();
        model.Run("-ZDepthCapture Format=EXR Width=200 Height=150 Enter depth");

        var bytes = File.ReadAllBytes(Path.Combine(model.Folder, "depth.exr"));
        // Each scanline of this one-channel file is a 4-byte row number, a 4-byte size and 200
        // four-byte floats, 808 bytes in all. The 150 scanlines end the file, so they start 150 *
        // 808 bytes before its end.
        int rowSize = 8 + 4 * 200, data = bytes.Length - 150 * rowSize;
        // The offset table before the scanlines points at the first one.
        Assert.Equal(data, BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(data - 8 * 150)));
        float Depth(int x, int y) => BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(data + y * rowSize + 8 + 4 * x));
        Assert.InRange(Depth(100, 75), 99.99f, 100.01f);
        Assert.InRange(Depth(150, 75), 199.99f, 200.01f);
        // Pixels that hit nothing hold 1e10, and the sidecar records that value as the string
        // 1E+10.
        Assert.Equal(1e10f, Depth(0, 0));
        Assert.Equal("1E+10", Json(Path.Combine(model.Folder, "depth.json")).GetProperty("background").GetString());
    }

    [Fact]
    public void A_clipping_plane_enabled_in_the_view_cuts_geometry_away_and_others_do_not()
    {
        using var model = new TestModel();
        // Keeps y >= 150 in Perspective, so the near box is gone; the other would take everything.
        model.File.Objects.AddClippingPlane(new Plane(new Point3d(0, 150, 0), Vector3d.YAxis), 100, 100, model.PerspectiveId);
        // This plane is tied to a fresh Guid that names no view, so it is enabled nowhere and must
        // not clip Perspective.
        model.File.Objects.AddClippingPlane(new Plane(new Point3d(0, 1000, 0), Vector3d.YAxis), 100, 100, Guid.NewGuid());
        model.Open();
        model.Run("-ZDepthCapture Enter clipped");

        var (near, far) = VisibleDepth(Json(Path.Combine(model.Folder, "clipped.json")));
        // Both ends are 200: with the near box cut away, only the far box's front remains.
        Assert.InRange(near, 199.99, 200.01);
        Assert.InRange(far, 199.99, 200.01);
    }

    [Fact]
    public void A_parallel_view_captures_depth_along_its_direction()
    {
        using var model = new TestModel();
        var doc = model.Open();
        // Top is a parallel view, made active before the run.
        doc.Views.ActiveView = doc.Views.Find("Top");
        model.Run("-ZDepthCapture Enter top");

        // Top looks down from z = 500: the far box's top (z = 40) and the near box's (z = 10).
        var json = Json(Path.Combine(model.Folder, "top.json"));
        Assert.Equal("parallel", json.GetProperty("camera").GetProperty("projection").GetString());
        var (near, far) = VisibleDepth(json);
        // Depth here is 500 - z: 460 for the far box's top and 490 for the near box's, so in this
        // view the far box is the nearer one.
        Assert.InRange(near, 459.99, 460.01);
        Assert.InRange(far, 489.99, 490.01);
    }

    [Fact]
    public void Too_many_pixels_are_refused_before_a_file_is_asked_for()
    {
        using var model = new TestModel();
        model.Open();
        // 16384 * 16384 is about 268 million pixels, over the limit of 100 million.
        var output = model.Run("-ZDepthCapture Width=16384 Height=16384 Enter depth");

        Assert.Contains("Z Depth: 16384x16384 is too large; at most 100 million pixels.", output);
        // The refusal comes before the file-name prompt, and the folder still holds its single
        // earlier file, so nothing was written.
        Assert.DoesNotContain("File name", output);
        Assert.Single(Directory.GetFiles(model.Folder));
    }

    [Fact]
    public void The_interactive_form_saves_under_the_default_name_and_Escape_saves_nothing()
    {
        using var model = new TestModel();
        model.Open();
        // Without the dash the command prompts interactively; Escape at the first prompt cancels.
        model.Run("ZDepthCapture Escape");
        Assert.Single(Directory.GetFiles(model.Folder));

        // The first Enter accepts the options and the second takes the default file name, built
        // here from model, the view name and zdepth.
        model.Run("ZDepthCapture Enter Enter");
        Assert.True(File.Exists(Path.Combine(model.Folder, "model_Perspective_zdepth.png")));
        Assert.True(File.Exists(Path.Combine(model.Folder, "model_Perspective_zdepth.json")));
    }
}
