using System;
using System.ServiceModel;
using System.Runtime.Serialization;

// The service contracts of the licence service (024), kept beside LSInterface, which names their
// pipes, so that both the client (License) and the service (DaltaLio.Support.LS) can use them.
namespace DaltaLio.Support.LS
{
    [ServiceContract]
    public interface IContext
    {
        //The following method is used for connection inside client. 
        [OperationContract]
        ConnectReturn Connect(LicenseInfo currentLI, String location);
        [OperationContract]
        LicenseInfo GetLicenseInfo();
    }

    [ServiceContract]
    public interface IActivation
    {
        [OperationContract]
        OpenReturn Open();
        [OperationContract]
        PrepareActivationReturn PrepareActivation(int nLicenseID, string strLicensePassword);
        [OperationContract]
        ManualActivationReturn ManualActivation(int nReg1, int nReg2);
        [OperationContract]
        OnlineActivationReturn OnlineActivation(int nLicenseID, string strLicensePassword);
    }

    [DataContract]
    public class Return
    {
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string ErrorMessage { get; set; } = "";
    }

    [DataContract]
    public class ConnectReturn : Return
    {
    }

    [DataContract]
    public class OpenReturn : Return
    {
    }

    [DataContract]
    public class PrepareActivationReturn : Return
    {
        [DataMember]
        public int Session { get; set; }
        [DataMember]
        public int CompID { get; set; }
    }

    [DataContract]
    public class ManualActivationReturn : Return
    {
    }

    [DataContract]
    public class OnlineActivationReturn : Return
    {
    }
}
