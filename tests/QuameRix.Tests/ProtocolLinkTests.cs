/*
 * ProtocolLink.Parse accepts only quamerix: links, with the scheme matched case-insensitively,
 * carrying an http or https url and an optional download kind. Any other argument, scheme, url or
 * non-download kind yields null. The url is percent-decoded, and a missing kind leaves Kind null.
 */
namespace QuameRix.Tests;

public class ProtocolLinkTests
{
    [Theory]
    [InlineData("quamerix:?url=https%3A%2F%2Fexample.com%2Fv%3Fa%3D1%26b%3D2&kind=dl.mp3", "https://example.com/v?a=1&b=2", DownloadKind.Mp3)]
    [InlineData("QuameRix:?url=http%3A%2F%2Fexample.com%2Ff.zip", "http://example.com/f.zip", null)]
    [InlineData("--background", null, null)]
    [InlineData("https://example.com/f.zip", null, null)]
    [InlineData("other:?url=https%3A%2F%2Fexample.com%2F", null, null)]
    [InlineData("quamerix:?kind=dl.mp3", null, null)]
    [InlineData("quamerix:?url=file%3A%2F%2F%2Fetc%2Fpasswd", null, null)]
    [InlineData("quamerix:?url=https%3A%2F%2Fexample.com%2F&kind=pdf.merge", null, null)]
    public void Parse_takes_a_program_link_and_refuses_the_rest(string arg, string? url, DownloadKind? kind)
    {
        var link = ProtocolLink.Parse(arg);
        Assert.Equal(url, link?.Url);
        // Kind is only checked when a link was accepted.
        if (url is not null) Assert.Equal(kind, link!.Value.Kind);
    }
}
