/*
 * Request records that carry a list of DIC values, a country code with a VAT number, or a batch of
 * VAT numbers to check.
 */
using MelvoVex.Communications.Ares;
using MelvoVex.Communications.Ares.Lookup;
using MelvoVex.Communications.Ares.Models;
using MelvoVex.Communications.Vat;

namespace FComm.Ares;

public record CzVatCheckRequest(List<string> Dics);

public record ViesCheckRequest(string CountryCode, string VatNumber);

public record VatBatchCheckRequest(List<string> VatNumbers);
