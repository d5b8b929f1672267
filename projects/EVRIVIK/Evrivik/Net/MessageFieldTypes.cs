namespace Evrivik.Net
{
    // The code names no member of these enums; each goes on the wire as an int.

    public enum LoginSource
    {
    }

    public enum Device
    {
    }

    public enum BugType
    {
    }

    public enum Application
    {
    }
}
