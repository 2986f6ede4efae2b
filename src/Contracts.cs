/*
 * Immutable records carrying the data for pairing, opening a session with file and byte totals,
 * starting a chunked upload of one manifest item, and completing it with a checksum; InitBody
 * nests a ManifestItem and ties it to a session through SessionId.
 */
namespace PhoneBackup.Windows;

public sealed record ManifestItem(
    string AssetId,
    string FileName,
    string RelativePath,
    long FileSize,
    string MimeType,
    string MediaType,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ModifiedAt,
    int? Width,
    int? Height,
    double? Duration,
    string? Checksum,
    string Platform,
    string? LivePhotoId,
    string ResourceRole);

public sealed record PairRequestBody(
    string PairingNonce,
    string ClientDeviceId,
    string ClientName,
    string Platform);

public sealed record PairConfirmBody(
    string PairRequestId,
    string PairingNonce);

public sealed record SessionBody(
    string ClientSessionId,
    int TotalFiles,
    long TotalBytes,
    string? MediaFilter);

public sealed record InitBody(
    string SessionId,
    ManifestItem Item,
    int ChunkSizeBytes);

public sealed record CompleteBody(string Checksum);
