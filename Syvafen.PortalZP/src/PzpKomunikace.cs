/*
 * Builds one signed request for a remote portal gateway on each public call, sends it over HTTPS
 * and turns the reply into result parts. Each public method first writes its inputs into the
 * private Inp* properties and then calls MainRun with a request type. It raises the end event and
 * returns the result, which is also kept in PosledniResult. MainRun checks the inputs and
 * assembles a Data XML block, then signs it or attaches SMS credentials, compresses large requests
 * and posts them form-encoded. It then downloads the server certificate to verify the reply's
 * detached signature and parses its DATA element, reporting failures through an error code and an
 * error.txt part instead of exceptions.
 */
using Syvafen.PortalZP.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Net.NetworkInformation;
using static System.Net.Mime.MediaTypeNames;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;

namespace Syvafen.PortalZP
{
    public class PzpKomunikace
    {
        /// <summary>
        /// Written into the log header, into the XML comment of every request and into the
        /// User-Agent header.
        /// </summary>
        private const string PZPDLL_Version = "3.2.0.10";

        /// <summary>
        /// Compared with outXml.Length, so the limit counts UTF-16 characters, not encoded bytes:
        /// 10 * 1024 = 10240 characters.
        /// </summary>
        private const int cKompreseLimit = 10 * 1024;

        /// <summary>
        /// Library-side codes, stored as text in KodChyby; SetInternalError maps each to a message,
        /// and ERR_OK is the starting value that also suppresses error logging.
        /// </summary>
        private const int ERR_OK = 0;
        private const int ERR_UNKNOWN_ZP = -1001;
        private const int ERR_UNKNOWN_SERVICE = -1002;
        private const int ERR_DATAIN_NOT_FOUND = -1003;
        private const int ERR_TIMEOUT = -1004;
        private const int ERR_SIGNER_ERROR = -1005;
        private const int ERR_HTML_PAGE = -1006;
        private const int ERR_XML_PARSER = -1007;
        private const int ERR_USER_HTTPERROR = -1010;
        private const int ERR_USER_SRVUNAVAIL = -1011;
        private const int ERR_INTERNAL_ERROR = -1099;

        /// <summary>
        /// Set when the start event fires, so the end event is raised only for a run that actually
        /// reached sending; every public method resets it before calling MainRun.
        /// </summary>
        internal bool odesilaniByloZahajeno { get; set; } 

        /// <summary>
        /// Raised from MainRun only after the request is fully built, signed and possibly
        /// compressed, just before the HTTP POST; runs that fail earlier never raise it.
        /// </summary>
        public event EventHandler ZahajenoOdesilani;

        /// <summary>
        /// Raised by the public methods after MainRun returns, but only if the start event fired,
        /// so listeners always see a matched start/end pair.
        /// </summary>
        public event EventHandler UkoncenoOdesilani;

        protected void OnZahajenoOdesilani(EventArgs e)
        {
            // The flag is set before the handlers run, so it is already true while they execute.
            this.odesilaniByloZahajeno = true;
            ZahajenoOdesilani?.Invoke(this, e);
        }

