/*
 * Checks the resources embedded in Installer.exe without running it, since the test cannot host
 * that program. Each resource is read through Resource. One test checks the window markup's named
 * elements and the image and license resources. The other hashes the embedded setup program and
 * compares it with the stored digest.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ParaCubeInstaller.Tests;

// Installer.exe targets .NET Framework and WPF, so only its embedded resources are read here.
public class ResourceTests
{
    /// <summary>
    /// Static, so the assembly is loaded once and shared by both tests.
    /// </summary>
    private static readonly Assembly Installer = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Installer.exe"));

    private static byte[] Resource(string name)
    {
        // A missing resource yields a null stream, and the assertion fails with the resource name
        // before CopyTo is reached.
        using var stream = Installer.GetManifestResourceStream(name);
        Assert.True(stream != null, "missing resource " + name);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public void WindowResourcesHoldWhatInstallerWindowLooksUp()
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var root = XDocument.Load(new MemoryStream(Resource("Window.xaml"))).Root!;
        Assert.Equal("Canvas", root.Name.LocalName);
        // ToDictionary throws on a repeated x:Name, so a duplicate name also fails the test.
        var named = root.Descendants().Where(e => e.Attribute(x + "Name") != null)
            .ToDictionary(e => e.Attribute(x + "Name")!.Value);
        var expected = new Dictionary<string, string> {
            ["TitleBar"] = "Border", ["Minimize"] = "Button", ["Maximize"] = "Button", ["Exit"] = "Button",
            ["Logo"] = "Image", ["Artwork"] = "Image", ["Install"] = "Button", ["InstallGlyph"] = "Path",
            ["InstallLabel"] = "TextBlock", ["Custom"] = "Button", ["Consent"] = "CheckBox", ["Agreement"] = "Button",
            ["Progress"] = "ProgressBar", ["Status"] = "TextBlock", ["CheckIcon"] = "Border",
            ["EnvironmentText"] = "TextBlock", ["EnvironmentDetail"] = "TextBlock",
        };
        // Comparing whole dictionaries means an extra or missing named element fails the test, as
        // does a wrong element type.
        Assert.Equal(expected, named.ToDictionary(p => p.Key, p => p.Value.Name.LocalName));
        Assert.Equal("Path", Assert.Single(named["CheckIcon"].Elements()).Name.LocalName);
        Assert.Contains(named["InstallGlyph"], named["Install"].Descendants());
        Assert.Contains(named["InstallLabel"], named["Install"].Descendants());

        // The fixed eight-byte signature that starts every PNG file.
        byte[] pngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        Assert.Equal(pngSignature, Resource("logo.png").Take(8));
        Assert.Equal(pngSignature, Resource("artwork.png").Take(8));
        Assert.False(string.IsNullOrWhiteSpace(Encoding.UTF8.GetString(Resource("license.txt"))));
    }

    [Fact]
    public void EmbeddedSetupMatchesItsDigestAsExtractPayloadChecksIt()
    {
        // ToHexString gives uppercase hex. The ignoreCase comparison accepts a lowercase digest,
        // and Trim drops a trailing newline in the digest file.
        var actual = Convert.ToHexString(SHA256.HashData(Resource("original.exe")));
        var expected = Encoding.UTF8.GetString(Resource("payload.sha256")).Trim();
        Assert.Equal(expected, actual, ignoreCase: true);
    }
}
