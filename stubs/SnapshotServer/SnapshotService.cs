// Stand-in for the snapshot service that renders the Valheim world map ("whoever runs the snapshot service"), which
// can't be had here. A plain HTTP server on 127.0.0.1 whose answers are computed from each request: a round world
// (sea, and islands placed by --seed) in the square x, z = -4096..4096, drawn by its own small PNG encoder.
//   GET <path>                               the overview PNG, with its geometry headers and an ETag
//   GET <path>?manifest=1&cells=2048,1024    "SIZE IX IZ HASH" for each cell that holds part of the world
//   GET <path>?x0=..&z0=..&x1=..&z1=..&w=..  a tile: that world rectangle (z0 the north edge), w pixels wide
// Options: --port N --key K (X-Snapshot-Key, else 401) --access-id ID --access-secret S (Cloudflare Access: without
// the matching CF-Access-Client-Id/-Secret, a 302 to its login page) --seed N --warmup SECONDS (503 until then).
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

public sealed class SnapshotService
{
    private const float WorldRadius = 4096f;
    private const int OverviewPixels = 1024;

    private readonly (float X, float Z, float Radius)[] islands;
    private readonly string key, accessId, accessSecret, overviewETag;
    private readonly DateTime readyAt;

    public SnapshotService(int seed = 1, string key = null, string accessId = null, string accessSecret = null, double warmupSeconds = 0)
    {
        var random = new Random(seed);
        islands = Enumerable.Range(0, 12).Select(_ =>
        {
            double angle = random.NextDouble() * 2 * Math.PI, distance = Math.Sqrt(random.NextDouble()) * 3400;
            return ((float)(Math.Cos(angle) * distance), (float)(Math.Sin(angle) * distance), (float)(200 + random.NextDouble() * 500));
        }).ToArray();
        (this.key, this.accessId, this.accessSecret) = (key, accessId, accessSecret);
        overviewETag = $"\"{Hash(IslandsIn(-WorldRadius, WorldRadius, -WorldRadius, WorldRadius))}\"";
        readyAt = DateTime.UtcNow.AddSeconds(warmupSeconds);
    }