        protected void OnUkoncenoOdesilani(EventArgs e)
        {
            // Clearing the flag before invoking makes any further call a no-op until the next
            // start event.
            if (this.odesilaniByloZahajeno)
            {
                this.odesilaniByloZahajeno = false;
                UkoncenoOdesilani?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Supplies the Sw, SwVerze, SwVyrobce and SwHelpline attributes of the Komunikace element;
        /// the empty initialiser is replaced by the constructor argument.
        /// </summary>
        internal SWInfoRec SWInfo { get; } = new SWInfoRec { Nazev = "", Helpline = "", Verze = "", Vyrobce = "" };

        /// <summary>
        /// Per-call input state read by MainRun; InpZP may carry a "#code#url" gateway override,
        /// which MainRun rewrites to the bare code.
        /// </summary>
        private string InpZP { get; set; } = "";
        private string InpSluzba { get; set; } = "";
        /// <summary>
        /// Inline payloads, used only when InpFileNames yields no files; each B64Obsah is inserted
        /// into the request as-is, without re-encoding.
        /// </summary>
        private PzpInputData[] InpDataIn { get; set; }
        /// <summary>
        /// Pipe-separated list of file paths; blank segments are skipped.
        /// </summary>
        private string InpFileNames { get; set; } = "";
        private string InpSMSJmeno { get; set; } = "";
        private string InpSMSHeslo { get; set; } = "";
        private string InpSMSKod { get; set; } = "";
        /// <summary>
        /// Seconds; MainRun resets values below 10 to 300, overwriting this field, and converts it
        /// to milliseconds for the HTTP client.
        /// </summary>
        public int Timeout = 300;

        /// <summary>
        /// Holds the result of the most recent public call, the same object that call returned.
        /// </summary>
        public PzpKomunikaceResult PosledniResult;

        public PzpKomunikace(SWInfoRec swInfoRec)
        {
            this.SWInfo = swInfoRec;
            // Without this provider, Encoding.GetEncoding cannot resolve code-page encodings such
            // as ISO-8859-2 and CP852, which MainRun requests by name.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Marks the result as failed and replaces any existing Odpoved parts with a single UTF-8
        /// error.txt part of the given format. For example, ERR_TIMEOUT with "300" yields "Vypršel
        /// časový limit 300 sekund". ERR_HTML_PAGE and unknown codes pass the text through
        /// unchanged.
        /// </summary>
        private void SetInternalError(ref PzpKomunikaceResult res, int kodChyby, string textChyby, PzpKomunikaceFormatOdpovedi format)
        {
            res.KodChyby = kodChyby.ToString();
            string chybaTxt = kodChyby switch
            {
                ERR_INTERNAL_ERROR => $"Interní chyba knihovny PortalZPCsNetLibrary - {textChyby}",
                ERR_USER_SRVUNAVAIL => $"Server Portálu ZP není dostupný.",
                ERR_USER_HTTPERROR => $"Neplatná odpověď serveru. HTTP kód {textChyby}",
                ERR_UNKNOWN_ZP => $"Neznámá zkratka ZP - \"{textChyby}\"",
                ERR_UNKNOWN_SERVICE => $"Neznámá služba - \"{textChyby}\"",
                ERR_DATAIN_NOT_FOUND => $"Nenalezen předaný soubor - \"{textChyby}\"",
                ERR_TIMEOUT => $"Vypršel časový limit {textChyby} sekund",
                ERR_SIGNER_ERROR => $"Nastala chyba podepisovací komponenty Signer - {textChyby}",
                ERR_HTML_PAGE => $"{textChyby}",
                ERR_XML_PARSER => $"Chyba XML parseru - {textChyby}",
                _ => $"{textChyby}"
            };

            if (kodChyby != ERR_OK)
            {
                PzpKomUtils.Loguj($"ERROR !!! {kodChyby}: {chybaTxt}");
            }
            // Only the pass-through branches can produce an empty message; then Odpoved is left as
            // it was and only KodChyby changes.
            if (chybaTxt != "")
            {
                res.Odpoved = [ new PzpKomunikaceOdpoved {
                    NazevDat = "error.txt",
                    DataOdpovedi = new PzpKomunikaceRawData { Data = Encoding.UTF8.GetBytes(chybaTxt), Kodovani = Encoding.UTF8 },
                    FormatOdpovedi = format } ];
            }
        }

        /// <summary>
        /// Performs one complete exchange for typReq "CERT_RUN", "SMS_RUN" or "SMS_AUTH", using the
        /// Inp* properties as input. Every outcome is returned in the result rather than thrown,
        /// apart from exceptions raised before the main try block.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal PzpKomunikaceResult MainRun(string typReq)
        {
            PzpKomUtils.Loguj($"------------------------------\r\nVerze knihovny: {PZPDLL_Version}" +
                $"\r\nOS: {System.Environment.OSVersion.VersionString}" +
                $"\r\nVerze: {(AceSigner.IsWin32() ? "32bit" : "64bit")}");

            // Every field is initialised so that early returns still hand back non-null arrays and
            // strings.
            var myRes = new PzpKomunikaceResult
            {
                IdPodani = 0,
                KodChyby = $"{ERR_OK}",
                Odpoved = [],
                Varovani = "",
                DebugInterniVarovani = "",
                DebugXmlVyzva = new PzpKomunikaceRawData { Data = [], Kodovani = Encoding.UTF8 },
                DebugXmlOdpoved = new PzpKomunikaceRawData { Data = [], Kodovani = Encoding.UTF8 },
                PodpisCertSN = "",
                PodpisCertIDN = ""
            };

            // An unknown request type is rejected before any other work, including the gateway
            // override handling.
            if (!(new List<string>() { "CERT_RUN", "SMS_RUN", "SMS_AUTH" }).Contains(typReq))
            {
                SetInternalError(ref myRes, ERR_INTERNAL_ERROR, $"Neznámý typ požadavku - {typReq}", PzpKomunikaceFormatOdpovedi.TEXT);
                return myRes;
            }

            string urlPzpBrana = "", urlPzpCert = "";

            if (this.InpZP.Length > 0 && this.InpZP.StartsWith('#'))
            {
                var zpParts = this.InpZP.Split('#');
                if (zpParts.Length == 3 && zpParts[2].ToLower().StartsWith("http"))
                {
                    urlPzpBrana = $"{zpParts[2].ToLower()}";
                    this.InpZP = zpParts[1];
                }
            }

            PzpKomUtils.Loguj("MAIN ::: Kontrola vstupních parametrů");
            if (!PzpKomUtils.JePlatnaZP(this.InpZP))
            {
                SetInternalError(ref myRes, ERR_UNKNOWN_ZP, this.InpZP, PzpKomunikaceFormatOdpovedi.TEXT);
                return myRes;
            }
            if (!PzpKomUtils.JePlatnaSluzba(this.InpSluzba))
            {
                SetInternalError(ref myRes, ERR_UNKNOWN_SERVICE, this.InpSluzba, PzpKomunikaceFormatOdpovedi.TEXT);
                return myRes;
            }
            // The field itself is corrected, so the fix-up persists for later calls on this
            // instance.
            if (this.Timeout < 10)
            {
                this.Timeout = 300;
            }
            var mojeTimeout = this.Timeout * 1000;

            // The signer is configured for UTF-8 both here and before each signing, because the
            // signed text is the UTF-8 request.
            var mojeCfgCodePageNumber = (short)PzpKomUtils.CodePage.pzpCP_UTF8;
            List<string> mojeInputFiles = new List<string>();
            // Each non-empty trimmed segment must name an existing file. The first missing one
            // aborts the run with its path in the message, so no partial file list is ever sent.
            foreach (var s in this.InpFileNames.Trim().Split('|'))
            {
                var ss = s.Trim();
                if (ss != "")
                {
                    if (File.Exists(ss))
                    {
                        mojeInputFiles.Add(ss);
                    }
                    else
                    {
                        SetInternalError(ref myRes, ERR_DATAIN_NOT_FOUND, ss, PzpKomunikaceFormatOdpovedi.TEXT);
                        return myRes;
                    }
                }
            }

            // Probes the signer library before anything else touches it; any exception, such as
            // the native library failing to load, becomes ERR_SIGNER_ERROR.
            try
            {
                AceSigner.SetCfgCodePageNumberW(mojeCfgCodePageNumber);
                string aboutStr;
                AceSigner.AboutW(out aboutStr);
            }
            catch (Exception ex)
            {
                SetInternalError(ref myRes, ERR_SIGNER_ERROR, $"Knihovna Signer verze 5.2 nebo vyšší není dostupná. {ex.Message}", PzpKomunikaceFormatOdpovedi.TEXT);
                return myRes;
            }

            // nacteni info zpu
            var zpMetaData = PzpKomUtils.VratPlatnouZP(this.InpZP);
            var serviceMetaData = PzpKomUtils.VratPlatnouSluzbu(this.InpSluzba);
            urlPzpCert = urlPzpBrana != "" ? $"{urlPzpBrana.Substring(0, urlPzpBrana.LastIndexOf("/"))}/portal_sign.pem" : zpMetaData.CertUrl;
            urlPzpBrana = urlPzpBrana != "" ? urlPzpBrana : zpMetaData.GateURL;

            try
            {
                // The public methods upper-case the service name, so a trailing ".V2" is turned
                // back to ".v2" for the Ucel attribute: "ABC.V2" becomes "ABC.v2".
                string serviceJmeno = InpSluzba;
                if (serviceJmeno.EndsWith(".V2"))
                {
                    serviceJmeno = $"{serviceJmeno.Substring(0, serviceJmeno.Length-3)}.v2";
                }

                // tvorba vyzvy
                string xmlSubDataDone = $"<Data Typ=\"POZADAVEK\" Ucel=\"{serviceJmeno}\">\r\n";
                // The second-resolution timestamp in UnikatniInfo makes each Prihlaseni block
                // differ between calls.
                string currDateTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                // Because typReq was validated, exactly one of the three Prihlaseni texts is
                // appended.
                if (typReq == "SMS_AUTH")
                {
                    xmlSubDataDone += $"<Prihlaseni UnikatniInfo=\"{currDateTime}\">\r\n" +
                            $"Tímto se přihlašuji ke všem portálům {(this.InpZP.StartsWith("PILOT") ? "pilotního prostředí " : "")}Portálu ZP\r\n" +
                            $"</Prihlaseni>\r\n";
                }
                if (typReq == "SMS_RUN")
                {
                    xmlSubDataDone += $"<Prihlaseni UnikatniInfo=\"{currDateTime}\">\r\n" +
                            $"Tímto předávám podání pro {serviceMetaData.Name} v definovaném datovém rozhraní.\r\n" +
                            $"Pro ověření autenticity předávám obdržený SMS kód.\r\n" +
                            $"</Prihlaseni>\r\n";
                }
                if (typReq == "CERT_RUN")
                {
                    xmlSubDataDone += $"<Prihlaseni UnikatniInfo=\"{currDateTime}\">\r\n" +
                                $"Tímto se přihlašuji k Portálu {zpMetaData.Name}.\r\n" +
                                $"Současně předávám podání pro {serviceMetaData.Name} v definovaném datovém rozhraní.\r\n" +
                                $"Po předání tohoto podání a příjmu odpovědi Portálu {zpMetaData.Name} se z Portálu {zpMetaData.Name} odhlašuji.\r\n" +
                                $"</Prihlaseni>\r\n";
                }
                // Files take precedence: when any file is listed, InpDataIn is ignored. Each file
                // is Base64-encoded with line breaks and named by its file name only, escaped for
                // an attribute.
                if (mojeInputFiles.Count > 0)
                {
                    foreach (string oneFilePath in mojeInputFiles)
                    {
                        byte[] fileInputData = System.IO.File.ReadAllBytes(oneFilePath);
                        xmlSubDataDone += $"<Soubor Jmeno=\"{PzpKomUtils.HtmlSpecialChars(System.IO.Path.GetFileName(oneFilePath))}\" Format=\"BASE64\">";
                        xmlSubDataDone += $"{Convert.ToBase64String(fileInputData, System.Base64FormattingOptions.InsertLineBreaks)}</Soubor>\r\n";
                    }
                }
                else
                {
                    // When neither files nor inline data are present, Data contains only the
                    // Prihlaseni block.
                    if (this.InpDataIn != null && this.InpDataIn.Length > 0)
                    {
                        foreach (PzpInputData oneInputData in this.InpDataIn)
                        {
                            xmlSubDataDone += $"<Soubor Jmeno=\"{PzpKomUtils.HtmlSpecialChars(oneInputData.NazevSouboru)}\" Format=\"BASE64\">";
                            xmlSubDataDone += $"{oneInputData.B64Obsah}</Soubor>\r\n";
                        }
                    }
                }
                xmlSubDataDone += "</Data>";

                // Podepisovani vyzvy klientem
                PzpKomUtils.Loguj("MAIN ::: Podepsání požadavku klientem");
                // The authentication element follows Data in the request. SMS_AUTH sends login and
                // password as Base64 attributes, and SMS_RUN sends the Base64 login with the
                // escaped SMS code.
                string authStr = "";
                if (typReq == "SMS_AUTH")
                {
                    authStr = $"<Sms-request login=\"{PzpKomUtils.ConvertStringToBase64(InpSMSJmeno)}\" password=\"{PzpKomUtils.ConvertStringToBase64(InpSMSHeslo)}\"/>";
                }
                if (typReq == "SMS_RUN")
                {
                    authStr = $"<Sms-auth login=\"{PzpKomUtils.ConvertStringToBase64(InpSMSJmeno)}\" smskod=\"{PzpKomUtils.HtmlSpecialChars(InpSMSKod)}\"/>";
                }
                if (typReq == "CERT_RUN")
                {
                    // CERT_RUN signs with SHA-256 first and retries once with SHA-1 only for the
                    // four listed signer error numbers. The configuration, including the code
                    // page, is set again before each attempt.
                    bool isUsingSha1 = false;

                    AceSigner.SetCfgSignatureHashAlgorithmNumberW((short)PzpKomUtils.SignerHashAlgorithm.pzpHA_SHA256);
                    AceSigner.SetCfgSigningCertificateHashAlgorithmNumberW((short)PzpKomUtils.SignerHashAlgorithm.pzpHA_SHA256);
                    AceSigner.SetCfgCodePageNumberW(mojeCfgCodePageNumber);

                    // The signer reports failure through its last-error state, so the number and
                    // text are read right after each signing call.
                    AceSigner.SignDetachedW(xmlSubDataDone, out string authPKCS7SE, 0);
                    var errNumber = AceSigner.GetLastErrorNumberW();
                    var errStr = "";
                    AceSigner.GetLastErrorStrW(out errStr);
                    if (errNumber == 8u || errNumber == 13u || errNumber == 42u || errNumber == 501u)
                    {
                        isUsingSha1 = true;

                        AceSigner.SetCfgSignatureHashAlgorithmNumberW((short)PzpKomUtils.SignerHashAlgorithm.pzpHA_SHA1);
                        AceSigner.SetCfgSigningCertificateHashAlgorithmNumberW((short)PzpKomUtils.SignerHashAlgorithm.pzpHA_SHA1);
                        AceSigner.SetCfgCodePageNumberW(mojeCfgCodePageNumber);

                        AceSigner.SignDetachedW(xmlSubDataDone, out authPKCS7SE, 0);
                        errNumber = AceSigner.GetLastErrorNumberW();
                        errStr = "";
                        AceSigner.GetLastErrorStrW(out errStr);
                    }

                    // A success status with an empty signature also counts as failure. The code is
                    // then replaced with 666 so the message never reads "0:", giving for example
                    // "666: Neznámá chyba Signera".
                    if (errNumber != (uint)ERR_CODES.E_OK || authPKCS7SE == null || authPKCS7SE.Trim() == "")
                    {
                        errNumber = (errNumber == (uint)ERR_CODES.E_OK) ? 666u : errNumber;
                        errStr = (errStr == "") ? "Neznámá chyba Signera" : errStr;
                        SetInternalError(ref myRes, ERR_SIGNER_ERROR, $"{errNumber}: {errStr}", PzpKomunikaceFormatOdpovedi.TEXT);
                        return myRes;
                    }

                    // The fallback is reported only in DebugInterniVarovani, newline-separated
                    // from any earlier note.
                    if (isUsingSha1)
                    {
                        myRes.DebugInterniVarovani += $"{(myRes.DebugInterniVarovani != "" ? "\r\n" : "")}Pro podepsání dat byla použita SHA-1 hashovací funkce místo standardní SHA-256.";
                    }

                    // The signature text is trimmed and wrapped in PKCS7 armour lines inside the
                    // Podpis element.
                    authStr = $"<Podpis>\r\n-----BEGIN PKCS7-----\r\n{authPKCS7SE.Trim()}\r\n-----END PKCS7-----\r\n</Podpis>";
                }
                PzpKomUtils.Loguj("MAIN ::: Požadavek úspěšně podepsán");

                // sestaveni vyzvy
                // vzdy pujde o jeden dotaz Request
                string outStr = $"Sw=\"{PzpKomUtils.HtmlSpecialChars(this.SWInfo.Nazev)}\" SwVerze=\"{PzpKomUtils.HtmlSpecialChars(this.SWInfo.Verze)}\" SwVyrobce=\"{PzpKomUtils.HtmlSpecialChars(this.SWInfo.Vyrobce)}\" SwHelpline=\"{PzpKomUtils.HtmlSpecialChars(this.SWInfo.Helpline)}\"";
                // The XML comment records "komprimovano: ne"; the compression branch rewrites it
                // to "ano" by exact text replacement, so that comment text must stay unchanged.
                string outXml = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<!DOCTYPE Komunikace>\r\n<!-- PORTALZPCSNET6.DLL verze {PZPDLL_Version} ({(AceSigner.IsWin32() ? "32bit" : "64bit")}), komprimovano: ne -->\r\n" +
                            $"<Komunikace {outStr}>\r\n{xmlSubDataDone}\r\n{authStr}\r\n</Komunikace>";

                // The debug copy always holds the plain XML; after successful compression it holds
                // the "ano" variant, not the Base64 sent.
                myRes.DebugXmlVyzva.Data = Encoding.UTF8.GetBytes(outXml);

                bool isCompressed = false;

                // A request of 12000 characters exceeds 10240 and is compressed. An empty string
                // from B64KomprimujString means failure, and the uncompressed XML is then sent
                // instead.
                if (outXml.Length > cKompreseLimit)
                {
                    string outCompressedXml = outXml.Replace(", komprimovano: ne -->", ", komprimovano: ano -->");
                    var compressedB64 = PzpKomUtils.B64KomprimujString(outCompressedXml);
                    if (compressedB64 != "")
                    {
                        outXml = compressedB64;
                        isCompressed = true;
                        myRes.DebugXmlVyzva.Data = Encoding.UTF8.GetBytes(outCompressedXml);
                        PzpKomUtils.Loguj("MAIN ::: Požadavek byl úspěšně zkomprimován");
                    }
                    else
                    {
                        PzpKomUtils.Loguj($"MAIN ::: ERROR !!! Požadavek měl být zkomprimován, ale došlo k chybě při komprimaci");
                    }
                }

                // Every validation and signing failure has returned before this point, so from
                // here on the end event will also fire.
                OnZahajenoOdesilani(new EventArgs());

                var userAgent = $"PORTALZPCSNET6.DLL verze {PZPDLL_Version} {(AceSigner.IsWin32() ? "32bit" : "64bit")}";
                PzpKomUtils.Loguj("SENDDATA >>> Odeslání požadavku na server Portálu ZP na URL " + urlPzpBrana);
                SSLKomunikace kom = new SSLKomunikace()
                {
                    Timeout = TimeSpan.FromMilliseconds(mojeTimeout),
                    UserAgent = userAgent
                };

                // The request goes as a URL-encoded form field; "request_compression=zip" is added
                // only when outXml now holds the compressed Base64.
                var postData = $"request={PzpKomUtils.MyURIEncodeString(outXml)}{(isCompressed ? "&request_compression=zip" : "")}";

                // The async POST runs on a pool thread while this thread blocks on Result, so
                // faults arrive as an AggregateException handled by the outer catch.
                Task<SSLResponse> t = Task.Run(async () =>
                {
                    return await kom.ProvedPostPozadavek(urlPzpBrana, postData, "application/x-www-form-urlencoded");
                });

                var postRes = t.Result;
                t.Dispose();

                // The raw reply is stored before the status check, so it is available for
                // debugging even when the call fails; a missing encoding defaults to UTF-8.
                myRes.DebugXmlOdpoved.Data = postRes.httpResponse;
                myRes.DebugXmlOdpoved.Kodovani = postRes.httpEncoding ?? Encoding.UTF8;
                // Status 999 maps to server unavailable with no extra text, and -9 maps to a
                // timeout reporting Timeout in seconds. Any other non-200 code is reported as is,
                // for example 404 gives "Neplatná odpověď serveru. HTTP kód 404".
                if (postRes.httpCode != 200)  // OK
                {
                    var errCode = (postRes.httpCode == 999 ? ERR_USER_SRVUNAVAIL : (postRes.httpCode == -9 ? ERR_TIMEOUT : ERR_USER_HTTPERROR));
                    var errMsg = postRes.httpCode == 999 ? "" : (postRes.httpCode == -9 ? $"{this.Timeout}" : $"{postRes.httpCode}");
                    SetInternalError(ref myRes, errCode, errMsg, PzpKomunikaceFormatOdpovedi.TEXT);
                    PzpKomUtils.Loguj("SENDDATA <<< Chybný HTTP Response Code: " + postRes.httpCode + ((postRes.httpCode == -9) ? " (TIMEOUT)" : ""));
                    return myRes;
                }
                else
                {
                    PzpKomUtils.Loguj("SENDDATA <<< Úspěšně provedena komunikace se serverem PZP");
                }

                // First decoding uses the encoding reported with the HTTP response; it may be
                // replaced below by the XML declaration.
                var odpString = myRes.DebugXmlOdpoved.Kodovani.GetString(myRes.DebugXmlOdpoved.Data);

                var odpStringUp = odpString.ToUpper();
                // Upper-casing makes the marker search case-insensitive. If any of the four
                // markers is missing, the body is treated as a page rather than a portal reply and
                // returned whole as an HTML part.
                var po1 = odpStringUp.IndexOf("<DATA ");
                var po2 = odpStringUp.IndexOf("</DATA>");
                var po3 = odpStringUp.IndexOf("<PODPIS>");
                var po4 = odpStringUp.IndexOf("</PODPIS>");
                if (po1 == -1 || po3 == -1 || po2 == -1 || po4 == -1)
                {
                    // Both branches decode the body with the response encoding; SetInternalError
                    // then stores the text as UTF-8 bytes.
                    if (Encoding.UTF8.Equals(myRes.DebugXmlOdpoved.Kodovani))
                    {
                        SetInternalError(ref myRes, ERR_HTML_PAGE, odpString, PzpKomunikaceFormatOdpovedi.HTML);
                    }
                    else
                    {
                        SetInternalError(ref myRes, ERR_HTML_PAGE,
                            Encoding.UTF8.GetString(
                            Encoding.Convert(myRes.DebugXmlOdpoved.Kodovani, Encoding.UTF8, myRes.DebugXmlOdpoved.Data)),
                            PzpKomunikaceFormatOdpovedi.HTML);
                    }
                    return myRes;
                }

                try
                {
                    // Nacteni kodovani z odpovedi PZP
                    var odpEnc = "";
                    // The encoding is taken from the XML declaration only when exactly one
                    // declaration matches. Only ISO-8859-2, CP852 and UTF-8/UTF8 change the
                    // encoding, and any other value keeps the HTTP one.
                    var encRegExp = new Regex(@"<\?xml\s+version\s*.*?encoding\s*=\s*""(.*?)"".*?\?>", RegexOptions.IgnoreCase);
                    var groupsEnc = encRegExp.Matches(odpString);
                    if (groupsEnc.Count == 1)
                    {
                        odpEnc = groupsEnc[0].Groups[1].Value.ToUpper();
                        if (odpEnc == "ISO-8859-2" && !Encoding.GetEncoding("ISO-8859-2").Equals(myRes.DebugXmlOdpoved.Kodovani))
                        {
                            myRes.DebugXmlOdpoved.Kodovani = Encoding.GetEncoding("ISO-8859-2");
                        }
                        if (odpEnc == "CP852" && !Encoding.GetEncoding("CP852").Equals(myRes.DebugXmlOdpoved.Kodovani))
                        {
                            myRes.DebugXmlOdpoved.Kodovani = Encoding.GetEncoding("CP852");
                        }
                        if (odpEnc == "UTF-8" || odpEnc == "UTF8")
                        {
                            if (!Encoding.UTF8.Equals(myRes.DebugXmlOdpoved.Kodovani))
                            {
                                myRes.DebugXmlOdpoved.Kodovani = Encoding.UTF8;
                            }
                        }
                        // The text is decoded again with the declared encoding, and the DATA and
                        // PODPIS positions are found in it anew.
                        odpString = myRes.DebugXmlOdpoved.Kodovani.GetString(myRes.DebugXmlOdpoved.Data);
                        odpStringUp = odpString.ToUpper();
                        po1 = odpStringUp.IndexOf("<DATA ");
                        po2 = odpStringUp.IndexOf("</DATA>");
                        po3 = odpStringUp.IndexOf("<PODPIS>");
                        po4 = odpStringUp.IndexOf("</PODPIS>");
                    }

                    // Overeni podpisu serveru
                    var sigVer = false;
                    var sigVerMsg = "";
                    try
                    {
                        // najdi DATA
                        var sigDataXml = odpString.Substring(po1, po2 - po1 + 7);
                        // najdi PODPIS
                        var sigDataSig = odpString.Substring(po3 + 8, po4 - po3 - 8).Trim();
                        if (sigDataSig == "")
                        {
                            throw (new Exception("Podpis serveru je prázdný"));
                        }
                        // stahni certifikat
                        PzpKomUtils.Loguj("GETCERT >>> Stažení podepisovacího certifikátu serveru z URL " + urlPzpCert);
                        // The certificate download reuses the same client with a fixed 10-second
                        // timeout; a non-200 status ends verification with a warning.
                        kom.Timeout = TimeSpan.FromMilliseconds(10000);
                        var certRes = Task.Run(async () =>
                        {
                            return await kom.ProvedGetPozadavek(urlPzpCert);
                        }).Result;
                        t.Dispose();

                        if (certRes.httpCode != 200)
                        {
                            PzpKomUtils.Loguj("GETCERT <<< Certifikát nebyl stažen");
                            throw (new Exception("Nepodařilo se stáhnout certifikát pro ověření podpisu"));
                        }
                        else
                        {
                            PzpKomUtils.Loguj("GETCERT <<< Certifikát úspěšně stažen ze serveru");
                        }

                        // zkus ziskat SN a IDN z podpisu
                        try
                        {
                            string sn;
                            if (AceSigner.GetSignedMessageSenderSignatureCertSNW(sigDataSig, 0, out sn) == (uint)ERR_CODES.E_OK)
                            {
                                myRes.PodpisCertSN = PzpKomUtils.ModifySN(PzpKomUtils.ClearZero(sn));
                            }
                            string idn;
                            if (AceSigner.GetSignedMessageSenderSignatureCertIssuerStrX500W(sigDataSig, 0, out idn) == (uint)ERR_CODES.E_OK)
                            {
                                myRes.PodpisCertIDN = PzpKomUtils.ClearZero(idn);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // vytvor certstore a verifikuj podpis
                        AceSigner.SetCfgCodePageNumberW((short)(odpEnc == "ISO-8859-2" ? PzpKomUtils.CodePage.pzpCP_CP1250 : PzpKomUtils.CodePage.pzpCP_UTF8));
                        AceSigner.SetCertStorePemW(System.Text.Encoding.UTF8.GetString(certRes.httpResponse));
                        AceSigner.VerifyDetachedW(sigDataSig, sigDataXml);
                        var errNumber = AceSigner.GetLastErrorNumberW();
                        string errStr;
                        AceSigner.GetLastErrorStrW(out errStr);
                        if (errNumber != (uint)ERR_CODES.E_OK)
                        {
                            throw (new Exception(errStr));
                        }
                        sigVer = true;
                    }
                    catch (Exception e)
                    {
                        sigVer = false;
                        sigVerMsg = e.Message;
                    }

                    if (!sigVer)
                    {
                        myRes.Varovani = (myRes.Varovani != "" ? "\r\n" : "") + $"Nepodařilo se ověřit podpis serveru: {sigVerMsg}";
                    }

                    // Rozparsovani odpovedi na server
                    XElement odpElement = XElement.Parse(odpString);
                    XElement dataElement = null;
                    // find DATA element
                    foreach (var childElement in odpElement.Elements())
                    {
                        if (childElement.Name.LocalName.ToLower() == "data")
                        {
                            dataElement = childElement;
                            break;
                        }
                    }
                    if (dataElement == null)
                    {
                        throw new Exception($"Nenalezen element DATA");
                    }
                    // pzp_idpodani becomes IdPodani, or 0 if it is not an integer. A non-blank
                    // pzp_chyba replaces KodChyby with the server's text verbatim.
                    foreach (var currXA in dataElement.Attributes())
                    {
                        if (currXA.Name.LocalName.ToLower() == "pzp_idpodani")
                        {
                            if (currXA.Value != null)
                            {
                                if (!Int32.TryParse(currXA.Value, out myRes.IdPodani))
                                {
                                    myRes.IdPodani = 0;
                                }
                            }
                        }
                        if (currXA.Name.LocalName.ToLower() == "pzp_chyba")
                        {
                            if (currXA.Value != null && currXA.Value.Trim() != "")
                            {
                                myRes.KodChyby = $"{currXA.Value}";
                            }
                        }
                    }

                    // pokud jsou v DATA elementy, pak to jsou jednotlive odpovedi, jinak je odpoved v DATA jen jeden kus
                    if (dataElement.HasElements)
                    {
                        XElement oneSubData = null;
                        // find first SOUBOR element
                        foreach (var oneDataOneElement in dataElement.Elements())
                        {
                            if (oneDataOneElement.Name.LocalName.ToLower() == "soubor")
                            {
                                oneSubData = oneDataOneElement;
                                break;
                            }
                        }
                        if (oneSubData == null)
                        {
                            throw new Exception($"Nenalezen element SOUBOR");
                        }

                        List<PzpKomunikaceOdpoved> tmpList = new List<PzpKomunikaceOdpoved>();
                        foreach (var oneDataOneElement in dataElement.Elements())
                        {
                            if (oneDataOneElement.Name.LocalName.ToLower() == "soubor")
                            {
                                oneSubData = oneDataOneElement;
                                // Defaults for each part: empty name, the reply's encoding and
                                // TEXT format, changed below only when a supported encoding is
                                // detected.
                                var tmpOdp = new PzpKomunikaceOdpoved
                                {
                                    NazevDat = "",
                                    DataOdpovedi = new PzpKomunikaceRawData { Data = [], Kodovani = myRes.DebugXmlOdpoved.Kodovani },
                                    FormatOdpovedi = PzpKomunikaceFormatOdpovedi.TEXT
                                };
                                var inpFormat = "";
                                foreach (var oneXA in oneSubData.Attributes())
                                {
                                    if (oneXA.Name.LocalName.ToLower() == "format")
                                    {
                                        if (oneXA.Value != null)
                                        {
                                            inpFormat = oneXA.Value;
                                        }
                                    }
                                    if (oneXA.Name.LocalName.ToLower() == "jmeno")
                                    {
                                        if (oneXA.Value != null)
                                        {
                                            tmpOdp.NazevDat = oneXA.Value;
                                        }
                                    }
                                }
                                // BASE64 content is decoded to bytes, and an upper-cased text copy
                                // is kept only for sniffing. Invalid Base64 throws and fails the
                                // whole parse. Other content is re-encoded with the reply's
                                // encoding.
                                string inpStr = oneSubData.Value ?? "";
                                if (inpFormat.ToUpper() == "BASE64")
                                {
                                    tmpOdp.DataOdpovedi.Data = System.Convert.FromBase64String(inpStr);
                                    // pokud je v Base64, tak predpokladam, ze tam bude xml
                                    inpStr = tmpOdp.DataOdpovedi.Kodovani.GetString(tmpOdp.DataOdpovedi.Data).ToUpper();
                                }
                                else
                                {
                                    tmpOdp.DataOdpovedi.Data = myRes.DebugXmlOdpoved.Kodovani.GetBytes(inpStr);
                                    inpStr = inpStr.ToUpper();
                                }

                                // vyparsuju z ni kodovani
                                List<string> supportedEncs = [.. new string[] { "ISO-8859-2", "CP852", "UTF-8", "UTF-8" }];
                                var odpCmplEnc = "";
                                var encCmplRegExp = new Regex(@"<\?xml\s+version\s*.*?encoding\s*=\s*""(.*?)"".*?\?>", RegexOptions.IgnoreCase);
                                groupsEnc = encCmplRegExp.Matches(inpStr);
                                if (groupsEnc.Count == 1)
                                {
                                    odpCmplEnc = groupsEnc[0].Groups[1].Value.ToUpper().Replace("UTF8", "UTF-8");
                                    if (supportedEncs.Contains(odpCmplEnc))
                                    {
                                        tmpOdp.DataOdpovedi.Kodovani = Encoding.GetEncoding(odpCmplEnc);
                                        tmpOdp.FormatOdpovedi = PzpKomunikaceFormatOdpovedi.XML;
                                    }
                                    else
                                    {
                                        odpCmplEnc = "";
                                    }
                                }
                                if (odpCmplEnc == "")
                                {
                                    // HTML detection needs all three markers, and the charset is
                                    // searched only near the start of the text. The pattern
                                    // expects a semicolon before charset and a quote after it, so
                                    // content="text/html; charset=UTF-8" yields "UTF-8".
                                    if (inpStr.Contains("</BODY>") && inpStr.Contains("</HTML>") && inpStr.Contains("<HEAD>"))
                                    {
                                        var metaCharsetRegExp = new Regex(@"<meta\s.*?;\s*charset\s*=\s*(.*?)[""'].*?>", RegexOptions.IgnoreCase);
                                        groupsEnc = metaCharsetRegExp.Matches(inpStr[0..Math.Min(4096, inpStr.Length - 1)]);
                                        if (groupsEnc.Count == 1)
                                        {
                                            odpCmplEnc = groupsEnc[0].Groups[1].Value.ToUpper().Replace("UTF8", "UTF-8");
                                            if (supportedEncs.Contains(odpCmplEnc))
                                            {
                                                tmpOdp.DataOdpovedi.Kodovani = Encoding.GetEncoding(odpCmplEnc);
                                                tmpOdp.FormatOdpovedi = PzpKomunikaceFormatOdpovedi.HTML;
                                            }
                                            else
                                            {
                                                odpCmplEnc = "";
                                            }
                                        }
                                    }
                                }
                                tmpList.Add(tmpOdp);
                            }
                        }
                        myRes.Odpoved = tmpList.ToArray();
                    }
                    else
                    {
                        // A DATA element with only text, typically a server message, becomes one
                        // UTF-8 error.txt part; KodChyby keeps whatever pzp_chyba set.
                        myRes.Odpoved =
                        [
                            new PzpKomunikaceOdpoved {
                                NazevDat = "error.txt",
                                DataOdpovedi = new PzpKomunikaceRawData { Data = Encoding.UTF8.GetBytes(dataElement.Value ?? ""), Kodovani = Encoding.UTF8 },
                                FormatOdpovedi = PzpKomunikaceFormatOdpovedi.TEXT
                            }
                        ];
                    }
                }
                catch (Exception e)
                {
                    // Odpoved is assigned only after every part is built, so a parse failure
                    // leaves no partial list; a signature warning already in Varovani is kept.
                    SetInternalError(ref myRes, ERR_XML_PARSER, $"{e.Message}", PzpKomunikaceFormatOdpovedi.TEXT);
                }

            }
            catch (AggregateException e)
            {
                // Joins the messages of all flattened inner exceptions, one per line, into a
                // single internal error.
                var errMsg = "";
                foreach (var currErr in e.Flatten().InnerExceptions)
                {
                    errMsg += (errMsg == "" ? "" : "\r\n") + currErr.Message;
                }
                SetInternalError(ref myRes, ERR_INTERNAL_ERROR, $"{errMsg}", PzpKomunikaceFormatOdpovedi.TEXT);
            }
            catch (Exception e)
            {
                SetInternalError(ref myRes, ERR_INTERNAL_ERROR, $"{e.Message}", PzpKomunikaceFormatOdpovedi.TEXT);
            }
            return myRes;
        }

        /// <summary>
        /// Sends a service request with files from a pipe-separated path list. The SMS auth type
        /// selects SMS_RUN with login and code, and any other type selects CERT_RUN. The SMS
        /// password is always cleared, and the end event follows MainRun.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public PzpKomunikaceResult OdesliPozadavek(PzpAuthRec auth, string zp, string sluzba, string vstupniSoubory)
        {
            this.InpZP = zp.Trim().ToUpper();
            this.InpSluzba = sluzba.Trim().ToUpper();
            this.InpDataIn = [];
            this.InpFileNames = vstupniSoubory.Trim();
            this.InpSMSJmeno = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsLogin : "";
            this.InpSMSHeslo = "";
            this.InpSMSKod = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsKod : "";
            this.odesilaniByloZahajeno = false;

            this.PosledniResult = this.MainRun(auth.AuthTyp == PzpAuthTyp.SMS ? "SMS_RUN" : "CERT_RUN");

            OnUkoncenoOdesilani(new EventArgs());

            return this.PosledniResult;

        }

        /// <summary>
        /// Sends the SMS login request for service "AUTORIZACE" with no data; this is the only
        /// caller that passes a password.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public PzpKomunikaceResult OdesliSMSAutentizaci(string zp, string smsLogin, string smsHeslo)
        {
            this.InpZP = zp.Trim().ToUpper();
            this.InpSluzba = "AUTORIZACE";
            this.InpDataIn = [];
            this.InpFileNames = "";
            this.InpSMSJmeno = smsLogin;
            this.InpSMSHeslo = smsHeslo;
            this.InpSMSKod = "";
            this.odesilaniByloZahajeno = false;
            this.PosledniResult = this.MainRun("SMS_AUTH");

            OnUkoncenoOdesilani(new EventArgs());

            return this.PosledniResult;
        }

        /// <summary>
        /// Requests the mailbox list through service "SCHRANKA" using one inline SCHRANKY.XML part
        /// with empty content.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public PzpKomunikaceResult VratSeznamSchranek(PzpAuthRec auth, string zp)
        {
            this.InpZP = zp.Trim().ToUpper();
            this.InpSluzba = "SCHRANKA";
            this.InpDataIn = new PzpInputData[1]
            {
                new PzpInputData
                {
                    NazevSouboru = "SCHRANKY.XML",
                    B64Obsah = ""
                }
            };
            this.InpFileNames = "";
            this.InpSMSJmeno = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsLogin : "";
            this.InpSMSHeslo = "";
            this.InpSMSKod = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsKod : "";
            this.odesilaniByloZahajeno = false;
            this.PosledniResult = this.MainRun(auth.AuthTyp == PzpAuthTyp.SMS ? "SMS_RUN" : "CERT_RUN");

            OnUkoncenoOdesilani(new EventArgs());

            return this.PosledniResult;
        }

        /// <summary>
        /// Adds one ZPRAVY.XML part per mailbox id, with the id escaped and the ANO/NE flag; an
        /// empty id array sends a request whose Data holds only Prihlaseni.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public PzpKomunikaceResult VratSeznamZpravSchranky(PzpAuthRec auth, string zp,
            string[] idSchranky, bool pouzeNove)
        {
            this.InpZP = zp.Trim().ToUpper();
            this.InpSluzba = "SCHRANKA";
            List<PzpInputData> tmp = [];
            foreach (var s in idSchranky)
            {
                tmp.Add(new PzpInputData
                {
                    NazevSouboru = "ZPRAVY.XML",
                    B64Obsah = PzpKomUtils.CreateB64Iso88592Xml($"<zpravy schranka_id=\"{PzpKomUtils.HtmlSpecialChars(s)}\" pouze_nove=\"{(pouzeNove ? "ANO" : "NE")}\" />")
                });
            }
            this.InpDataIn = tmp.ToArray();
            this.InpFileNames = "";
            this.InpSMSJmeno = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsLogin : "";
            this.InpSMSHeslo = "";
            this.InpSMSKod = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsKod : "";
            this.odesilaniByloZahajeno = false;
            this.PosledniResult = this.MainRun(auth.AuthTyp == PzpAuthTyp.SMS ? "SMS_RUN" : "CERT_RUN");

            OnUkoncenoOdesilani(new EventArgs());

            return this.PosledniResult;
        }

        /// <summary>
        /// Adds one ZPRAVA.XML part per message id, each carrying only the numeric id.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public PzpKomunikaceResult VratDetailZpravySchranky(PzpAuthRec auth, string zp, 
            int[] idZpravy)
        {

            this.InpZP = zp.Trim().ToUpper();
            this.InpSluzba = "SCHRANKA";
            List<PzpInputData> tmp = [];
            foreach (var idZ in idZpravy)
            {
                tmp.Add(new PzpInputData
                {
                    NazevSouboru = "ZPRAVA.XML",
                    B64Obsah = PzpKomUtils.CreateB64Iso88592Xml($"<zprava id=\"{idZ}\" />")
                });
            }
            this.InpDataIn = tmp.ToArray();
            this.InpFileNames = "";
            this.InpSMSJmeno = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsLogin : "";
            this.InpSMSHeslo = "";
            this.InpSMSKod = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsKod : "";
            this.odesilaniByloZahajeno = false;
            this.PosledniResult = this.MainRun(auth.AuthTyp == PzpAuthTyp.SMS ? "SMS_RUN" : "CERT_RUN");

            OnUkoncenoOdesilani(new EventArgs());

            return this.PosledniResult;
        }

        /// <summary>
        /// Same shape as the detail request, but each part is named ZPRAVA_PRECTI.XML.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public PzpKomunikaceResult OznacZpravuSchrankyJakoPrectenou(PzpAuthRec auth, string zp, 
            int[] idZpravy)
        {

            this.InpZP = zp.Trim().ToUpper();
            this.InpSluzba = "SCHRANKA";
            List<PzpInputData> tmp = [];
            foreach (var idZ in idZpravy)
            {
                tmp.Add(new PzpInputData
                {
                    NazevSouboru = "ZPRAVA_PRECTI.XML",
                    B64Obsah = PzpKomUtils.CreateB64Iso88592Xml($"<zprava id=\"{idZ}\" />")
                });
            }
            this.InpDataIn = tmp.ToArray();
            this.InpFileNames = "";
            this.InpSMSJmeno = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsLogin : "";
            this.InpSMSHeslo = "";
            this.InpSMSKod = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsKod : "";
            this.odesilaniByloZahajeno = false;
            this.PosledniResult = this.MainRun(auth.AuthTyp == PzpAuthTyp.SMS ? "SMS_RUN" : "CERT_RUN");

            OnUkoncenoOdesilani(new EventArgs());
        
            return this.PosledniResult;        
        }

        /// <summary>
        /// Same shape again, with parts named ZPRAVA_SMAZ.XML.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public PzpKomunikaceResult SmazZpravuSchranky(PzpAuthRec auth, string zp, 
            int[] idZpravy)
        {
            this.InpZP = zp.Trim().ToUpper();
            this.InpSluzba = "SCHRANKA";
            List<PzpInputData> tmp = [];
            foreach (var idZ in idZpravy)
            {
                tmp.Add(new PzpInputData
                {
                    NazevSouboru = "ZPRAVA_SMAZ.XML",
                    B64Obsah = PzpKomUtils.CreateB64Iso88592Xml($"<zprava id=\"{idZ}\" />")
                });
            }
            this.InpDataIn = tmp.ToArray();
            this.InpFileNames = "";
            this.InpSMSJmeno = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsLogin : "";
            this.InpSMSHeslo = "";
            this.InpSMSKod = auth.AuthTyp == PzpAuthTyp.SMS ? auth.SmsKod : "";
            this.odesilaniByloZahajeno = false;
            this.PosledniResult = this.MainRun(auth.AuthTyp == PzpAuthTyp.SMS ? "SMS_RUN" : "CERT_RUN");

            OnUkoncenoOdesilani(new EventArgs());

            return this.PosledniResult;
        }

    }
}
