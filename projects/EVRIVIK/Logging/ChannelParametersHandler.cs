namespace EVRIVIK.Logging {
    using System.Collections.Specialized;

    //Public delegate for supplying or removing channel-specific parameters
    //based on the channel name. For example, we might add headers and stuff
    //identifying the client, or the client's ip address.

    //It responsibility of the implementation to verify that either it is ready to accept these
    //parameters (e.g. both email sender and email receiver are known and they are not the same).

    public delegate void ChannelParametersHandler(string name, NameValueCollection par);
}
