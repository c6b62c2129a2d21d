/*
 * Checks that the XML validation service accepts a document that matches a small inline schema.
 * For a non-integer value it must report exactly one error and the line that error is on.
 */
using MelvoVex.Communications.Xml.Services;

namespace FComm.Tests;

public class XmlValidationTests
{
    private const string Xsd = """
        <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema">
          <xs:element name="a"><xs:complexType><xs:sequence>
            <xs:element name="b" type="xs:int" />
          </xs:sequence></xs:complexType></xs:element>
        </xs:schema>
        """;

    [Fact]
    public void Validate_reports_the_line_of_a_bad_value()
    {
        var service = new XmlValidationService();
        Assert.True(service.Validate("<a><b>1</b></a>", Xsd).Valid);

        var bad = service.Validate("<a>\n<b>x</b></a>", Xsd);
        Assert.False(bad.Valid);
        Assert.Equal(1, bad.ErrorCount);
        Assert.Equal(2, bad.Errors[0].Line);
    }
}
