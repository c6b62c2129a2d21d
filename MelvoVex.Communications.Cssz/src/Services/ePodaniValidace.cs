using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Xml.Serialization;
using System.Threading.Tasks;

namespace MelvoVex.Communications.Cssz.Services;

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[ServiceContract(Namespace = "urn:cz:isvs:cssz:services:ePodaniValidace:v1",
    ConfigurationName = "MelvoVex.Communications.Cssz.Services.ePodaniValidacePortType")]
public interface IEpodaniValidacePortType
{
    [OperationContract(
        Action = "ePodaniValidace",
        ReplyAction ="*")]
    [XmlSerializerFormat]
    EpodaniValidaceResponse EpodaniValidace(EpodaniValidaceRequest request);

    [OperationContract(
        Action = "ePodaniValidace",
        ReplyAction = "*")]
    System.Threading.Tasks.Task<EpodaniValidaceResponse> EpodaniValidaceAsync(EpodaniValidaceRequest request);
}

#pragma warning disable CS1591

[GeneratedCode("svcutil", "4.8.3928.0")]
[Serializable()]
[XmlType(Namespace = "urn:cz:isvs:cssz:schemas:ePodaniValidace:v1")]
public enum KategorieType
{
    Podani,
    Formular,
}

[GeneratedCode("svcutil", "4.8.3928.0")]
[Serializable()]
[XmlType(Namespace = "urn:cz:isvs:cssz:schemas:ePodaniValidace:v1")]
public enum VysledekKodType
{
    OK,
    CHYBA,
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(IsWrapped = false)]
public class EpodaniValidaceRequest
{
    [MessageBodyMember(Namespace = "urn:cz:isvs:cssz:schemas:ePodaniValidace:v1", Order = 0)]
    public ValidujPodaniType? ValidujPodani;

    public EpodaniValidaceRequest()
    {
    }

    public EpodaniValidaceRequest(ValidujPodaniType validujPodani)
    {
        ValidujPodani = validujPodani;
    }
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(IsWrapped = false)]
public class EpodaniValidaceResponse
{
    [MessageBodyMember(Namespace = "urn:cz:isvs:cssz:schemas:ePodaniValidace:v1", Order = 0)]
    public ValidujPodaniOdpovedType? ValidujPodaniOdpoved;
}
