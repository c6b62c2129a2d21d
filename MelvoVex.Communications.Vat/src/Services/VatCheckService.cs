/*
 * Checks a set of VAT numbers and streams one result per checked number as each becomes available.
 * Input is trimmed, blank entries are dropped and duplicates are removed case-insensitively.
 * Numbers starting with CZ go to one batch call on the Czech service, and the rest go to
 * individual VIES calls, at most three at a time. Both paths write into a shared channel that the
 * caller's enumeration drains. Failed calls become error results rather than exceptions, while
 * cancellation propagates.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

using MelvoVex.Communications.Vat.Models;

using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Vat.Services
{
    internal class VatCheckService(
        ICzVatService czVat,
        IViesService vies,
        ILogger<VatCheckService> logger) : IVatCheckService
    {
        /// <summary>
        /// Upper bound on VIES requests in flight at once within one ProcessEuAsync call; the
        /// semaphore there is sized from it.
        /// </summary>
        private const int ViesMaxConcurrency = 3;

        private readonly ICzVatService _czVat = czVat;
        private readonly IViesService _vies = vies;
        private readonly ILogger<VatCheckService> _logger = logger;

        public async IAsyncEnumerable<VatCheckResult> CheckVatNumbersAsync(
            IEnumerable<string> vatNumbers,
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            // Deduplication keeps the first spelling seen, so " cz123" and "CZ123" produce a
            // single check, for "cz123".
            var distinct = vatNumbers
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With nothing to check, the sequence ends empty before any channel or producer is
            // created.
            if (distinct.Count == 0)
                yield break;

            // The split is by prefix only, ignoring case, so every distinct entry lands in exactly
            // one of the two lists.
            var czDics = distinct.Where(v => v.StartsWith("CZ", StringComparison.OrdinalIgnoreCase)).ToList();
            var euDics = distinct.Where(v => !v.StartsWith("CZ", StringComparison.OrdinalIgnoreCase)).ToList();

            // SingleReader matches the single read loop below.
            var channel = Channel.CreateUnbounded<VatCheckResult>(new UnboundedChannelOptions
            {
                SingleReader = true
            });

            // Both producers write into one unbounded channel, so results stream out in completion
            // order, not input order. The continuation completes the writer whether the producers
            // succeed, fault or are cancelled, which lets ReadAllAsync finish, and unwraps to the
            // producers' own outcome.
            var producer = Task.WhenAll(
                ProcessCzAsync(czDics, channel.Writer, ct),
                ProcessEuAsync(euDics, channel.Writer, ct)
            ).ContinueWith(t => { channel.Writer.Complete(); return t; }, TaskScheduler.Default).Unwrap();

            // Reading ends when the continuation completes the writer; cancelling ct also ends it.
            await foreach (var result in channel.Reader.ReadAllAsync(ct))
                yield return result;

            // Awaited after draining so that a producer exception or cancellation reaches the
            // caller once every written result has been yielded.
            await producer;
        }

        private async Task ProcessCzAsync(
            List<string> czDics,
            ChannelWriter<VatCheckResult> writer,
            CancellationToken ct)
        {
            if (czDics.Count == 0) return;

            try
            {
                // One request covers the whole Czech list; if the batch reports failure, every
                // requested number gets that same error.
                var batchResult = await _czVat.CheckPayersBatchAsync(czDics, ct);

                if (!batchResult.Success)
                {
                    foreach (var dic in czDics)
                        await writer.WriteAsync(ErrorResult(dic, batchResult.Error), ct);
                    return;
                }

                // Results returned by the service are written first; afterwards, each requested
                // number absent from the response gets its own error result.
                foreach (var info in batchResult.Data)
                    await writer.WriteAsync(FromCzInfo(info), ct);

                var returnedDics = batchResult.Data.Select(x => x.Dic).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var requestedDic in czDics)
                {
                    // The requested spelling is uppercased and CZ-prefixed before lookup, so
                    // "cz12345678" is matched against a returned "CZ12345678".
                    var normalizedDic = requestedDic.StartsWith("CZ", StringComparison.OrdinalIgnoreCase)
                        ? requestedDic.ToUpperInvariant()
                        : "CZ" + requestedDic.ToUpperInvariant();

                    if (!returnedDics.Contains(normalizedDic))
                        await writer.WriteAsync(ErrorResult(requestedDic, "DIČ nebylo vráceno v odpovědi CRPDPH."), ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into error results, so it reaches
                // the WhenAll in CheckVatNumbersAsync.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged once and then written as an error result for every
                // requested number, using the exception message.
                _logger.LogError(ex, "Hromadná kontrola CZ DIČ selhala ({Count} DIČ)", czDics.Count);
                foreach (var dic in czDics)
                    await writer.WriteAsync(ErrorResult(dic, ex.Message), ct);
            }
        }

        private async Task ProcessEuAsync(
            List<string> euDics,
            ChannelWriter<VatCheckResult> writer,
            CancellationToken ct)
        {
            if (euDics.Count == 0) return;

            var semaphore = new SemaphoreSlim(ViesMaxConcurrency);

            await Task.WhenAll(euDics.Select(async dic =>
            {
                // The slot is acquired before the try, so the finally releases only a slot
                // actually taken; a cancelled wait throws without releasing.
                await semaphore.WaitAsync(ct);
                try
                {
                    // Entries without two leading letters are sent with country code "??".
                    var (countryCode, vatNum) = SplitVatNumber(dic);
                    var viesResult = await _vies.CheckVatAsync(countryCode, vatNum, ct);

                    VatCheckResult result;
                    if (!viesResult.Success)
                    {
                        result = ErrorResult(dic, viesResult.Error);
                    }
                    else
                    {
                        var info = viesResult.Data;
                        // Reliability is left null for non-Czech numbers, and the VIES error is
                        // carried only when verification was unsuccessful.
                        result = new VatCheckResult
                        {
                            VatNumber = dic,
                            CountryCode = countryCode,
                            IsCzech = false,
                            IsVatPayer = info.IsValid,
                            IsReliable = null,
                            VerificationSuccessful = info.VerificationSuccessful,
                            ViesInfo = info,
                            Error = info.VerificationSuccessful ? null : info.Error
                        };
                    }

                    await writer.WriteAsync(result, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "VIES kontrola selhala pro DIČ {Dic}", dic);
                    await writer.WriteAsync(ErrorResult(dic, ex.Message), ct);
                }
                finally
                {
                    semaphore.Release();
                }
            }));
        }

        /// <summary>
        /// IsReliable is reported only for payers and is null otherwise; verification counts as
        /// successful exactly when the info carries no error.
        /// </summary>
        private static VatCheckResult FromCzInfo(CzVatPayerInfo info) => new()
        {
            VatNumber = info.Dic,
            CountryCode = "CZ",
            IsCzech = true,
            IsVatPayer = info.IsVatPayer,
            IsReliable = info.IsVatPayer ? info.IsReliable : null,
            VerificationSuccessful = info.Error is null,
            CzInfo = info,
            Error = info.Error
        };

        /// <summary>
        /// Builds a failed, non-payer result whose country code comes from the number itself, so a
        /// CZ-prefixed input is flagged as Czech.
        /// </summary>
        private static VatCheckResult ErrorResult(string vatNumber, string? error)
        {
            var (cc, _) = SplitVatNumber(vatNumber);
            return new VatCheckResult
            {
                VatNumber = vatNumber,
                CountryCode = cc,
                IsCzech = cc.Equals("CZ", StringComparison.OrdinalIgnoreCase),
                IsVatPayer = false,
                VerificationSuccessful = false,
                Error = error
            };
        }

        /// <summary>
        /// Uses the first two characters, uppercased, as the country code when both are letters:
        /// "de123" gives ("DE", "123") and "12345" gives ("??", "12345").
        /// </summary>
        private static (string CountryCode, string VatNumber) SplitVatNumber(string vatNumber)
        {
            if (vatNumber.Length >= 2 && char.IsLetter(vatNumber[0]) && char.IsLetter(vatNumber[1]))
                return (vatNumber[..2].ToUpperInvariant(), vatNumber[2..]);
            return ("??", vatNumber);
        }
    }
}
