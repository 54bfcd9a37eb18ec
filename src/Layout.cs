/*
 * Persists per-room decoration layouts as JSON. Piece is one placed decoration and Layout is a
 * version-1 list of them. Load reads the room's file, falls back to a .bak copy when the main file
 * is malformed, and returns an empty layout when neither exists. Change applies one add, replace
 * or remove under an exclusive lock file, after checking that the stored piece still matches the
 * caller's prior state. It then writes a temp file and swaps it in, keeping the previous file as
 * .bak only if that file was itself valid.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Safehouse;

internal sealed class Piece
{
    public string id, item;
    public bool nativeSize, lightOn, solid;
    public int posterFormat;
    public float cropZoom, cropU, cropV;
    public float tiltX, tiltY, tiltZ, tiltW;
    public float x, y, z, qx, qy, qz, qw, size, turn;

    /// <summary>
    /// Returns a copy with only solid changed; every field must be listed here and in WithLight, or
    /// a copy resets it to default.
    /// </summary>
    internal Piece WithCollision(bool enabled) =>
        new Piece
        {
            id = id, item = item, nativeSize = nativeSize, lightOn = lightOn,
            solid = enabled,
            posterFormat = posterFormat, cropZoom = cropZoom,
            cropU = cropU, cropV = cropV,
            tiltX = tiltX, tiltY = tiltY, tiltZ = tiltZ, tiltW = tiltW,
            x = x, y = y, z = z, qx = qx, qy = qy, qz = qz, qw = qw,
            size = size, turn = turn
        };

    internal Piece WithLight(bool on) =>
        new Piece
        {
            id = id, item = item, nativeSize = nativeSize, lightOn = on,
            solid = solid,
            posterFormat = posterFormat, cropZoom = cropZoom,
            cropU = cropU, cropV = cropV,
            tiltX = tiltX, tiltY = tiltY, tiltZ = tiltZ, tiltW = tiltW,
            x = x, y = y, z = z, qx = qx, qy = qy, qz = qz, qw = qw,
            size = size, turn = turn
        };

    /// <summary>
    /// The tilt must be all zeros or near unit length, and q must be a near-unit quaternion, both
    /// within .98..1.02 squared length. The id must be a 32-digit "N" GUID and item non-blank,
    /// coordinates under 100000 in magnitude, turn within ±360, and size positive and finite. A NaN
    /// fails the comparisons.
    /// </summary>
    public bool Valid()
    {
        var length = qx * qx + qy * qy + qz * qz + qw * qw;
        var tilt = tiltX * tiltX + tiltY * tiltY + tiltZ * tiltZ + tiltW * tiltW;
        return (tilt == 0 || (tilt > .98f && tilt < 1.02f)) &&
            Guid.TryParseExact(id, "N", out _) && !string.IsNullOrWhiteSpace(item) &&
            Math.Abs(x) < 100000 && Math.Abs(y) < 100000 && Math.Abs(z) < 100000 &&
            Math.Abs(turn) <= 360 && length > .98f && length < 1.02f &&
            size > 0 && !float.IsInfinity(size);
    }
}

internal sealed class Layout
{
    public int version;
    public string room;
    public System.Collections.Generic.List<Piece> pieces;
    internal static Layout Empty(string room) =>
        new Layout { version = 1, room = room, pieces = new System.Collections.Generic.List<Piece>() };
}

internal sealed class LayoutStore
{
    private readonly string directory;
    internal LayoutStore(string dir) { directory = dir; }

    /// <summary>
    /// Yields the uppercase hex of the SHA-256 of the UTF-8 room name, a fixed 64-character file
    /// name for any room string.
    /// </summary>
    internal string Filename(string room)
    {
        using var hash = SHA256.Create();
        var sum = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(room))).Replace("-", "");
        return Path.Combine(directory, sum + ".json");
    }

    /// <summary>
    /// A newer version throws NotSupportedException, which Load does not catch, so it never falls
    /// back to a backup. Any other mismatch, a null piece, an invalid piece or an ordinal duplicate
    /// id throws InvalidDataException.
    /// </summary>
    private static Layout Read(string path, string room)
    {
        var layout = JsonConvert.DeserializeObject<Layout>(File.ReadAllText(path));
        if (layout != null && layout.version > 1) throw new NotSupportedException("Newer layout format in " + path);
        if (layout == null || layout.version != 1 || layout.room != room || layout.pieces == null)
            throw new InvalidDataException("Invalid layout for " + room);
        var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var p in layout.pieces)
            if (p == null || !p.Valid() || !ids.Add(p.id)) throw new InvalidDataException("Invalid decoration in " + path);
        return layout;
    }

    /// <summary>
    /// A JSON or data error in the main file falls through to .bak only when .bak exists; an error
    /// in .bak then propagates. A missing main file with an existing .bak also reads the .bak.
    /// </summary>
    internal Layout Load(string room)
    {
        var file = Filename(room);
        if (File.Exists(file))
            try { return Read(file, room); }
            catch (JsonException) { if (!File.Exists(file + ".bak")) throw; }
            catch (InvalidDataException) { if (!File.Exists(file + ".bak")) throw; }
        if (!File.Exists(file + ".bak")) return Layout.Empty(room);
        return Read(file + ".bak", room);
    }

    /// <summary>
    /// before null means add, after null means remove, and both set means replace; a replace must
    /// keep the same id.
    /// </summary>
    internal Layout Change(string room, Piece before, Piece after)
    {
        if ((before == null && after == null) || (after != null && !after.Valid()) ||
            (before != null && after != null && before.id != after.id))
            throw new ArgumentException("Invalid edit");
        Directory.CreateDirectory(directory);
        var file = Filename(room);
        // Opening with FileShare.None serializes Change calls; a second caller gets an IOException
        // instead of waiting.
        using (new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var layout = Load(room);
            var index = layout.pieces.FindIndex(p => p.id == (before ?? after).id);
            // Optimistic check: an add needs the id absent, and an edit or removal needs the
            // stored piece to serialize identically to before.
            if ((before == null) == (index >= 0) ||
                (before != null && JsonConvert.SerializeObject(layout.pieces[index]) != JsonConvert.SerializeObject(before)))
                throw new IOException("Layout changed during edit");
            if (after == null) layout.pieces.RemoveAt(index);
            else if (index < 0) layout.pieces.Add(after);
            else layout.pieces[index] = after;
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(JsonConvert.SerializeObject(layout, Formatting.Indented));
                    // Flush(true) pushes the bytes to disk before the temp file replaces the real
                    // one.
                    writer.Flush(); stream.Flush(true);
                }
                if (File.Exists(file))
                {
                    var goodOld = true;
                    // A corrupt current file is not copied to .bak, so it cannot overwrite a good
                    // backup.
                    try { Read(file, room); } catch (JsonException) { goodOld = false; } catch (InvalidDataException) { goodOld = false; }
                    File.Replace(temp, file, goodOld ? file + ".bak" : null);
                }
                else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return layout;
        }
    }
}
