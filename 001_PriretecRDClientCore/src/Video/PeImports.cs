using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Priretec.RD.Client.Core.Video;

/// <summary>
/// Reads a PE image's import table straight off disk, in managed code.
///
/// A dynamically linked FFmpeg DLL can be loaded even when one of its own
/// dependencies is missing; the failure only shows up later, on the first call
/// into the binding.  Walking the import table up front tells whether every
/// dependency can be found before that happens.
///
/// The walk in <see cref="FindUnresolvedImports"/> uses the loader's search
/// order (library folder, application folder, system folder, then <c>PATH</c>)
/// over the transitive closure of the imports.
///
/// Parsing the import table by hand is the only truthful option:
/// <list type="bullet">
///   <item><c>FileVersionInfo</c> / <c>GetExportedTypes</c> describe the file, not
///         whether its <i>dependencies</i> resolve.</item>
///   <item><c>AssemblyName.GetAssemblyName</c> only parses the CLI metadata bit of
///         a PE.  A native DLL is not managed; it throws.</item>
/// </list>
/// </summary>
public static class PeImports
{
    // Bound the work on an adversarial or corrupt image: an import descriptor
    // set is normally < 64 entries and a DLL is included at most once.
    private const int MaxModules = 512;

    /// <summary>
    /// Names of the modules <paramref name="path"/> imports at load time.  Empty
    /// when the file is not a readable PE.
    /// </summary>
    public static IReadOnlyList<string> ReadImportedModules(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the probe open a DLL that another process already has open
            // for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);

            // A file this short cannot hold the headers read below. Every rejection returns an
            // empty list rather than throwing.
            if (stream.Length < 0x100L)
            {
                return Array.Empty<string>();
            }

            // IMAGE_DOS_HEADER: 'MZ' signature, e_lfanew at 0x3C.
            stream.Position = 0;
            if (reader.ReadUInt16() != 0x5A4D)
            {
                return Array.Empty<string>();
            }

            stream.Position = 0x3C;
            var peOffset = reader.ReadInt32();
            // peOffset + 24 covers the 4-byte signature and the 20-byte file header. A zero,
            // negative or past-the-end offset means this is not a PE.
            if (peOffset <= 0 || peOffset + 24L > stream.Length)
            {
                return Array.Empty<string>();
            }

            // IMAGE_NT_HEADERS signature: "PE\0\0".
            stream.Position = peOffset;
            if (reader.ReadUInt32() != 0x00004550)
            {
                return Array.Empty<string>();
            }

            // IMAGE_FILE_HEADER
            reader.ReadUInt16(); // Machine
            var sectionCount = reader.ReadUInt16();
            reader.ReadUInt32(); // TimeDateStamp
            reader.ReadUInt32(); // PointerToSymbolTable
            reader.ReadUInt32(); // NumberOfSymbols
            var optionalHeaderSize = reader.ReadUInt16();
            reader.ReadUInt16(); // Characteristics

            // IMAGE_OPTIONAL_HEADER. An optional header under 96 bytes cannot
            // hold the data directories, hence no imports to find.
            var optionalOffset = peOffset + 24L;
            // The declared size also places the section table, which starts right after the
            // optional header, so a size that runs past the file is rejected.
            if (optionalHeaderSize < 96 || optionalOffset + optionalHeaderSize > stream.Length)
            {
                return Array.Empty<string>();
            }

            stream.Position = optionalOffset;
            var magic = reader.ReadUInt16();
            // 0x20B marks PE32+ and 0x10B marks PE32. Any other magic leaves the data directory
            // offset unknown.
            var pe64 = magic == 0x20B;
            if (!pe64 && magic != 0x10B)
            {
                return Array.Empty<string>();
            }

            // The data directories follow the fixed part of the optional header:
            // 96 bytes in for PE32, 112 for PE32+.
            var dataDirectories = optionalOffset + (pe64 ? 112 : 96);
            // 16 bytes covers the first two directory entries, 8 bytes each (RVA then size).
            if (dataDirectories + 16L > stream.Length)
            {
                return Array.Empty<string>();
            }

            // Data directory 1 is the import table; 0 is the export table.
            stream.Position = dataDirectories + 8;
            // Only the import directory's RVA is used. Its size is ignored, and the table is
            // walked until its null descriptor or MaxModules.
            var importRva = reader.ReadInt32();
            if (importRva <= 0)
            {
                return Array.Empty<string>();
            }

            // Sections are needed only now, to map RVAs to file offsets.
            var sections = ReadSections(reader, optionalOffset + optionalHeaderSize, sectionCount);
            var descriptor = RvaToOffset(sections, importRva);
            if (descriptor < 0)
            {
                return Array.Empty<string>();
            }

            var names = new List<string>(16);
            stream.Position = descriptor;
            for (var i = 0; i < MaxModules; i++)
            {
                // One descriptor is 20 bytes. A table cut off by end of file ends the walk with
                // the names found so far.
                if (stream.Position + 20 > stream.Length)
                {
                    break;
                }

                // IMAGE_IMPORT_DESCRIPTOR:
                //   OriginalFirstThunk, TimeDateStamp, ForwarderChain,
                //   Name, FirstThunk   — five dwords.
                reader.ReadUInt32();
                reader.ReadUInt32();
                reader.ReadUInt32();
                var nameRva = reader.ReadInt32();
                var firstThunk = reader.ReadUInt32();

                // A descriptor with neither a name nor thunks terminates the table.
                if (nameRva == 0 && firstThunk == 0)
                {
                    break;
                }

                var nameOffset = RvaToOffset(sections, nameRva);
                if (nameOffset < 0)
                {
                    // An unmappable name skips only this descriptor. The stream is already past
                    // it, so the walk continues.
                    continue;
                }

                // ReadAsciiZ moves the stream to the name. Restoring the position puts it back at
                // the next descriptor.
                var resume = stream.Position;
                // 260 bytes bounds the read. LooksLikeModuleName then rejects anything over 255
                // characters.
                var name = ReadAsciiZ(stream, nameOffset, 260);
                stream.Position = resume;
                if (!string.IsNullOrWhiteSpace(name) && LooksLikeModuleName(name))
                {
                    names.Add(name);
                }
            }

            return names;
        }
        catch
        {
            // Any I/O or parse failure looks the same as "not a PE" to callers: an empty list.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Transitive import closure of <paramref name="libraryPath"/>, by module
    /// name, with every name that cannot be resolved via the loader's own search
    /// order.  Imports that resolve outside the library's folder and the
    /// application folder are not descended into: walking into the whole of
    /// <c>C:\Windows\System32</c> would be both slow and pointless.
    ///
    /// <para>
    /// Search order: <c>library folder → application folder → system folder → PATH</c>.
    /// </para>
    /// <para>
    /// The walk is bounded (<see cref="MaxModules"/> names per image,
    /// 32 images in the closure, depth 4) so a corrupt import table cannot turn
    /// the probe into an unbounded read.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> FindUnresolvedImports(string libraryPath)
    {
        // Build the search set once instead of re-reading environment variables.
        var directories = SearchDirectories(libraryPath);
        // Leaf names of imports that no directory in the search set holds.
        var unresolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only modules under the library's folder or the application folder are
        // descended into; anything else is a system module or a path we have no
        // reason to audit.
        var localRoots = LocalRoots(libraryPath);

        // The root is seeded as a full path because Resolve returns full paths, so an import cycle
        // back to it is not enqueued again.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { SafeFullPath(libraryPath) };
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((libraryPath, 0));
        // Once more than 32 images are in visited, the walk stops even if queued work remains.
        while (queue.Count > 0 && visited.Count <= 32)
        {
            var (image, depth) = queue.Dequeue();
            foreach (var name in ReadImportedModules(image))
            {
                var resolved = Resolve(name, directories);
                if (resolved is null)
                {
                    var leaf = Path.GetFileName(name);
                    if (!string.IsNullOrEmpty(leaf))
                    {
                        // Stored by leaf name, case-insensitively, so a missing DLL imported by
                        // several images is listed once.
                        unresolved.Add(leaf);
                    }
                    continue;
                }

                // A module that resolves is never reported, even when it is too deep or outside
                // the local roots to be descended into. Such modules never enter visited.
                if (depth >= 4 || !IsUnderLocalRoots(resolved, localRoots) || !visited.Add(resolved))
                {
                    continue;
                }

                queue.Enqueue((resolved, depth + 1));
            }
        }

        return unresolved.ToArray();
    }

    private static string[] LocalRoots(string libraryPath) => new[]
    {
        // The library's folder, and the application's.  A module outside both
        // directories must not be descended into as a local dependency — an
        // import from a system folder is the loader's business, not ours.
        SafeFullPath(Path.GetDirectoryName(libraryPath) ?? AppContext.BaseDirectory),
        SafeFullPath(AppContext.BaseDirectory),
    };

    private static bool IsUnderLocalRoots(string path, string[] roots) =>
        Array.Exists(roots, root =>
            !string.IsNullOrEmpty(root) && path.StartsWith(root, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Falls back to the input unchanged when GetFullPath throws, so callers always get a string.
    /// </summary>
    private static string SafeFullPath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// The loader's search set, in order: the library's own folder, the
    /// application folder, the system folder, then PATH.
    /// </summary>
    private static List<string> SearchDirectories(string libraryPath)
    {
        // Insertion order is search priority: Resolve returns the first directory that holds the
        // file.
        var directories = new List<string>(12);

        AddUnique(Path.GetDirectoryName(libraryPath));
        AddUnique(AppContext.BaseDirectory);
        AddUnique(Environment.SystemDirectory);

        try
        {
            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (var entry in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                // PATH entries may be quoted. Quotes and surrounding whitespace are stripped
                // before the duplicate check.
                AddUnique(entry.Trim().Trim('"'));
            }
        }
        catch
        {
            // Best effort only.
        }

        return directories;

        void AddUnique(string? directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            // The earlier, higher-priority position of a directory is kept.
            if (directories.Contains(directory, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            directories.Add(directory);
        }
    }

    /// <summary>
    /// Import names are module names, not paths.  A name of any other shape is
    /// not an import at all and must not be treated as one: it can only come
    /// from misreading a corrupt image.
    /// </summary>
    private static bool LooksLikeModuleName(string name)
    {
        // Five characters is the shortest allowed shape, e.g. "a.dll".
        if (name.Length is < 5 or > 255)
        {
            return false;
        }

        if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
            !name.EndsWith(".drv", StringComparison.OrdinalIgnoreCase) &&
            !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (var c in name)
        {
            // Only printable ASCII, space through tilde, is accepted.
            if (c is < ' ' or > '~')
            {
                return false;
            }
        }

        return true;
    }

    private static string? Resolve(string moduleName, List<string> directories)
    {
        // Any directory part of the import name is dropped, and only the leaf is searched.
        var fileName = Path.GetFileName(moduleName);
        if (string.IsNullOrEmpty(fileName))
        {
            return null;
        }

        foreach (var directory in directories)
        {
            try
            {
                var candidate = Path.Combine(directory, fileName);
                if (File.Exists(candidate))
                {
                    // A full path, so IsUnderLocalRoots can compare it against
                    // the local roots.
                    return SafeFullPath(candidate);
                }
            }
            catch
            {
                // Keep scanning the rest of the set.
            }
        }

        return null;
    }

    private static List<Section> ReadSections(BinaryReader reader, long start, int count)
    {
        var sections = new List<Section>(Math.Max(count, 1));
        reader.BaseStream.Position = start;
        for (var i = 0; i < count; i++)
        {
            // Each section header is 40 bytes. A truncated table yields the sections read so far.
            if (reader.BaseStream.Position + 40 > reader.BaseStream.Length)
            {
                break;
            }

            reader.ReadBytes(8); // Name
            var virtualSize = reader.ReadUInt32();
            var virtualAddress = reader.ReadUInt32();
            var rawSize = reader.ReadUInt32();   // SizeOfRawData
            var rawPointer = reader.ReadUInt32();
            reader.ReadBytes(16); // Relocation/linenumber pointers, flags

            sections.Add(new Section(virtualAddress, virtualSize, rawSize, rawPointer));
        }

        return sections;
    }

    /// <summary>
    /// Convert an RVA into a file offset.  Returns -1 when the RVA does not fall
    /// inside any section's raw data; such RVAs have no file backing and cannot
    /// be a real import name.
    /// </summary>
    private static int RvaToOffset(List<Section> sections, int rva)
    {
        if (rva <= 0)
        {
            return -1;
        }

        foreach (var section in sections)
        {
            // The larger of the two sizes is used, so an RVA inside raw data beyond VirtualSize
            // still maps.
            var span = Math.Max(section.VirtualSize, section.RawSize);
            if (span == 0)
            {
                continue;
            }

            if ((uint)rva < section.VirtualAddress || (uint)rva >= section.VirtualAddress + span)
            {
                continue;
            }

            var delta = rva - (int)section.VirtualAddress;
            // An RVA in the tail past SizeOfRawData has no bytes on disk. Example: VA 0x1000, raw
            // pointer 0x400, RVA 0x1234 maps to offset 0x634.
            if (delta >= section.RawSize)
            {
                return -1;
            }

            return (int)section.RawPointer + delta;
        }

        return -1;
    }

    private static string ReadAsciiZ(Stream stream, long offset, int max)
    {
        var buffer = new byte[max];
        stream.Position = offset;
        var read = stream.Read(buffer, 0, buffer.Length);
        if (read <= 0)
        {
            return string.Empty;
        }

        // The name ends at the first NUL. With no NUL in the bytes read, all of them are used, so
        // the result is at most max characters.
        var length = Array.IndexOf(buffer, (byte)0, 0, read);
        if (length < 0)
        {
            length = read;
        }

        return System.Text.Encoding.ASCII.GetString(buffer, 0, length).Trim();
    }

    private readonly record struct Section(uint VirtualAddress, uint VirtualSize, uint RawSize, uint RawPointer);
}
