/*
 * Calls the ISDS SOAP service for account details, data box lookups and message operations, and
 * turns each reply into a typed model inside a ServiceResult. Every public method follows the same
 * path. It builds an XML body, gets the URL from IsdsEnvironment using the credentials' UseTest
 * flag and one of the access, search, info or operations paths, posts through the shared
 * IsdsSoapClient, and reads the status tuple from the reply. A non-success status goes to
 * StatusFail, and any exception goes to ExceptionFail. Otherwise static parsers pull values out of
 * the XDocument by local element or attribute name. Besides the injected client and logger the
 * class keeps no state, and credentials travel with each call instead of being stored.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Isds.Models;

namespace MelvoVex.Communications.Isds.Services;

/// <summary>
/// Wraps each ISDS SOAP operation. Each one builds the request body, posts it to the endpoint for
/// the chosen environment, checks the ISDS status, and maps the response. It never throws to the
/// caller; every outcome comes back as a ServiceResult.
/// </summary>
internal class IsdsService : IIsdsService
{
    /// <summary>
    /// Shared transport for every operation: PostAsync sends a body with the given credentials and
    /// yields the reply as an XDocument. Its static helpers read the status, element values,
    /// attributes and element lists, and build optional or encoded request elements.
    /// </summary>
    private readonly IsdsSoapClient _soap;
    /// <summary>
    /// Used only by StatusFail and ExceptionFail; none of the public operations log on their own,
    /// so every logged line for a failure comes from those two helpers.
    /// </summary>
    private readonly ILogger<IsdsService> _logger;

    /// <summary>
    /// Both dependencies are stored as given. No credentials or per-call data are kept on the
    /// instance, so each operation depends only on its arguments.
    /// </summary>
    public IsdsService(IsdsSoapClient soap, ILogger<IsdsService> logger)
    {
        _soap   = soap;
        _logger = logger;
    }

    // ── Účet ──────────────────────────────────────────────────────────────────

    public async Task<ServiceResult<IsdsOwnerInfo>> LoginAsync(
        IsdsCredentials   credentials,
        CancellationToken ct = default)
    {
        // Reads the owner of the data box behind the login. The request carries no parameters
        // beyond the empty dbDummy placeholder, so the answer depends only on the credentials
        // handed to PostAsync.
        try
        {
            // In a raw string literal the whitespace before the closing quotes is stripped from
            // every line, so the element starts at column 0 and the indentation here is not sent.
            var body = """
                <GetOwnerInfoFromLogin2 xmlns="http://isds.czechpoint.cz/v20">
                  <dbDummy/>
                </GetOwnerInfoFromLogin2>
                """;

            // The three account operations share PathAccess; UseTest decides which environment's
            // base URL GetUrl returns.
            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathAccess);
            var doc = await _soap.PostAsync(url, body, credentials, ct);

            // The status is checked before any parsing, so a failed reply never reaches
            // ParseOwnerInfo. The document is still passed on so StatusFail can log an excerpt of
            // it.
            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsOwnerInfo>(status, msg, doc);

            // When the response lacks dbOwnerInfo the parser gets null, and the result is an owner
            // info with every field absent rather than a failure.
            return ServiceResult<IsdsOwnerInfo>.Ok(
                ParseOwnerInfo(doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "dbOwnerInfo")),
                null);
        }
        catch (Exception ex)
        {
            // Anything thrown above, including transport or XML errors from PostAsync, ends here
            // and becomes an AUTH or EXCEPTION result. The Czech text becomes the prefix of the
            // user message.
            return ExceptionFail<IsdsOwnerInfo>(ex, "Chyba při přihlášení do ISDS");
        }
    }

    public async Task<ServiceResult<IsdsUserInfo>> GetUserInfoAsync(
        IsdsCredentials   credentials,
        CancellationToken ct = default)
    {
        // Same request shape and endpoint as LoginAsync with a different operation name. The
        // reply's dbUserInfo is mapped by ParseUserInfo, which reads contact address fields and
        // userType and userPrivils, fields the owner parser does not read.
        try
        {
            var body = """
                <GetUserInfoFromLogin2 xmlns="http://isds.czechpoint.cz/v20">
                  <dbDummy/>
                </GetUserInfoFromLogin2>
                """;

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathAccess);
            var doc = await _soap.PostAsync(url, body, credentials, ct);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsUserInfo>(status, msg, doc);

            // A missing dbUserInfo likewise yields an empty user info, not an error.
            return ServiceResult<IsdsUserInfo>.Ok(
                ParseUserInfo(doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "dbUserInfo")),
                null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsUserInfo>(ex, "Chyba při načítání informací o uživateli");
        }
    }

    public async Task<ServiceResult<IsdsPasswordInfo>> GetPasswordInfoAsync(
        IsdsCredentials   credentials,
        CancellationToken ct = default)
    {
        // Reads password metadata for the login. Unlike the owner and user calls, values are read
        // straight from the document rather than from a located parent element.
        try
        {
            var body = """
                <GetPasswordInfo xmlns="http://isds.czechpoint.cz/v20">
                  <dbDummy/>
                </GetPasswordInfo>
                """;

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathAccess);
            var doc = await _soap.PostAsync(url, body, credentials, ct);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsPasswordInfo>(status, msg, doc);

            // If the reply carries both expiry elements, pswExpDate wins; with neither,
            // PasswordExpDate is null and the call still succeeds.
            return ServiceResult<IsdsPasswordInfo>.Ok(new IsdsPasswordInfo
            {
                PasswordExpDate = IsdsSoapClient.GetValue(doc, "pswExpDate")
                                ?? IsdsSoapClient.GetValue(doc, "dbPswExpDate"),
                NotifEmail      = IsdsSoapClient.GetValue(doc, "notifEmail"),
                DontNotify      = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(doc, "dontNotify")),
            }, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsPasswordInfo>(ex, "Chyba při načítání informací o heslu");
        }
    }

    // ── Vyhledávání schránek ──────────────────────────────────────────────────

    public async Task<ServiceResult<List<IsdsDataBoxInfo>>> FindDataBoxAsync(
        IsdsCredentials   credentials,
        IsdsSearchRequest request,
        CancellationToken ct = default)
    {
        // Searches data boxes by owner attributes. The reply may hold several matches, and each is
        // mapped into one IsdsDataBoxInfo with a display name from BuildDataBoxName.
        try
        {
            // Only criteria that are set are emitted, so an empty request sends an empty
            // dbOwnerInfo element and leaves the server to judge it.
            var sb = new StringBuilder();
            // The fragment's child order follows the Append order, from dbID down to adZipCode;
            // reordering these lines changes the XML sent.
            sb.Append("<dbOwnerInfo>");
            sb.Append(IsdsSoapClient.OptElem("dbID",         request.DbId));
            sb.Append(IsdsSoapClient.OptElem("dbType",       request.DbType));
            sb.Append(IsdsSoapClient.OptElem("ic",           request.Ic));
            sb.Append(IsdsSoapClient.OptElem("pnLastName",   request.PnLastName));
            sb.Append(IsdsSoapClient.OptElem("pnGivenNames", request.PnGivenNames));
            sb.Append(IsdsSoapClient.OptElem("firmName",     request.FirmName));
            sb.Append(IsdsSoapClient.OptElem("biDate",       request.BiDate));
            sb.Append(IsdsSoapClient.OptElem("adCity",       request.AdCity));
            sb.Append(IsdsSoapClient.OptElem("adZipCode",    request.AdZipCode));
            sb.Append("</dbOwnerInfo>");

            // With a double-dollar raw string, single braces stay literal and only {{sb}}
            // interpolates, inserting the built fragment as one line.
            var body = $$"""
                <FindDataBox2 xmlns="http://isds.czechpoint.cz/v20">
                  {{sb}}
                </FindDataBox2>
                """;

            // Box lookups, the full-text search and CheckDataBoxAsync all use PathSearch, unlike
            // the account calls.
            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathSearch);
            // The searched box ID, when given, is passed as the target, which PostAsync may use
            // for the request. With no DbId it is null.
            var doc = await _soap.PostAsync(url, body, credentials, ct, targetDbId: request.DbId);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<List<IsdsDataBoxInfo>>(status, msg, doc);

            // Every dbOwnerInfo element in the response is mapped, whatever its depth. An empty
            // result produces an empty list, not a failure.
            var items = IsdsSoapClient.GetElements(doc, "dbOwnerInfo")
                .Select(el => new IsdsDataBoxInfo
                {
                    DbID           = IsdsSoapClient.GetValue(el, "dbID"),
                    DbType         = IsdsSoapClient.GetValue(el, "dbType"),
                    DbName         = BuildDataBoxName(el),
                    DbState        = IsdsSoapClient.GetValue(el, "dbState"),
                    DbOpenAddressing = IsdsSoapClient.ParseBool(
                        IsdsSoapClient.GetValue(el, "dbOpenAddressing")),
                    DbICO          = IsdsSoapClient.GetValue(el, "ic"),
                    DbIdOVM        = IsdsSoapClient.GetValue(el, "dbIdOVM"),
                })
                .ToList();

            return ServiceResult<List<IsdsDataBoxInfo>>.Ok(items, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<List<IsdsDataBoxInfo>>(ex, "Chyba při vyhledávání schránky");
        }
    }

    /// <summary>
    /// Checks the phrase and paging locally before any request. Bad input returns code VALIDATION
    /// without contacting the server and without going through StatusFail or ExceptionFail, so
    /// nothing is logged for it.
    /// </summary>
    public async Task<ServiceResult<IsdsFullTextSearchResult>> FullTextSearchAsync(
        IsdsCredentials         credentials,
        IsdsFullTextSearchRequest request,
        CancellationToken       ct = default)
    {
        try
        {
            // Trimming happens before the length check, so "  a " is rejected because it counts as
            // 1 character. A null search text becomes empty and is rejected too.
            var text = request.SearchText?.Trim() ?? "";
            if (text.Length < 2)
            {
                return ServiceResult<IsdsFullTextSearchResult>.Fail(
                    "Vyhledávací fráze musí mít alespoň 2 znaky.",
                    "VALIDATION");
            }

            // An out-of-range page size is silently clamped: 0 becomes 1 and 500 becomes 100. An
            // out-of-range page, by contrast, is rejected rather than clamped.
            var pageSize = Math.Clamp(request.PageSize, 1, 100);
            // The phrase is checked first, so a request with both a too-short phrase and a bad
            // page reports only the phrase error.
            if (request.Page < 0 || request.Page > 99)
            {
                return ServiceResult<IsdsFullTextSearchResult>.Fail(
                    "Parametr page musí být v rozsahu 0–99.",
                    "VALIDATION");
            }

            // The page is the raw request value, already range-checked, while pageSize is the
            // clamped one. For example, PageSize 250 with Page 3 sends page 3 and pageSize 100.
            // SearchType and SearchScope are XML-encoded but sent as given, with no local check.
            var body = $$"""
                <ISDSSearch3 xmlns="http://isds.czechpoint.cz/v20">
                  <searchText>{{IsdsSoapClient.XmlEncode(text)}}</searchText>
                  <searchType>{{IsdsSoapClient.XmlEncode(request.SearchType)}}</searchType>
                  <searchScope>{{IsdsSoapClient.XmlEncode(request.SearchScope)}}</searchScope>
                  <page>{{request.Page}}</page>
                  <pageSize>{{pageSize}}</pageSize>
                </ISDSSearch3>
                """;

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathSearch);
            var doc = await _soap.PostAsync(url, body, credentials, ct);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsFullTextSearchResult>(status, msg, doc);

            // Each dbResult becomes one IsdsDataBoxInfo through MapFullTextSearchResult, which
            // takes dbName as sent instead of composing it the way BuildDataBoxName does for
            // FindDataBoxAsync.
            var results = IsdsSoapClient.GetElements(doc, "dbResult")
                .Select(MapFullTextSearchResult)
                .ToList();

            // Counts that are missing or unparsable stay null rather than 0, unlike the
            // message-list parsers.
            return ServiceResult<IsdsFullTextSearchResult>.Ok(new IsdsFullTextSearchResult
            {
                TotalCount   = ParseOptionalInt(IsdsSoapClient.GetValue(doc, "totalCount")),
                CurrentCount = ParseOptionalInt(IsdsSoapClient.GetValue(doc, "currentCount")),
                Position     = ParseOptionalInt(IsdsSoapClient.GetValue(doc, "position")),
                LastPage     = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(doc, "lastPage")),
                Items        = results,
            }, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsFullTextSearchResult>(ex, "Chyba při fulltextovém vyhledávání");
        }
    }

    /// <summary>
    /// Asks the search endpoint about one box ID and returns its state and flags, not its owner
    /// details.
    /// </summary>
    public async Task<ServiceResult<IsdsDataBoxInfo>> CheckDataBoxAsync(
        IsdsCredentials   credentials,
        string            dbId,
        CancellationToken ct = default)
    {
        try
        {
            // Built by concatenation with CRLF line breaks instead of a raw string. The ID is
            // XML-encoded, so characters such as < or & in it cannot break the element.
            var body = "<CheckDataBox xmlns=\"http://isds.czechpoint.cz/v20\">\r\n" +
                       "  <dbID>" + IsdsSoapClient.XmlEncode(dbId) + "</dbID>\r\n" +
                       "</CheckDataBox>";

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathSearch);
            // The box ID is also passed as targetDbId, the same way FindDataBoxAsync passes
            // request.DbId.
            var doc = await _soap.PostAsync(url, body, credentials, ct, targetDbId: dbId);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsDataBoxInfo>(status, msg, doc);

            // DbID is the caller's dbId, not a value from the reply, so it is filled in even if
            // the server omits it. Name, type and the other IsdsDataBoxInfo fields stay unset.
            return ServiceResult<IsdsDataBoxInfo>.Ok(new IsdsDataBoxInfo
            {
                DbID             = dbId,
                DbState          = IsdsSoapClient.GetValue(doc, "dbState"),
                DbOpenAddressing = IsdsSoapClient.ParseBool(
                    IsdsSoapClient.GetValue(doc, "dbOpenAddressing")),
                DbEffectiveOVM   = IsdsSoapClient.ParseBool(
                    IsdsSoapClient.GetValue(doc, "dbEffectiveOVM")),
            }, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsDataBoxInfo>(ex, "Chyba při kontrole dostupnosti schránky");
        }
    }

    // ── Operace se zprávami ────────────────────────────────────────────────────

    public async Task<ServiceResult<List<IsdsMessageRecord>>> GetReceivedMessagesAsync(
        IsdsCredentials   credentials,
        DateTime?         from      = null,
        DateTime?         to        = null,
        int               offset    = 1,
        int               limit     = 100,
        CancellationToken ct        = default)
    {
        // The offset and limit defaults of 1 and 100 are passed through without a range check, so
        // zero or negative values reach the server exactly as written.
        try
        {
            // The received and sent lists share BuildMessageListBody, PathInfo and
            // ParseMessageRecord; only the operation name and the failure text differ.
            var body = BuildMessageListBody("GetListOfReceivedMessages", from, to, offset, limit);
            var url  = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathInfo);
            var doc  = await _soap.PostAsync(url, body, credentials, ct);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<List<IsdsMessageRecord>>(status, msg, doc);

            // Each dmRecord is parsed on its own, and ParseMessageRecord uses TryParse for its
            // numbers, so one odd record does not fail the whole list.
            var items = IsdsSoapClient.GetElements(doc, "dmRecord")
                .Select(ParseMessageRecord)
                .ToList();

            return ServiceResult<List<IsdsMessageRecord>>.Ok(items, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<List<IsdsMessageRecord>>(ex, "Chyba při načítání přijatých zpráv");
        }
    }

    public async Task<ServiceResult<List<IsdsMessageRecord>>> GetSentMessagesAsync(
        IsdsCredentials   credentials,
        DateTime?         from      = null,
        DateTime?         to        = null,
        int               offset    = 1,
        int               limit     = 100,
        CancellationToken ct        = default)
    {
        try
        {
            // Identical to GetReceivedMessagesAsync apart from the operation name, so any change
            // to paging or date handling belongs in BuildMessageListBody to keep both in step.
            var body = BuildMessageListBody("GetListOfSentMessages", from, to, offset, limit);
            var url  = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathInfo);
            var doc  = await _soap.PostAsync(url, body, credentials, ct);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<List<IsdsMessageRecord>>(status, msg, doc);

            var items = IsdsSoapClient.GetElements(doc, "dmRecord")
                .Select(ParseMessageRecord)
                .ToList();

            return ServiceResult<List<IsdsMessageRecord>>.Ok(items, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<List<IsdsMessageRecord>>(ex, "Chyba při načítání odeslaných zpráv");
        }
    }

    /// <inheritdoc />
    public async Task<ServiceResult<IsdsMessageDetail>> DownloadMessageEnvelopeAsync(
        IsdsCredentials credentials,
        string          messageId,
        CancellationToken ct = default)
    {
        // Fetches only the envelope, from the info endpoint. The reply goes through the same
        // ParseMessageDetail used for full downloads, so both results have the same shape.
        try
        {
            var body =
                "<MessageEnvelopeDownload xmlns=\"http://isds.czechpoint.cz/v20\">\r\n" +
                "  <dmID>" + IsdsSoapClient.XmlEncode(messageId) + "</dmID>\r\n" +
                "</MessageEnvelopeDownload>";

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathInfo);
            // The message ID is passed as targetDbId, in the same parameter that search and check
            // pass a box ID through.
            var doc = await _soap.PostAsync(url, body, credentials, ct, targetDbId: messageId);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsMessageDetail>(status, msg, doc);

            var detail = ParseMessageDetail(doc);
            // Attachments are replaced with an empty list, so any dmFile elements that
            // ParseMessageDetail happened to find are discarded and callers always see zero
            // attachments here.
            detail.Attachments = new List<IsdsAttachment>(); // obálka nemá přílohy
            return ServiceResult<IsdsMessageDetail>.Ok(detail, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsMessageDetail>(ex, "Chyba při stahování obálky zprávy");
        }
    }

    /// <summary>
    /// Full download from the operations endpoint. Unlike the envelope call, it keeps whatever
    /// dmFile attachments ParseMessageDetail finds.
    /// </summary>
    public async Task<ServiceResult<IsdsMessageDetail>> DownloadMessageAsync(
        IsdsCredentials   credentials,
       string            messageId,
        CancellationToken ct = default)
    {
        try
        {
            var body =
                "<MessageDownload xmlns=\"http://isds.czechpoint.cz/v20\">\r\n" +
                "  <dmID>" + IsdsSoapClient.XmlEncode(messageId) + "</dmID>\r\n" +
                "</MessageDownload>";

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathOperations);
            var doc = await _soap.PostAsync(url, body, credentials, ct, targetDbId: messageId);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsMessageDetail>(status, msg, doc);

            // Attachment content is kept as the text of dmEncodedContent and is not decoded here;
            // callers get the encoded string and the count from attsNum alongside the parsed list.
            var detail = ParseMessageDetail(doc);
            return ServiceResult<IsdsMessageDetail>.Ok(detail, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsMessageDetail>(ex, "Chyba při stahování zprávy");
        }
    }

    /// <summary>
    /// Returns the signed message as raw content only. No envelope fields are parsed, so DmId is
    /// the requested ID and every other field except RawZfo is left unset.
    /// </summary>
    public async Task<ServiceResult<IsdsMessageDetail>> DownloadSignedMessageAsync(
        IsdsCredentials   credentials,
        string            messageId,
        CancellationToken ct = default)
    {
        try
        {
            var body =
                "<SignedMessageDownload xmlns=\"http://isds.czechpoint.cz/v20\">\r\n" +
                "  <dmID>" + IsdsSoapClient.XmlEncode(messageId) + "</dmID>\r\n" +
                "</SignedMessageDownload>";

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathOperations);
            var doc = await _soap.PostAsync(url, body, credentials, ct, targetDbId: messageId);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsMessageDetail>(status, msg, doc);

            // Surové ZFO (p7m)
            var zfo = IsdsSoapClient.GetValue(doc, "dmSignature")
                      ?? IsdsSoapClient.GetValue(doc, "dmReturnedMessage");
            // dmSignature is preferred and dmReturnedMessage is only a fallback. When neither
            // exists RawZfo is null, yet the result is still Ok because the status was a success.
            return ServiceResult<IsdsMessageDetail>.Ok(new IsdsMessageDetail
            {
                DmId    = messageId,
                RawZfo  = zfo,
            }, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsMessageDetail>(ex, "Chyba při stahování podepsané zprávy");
        }
    }

    /// <summary>
    /// Same flow as DownloadSignedMessageAsync with the sent-message operation, so the same
    /// fallback order and the same null-on-missing rule for RawZfo apply.
    /// </summary>
    public async Task<ServiceResult<IsdsMessageDetail>> DownloadSentSignedMessageAsync(
        IsdsCredentials   credentials,
        string            messageId,
        CancellationToken ct = default)
    {
        try
        {
            var body =
                "<SignedSentMessageDownload xmlns=\"http://isds.czechpoint.cz/v20\">\r\n" +
                "  <dmID>" + IsdsSoapClient.XmlEncode(messageId) + "</dmID>\r\n" +
                "</SignedSentMessageDownload>";

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathOperations);
            var doc = await _soap.PostAsync(url, body, credentials, ct, targetDbId: messageId);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsMessageDetail>(status, msg, doc);

            var zfo = IsdsSoapClient.GetValue(doc, "dmSignature")
                      ?? IsdsSoapClient.GetValue(doc, "dmReturnedMessage");
            return ServiceResult<IsdsMessageDetail>.Ok(new IsdsMessageDetail
            {
                DmId   = messageId,
                RawZfo = zfo,
            }, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsMessageDetail>(ex, "Chyba při stahování podepsané odeslané zprávy");
        }
    }

    /// <summary>
    /// Maps the unsigned delivery receipt through ParseDeliveryInfo, including every dmEvent as an
    /// IsdsDeliveryEvent in the order GetElements yields them.
    /// </summary>
    public async Task<ServiceResult<IsdsDeliveryInfo>> GetDeliveryInfoAsync(
        IsdsCredentials   credentials,
        string            messageId,
        CancellationToken ct = default)
    {
        try
        {
            var body =
                "<GetDeliveryInfo xmlns=\"http://isds.czechpoint.cz/v20\">\r\n" +
                "  <dmID>" + IsdsSoapClient.XmlEncode(messageId) + "</dmID>\r\n" +
                "</GetDeliveryInfo>";

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathInfo);
            var doc = await _soap.PostAsync(url, body, credentials, ct, targetDbId: messageId);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsDeliveryInfo>(status, msg, doc);

            // The unsigned receipt carries no signed content, so RawZfo stays null and only
            // envelope fields and events are returned.
            return ServiceResult<IsdsDeliveryInfo>.Ok(ParseDeliveryInfo(doc, zfo: null), null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsDeliveryInfo>(ex, "Chyba při načítání doručenky");
        }
    }

    /// <summary>
    /// Same endpoint, body shape and status handling as GetDeliveryInfoAsync; only the operation
    /// name and the mapping of the reply differ.
    /// </summary>
    public async Task<ServiceResult<IsdsDeliveryInfo>> GetSignedDeliveryInfoAsync(
        IsdsCredentials   credentials,
        string            messageId,
        CancellationToken ct = default)
    {
        try
        {
            var body =
                "<GetSignedDeliveryInfo xmlns=\"http://isds.czechpoint.cz/v20\">\r\n" +
                "  <dmID>" + IsdsSoapClient.XmlEncode(messageId) + "</dmID>\r\n" +
                "</GetSignedDeliveryInfo>";

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathInfo);
            var doc = await _soap.PostAsync(url, body, credentials, ct, targetDbId: messageId);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<IsdsDeliveryInfo>(status, msg, doc);

            // Same fallback as the signed message downloads. Delivery events and envelope fields
            // are not parsed for the signed receipt, only DmId and the raw content.
            var zfoText = IsdsSoapClient.GetValue(doc, "dmSignature")
                         ?? IsdsSoapClient.GetValue(doc, "dmReturnedMessage");
            return ServiceResult<IsdsDeliveryInfo>.Ok(new IsdsDeliveryInfo
            {
                DmId   = messageId,
                RawZfo = zfoText,
            }, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsDeliveryInfo>(ex, "Chyba při načítání podepsané doručenky");
        }
    }

    /// <summary>
    /// Uses the info endpoint and passes the message ID as targetDbId, like the other per-message
    /// calls. The reply body is not read beyond its status.
    /// </summary>
    public async Task<ServiceResult<bool>> MarkMessageAsDownloadedAsync(
        IsdsCredentials credentials,
        string          messageId,
        CancellationToken ct = default)
    {
        try
        {
            var body =
                "<MarkMessageAsDownloaded xmlns=\"http://isds.czechpoint.cz/v20\">\r\n" +
                "  <dmID>" + IsdsSoapClient.XmlEncode(messageId) + "</dmID>\r\n" +
                "</MarkMessageAsDownloaded>";

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathInfo);
            var doc = await _soap.PostAsync(url, body, credentials, ct, targetDbId: messageId);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<bool>(status, msg, doc);

            // Success is reported only through the status code. The result value is always true,
            // and failures come back as failed results, never as false.
            return ServiceResult<bool>.Ok(true, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<bool>(ex, "Chyba při označení zprávy jako stažené");
        }
    }

    /// <summary>
    /// Builds the envelope and the file list separately and embeds both in one CreateMessage
    /// request on the operations endpoint; the reply is read only for the new message ID.
    /// </summary>
    public async Task<ServiceResult<string>> SendMessageAsync(
        IsdsCredentials   credentials,
        IsdsSendRequest   request,
        CancellationToken ct = default)
    {
        try
        {
            // Both builders run inside the try. An exception from them, such as a null Files list,
            // is reported through ExceptionFail just like a network error, and no request is sent.
            var envelopeXml = BuildCreateMessageEnvelope(request);
            var filesXml    = BuildCreateMessageFiles(request.Files);

            // A single-dollar raw string inserts envelopeXml and filesXml verbatim. Their builders
            // have already escaped the values, so nothing is encoded again here.
            var body = $"""
                <CreateMessage xmlns="http://isds.czechpoint.cz/v20">
                  {envelopeXml}
                  {filesXml}
                </CreateMessage>
                """;

            var url = IsdsEnvironment.GetUrl(credentials.UseTest, IsdsEnvironment.PathOperations);
            // No targetDbId is passed here, although the envelope names a recipient in
            // dbIDRecipient.
            var doc = await _soap.PostAsync(url, body, credentials, ct);

            var (status, msg) = IsdsSoapClient.GetStatus(doc);
            if (!IsdsSoapClient.IsSuccess(status))
                return StatusFail<string>(status, msg, doc);

            // A success status without a dmID element yields an empty string rather than a
            // failure, so callers should treat "" as an unknown ID for a message that was
            // accepted.
            var newMessageId = IsdsSoapClient.GetValue(doc, "dmID") ?? "";
            return ServiceResult<string>.Ok(newMessageId, null);
        }
        catch (Exception ex)
        {
            return ExceptionFail<string>(ex, "Chyba při odesílání zprávy");
        }
    }

    // ── Privátní pomocné metody ───────────────────────────────────────────────

    private static string BuildMessageListBody(
        string operationName,
        DateTime? from, DateTime? to,
        int offset, int limit)
    {
        // Times are formatted without an offset or Kind conversion, so the server interprets them
        // in its own zone. A UTC DateTime and a local one with the same clock time send identical
        // text.
        var fromStr = from.HasValue
            ? $"<dmFromTime>{from.Value:yyyy-MM-ddTHH:mm:ss}</dmFromTime>"
            : "";
        // The upper bound follows the same rule as the lower one: a null value writes nothing,
        // leaving that side of the range open.
        var toStr = to.HasValue
            ? $"<dmToTime>{to.Value:yyyy-MM-ddTHH:mm:ss}</dmToTime>"
            : "";

        // dmStatusFilter is fixed at -1, so callers cannot choose a status filter, and offset and
        // limit are written as plain integers. With from and to both null, the two placeholder
        // lines are empty and only the filter, offset and limit remain.
        return $"""
            <{operationName} xmlns="http://isds.czechpoint.cz/v20">
              {fromStr}
              {toStr}
              <dmStatusFilter>-1</dmStatusFilter>
              <dmOffset>{offset}</dmOffset>
              <dmLimit>{limit}</dmLimit>
            </{operationName}>
            """;


    }

    /// <summary>
    /// Builds the dmEnvelope fragment for CreateMessage. Element order follows the order of the
    /// Append calls, so reordering them changes the request sent to the server.
    /// </summary>
    private static string BuildCreateMessageEnvelope(IsdsSendRequest req)
    {
        // The fragment is returned as a single line with no whitespace between elements, and is
        // embedded as is by SendMessageAsync.
        var sb = new StringBuilder();
        sb.Append("<dmEnvelope>");
        sb.Append(IsdsSoapClient.OptElem("dmSenderOrgUnit",       req.DmSenderOrgUnit));
        sb.Append(IsdsSoapClient.OptElem("dmSenderOrgUnitNum",    req.DmSenderOrgUnitNum));
        // dbIDRecipient and dmAnnotation are always written, even when empty, while the other
        // fields go through OptElem and are omitted when absent.
        sb.Append($"<dbIDRecipient>{IsdsSoapClient.XmlEncode(req.DbIDRecipient)}</dbIDRecipient>");
        sb.Append(IsdsSoapClient.OptElem("dmRecipientOrgUnit",    req.DmRecipientOrgUnit));
        sb.Append(IsdsSoapClient.OptElem("dmRecipientOrgUnitNum", req.DmRecipientOrgUnitNum));
        sb.Append(IsdsSoapClient.OptElem("dmToHands",             req.DmToHands));
        sb.Append($"<dmAnnotation>{IsdsSoapClient.XmlEncode(req.DmAnnotation)}</dmAnnotation>");
        sb.Append(IsdsSoapClient.OptElem("dmRecipientRefNumber",  req.DmRecipientRefNumber));
        sb.Append(IsdsSoapClient.OptElem("dmSenderRefNumber",     req.DmSenderRefNumber));
        sb.Append(IsdsSoapClient.OptElem("dmRecipientIdent",      req.DmRecipientIdent));
        sb.Append(IsdsSoapClient.OptElem("dmSenderIdent",         req.DmSenderIdent));
        sb.Append(IsdsSoapClient.OptElem("dmLegalTitleLaw",       req.DmLegalTitleLaw));
        sb.Append(IsdsSoapClient.OptElem("dmLegalTitleYear",      req.DmLegalTitleYear));
        sb.Append(IsdsSoapClient.OptElem("dmLegalTitleSect",      req.DmLegalTitleSect));
        sb.Append(IsdsSoapClient.OptElem("dmLegalTitlePar",       req.DmLegalTitlePar));
        sb.Append(IsdsSoapClient.OptElem("dmLegalTitlePoint",     req.DmLegalTitlePoint));
        // Both delivery flags are always sent explicitly as lowercase XML booleans, so false is
        // stated rather than left to a server default. dmOVM, by contrast, is optional.
        sb.Append($"<dmPersonalDelivery>{(req.DmPersonalDelivery ? "true" : "false")}</dmPersonalDelivery>");
        sb.Append($"<dmAllowSubstDelivery>{(req.DmAllowSubstDelivery ? "true" : "false")}</dmAllowSubstDelivery>");
        sb.Append(IsdsSoapClient.OptElemBool("dmOVM", req.DmOVM));
        sb.Append("</dmEnvelope>");
        return sb.ToString();
    }

    /// <summary>
    /// Produces the dmFiles fragment for CreateMessage, one dmFile per entry in list order, with
    /// metadata as attributes and the content as a child element.
    /// </summary>
    private static string BuildCreateMessageFiles(List<IsdsFileToSend> files)
    {
        // An empty list still sends an empty dmFiles element so the request keeps its shape. A
        // null list throws here and is reported through ExceptionFail.
        if (files.Count == 0) return "<dmFiles/>";

        var sb = new StringBuilder();
        sb.Append("<dmFiles>");
        foreach (var f in files)
        {
            // The description is sanitised before encoding, so the name the server stores can
            // differ from the caller's FileDescr.
            var fileDescr = IsdsAttachmentPath.SanitizeFileDescr(f.FileDescr);
            // The meta type and MIME type are written as attributes without any local check;
            // whatever the caller supplied is sent once XML-encoded.
            sb.Append($"<dmFile dmFileMetaType=\"{IsdsSoapClient.XmlEncode(f.FileMetaType)}\"");
            sb.Append($" dmMimeType=\"{IsdsSoapClient.XmlEncode(f.MimeType)}\"");
            sb.Append($" dmFileDescr=\"{IsdsSoapClient.XmlEncode(fileDescr)}\"");
            // dmFileGuid is emitted only when non-empty. An empty string is treated the same as
            // absent.
            if (!string.IsNullOrEmpty(f.FileGuid))
                sb.Append($" dmFileGuid=\"{IsdsSoapClient.XmlEncode(f.FileGuid)}\"");
            sb.Append(">");
            // EncodedContent is inserted without XML encoding. It must already be valid base64,
            // since any markup characters would corrupt the request.
            sb.Append($"<dmEncodedContent>{f.EncodedContent}</dmEncodedContent>");
            sb.Append("</dmFile>");
        }
        sb.Append("</dmFiles>");
        return sb.ToString();
    }

    // ── Parsování odpovědí ────────────────────────────────────────────────────

    private static IsdsOwnerInfo ParseOwnerInfo(XElement? el) => new()
    {
        DbID             = IsdsSoapClient.GetValue(el, "dbID"),
        DbType           = IsdsSoapClient.GetValue(el, "dbType"),
        Ic               = IsdsSoapClient.GetValue(el, "ic"),
        PnGivenNames     = IsdsSoapClient.GetValue(el, "pnGivenNames"),
        PnLastName       = IsdsSoapClient.GetValue(el, "pnLastName"),
        FirmName         = IsdsSoapClient.GetValue(el, "firmName"),
        BiDate           = IsdsSoapClient.GetValue(el, "biDate"),
        BiCity           = IsdsSoapClient.GetValue(el, "biCity"),
        BiCounty         = IsdsSoapClient.GetValue(el, "biCounty"),
        BiState          = IsdsSoapClient.GetValue(el, "biState"),
        AdCode           = IsdsSoapClient.GetValue(el, "adCode"),
        AdCity           = IsdsSoapClient.GetValue(el, "adCity"),
        AdDistrict       = IsdsSoapClient.GetValue(el, "adDistrict"),
        AdStreet         = IsdsSoapClient.GetValue(el, "adStreet"),
        AdNumberInStreet = IsdsSoapClient.GetValue(el, "adNumberInStreet"),
        AdNumberInMunicipality = IsdsSoapClient.GetValue(el, "adNumberInMunicipality"),
        AdZipCode        = IsdsSoapClient.GetValue(el, "adZipCode"),
        AdState          = IsdsSoapClient.GetValue(el, "adState"),
        DbState          = IsdsSoapClient.GetValue(el, "dbState"),
        DbOpenAddressing = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(el, "dbOpenAddressing")),
        DbIdOVM          = IsdsSoapClient.GetValue(el, "dbIdOVM"),
        AifoIsds         = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(el, "aifoIsds")),
        DbUpperID        = IsdsSoapClient.GetValue(el, "dbUpperID"),
    };

    /// <summary>
    /// Mirrors ParseOwnerInfo in that a missing dbUserInfo yields every field absent. For the ID,
    /// isdsID is preferred, and userID is read only when isdsID is absent.
    /// </summary>
    private static IsdsUserInfo ParseUserInfo(XElement? el) => new()
    {
        IsdsID           = IsdsSoapClient.GetValue(el, "isdsID") ?? IsdsSoapClient.GetValue(el, "userID"),
        PnGivenNames     = IsdsSoapClient.GetValue(el, "pnGivenNames"),
        PnLastName       = IsdsSoapClient.GetValue(el, "pnLastName"),
        AdCode           = IsdsSoapClient.GetValue(el, "adCode"),
        AdCity           = IsdsSoapClient.GetValue(el, "adCity"),
        AdDistrict       = IsdsSoapClient.GetValue(el, "adDistrict"),
        AdStreet         = IsdsSoapClient.GetValue(el, "adStreet"),
        AdNumberInStreet = IsdsSoapClient.GetValue(el, "adNumberInStreet"),
        AdNumberInMunicipality = IsdsSoapClient.GetValue(el, "adNumberInMunicipality"),
        AdZipCode        = IsdsSoapClient.GetValue(el, "adZipCode"),
        AdState          = IsdsSoapClient.GetValue(el, "adState"),
        BiDate           = IsdsSoapClient.GetValue(el, "biDate"),
        UserType         = IsdsSoapClient.GetValue(el, "userType"),
        UserPrivils      = IsdsSoapClient.GetValue(el, "userPrivils"),
        Ic               = IsdsSoapClient.GetValue(el, "ic"),
        FirmName         = IsdsSoapClient.GetValue(el, "firmName"),
        CaStreet         = IsdsSoapClient.GetValue(el, "caStreet"),
        CaCity           = IsdsSoapClient.GetValue(el, "caCity"),
        CaZipCode        = IsdsSoapClient.GetValue(el, "caZipCode"),
        CaState          = IsdsSoapClient.GetValue(el, "caState"),
        AifoIsds         = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(el, "aifoIsds")),
    };

    /// <summary>
    /// Maps one dmRecord from a list reply. VoDZ and special-message flags come from attributes on
    /// the record, while every other field is the value of a child element.
    /// </summary>
    private static IsdsMessageRecord ParseMessageRecord(XElement el)
    {
        // Only "true" or "1" marks VoDZ, and only "1" marks a special message. Any other value, or
        // a missing attribute, yields false.
        var dmVodz   = IsdsSoapClient.GetAttr(el, "dmVODZ");
        var specFlag = IsdsSoapClient.GetAttr(el, "specMessFlag");
        var isVodz   = dmVodz == "true" || dmVodz == "1";
        var isSpec   = specFlag == "1";

        // A missing or non-numeric size or status leaves 0 rather than failing the whole list,
        // which means an absent value is indistinguishable from a real 0.
        _ = long.TryParse(IsdsSoapClient.GetValue(el, "dmAttachmentSize"), out var attSizeVal);
        _ = int.TryParse(IsdsSoapClient.GetValue(el, "dmMessageStatus"), out var msgStatusVal);

        return new IsdsMessageRecord
        {
            DmId                 = IsdsSoapClient.GetValue(el, "dmID"),
            DmAnnotation         = IsdsSoapClient.GetValue(el, "dmAnnotation"),
            DbIDSender           = IsdsSoapClient.GetValue(el, "dbIDSender"),
            DmSender             = IsdsSoapClient.GetValue(el, "dmSender"),
            DmSenderAddress      = IsdsSoapClient.GetValue(el, "dmSenderAddress"),
            DbIDRecipient        = IsdsSoapClient.GetValue(el, "dbIDRecipient"),
            DmRecipient          = IsdsSoapClient.GetValue(el, "dmRecipient"),
            DmRecipientAddress   = IsdsSoapClient.GetValue(el, "dmRecipientAddress"),
            DmDeliveryTime       = IsdsSoapClient.GetValue(el, "dmDeliveryTime"),
            DmAcceptanceTime     = IsdsSoapClient.GetValue(el, "dmAcceptanceTime"),
            DmMessageStatus      = msgStatusVal,
            IsVodz               = isVodz,
            IsSpecialMessage     = isSpec,
            DmAttachmentSize     = attSizeVal,
            DmSenderRefNumber    = IsdsSoapClient.GetValue(el, "dmSenderRefNumber"),
            DmSenderIdent        = IsdsSoapClient.GetValue(el, "dmSenderIdent"),
            DmRecipientRefNumber = IsdsSoapClient.GetValue(el, "dmRecipientRefNumber"),
            DmRecipientIdent     = IsdsSoapClient.GetValue(el, "dmRecipientIdent"),
            DmToHands            = IsdsSoapClient.GetValue(el, "dmToHands"),
            DmPersonalDelivery   = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(el, "dmPersonalDelivery")),
            DmAllowSubstDelivery = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(el, "dmAllowSubstDelivery")),
            DmSenderOrgUnit      = IsdsSoapClient.GetValue(el, "dmSenderOrgUnit"),
            DmSenderOrgUnitNum   = IsdsSoapClient.GetValue(el, "dmSenderOrgUnitNum"),
            DmRecipientOrgUnit   = IsdsSoapClient.GetValue(el, "dmRecipientOrgUnit"),
            DmRecipientOrgUnitNum= IsdsSoapClient.GetValue(el, "dmRecipientOrgUnitNum"),
            DmLegalTitleLaw      = IsdsSoapClient.GetValue(el, "dmLegalTitleLaw"),
            DmLegalTitleYear     = IsdsSoapClient.GetValue(el, "dmLegalTitleYear"),
            DmLegalTitleSect     = IsdsSoapClient.GetValue(el, "dmLegalTitleSect"),
            DmLegalTitlePar      = IsdsSoapClient.GetValue(el, "dmLegalTitlePar"),
            DmLegalTitlePoint    = IsdsSoapClient.GetValue(el, "dmLegalTitlePoint"),
        };
    }

    // Parsuje sdílený obsah zprávy z libovolné odpovědi ISDS
    internal static IsdsMessageDetail ParseMessageDetail(XDocument doc)
    {
        // Pokus o nalezení elementu zprávy, obálky nebo samotné odpovědi
        var msgEl = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "dmReturnedMessage")
                 ?? doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "dmReturnedMessageEnvelope")
                 ?? doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "SignedMessageDownloadResponse")
                 ?? doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "MessageDownloadResponse")
                 ?? doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "MessageEnvelopeDownloadResponse");

        // envEl is simply msgEl. The search prefers dmReturnedMessage, then the envelope element,
        // then the three response wrappers, so the flag attributes come from the first of those
        // present. If none match, envEl is null and is passed to GetAttr as such.
        var envEl = msgEl;

        // The flag rules match ParseMessageRecord: specMessFlag must be exactly "1", and dmVODZ
        // must be "true" or "1".
        var specFlag = IsdsSoapClient.GetAttr(envEl, "specMessFlag");
        var dmVodz   = IsdsSoapClient.GetAttr(envEl, "dmVODZ");
        // attsNum is the count the server declares and is kept apart from the Attachments list.
        // The two can differ; for example, the envelope download keeps the declared count while
        // its list is emptied.
        _ = int.TryParse(IsdsSoapClient.GetAttr(envEl, "attsNum"), out var attsNum);
        // All field values below are read from the whole document, not from msgEl. The first
        // matching element anywhere wins, so a same-named element elsewhere in the response could
        // be picked up. Unparsable or missing counts and status fall back to 0.
        _ = int.TryParse(IsdsSoapClient.GetValue(doc, "dmMessageStatus"), out var msgStatus);

        // Each attachment reads its description, MIME type, meta type and GUID from the dmFile
        // attribute first and a same-named child element second, so either layout is accepted. The
        // content is read only from a child element.
        return new IsdsMessageDetail
        {
            DmId                 = IsdsSoapClient.GetValue(doc, "dmID"),
            DmAnnotation         = IsdsSoapClient.GetValue(doc, "dmAnnotation"),
            DbIDSender           = IsdsSoapClient.GetValue(doc, "dbIDSender"),
            DmSender             = IsdsSoapClient.GetValue(doc, "dmSender"),
            DmSenderAddress      = IsdsSoapClient.GetValue(doc, "dmSenderAddress"),
            DbIDRecipient        = IsdsSoapClient.GetValue(doc, "dbIDRecipient"),
            DmRecipient          = IsdsSoapClient.GetValue(doc, "dmRecipient"),
            DmRecipientAddress   = IsdsSoapClient.GetValue(doc, "dmRecipientAddress"),
            DmDeliveryTime       = IsdsSoapClient.GetValue(doc, "dmDeliveryTime"),
            DmAcceptanceTime     = IsdsSoapClient.GetValue(doc, "dmAcceptanceTime"),
            DmMessageStatus      = msgStatus,
            IsSpecialMessage     = specFlag == "1",
            IsVodz               = dmVodz == "true" || dmVodz == "1",
            AttsNum              = attsNum,
            DmSenderRefNumber    = IsdsSoapClient.GetValue(doc, "dmSenderRefNumber"),
            DmSenderIdent        = IsdsSoapClient.GetValue(doc, "dmSenderIdent"),
            DmRecipientRefNumber = IsdsSoapClient.GetValue(doc, "dmRecipientRefNumber"),
            DmRecipientIdent     = IsdsSoapClient.GetValue(doc, "dmRecipientIdent"),
            DmSenderOrgUnit      = IsdsSoapClient.GetValue(doc, "dmSenderOrgUnit"),
            DmSenderOrgUnitNum   = IsdsSoapClient.GetValue(doc, "dmSenderOrgUnitNum"),
            DmRecipientOrgUnit   = IsdsSoapClient.GetValue(doc, "dmRecipientOrgUnit"),
            DmRecipientOrgUnitNum= IsdsSoapClient.GetValue(doc, "dmRecipientOrgUnitNum"),
            DmToHands            = IsdsSoapClient.GetValue(doc, "dmToHands"),
            DmLegalTitleLaw      = IsdsSoapClient.GetValue(doc, "dmLegalTitleLaw"),
            DmLegalTitleYear     = IsdsSoapClient.GetValue(doc, "dmLegalTitleYear"),
            DmLegalTitleSect     = IsdsSoapClient.GetValue(doc, "dmLegalTitleSect"),
            DmLegalTitlePar      = IsdsSoapClient.GetValue(doc, "dmLegalTitlePar"),
            DmLegalTitlePoint    = IsdsSoapClient.GetValue(doc, "dmLegalTitlePoint"),
            DmPersonalDelivery   = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(doc, "dmPersonalDelivery")),
            DmAllowSubstDelivery = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(doc, "dmAllowSubstDelivery")),
            DmOVM                = IsdsSoapClient.ParseBool(IsdsSoapClient.GetValue(doc, "dmOVM")),
            Attachments          = IsdsSoapClient.GetElements(doc, "dmFile")
                                       .Select(f => new IsdsAttachment
                                       {
                                           DmFileDescr    = IsdsSoapClient.GetAttr(f, "dmFileDescr")
                                                          ?? IsdsSoapClient.GetValue(f, "dmFileDescr"),
                                           DmMimeType     = IsdsSoapClient.GetAttr(f, "dmMimeType")
                                                          ?? IsdsSoapClient.GetValue(f, "dmMimeType"),
                                           DmFileMetaType = IsdsSoapClient.GetAttr(f, "dmFileMetaType")
                                                          ?? IsdsSoapClient.GetValue(f, "dmFileMetaType"),
                                           DmEncodedContent = IsdsSoapClient.GetValue(f, "dmEncodedContent"),
                                           DmFileGuid     = IsdsSoapClient.GetAttr(f, "dmFileGuid")
                                                          ?? IsdsSoapClient.GetValue(f, "dmFileGuid"),
                                       })
                                       .ToList(),
        };
    }

    private static IsdsDeliveryInfo ParseDeliveryInfo(XDocument doc, string? zfo)
    {
        // A missing or non-numeric status yields 0, as in the other message parsers; zfo is copied
        // to RawZfo without change.
        _ = int.TryParse(IsdsSoapClient.GetValue(doc, "dmMessageStatus"), out var msgStatus);
        return new IsdsDeliveryInfo
        {
            DmId              = IsdsSoapClient.GetValue(doc, "dmID"),
            DmAnnotation      = IsdsSoapClient.GetValue(doc, "dmAnnotation"),
            DbIDSender        = IsdsSoapClient.GetValue(doc, "dbIDSender"),
            DmSender          = IsdsSoapClient.GetValue(doc, "dmSender"),
            DbIDRecipient     = IsdsSoapClient.GetValue(doc, "dbIDRecipient"),
            DmRecipient       = IsdsSoapClient.GetValue(doc, "dmRecipient"),
            DmMessageStatus   = msgStatus,
            DmDeliveryTime    = IsdsSoapClient.GetValue(doc, "dmDeliveryTime"),
            DmAcceptanceTime  = IsdsSoapClient.GetValue(doc, "dmAcceptanceTime"),
            RawZfo            = zfo,
            Events            = IsdsSoapClient.GetElements(doc, "dmEvent")
                                    .Select(ev => new IsdsDeliveryEvent
                                    {
                                        EventType        = IsdsSoapClient.GetValue(ev, "dmEventType"),
                                        EventTime        = IsdsSoapClient.GetValue(ev, "dmEventTime"),
                                        EventDescription = IsdsSoapClient.GetValue(ev, "dmEventDescr"),
                                    })
                                    .ToList(),
        };
    }

    private static string BuildDataBoxName(XElement el)
    {
        var firmName = IsdsSoapClient.GetValue(el, "firmName");
        // Firm name wins. Otherwise the result is "Given Last", or just the last name. Given names
        // without a last name give "", so a person with only pnGivenNames shows no name.
        if (!string.IsNullOrEmpty(firmName)) return firmName;
        var givenNames = IsdsSoapClient.GetValue(el, "pnGivenNames");
        var lastName = IsdsSoapClient.GetValue(el, "pnLastName");
        // Worked example: no firmName, pnGivenNames "G1 G2" and pnLastName "L" give "G1 G2 L". An
        // empty given name with last name "L" gives "L".
        if (!string.IsNullOrEmpty(lastName))
            return string.IsNullOrEmpty(givenNames) ? lastName : $"{givenNames} {lastName}";
        return "";
    }

    private static IsdsDataBoxInfo MapFullTextSearchResult(XElement el) => new()
    {
        DbID         = IsdsSoapClient.GetValue(el, "dbID"),
        DbType       = IsdsSoapClient.GetValue(el, "dbType"),
        DbName       = IsdsSoapClient.GetValue(el, "dbName"),
        DbAddress    = IsdsSoapClient.GetValue(el, "dbAddress"),
        DbBiDate     = IsdsSoapClient.GetValue(el, "dbBiDate"),
        DbICO        = IsdsSoapClient.GetValue(el, "dbICO"),
        DbIdOVM      = IsdsSoapClient.GetValue(el, "dbIdOVM"),
        DbSendOptions= IsdsSoapClient.GetValue(el, "dbSendOptions"),
    };

    /// <summary>
    /// Returns null for null, empty or non-numeric input, including values beyond int range.
    /// </summary>
    private static int? ParseOptionalInt(string? value)
        => int.TryParse(value, out var n) ? n : null;

    // ── Chybové helpery ───────────────────────────────────────────────────────

    private ServiceResult<T> StatusFail<T>(
        string code,
        string message,
        XDocument doc,
        string prefix = "ISDS",
        [CallerMemberName] string operation = "")
    {
        // The user-facing text comes from the status parser, but the log keeps the raw code and
        // message plus an 800-character SOAP excerpt. The caller's method name is filled in by
        // CallerMemberName, so callers must not pass the operation argument themselves.
        var userMessage = IsdsStatusParser.FormatError(code, message, prefix);
        // Status failures are logged as warnings with no exception attached. Every caller in this
        // class uses the default "ISDS" prefix, which reaches only FormatError and not the log
        // line.
        _logger.LogWarning(
            "ISDS operace {Operation} selhala [{ErrorCode}]: {ErrorMessage}\n  SOAP: {Snippet}",
            operation,
            code,
            message,
            IsdsStatusParser.SoapSnippet(doc, 800));
        // The raw ISDS status code becomes the result's code, so callers can tell server statuses
        // apart from the VALIDATION, AUTH and EXCEPTION codes set elsewhere in this class.
        return ServiceResult<T>.Fail(userMessage, code);
    }

    /// <summary>
    /// Turns an exception from any public operation into a failed result. Every public method wraps
    /// its whole body in this, so none of them throw for network, parse or status errors.
    /// </summary>
    private ServiceResult<T> ExceptionFail<T>(
        Exception ex,
        string userFacingPrefix,
        [CallerMemberName] string operation = "")
    {
        // Credential and access-denied failures are recognised only by exact Czech text in the
        // exception message, matched ordinally. If the thrower's wording changes, these fall
        // through to the generic EXCEPTION branch and are logged as errors with stack traces
        // instead of warnings. The message is returned unprefixed so the user sees it as thrown,
        // with the "AUTH" code.
        if (ex is InvalidOperationException
            && (ex.Message.Contains("Neplatné přihlašovací údaje", StringComparison.Ordinal)
                || ex.Message.Contains("Přístup k ISDS byl odepřen", StringComparison.Ordinal)))
        {
            // These two recognised messages are logged without the exception object, so no stack
            // trace is recorded for them, unlike the generic branch below.
            _logger.LogWarning(
                "ISDS {Operation}: {Message}",
                operation,
                ex.Message);
            return ServiceResult<T>.Fail(ex.Message, "AUTH");
        }

        // Any other exception becomes "prefix: message" with code "EXCEPTION". Cancellation is
        // caught here too, so a cancelled token produces a failed result rather than a thrown
        // OperationCanceledException.
        var userMessage = $"{userFacingPrefix}: {ex.Message}";
        // The exception object is passed to LogError, so its stack trace is kept, while the user
        // sees only the prefix and message. For example, a message M under the prefix "Chyba při
        // odesílání zprávy" becomes "Chyba při odesílání zprávy: M".
        _logger.LogError(ex, "ISDS {Operation}: {Message}", operation, ex.Message);
        return ServiceResult<T>.Fail(userMessage, "EXCEPTION");
    }
}