    public static void Main(string[] args)
    {
        string Option(string name, string fallback = null) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var service = new SnapshotService(int.Parse(Option("--seed", "1")), Option("--key"), Option("--access-id"), Option("--access-secret"),
            double.Parse(Option("--warmup", "0"), CultureInfo.InvariantCulture));
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Option("--port", "8765")}/");
        listener.Start();
        Console.WriteLine($"Snapshot service on {listener.Prefixes.First()}valheim-snapshot.png");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            Task.Run(() => service.Respond(context));
        }
    }

    /// <summary>Answers one request and prints it with its status.</summary>
    public void Respond(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        var query = request.QueryString;
        byte[] body = Array.Empty<byte>();
        try
        {
            if (accessId != null && (request.Headers["CF-Access-Client-Id"] != accessId || request.Headers["CF-Access-Client-Secret"] != accessSecret))
            {
                response.StatusCode = 302;
                response.RedirectLocation = "/cdn-cgi/access/login?redirect_url=" + Uri.EscapeDataString(request.Url.PathAndQuery);
            }
            else if (key != null && request.Headers["X-Snapshot-Key"] != key)
                (response.StatusCode, body) = (401, "Snapshot key missing or wrong."u8.ToArray());
            else if (DateTime.UtcNow < readyAt)
            {
                response.AddHeader("Retry-After", Math.Ceiling((readyAt - DateTime.UtcNow).TotalSeconds).ToString(CultureInfo.InvariantCulture));
                (response.StatusCode, body) = (503, "The map is still rendering."u8.ToArray());
            }
            else if (query["manifest"] == "1")
            {
                response.ContentType = "text/plain";
                body = Encoding.UTF8.GetBytes(Manifest(query["cells"] ?? "2048,1024"));
            }
            else
            {
                bool tile = query["x0"] != null;
                float x0 = tile ? Number(query["x0"]) : -WorldRadius, z0 = tile ? Number(query["z0"]) : WorldRadius;
                float x1 = tile ? Number(query["x1"]) : WorldRadius, z1 = tile ? Number(query["z1"]) : -WorldRadius;
                int width = tile ? int.Parse(query["w"], CultureInfo.InvariantCulture) : OverviewPixels;
                int height = (int)Math.Round(width * (z0 - z1) / (x1 - x0));
                if (width <= 0 || height <= 0 || width > 4096 || height > 4096) throw new FormatException("bad tile size");
                string etag = tile ? $"\"{Hash($"{x0} {z0} {x1} {z1} {width} {IslandsIn(x0, x1, z1, z0)}")}\"" : overviewETag;
                response.AddHeader("ETag", etag);
                if (!tile)
                {
                    response.AddHeader("X-Snapshot-Pixels-Per-Unit", (OverviewPixels / (2 * WorldRadius)).ToString(CultureInfo.InvariantCulture));
                    response.AddHeader("X-Snapshot-Left-X", (-WorldRadius).ToString(CultureInfo.InvariantCulture));
                    response.AddHeader("X-Snapshot-Top-Z", WorldRadius.ToString(CultureInfo.InvariantCulture));
                }
                if (request.Headers["If-None-Match"] == etag) response.StatusCode = 304;
                else (response.ContentType, body) = ("image/png", Render(x0, z0, x1, z1, width, height));
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
        {
            (response.StatusCode, body) = (400, Encoding.UTF8.GetBytes(e.Message));
        }
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}");
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }

    /// <summary>Each cell of each size that holds part of the round world, with a hash of what it shows.</summary>
    private string Manifest(string sizes)
    {
        var text = new StringBuilder();
        foreach (string size in sizes.Split(','))
        {
            float cell = Number(size);
            if (cell < 64) throw new FormatException("bad cell size");
            for (int ix = (int)Math.Floor(-WorldRadius / cell); ix * cell < WorldRadius; ix++)
                for (int iz = (int)Math.Floor(-WorldRadius / cell); iz * cell < WorldRadius; iz++)
                    if (Touches(0, 0, WorldRadius, ix * cell, (ix + 1) * cell, iz * cell, (iz + 1) * cell))
                        text.Append($"{size} {ix} {iz} {Hash(IslandsIn(ix * cell, (ix + 1) * cell, iz * cell, (iz + 1) * cell))}\n");
        }
        return text.ToString();
    }

    /// <summary>The islands that show in a world rectangle: a rectangle shows the same picture while they stay.</summary>
    private string IslandsIn(float x0, float x1, float z0, float z1) =>
        string.Join(";", islands.Where(i => Touches(i.X, i.Z, i.Radius, x0, x1, z0, z1)).Select(i => FormattableString.Invariant($"{i.X:F0},{i.Z:F0},{i.Radius:F0}")));

    private static bool Touches(float x, float z, float radius, float x0, float x1, float z0, float z1)
    {
        float dx = x - Math.Clamp(x, x0, x1), dz = z - Math.Clamp(z, z0, z1);
        return dx * dx + dz * dz < radius * radius;
    }

    /// <summary>The world rectangle from (x0, z0) at the top left to (x1, z1) as an RGB PNG of width x height.</summary>
    private byte[] Render(float x0, float z0, float x1, float z1, int width, int height)
    {
        byte[] rows = new byte[height * (width * 3 + 1)];
        for (int py = 0, at = 0; py < height; py++)
        {
            rows[at++] = 0; // no filter
            float z = z0 - (py + 0.5f) * (z0 - z1) / height;
            for (int px = 0; px < width; px++, at += 3)
            {
                Color(x0 + (px + 0.5f) * (x1 - x0) / width, z, rows, at);
            }
        }
        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest)) zlib.Write(rows);
        byte[] header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        (header[8], header[9]) = (8, 2); // 8-bit RGB
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>Writes the RGB colour of a world point: outside the world, sea, shore or land, with a grid every 1024 units.</summary>
    private void Color(float x, float z, byte[] rgb, int at)
    {
        float land = 0;
        foreach ((float X, float Z, float Radius) island in islands)
            land = Math.Max(land, 1 - MathF.Sqrt((x - island.X) * (x - island.X) + (z - island.Z) * (z - island.Z)) / island.Radius);
        bool outside = x * x + z * z >= WorldRadius * WorldRadius;
        (int r, int g, int b) = outside ? (16, 16, 20)
            : land <= 0 ? (40, 75, 125) : land < 0.1f ? (200, 185, 135) : ((int)(60 + 80 * land), (int)(125 - 40 * land), 55);
        int grid = !outside && (Math.Abs(x % 1024) < 8 || Math.Abs(z % 1024) < 8) ? 2 : 1;
        (rgb[at], rgb[at + 1], rgb[at + 2]) = ((byte)(r / grid + 100 * (grid - 1)), (byte)(g / grid + 100 * (grid - 1)), (byte)(b / grid + 100 * (grid - 1)));
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        byte[] number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }
        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }

    private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static string Hash(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text)))[..12].ToLowerInvariant();
}
