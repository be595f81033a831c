/*
 * Two records: an offer parsed from the server, and an installer staged on disk.
 */
namespace QuameRix.Core;

public sealed record UpdateOffer(string Version, int Build, Uri Url, long Size, string Sha256, string Sig, bool Mandatory, string Notes);

public sealed record ReadyUpdate(string Version, string File, string Sha256, string Sig, bool Mandatory, string Notes);
