/*
 * Holds the endpoint constants for the SOAP services and turns them into request URLs. GetUrl
 * appends a Path constant to the base host chosen by the test flag. GetVodzUrl instead uses the
 * separate VoDZ host pair and always appends PathVodz, and IsdsVodzService sends every one of its
 * requests to that URL.
 */
namespace MelvoVex.Communications.Isds.Models;

public static class IsdsEnvironment
{
    public const string ProdBaseUrl = "https://ws1.datovka.gov.cz";
    public const string ProdLegacyBaseUrl = "https://ws1.mojedatovaschranka.cz";
    public const string TestBaseUrl = "https://ws1.datovka-test.gov.cz";
    public const string TestLegacyBaseUrl = "https://ws1.czebox.cz";

    public const string ProdVodzBaseUrl = "https://ws2.datovka.gov.cz";
    public const string ProdVodzLegacyBaseUrl = "https://ws2.mojedatovaschranka.cz";
    public const string TestVodzBaseUrl = "https://ws2.datovka-test.gov.cz";

    public const string PathOperations = "/DS/dz";
    public const string PathInfo = "/DS/dx";
    public const string PathSearch = "/DS/df";
    public const string PathAccess = "/DS/DsManage";
    public const string PathVodz = "/DS/vodz";

    public const string IsdsNamespace = "http://isds.czechpoint.cz/v20";

    public static string GetBaseUrl(bool useTest)
    {
        return useTest ? TestBaseUrl : ProdBaseUrl;
    }

    /// <summary>
    /// For example, GetUrl(true, PathSearch) gives the test base host followed by PathSearch.
    /// </summary>
    public static string GetUrl(bool useTest, string path)
        => GetBaseUrl(useTest) + path;

    public static string GetVodzUrl(bool useTest)
        => (useTest ? TestVodzBaseUrl : ProdVodzBaseUrl) + PathVodz;
}
