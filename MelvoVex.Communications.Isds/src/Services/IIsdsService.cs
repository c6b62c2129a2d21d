/*
 * Async contracts for a data-box client: one interface for login, lookup, listing, downloading and
 * sending messages, and one for large messages that move their attachments separately. Every
 * method takes the credentials on each call, so neither interface holds a login session in its
 * signature. Every result comes wrapped in ServiceResult, and each method accepts an optional
 * CancellationToken. For large messages the shape of the calls sets an order: attachments are
 * uploaded first, and their upload results are then handed to the call that creates the message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Isds.Models;
using System.IO;

namespace MelvoVex.Communications.Isds.Services;

/// <summary>
/// Covers the normal message size, where file content goes inline as base64 through
/// IsdsSendRequest.Files.
/// </summary>
public interface IIsdsService
{
    /// <summary>
    /// Login returns the box owner's record, not a token, so later calls must pass the same
    /// credentials again.
    /// </summary>
    Task<ServiceResult<IsdsOwnerInfo>> LoginAsync(IsdsCredentials credentials, CancellationToken ct = default);
    Task<ServiceResult<IsdsUserInfo>> GetUserInfoAsync(IsdsCredentials credentials, CancellationToken ct = default);
    Task<ServiceResult<IsdsPasswordInfo>> GetPasswordInfoAsync(IsdsCredentials credentials, CancellationToken ct = default);
    Task<ServiceResult<List<IsdsDataBoxInfo>>> FindDataBoxAsync(IsdsCredentials credentials, IsdsSearchRequest request, CancellationToken ct = default);
    Task<ServiceResult<IsdsFullTextSearchResult>> FullTextSearchAsync(IsdsCredentials credentials, IsdsFullTextSearchRequest request, CancellationToken ct = default);
    Task<ServiceResult<IsdsDataBoxInfo>> CheckDataBoxAsync(IsdsCredentials credentials, string dbId, CancellationToken ct = default);
    /// <summary>
    /// With no arguments, a call asks for the page that starts at offset 1 with up to 100 records.
    /// From and to are nullable and optional.
    /// </summary>
    Task<ServiceResult<List<IsdsMessageRecord>>> GetReceivedMessagesAsync(IsdsCredentials credentials, DateTime? from = null, DateTime? to = null, int offset = 1, int limit = 100, CancellationToken ct = default);
    Task<ServiceResult<List<IsdsMessageRecord>>> GetSentMessagesAsync(IsdsCredentials credentials, DateTime? from = null, DateTime? to = null, int offset = 1, int limit = 100, CancellationToken ct = default);
    Task<ServiceResult<IsdsMessageDetail>> DownloadMessageEnvelopeAsync(IsdsCredentials credentials, string messageId, CancellationToken ct = default);
    Task<ServiceResult<IsdsMessageDetail>> DownloadMessageAsync(IsdsCredentials credentials, string messageId, CancellationToken ct = default);
    Task<ServiceResult<IsdsMessageDetail>> DownloadSignedMessageAsync(IsdsCredentials credentials, string messageId, CancellationToken ct = default);
    Task<ServiceResult<IsdsMessageDetail>> DownloadSentSignedMessageAsync(IsdsCredentials credentials, string messageId, CancellationToken ct = default);
    Task<ServiceResult<IsdsDeliveryInfo>> GetDeliveryInfoAsync(IsdsCredentials credentials, string messageId, CancellationToken ct = default);
    Task<ServiceResult<IsdsDeliveryInfo>> GetSignedDeliveryInfoAsync(IsdsCredentials credentials, string messageId, CancellationToken ct = default);
    /// <summary>
    /// Gives back a bool inside ServiceResult, so the caller has two layers to check: the wrapper
    /// and the flag.
    /// </summary>
    Task<ServiceResult<bool>> MarkMessageAsDownloadedAsync(IsdsCredentials credentials, string messageId, CancellationToken ct = default);
    /// <summary>
    /// Returns a string inside ServiceResult rather than a message record.
    /// </summary>
    Task<ServiceResult<string>> SendMessageAsync(IsdsCredentials credentials, IsdsSendRequest request, CancellationToken ct = default);
}

/// <summary>
/// Large-message contract: downloads write into a caller-given targetPath, and sending is split
/// into uploads followed by one create call.
/// </summary>
public interface IIsdsVodzService
{
    /// <summary>
    /// This method and the next two take a targetPath for the downloaded content, and still return
    /// an IsdsMessageDetail.
    /// </summary>
    Task<ServiceResult<IsdsMessageDetail>> SignedBigMessageDownloadAsync(IsdsCredentials credentials, string messageId, string targetPath, CancellationToken ct = default);
    Task<ServiceResult<IsdsMessageDetail>> SignedSentBigMessageDownloadAsync(IsdsCredentials credentials, string messageId, string targetPath, CancellationToken ct = default);
    Task<ServiceResult<IsdsMessageDetail>> BigMessageDownloadAsync(IsdsCredentials credentials, string messageId, string targetPath, CancellationToken ct = default);
    /// <summary>
    /// The same upload is offered from a byte array, a Stream and a file path, so callers can avoid
    /// loading large files fully into memory.
    /// </summary>
    Task<ServiceResult<IsdsVodzUploadResult>> UploadAttachmentAsync(IsdsCredentials credentials, string fileName, string mimeType, byte[] fileBytes, CancellationToken ct = default);
    Task<ServiceResult<IsdsVodzUploadResult>> UploadAttachmentAsync(IsdsCredentials credentials, string fileName, string mimeType, System.IO.Stream content, CancellationToken ct = default);
    Task<ServiceResult<IsdsVodzUploadResult>> UploadAttachmentFromFileAsync(IsdsCredentials credentials, string fileName, string mimeType, string filePath, CancellationToken ct = default);
    /// <summary>
    /// Takes the IsdsVodzUploadResult values from earlier UploadAttachment calls, so every upload
    /// must finish before this is called. The request's own Files list is a separate input from
    /// uploadedFiles.
    /// </summary>
    Task<ServiceResult<string>> CreateBigMessageAsync(IsdsCredentials credentials, IsdsSendRequest request, IReadOnlyList<IsdsVodzUploadResult> uploadedFiles, CancellationToken ct = default);
}
