/*
 * Sends an XML document to the ČSSZ SOAP validation service, using the test or the production
 * endpoint, and maps the reply into a ValidationResult. ValidateFileAsync reads a file and passes
 * its text to ValidateAsync. ValidateAsync builds a new HTTPS binding and client for each call,
 * wraps the document's root element in a request with a fresh id and a UTC timestamp, and then
 * closes or aborts the client. SOAP faults and communication errors are rethrown as
 * InvalidOperationException.
 */
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Xml;
using MelvoVex.Communications.Cssz.Models;
using MelvoVex.Communications.Cssz.Services;

namespace MelvoVex.Communications.Cssz;

/// <summary>Implementace ČSSZ XML validační služby (SOAP ePodaniValidace).</summary>
internal class CsszValidationService : ICsszValidationService
{
    private const string TestEndpoint = "https://t-epodani.cssz.cz/ePodaniValidace.svc";
    private const string ProductionEndpoint = "https://epodani.cssz.cz/ePodaniValidace.svc";

    /// <summary>
    /// Runs once, before the type is first used, and sets a process-wide static setting rather than
    /// one that belongs to this service alone.
    /// </summary>
    static CsszValidationService()
    {
        // Vynutí TLS 1.2 / 1.3.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
    }

    public async Task<ValidationResult> ValidateAsync(string xmlContent, bool useProduction = false)
    {
        if (string.IsNullOrWhiteSpace(xmlContent))
            throw new ArgumentException("XML obsah nesmí být prázdný", nameof(xmlContent));

        var endpointAddress = useProduction ? ProductionEndpoint : TestEndpoint;
        var binding = CreateBinding();
        var endpoint = new EndpointAddress(endpointAddress);
        var client = new EpodaniValidacePortTypeClient(binding, endpoint);

        try
        {
            var xmlDocument = LoadXmlElement(xmlContent);

            var request = new ValidujPodaniType
            {
                PozadavekId = Guid.NewGuid().ToString(),
                PozadavekCas = DateTime.UtcNow,
                Any = xmlDocument
            };

            var response = await client.EpodaniValidaceAsync(request);
            return MapToValidationResult(response);
        }
        catch (FaultException ex)
        {
            throw new InvalidOperationException($"SOAP Fault: {ex.Message}", ex);
        }
        catch (CommunicationException ex)
        {
            throw new InvalidOperationException($"Komunikační chyba se službou ČSSZ: {ex.Message}", ex);
        }
        finally
        {
            // Calling Close on a faulted channel would throw, so Abort is used instead. If Close
            // itself fails, Abort releases the channel without rethrowing.
            try
            {
                if (client.State == CommunicationState.Faulted)
                    client.Abort();
                else
                    client.Close();
            }
            catch
            {
                client.Abort();
            }
        }
    }

    public async Task<ValidationResult> ValidateFileAsync(string xmlFilePath, bool useProduction = false)
    {
        if (string.IsNullOrWhiteSpace(xmlFilePath))
            throw new ArgumentException("Cesta k souboru je povinná", nameof(xmlFilePath));

        if (!File.Exists(xmlFilePath))
            throw new FileNotFoundException("XML soubor nenalezen", xmlFilePath);

        // A byte order mark in the file is still detected and stripped when the file is read.
        var xmlContent = await File.ReadAllTextAsync(xmlFilePath, new UTF8Encoding(false));
        return await ValidateAsync(xmlContent, useProduction);
    }

    private static BasicHttpBinding CreateBinding()
    {
        // Transport mode means HTTPS with no client credentials. Replies larger than 10 × 1024 ×
        // 1024 = 10,485,760 bytes fail the call.
        var binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport)
        {
            MaxReceivedMessageSize = 10 * 1024 * 1024,
            SendTimeout = TimeSpan.FromSeconds(30),
            ReceiveTimeout = TimeSpan.FromSeconds(30),
            OpenTimeout = TimeSpan.FromSeconds(10),
            CloseTimeout = TimeSpan.FromSeconds(10)
        };

        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
        binding.MessageEncoding = WSMessageEncoding.Text;

        return binding;
    }

    private static XmlElement LoadXmlElement(string xmlContent)
    {
        var document = new XmlDocument();
        document.LoadXml(xmlContent);
        if (document.DocumentElement == null)
            throw new InvalidOperationException("XML dokument neobsahuje root element");

        // Only the root element is deep-copied into a fresh document. Any declaration, comments or
        // processing instructions outside the root are dropped.
        var rootOnlyDocument = new XmlDocument();
        var importedNode = rootOnlyDocument.ImportNode(document.DocumentElement, true);
        rootOnlyDocument.AppendChild(importedNode);

        return rootOnlyDocument.DocumentElement!;
    }

    private static ValidationResult MapToValidationResult(ValidujPodaniOdpovedType response)
    {
        // Any result code other than OK makes IsValid false, even when no errors are listed.
        var isSuccess = response.VysledekKod == VysledekKodType.OK;
        // If the reply has no error list, the result gets an empty list. A missing description
        // becomes a fixed placeholder.
        var errors = response.Chyba?.Select(chyba => new ValidationError
        {
            Category = chyba.Kategorie.ToString(),
            Code = chyba.Kod.ToString(),
            Message = chyba.Popis ?? "Chyba bez popisu",
            FormularId = chyba.FormularIdentifikace,
            FormularOrder = null,
            XPath = null
        }).ToList() ?? [];

        return new ValidationResult
        {
            RequestId = response.PozadavekId,
            ProcessedAt = response.OdpovedCas,
            IsValid = isSuccess,
            Status = response.VysledekKod.ToString(),
            Errors = errors
        };
    }
}
