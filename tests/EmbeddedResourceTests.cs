/*
 * Checks that the setup assembly carries two embedded resources, a license text and a zip payload,
 * located by a name-matching helper. One test reads the license and expects the product name in
 * it. The other unpacks the zip into a fresh temp folder, checks for the executable, then deletes
 * the folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace A1SystemCare.Setup.Tests;

public class EmbeddedResourceTests
{
    static readonly Assembly SetupAssembly = Assembly.Load("A1SystemCare.Setup");

    /// <summary>The rule of MainWindow.GetEmbeddedResource: a suffix match on "." + name, or the bare name.</summary>
    static Stream? GetEmbeddedResource(string fileName)
    {
        // The leading dot keeps "xlicense.txt" from matching "license.txt". If several names
        // qualify, the first in manifest order wins.
        var name = SetupAssembly.GetManifestResourceNames().FirstOrDefault(n =>
            n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase)
            || n.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        return name is null ? null : SetupAssembly.GetManifestResourceStream(name);
    }

    [Fact]
    public void LicensePageFindsTheLicenseText()
    {
        using var stream = GetEmbeddedResource("license.txt");
        Assert.NotNull(stream);
        var text = new StreamReader(stream!).ReadToEnd();
        Assert.Contains("A1 SystemCare", text);
    }

    [Fact]
    public void PayloadExtractsWithTheExecutableAtItsRoot()
    {
        using var stream = GetEmbeddedResource("payload.zip");
        Assert.NotNull(stream);
        // A random folder name keeps repeated or parallel runs from sharing files.
        var target = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            using (var archive = new ZipArchive(stream!, ZipArchiveMode.Read))
                archive.ExtractToDirectory(target, overwriteFiles: true);
            // Only the top level is checked, so an archive that wraps the executable in a
            // subfolder fails.
            Assert.True(File.Exists(Path.Combine(target, "A1SystemCare.exe")));
        }
        finally { Directory.Delete(target, recursive: true); }
    }
}
